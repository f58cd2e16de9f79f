/*
 * Runs a WCF service, one shared instance taking concurrent calls, that stores subjects and the
 * time ranges in which numbered sensors are allocated to them, using Entity Framework contexts
 * from the injected IDatabaseLayer. Reads try RecordCache first when MemoryCache is configured and
 * fall back to the database. Writes other than DeleteSubject run inside a TransactionScope, save,
 * and then, when MemoryCache is set, push the changed subject back into RecordCache. Every method
 * whose name ends in AsJson passes its arguments unchanged to its plain-named twin. Most failures
 * set a response status through WebUtils and return null or nothing, and GetAllUpdatedSubjects
 * keeps per-caller snapshots of subject RowVersions in _correlationCache, which each subject or
 * allocation write bumps from the clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using SMLibrary;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Transactions;
using System.Web;

namespace SMServices
{
    /// <summary>
    /// With InstanceContextMode.Single and ConcurrencyMode.Multiple, WCF sends every call to the
    /// one instance built by the constructor and may run calls in parallel, so every field below is
    /// shared by all requests; _correlationCache is guarded by a lock where it is read and written.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single, 
        ConcurrencyMode = ConcurrencyMode.Multiple 
        )]
    public class SubjectManagementService : ISubjectManagementService
    {
        /// <summary>
        /// Attribute keys given to Subject.SetCurrentMappedAttribute in CreateSubject and
        /// UpdateSubject. They are public constants, so the same strings are part of what other
        /// code can pass in.
        /// </summary>
        public const string HeartRateAlertHighThreshold = "HRHigh";
        public const string HeartRateAlertLowThreshold = "HRLow";
        public const string RespRateAlertHighThreshold = "BRHigh";
        public const string RespRateAlertLowThreshold = "BRLow";
        /// <summary>
        /// HeartRateMax, HeartRateResting, WeightInKilograms and HeightInMetres are the only keys
        /// that are also applied to each dated snapshot; the four alert thresholds are applied only
        /// to the current values.
        /// </summary>
        public const string HeartRateMax = "HRMax";
        public const string HeartRateResting = "HRRest";
        public const string WeightInKilograms = "WeightKG";
        public const string HeightInMetres = "HeightM";
        /// <summary>
        /// MaleGender and DateOfBirth are the only keys whose third argument to
        /// SetCurrentMappedAttribute is the EncryptData setting; the other eight always pass false.
        /// </summary>
        public const string MaleGender = "IsMale";
        public const string DateOfBirth = "DOB";

        /// <summary>
        /// Schema version read once from the database in the constructor and never refreshed, so a
        /// schema change made while the service runs is not reflected by GetServiceVersion or
        /// GetServiceName.
        /// </summary>
        private int Version;                                                       
        private IDatabaseLayer _db = null;
        /// <summary>
        /// Supplies Name, ServerId, MemoryCache and EncryptData; nearly every method dereferences
        /// it on each call, so it must be non-null even though the constructor does not check it.
        /// </summary>
        private ConfigurationInfo _serviceConfig = null;
        /// <summary>
        /// Maps a correlation key to the list of subject ids and versions last sent to the caller
        /// that holds that key, plus the time of that caller's last poll. Only
        /// GetAllUpdatedSubjects touches it in this class, always inside a lock on the dictionary
        /// itself.
        /// </summary>
        public Dictionary<String, SubjectInfoCacheItem> _correlationCache = new Dictionary<string, SubjectInfoCacheItem>();
       
        /// <summary>
        /// A null databaseLayer throws ArgumentNullException before any field is set;
        /// GetSchemaVersion is called here, so the database must be reachable when the service is
        /// built.
        /// </summary>
        public SubjectManagementService(IDatabaseLayer databaseLayer, ConfigurationInfo serviceConfig)
        {
            if (databaseLayer == null)
                throw new ArgumentNullException();

            _serviceConfig = serviceConfig;
            _db = databaseLayer;
            Version = _db.GetSchemaVersion();
        }

        public void Shutdown()
        {
        }

        /// <summary>
        /// Returns exactly what GetSubject returns; each AsJson method in this class is a one-line
        /// forwarder of this kind.
        /// </summary>
        public SubjectInfo GetSubjectAsJson( 
            String subjectid)
        {
            return GetSubject(subjectid);
        }     

        public SubjectInfo GetSubject(
            String subjectid)
        {
            // RecordCache.Init(_db) is called ahead of every RecordCache use in this class
            // whenever MemoryCache is set, on each call rather than once.
            if (_serviceConfig.MemoryCache)
                RecordCache.Init(_db);

            try
            {
                if (_serviceConfig.MemoryCache)
                {
                    // A cache hit is returned without touching the database. A miss (null) falls
                    // through to the database query below, so a subject not yet in the cache is
                    // still found.
                    var cachedItem = RecordCache.Lookup(subjectid);
                    if (cachedItem != null)
                    {
                        return cachedItem;
                    }
                }

                // The context is disposed by the using block, so the SubjectInfo must be built
                // from the entity before leaving it.
                using (DataStoreEntities context = _db.CreateEFContext(true))
                {
                    // Matches SubjectId exactly and takes the first row; CreateSubject refuses
                    // duplicate ids, so at most one row is expected.
                    Subject subject = (from x in context.Subjects
                                       where x.SubjectId == subjectid
                                       select x)
                                      .FirstOrDefault();

                    if (subject != null)
                    {
                        return subject.CreateSubjectInfo(null, null);
                    }
                }
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
                return null;
            }

            // An unknown subject id reaches this return and yields null with no response status
            // set, unlike the client error path.
            return null;

        }

        public SubjectInfoCollection GetAllSubjectsAsJson()
        {
            return GetAllSubjects();
        }

        /// <summary>
        /// Returns every subject, from RecordCache.Collection() when MemoryCache is set and that
        /// call returns a non-null collection, otherwise by converting every Subject row.
        /// GetAllUpdatedSubjects relies on it and treats a null result as failure.
        /// </summary>
        public SubjectInfoCollection GetAllSubjects()
        {
            if (_serviceConfig.MemoryCache)
                RecordCache.Init(_db);

            SubjectInfoCollection all = new SubjectInfoCollection();

            try
            {
                // A null from RecordCache.Collection() is treated like having no cache, so the
                // database path below still runs.
                var subjects = (_serviceConfig.MemoryCache) ? RecordCache.Collection() : null;
                if (subjects != null)
                {
                    all = subjects;
                }
                else
                {
                    using (DataStoreEntities context = _db.CreateEFContext(true))
                    {
                        // Enumerates the whole Subjects set with no filter, building one
                        // SubjectInfo per row with both period arguments null.
                        foreach (var s in context.Subjects)
                        {
                            all.Add(s.CreateSubjectInfo(null, null));
                        }
                    }
                }
                Console.WriteLine("GetAllSubjects() returned " + all.Count + " subjects.");
                return all;
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
                return null;
            }
        }

        public String GetServiceNameAsJson()
        {
            return GetServiceName();
        }
        
        /// <summary>
        /// Joins the configured name and schema version with " V"; for example Name "SM" and
        /// Version 3 give "SM V3".
        /// </summary>
        public String GetServiceName()
        {
            return _serviceConfig.Name + " V" + Version;
        }

        public String GetServerInstanceIdAsJson()
        {
            return GetServerInstanceId();
        }

        public String GetServerInstanceId()
        {
            return _serviceConfig.ServerId;
        }

        public int GetServiceVersionAsJson()
        {
            return GetServiceVersion();
        }

        public int GetServiceVersion()
        {
            return Version;
        }

        public SubjectInfoUpdatedCollection GetAllUpdatedSubjectsAsJson(String correlationkey)
        {
            return GetAllUpdatedSubjects(correlationkey);
        }

        /// <summary>
        /// Returns what changed since the snapshot held under correlationkey. "new", null, blank or
        /// an unknown key all start a fresh snapshot: the result has the Init flag, every subject
        /// is in NewItems, and a newly generated key is returned. A known key keeps its value and
        /// returns only created, updated and deleted subjects. Any exception returns null and an error status.
        /// </summary>
        public SubjectInfoUpdatedCollection GetAllUpdatedSubjects(String correlationkey)
        {
            // Polls run one at a time, as the snapshots are a plain Dictionary shared by all callers.
            lock (_correlationCache)
            try
            {
                // The literal "new" is handled like a missing key. Keys this method generates are
                // 32 hexadecimal characters, so a generated key can never equal "new".
                if (correlationkey == "new")
                {
                    correlationkey = null;
                }

                // Read once so the association check in the loop below uses one consistent setting
                // for the whole poll.
                bool memcache = _serviceConfig.MemoryCache;

                // With a known key and no changes, this object is returned as built: the caller's
                // key, three empty lists and Flags None.
                SubjectInfoUpdatedCollection results = new SubjectInfoUpdatedCollection()
                {
                    CorrelationKey = correlationkey,
                    DeletedItems = new SubjectInfoCollection(),
                    UpdatedItems = new SubjectInfoCollection(),
                    NewItems = new SubjectInfoCollection(),
                    Flags = SubjectInfoUpdatedStatus.None
                };

                //
                // Remove any correlation caches that are more than
                // a certain amount old; but don't remove the one we're acting on right now
                //
                List<String> expired = new List<string>();
                // Snapshots untouched for more than 15 minutes are dropped, except the one for the
                // key in this call. For example, a caller that last polled 20 minutes ago loses
                // its snapshot when another caller polls, and its next poll is then treated as an
                // unknown key and gets a full Init result. Keys are gathered first because
                // removing from a Dictionary inside its own foreach throws
                // InvalidOperationException.
                foreach (var pair in _correlationCache)
                {
                    if (pair.Value.Updated < DateTime.UtcNow.AddMinutes(-15) && pair.Key != correlationkey)
                    {
                        expired.Add(pair.Key);
                    }
                }
                foreach (var k in expired)
                {
                    _correlationCache.Remove(k);
                }

                //
                // Get list of all subjects...
                // 
                var allsubjects = GetAllSubjects();
                if (allsubjects == null)
                    return null;

                //
                // If a correlation key has been supplied, check to see if there's a correlation cache
                //
                SubjectInfoCacheItem items = null;
                // Only a non-blank key that is already in the dictionary takes the delta path; a
                // blank or unknown key leaves items null and falls to the Init branch further
                // down.
                if (!String.IsNullOrWhiteSpace(correlationkey) && _correlationCache.ContainsKey(correlationkey))
                {
                    items = _correlationCache[correlationkey];

                    //
                    // Determine if all items exist in the correlation cache and/or 
                    // in the results from the call to GetAllSubjects()
                    //
                    // If they don't exist in the correlation cache then add them as a NEW item
                    //
                    foreach (var ci in allsubjects)
                    {
                        // Linear search of the snapshot for each current subject, so a poll costs
                        // about n × m comparisons for n subjects and m snapshot entries.
                        var cachedItem = items.Items.FirstOrDefault(x => x.SubjectId == ci.SubjectId);
                        if (cachedItem != null)
                        {
                            //
                            // Check if the versions match
                            // 
                            if (cachedItem.Version != ci.RowVersion ||
                                (memcache && ServiceHelperExtensions.RefreshAssociations(ci))        // [SPECIAL] - force update if association change
                                )
                            {
                                results.UpdatedItems.Add(ci);
                                // Storing the new version means the same change is reported once.
                                // Example: snapshot 100, current 150 reports the subject as
                                // updated and stores 150, so the next poll at 150 reports nothing
                                // for it.
                                cachedItem.Version = (long)ci.RowVersion; // update correlation cache with new version of item
                                results.Flags |= SubjectInfoUpdatedStatus.Updated;
                            }
                        }
                        else
                        {
                            // A subject missing from the snapshot is reported as new and added
                            // with its RowVersion, or 0 when that is null, so it is compared
                            // normally on the next poll.
                            results.NewItems.Add(ci);
                            results.Flags |= SubjectInfoUpdatedStatus.Created;

                            //
                            // Add this to the correlation cache
                            //
                            items.Items.Add(new SubjectInfoHeader(ci.SubjectId, ci.RowVersion ?? 0));
                        }
                    }

                    //
                    // Determine which items in correlation cache are not in the results from the call to GetAllSubjects() -- as they've been deleted
                    //
                    List<SubjectInfoHeader> deletedCachedItems = new List<SubjectInfoHeader>();
                    // Second pass over the snapshot: entries whose id is no longer among the
                    // current subjects are deletions. Entries added in the first pass always match
                    // a current subject, so they are never reported here.
                    foreach (var pci in items.Items)
                    {
                        if (!allsubjects.Any(x => x.SubjectId == pci.SubjectId))
                        {
                            deletedCachedItems.Add(pci);

                            // The record no longer exists, so the deleted placeholder carries only
                            // the id, RowVersion 0, the current client id and empty association
                            // lists.
                            results.DeletedItems.Add(new SubjectInfo()
                            {
                                SubjectId = pci.SubjectId,
                                RowVersion = 0,
                                ClientId = Utilities.CurrentUser.CurrentClientId,
                                CurrentSensorAssociation = new List<string>(),
                                AssociationInfo = new SensorAllocationInfoCollection(),
                            });
                            results.Flags |= SubjectInfoUpdatedStatus.Deleted;
                        }
                    }

                    // Removal is done after the loop because changing items.Items inside its own
                    // foreach would throw; removing the entries ensures each deletion is reported
                    // once.
                    foreach (var x in deletedCachedItems)
                    {
                        items.Items.Remove(x);
                    }
                }

                //
                // Create a new correlation cache [new items only]
                //
                if (String.IsNullOrWhiteSpace(correlationkey))
                    correlationkey = Guid.NewGuid().ToString().Replace("-", "");

                // items is null on the Init path: the snapshot is built from every current
                // subject, NewItems is replaced by the whole list and Flags is overwritten with
                // Init rather than combined.
                if (items == null)
                {
                    items = new SubjectInfoCacheItem();
                    items.Items.AddRange(allsubjects.Select(ci => new SubjectInfoHeader(ci.SubjectId, ci.RowVersion ?? 0)));

                    results.CorrelationKey = correlationkey;
                    results.NewItems = allsubjects;             // [SPECIAL] - just return everything (Init)
                    results.Flags = SubjectInfoUpdatedStatus.Init;

                    // The indexer adds the entry or replaces one of the same key.
                    _correlationCache[correlationkey] = items;
                }

                // The snapshot's Updated time is what the 15-minute expiry above compares against,
                // so each successful poll keeps its key alive.
                results.LastUpdated = DateTime.UtcNow;
                items.Updated = results.LastUpdated;

                Console.WriteLine("GetAllUpdatedSubjects() returned " + results.DeletedItems.Count + " [deleted], " +
                    results.UpdatedItems.Count + " [updated], " + results.NewItems.Count + " [new].");

                return results;
            }
            catch (Exception ex)
            {
                WebUtils.SetResponseError(ex);
                return null;
            }
        }

        public SubjectInfo GetAssociatedSubjectAsJson(
            String sensorserialid)
        {
            return GetAssociatedSubject(sensorserialid);
        }

        /// <summary>
        /// Looks up the subject whose sensor allocation covers the current time, using the
        /// inclusive-end rule of GetAssociatedSubjectInternal.
        /// </summary>
        public SubjectInfo GetAssociatedSubject(
            String sensorserialid)
        {
            return GetAssociatedSubjectInternal(sensorserialid);
        }

        public SensorAllocationInfoCollection GetAssociationHistoryAsJson(
            String sensorserialid, 
            String startperiod, 
            String endperiod)
        {
            return GetAssociationHistory(sensorserialid,
                startperiod, 
                endperiod);
        }

        /// <summary>
        /// Both dates are parsed first, then the sensor id is padded, then the dates are checked;
        /// equal start and end are accepted, only start after end is refused.
        /// </summary>
        public SensorAllocationInfoCollection GetAssociationHistory(
            String sensorserialid,
            String startperiod,
            String endperiod)
        {
            DateTime? start = CrackDateStampString(startperiod);
            DateTime? end = CrackDateStampString(endperiod);
            if (!FormatSensorID(ref sensorserialid))
            {
                WebUtils.SetResponseInvalid("Invalid sensor ID was specified.");
                return null;
            }
            if (!start.HasValue || !end.HasValue)
            {
                WebUtils.SetResponseInvalid("Bad date stamp was specified.");
                return null;
            }
            if (start.Value > end.Value)
            {
                WebUtils.SetResponseInvalid("Bad date stamp was specified.");
                return null;
            }

            try
            {
                using (DataStoreEntities context = _db.CreateEFContext(true))
                {
                    SensorAllocationInfoCollection results = new SensorAllocationInfoCollection();

                    // GetSensorHistory keeps only allocations that lie within the window, so one
                    // that began before the start is left out even if it overlaps it.
                    var history = GetSensorHistory(context, sensorserialid, start.Value, end.Value);
                    if (history != null)
                    {
                        foreach (var row in history)
                        {
                            // Start is nullable on the entity; the cast requires every returned
                            // row to have a start.
                            results.Add(new SensorAllocationInfo()
                            {
                                ManifestId = row.Id,
                                SensorNumber = row.SensorSerial,
                                SubjectId = row.Subject.SubjectId,
                                InclusiveStart = (DateTime)row.Start,
                                ExclusiveEnd = row.End
                            });
                        }
                    }
                    Console.WriteLine("GetAssociationHistory() returned " + results.Count + " records.");
                    return results;
                }
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
                return null;
            }
            
        }

        public SensorAllocationInfoCollection GetAssociationHistoryForSubjectAsJson(
            String subjectid, 
            String startperiod, 
            String endperiod)
        {
            return GetAssociationHistoryForSubject(subjectid, 
                startperiod, 
                endperiod);
        }

        /// <summary>
        /// Same checks and output as GetAssociationHistory but keyed by subject, resolving the
        /// subject's internal Id first and filling SubjectId from the request.
        /// </summary>
        public SensorAllocationInfoCollection GetAssociationHistoryForSubject(
            String subjectid,
            String startperiod,
            String endperiod)
        {
            DateTime? start = CrackDateStampString(startperiod);
            DateTime? end = CrackDateStampString(endperiod);

            if (String.IsNullOrWhiteSpace(subjectid))
            {
                WebUtils.SetResponseInvalid("Bad subject ID was specified.");
                return null;
            }
            if (!start.HasValue || !end.HasValue)
            {
                WebUtils.SetResponseInvalid("Bad date stamp was specified.");
                return null;
            }
            if (start.Value > end.Value)
            {
                WebUtils.SetResponseInvalid("Bad date stamp was specified.");
                return null;
            }

            try
            {
                using (DataStoreEntities context = _db.CreateEFContext(true))
                {
                    // Selecting only Id with FirstOrDefault yields 0 when no subject matches,
                    // which the next check treats as not found.
                    var subjectref = (from s in context.Subjects where s.SubjectId == subjectid select s.Id).FirstOrDefault();
                    if (subjectref == 0)
                    {
                        WebUtils.SetResponseNotFound("Specified subject could not be found.");
                        return null;
                    }

                    SensorAllocationInfoCollection results = new SensorAllocationInfoCollection();

                    var history = GetSensorHistoryForSubject(context, subjectref, start.Value, end.Value);
                    if (history != null)
                    {
                        foreach (var row in history)
                        {
                            results.Add(new SensorAllocationInfo()
                            {
                                ManifestId = row.Id,
                                SensorNumber = row.SensorSerial,
                                SubjectId = subjectid,
                                InclusiveStart = (DateTime)row.Start,
                                ExclusiveEnd = row.End
                            });
                        }
                    }
                    Console.WriteLine("GetAssociationHistoryForSubject() returned " + results.Count + " records.");
                    return results;
                }
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
                return null;
            }
        }
           
        public SensorAllocationInfo CreateCurrentAssociationAsJson(
            String sensorserialid,
            String subjectid)
        {
            return CreateCurrentAssociation(sensorserialid, subjectid);
        }

        /// <summary>
        /// Creates an open-ended allocation starting at the current UTC time, with both period
        /// arguments left at their defaults.
        /// </summary>
        public SensorAllocationInfo CreateCurrentAssociation(
            String sensorserialid,
            String subjectid)
        {
            return CreateAssociationInternal(sensorserialid, subjectid);
        }

        public SensorAllocationInfo CreateBackdatedCurrentAssociationAsJson(
            String sensorserialid,
            String subjectid,
            String starttime)
        {
            return CreateBackdatedCurrentAssociation(sensorserialid, subjectid, starttime);
        }

        /// <summary>
        /// Creates an open-ended allocation from a caller-supplied start, which may lie in the
        /// past.
        /// </summary>
        public SensorAllocationInfo CreateBackdatedCurrentAssociation(
            String sensorserialid,
            String subjectid,
            String starttime)
        {
            DateTime? start = CrackDateStampString(starttime);
            if (!start.HasValue)
            {
                WebUtils.SetResponseInvalid("Bad date stamp was specified.");
                return null;
            }

            return CreateAssociationInternal(sensorserialid, subjectid, start, null);
        }

        public SensorAllocationInfo CreatePeriodAssociationAsJson(
            String sensorserialid,
            String subjectid,
            String startperiod,
            String endperiod)
        {
            return CreatePeriodAssociation(sensorserialid, subjectid, startperiod, endperiod);
        }

        /// <summary>
        /// Creates a closed allocation; start after end is refused here and again inside
        /// CreateAssociationInternal.
        /// </summary>
        public SensorAllocationInfo CreatePeriodAssociation(
            String sensorserialid,
            String subjectid,
            String startperiod,
            String endperiod)
        {
            DateTime? start = CrackDateStampString(startperiod);
            DateTime? end = CrackDateStampString(endperiod);
            if (!start.HasValue || !end.HasValue)
            {
                WebUtils.SetResponseInvalid("Bad date stamp was specified.");
                return null;
            }
            if (start.Value > end.Value)
            {
                WebUtils.SetResponseInvalid("Bad date stamp was specified.");
                return null;
            }

            return CreateAssociationInternal(sensorserialid, subjectid, start, end);

        }

        /// <summary>
        /// Validates the ids, loads the subject, looks for conflicting allocations of the same
        /// sensor, then adds the new allocation, bumps the subject's RowVersion and saves, all
        /// inside one TransactionScope. An open-ended request (no end) and a period request use
        /// different conflict queries.
        /// </summary>
        private SensorAllocationInfo CreateAssociationInternal(
            String sensorserialid,
            String subjectid,
            DateTime? startPeriod = null,
            DateTime? endPeriod = null)
        {
            // Stays true only for period requests; it decides below whether a conflict with the
            // same subject is tolerated.
            bool useexlusiveend = true;

            if (!FormatSensorID(ref sensorserialid))
            {
                WebUtils.SetResponseInvalid("Invalid sensor ID was specified.");
                return null;
            }

            if (String.IsNullOrWhiteSpace(subjectid))
            {
                WebUtils.SetResponseInvalid("Invalid subject ID specified.");
                return null;
            }

            SensorAllocationInfo theAssociation = null;

            if (_serviceConfig.MemoryCache)
                RecordCache.Init(_db);          // [MC]

            try
            {
                using (DataStoreEntities context = _db.CreateEFContext(true))
                {
                    using (System.Transactions.TransactionScope scope = new TransactionScope())
                    {
                        try
                        {
                            var subject = (from x in context.Subjects where x.SubjectId == subjectid select x).FirstOrDefault();
                            if (subject == null)
                            {
                                WebUtils.SetResponseInvalid("Subject ID specified not found.");
                                return null;
                            }

                            List<SensorAllocation> allocation = null;
                            // Open-ended request: any open allocation of the sensor, one covering
                            // the start time, or one starting after it is a conflict. Example
                            // start 10:00: 08:00–09:00 is fine, 09:00–11:00 conflicts, 12:00–13:00
                            // conflicts, and any open allocation conflicts.
                            if (endPeriod == null)
                            {
                                useexlusiveend = false;

                                if (startPeriod == null) startPeriod = DateTime.UtcNow;

                                // Look for any sensors that are being allocated during this period...
                                allocation = (from s in context.SensorAllocations
                                              where s.SensorSerial == sensorserialid
                                              && (s.End == null
                                              || (s.Start <= startPeriod && s.End > startPeriod)
                                              || s.Start > startPeriod)

                                              select s).ToList();
                            }
                            else
                            {
                                if (startPeriod == null)
                                {
                                    WebUtils.SetResponseInvalid("Invalid association range specified.  Start period must be set when an end period is specified.");
                                    return null;
                                }

                                if (startPeriod.Value > endPeriod.Value)
                                {
                                    WebUtils.SetResponseInvalid("Bad date stamp was specified. Start cannot begin after end.");
                                    return null;
                                }

                                // Look for any sensors that are being allocated during this period...
                                allocation = (from s in context.SensorAllocations
                                              where s.SensorSerial == sensorserialid
                                              && ((s.Start <= startPeriod && (s.End == null || s.End > startPeriod))
                                              || ((s.End == null || s.End > endPeriod) && s.Start < endPeriod)
                                              || (s.Start > startPeriod && s.End < endPeriod))

                                              select s).ToList();
                            }

                            // Check if this sensor is already allocated to someone else during the period requested (or otherwise)
                            if (allocation != null && allocation.Count > 0)
                            {
                                // Conflicts are grouped by distinct subject id. A single
                                // conflicting subject that is the requested one is allowed only
                                // for period requests; open-ended requests are refused on any
                                // conflict. The message ends up as, for example, "Sensor specified
                                // is already associated with subject 'X' for a part or all of the
                                // requested time."
                                bool isinvalid = true;
                                StringBuilder errorMsg = new StringBuilder();

                                var list = allocation.Select(x => x.Subject.SubjectId).Distinct().ToList();
                                if (list.Count == 1)
                                {
                                    if (useexlusiveend && subject.SubjectId == list[0])
                                        isinvalid = false;              // ... if so, its OK
                                    else
                                    {
                                        errorMsg.Append("Sensor specified is already associated with subject '"); errorMsg.Append(list[0]); errorMsg.Append("'");
                                    }
                                }
                                else
                                {
                                    errorMsg.Append("Sensor specified is already associated with multiple subjects");
                                }

                                errorMsg.Append(" for a part or all of the requested time.");

                                if (isinvalid)
                                {
                                    WebUtils.SetResponseInvalid(errorMsg.ToString());
                                    return null;
                                }

                            }

                            // Start is the current time or the caller's value set above;
                            // RowVersion is taken from the clock in ticks.
                            SensorAllocation theAllocation = new SensorAllocation()
                            {
                                SensorSerial = sensorserialid,
                                Start = startPeriod,                            // save current time, overwise use provided time
                                End = endPeriod,
                                RowVersion = DateTime.UtcNow.Ticks
                            };

                            subject.SensorAllocations.Add(theAllocation);
                            // Bumping the subject's RowVersion makes GetAllUpdatedSubjects report
                            // this subject as updated, and makes UpdateSubject refuse clients
                            // still holding the older version.
                            subject.RowVersion = DateTime.UtcNow.Ticks;

                            context.SaveChanges();

                            // The cache is refreshed from the saved entity so later GetSubject and
                            // GetAllSubjects calls show the new allocation.
                            if (_serviceConfig.MemoryCache)
                                RecordCache.Insert(subject.CreateSubjectInfo(null, null));

                            // The reply is built from the entity after SaveChanges, so the Id read
                            // into ManifestId is the stored one.
                            theAssociation = new SensorAllocationInfo()
                            {
                                ManifestId = theAllocation.Id,
                                InclusiveStart = (DateTime)theAllocation.Start,
                                ExclusiveEnd = theAllocation.End,
                                SubjectId = subject.SubjectId,
                                SensorNumber = theAllocation.SensorSerial
                            };

                            // The audit line shows "open" when the allocation has no end.
                            ServiceCore.LogOutput("Association created for '" + subject.SubjectId + "' from '" + theAssociation.InclusiveStart.ToString() + "' to '" + (theAssociation.ExclusiveEnd == null ? "open" : theAssociation.ExclusiveEnd.Value.ToString()) + "' for sensor '" + theAssociation.SensorNumber + "'.");

                            // Only this call commits; every early return inside the scope disposes
                            // it without Complete, so the transaction is not committed.
                            scope.Complete();
                        }
                        catch (Exception ex)
                        {
                            WebUtils.SetResponseError(ex.Message);
                            return null;
                        }
                    }
                }
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
                return null;
            }

            if (theAssociation != null)
            {
                Console.WriteLine("CreateAssociation() returned 1 record.");
                return theAssociation;
            }
            else
            {
                WebUtils.SetResponseInvalid("Sensor specified was not found in any subject asssociation.");
                return null;
            }
        }

        /// <summary>
        /// Pads the sensor id, finds the allocation with the latest start that covers the period
        /// with an inclusive end, then loads its subject and builds the SubjectInfo for that
        /// period. Both period arguments default to now inside GetSensor.
        /// </summary>
        private SubjectInfo GetAssociatedSubjectInternal(
            String sensorserialid,
            DateTime? startPeriod = null,
            DateTime? endPeriod = null)
        {
            if (!FormatSensorID(ref sensorserialid))
            {
                WebUtils.SetResponseInvalid("Invalid sensor ID was specified.");
                return null;
            }

            try
            {
                using (DataStoreEntities context = _db.CreateEFContext(true))
                {

                    // Inclusive end means an allocation ending exactly at the requested instant
                    // still matches. For GetAssociatedSubjectInPeriod the allocation must cover
                    // the whole period; one covering only part of it is not returned.
                    var allocation = GetSensor(context, sensorserialid, startPeriod, endPeriod, false); // GetAssociatedSubject() => use inclusive end

                    if (allocation != null)
                    {
                        // The subject is loaded by its internal key SubRef; a dangling reference
                        // falls through to the "no records" path.
                        Subject subject = (from s in context.Subjects where s.Id == allocation.SubRef select s).FirstOrDefault();
                        if (subject != null)
                        {
                            Console.WriteLine("GetAssociatedSubjectInternal() returned '" + subject.SubjectId + "' for sensor '" + sensorserialid + "'.");
                            return subject.CreateSubjectInfo(startPeriod, endPeriod); 
                        }
                    }

                    Console.WriteLine("GetAssociatedSubjectInternal() returned no records for sensor '" + sensorserialid + "'.");
                    return null;

                }
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
                return null;
            }
        }

        /// <summary>
        /// Null, blank, non-numeric or out-of-Int32-range ids return false. Valid ids are rewritten
        /// through the ref parameter to at least eight digits, so "42" becomes "00000042" while
        /// 123456789 stays nine digits; stored sensor serials must use the same padding for the
        /// equality matches in the queries to work.
        /// </summary>
        private bool FormatSensorID(ref String rawid)
        {
            if (String.IsNullOrWhiteSpace(rawid))
                return false;

            int id = 0;
            if (Int32.TryParse(rawid, out id))
            {
                rawid = String.Format("{0:D8}", id);
                return true;
            }

            return false;
        }

        /// <summary>
        /// An eight-character value parses as midnight of that day, a longer one as yyyyMMddHHmmss,
        /// and any other length or bad digit fails. A null input throws on Length inside the try
        /// and also returns null.
        /// </summary>
        private DateTime? CrackDateStampString(String dateTime)
        {
            try
            {
                DateTime dt = DateTime.ParseExact(dateTime, "yyyyMMdd" + (dateTime.Length > 8 ? "HHmmss" : ""), System.Globalization.CultureInfo.CurrentCulture);

                // The parsed value is relabelled as UTC without any conversion, so the digits are
                // taken to be UTC already.
                dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);

                return dt;
            }
            catch { return null; }
        }

        public SubjectInfo GetAssociatedSubjectAtTimeAsJson(
          String sensorserialid,
          String timestamp)
        {
            return GetAssociatedSubjectAtTime(sensorserialid, timestamp);
        }

        /// <summary>
        /// Passes the same instant as start and end, so the allocation must start at or before it
        /// and be open or end at or after it.
        /// </summary>
        public SubjectInfo GetAssociatedSubjectAtTime(
            String sensorserialid,
            String timestamp)
        {
            DateTime? t = CrackDateStampString(timestamp);
            if (!t.HasValue)
            {
                WebUtils.SetResponseInvalid("Bad date stamp specified.");
                return null;
            }

            return GetAssociatedSubjectInternal(sensorserialid, t, t);
        }

        public SubjectInfo GetAssociatedSubjectInPeriodAsJson(
            String sensorserialid,
            String startperiod,
            String endperiod)
        {
            return GetAssociatedSubjectInPeriod(sensorserialid, startperiod, endperiod);
        }

        /// <summary>
        /// The period must lie wholly inside one allocation for a subject to be returned.
        /// </summary>
        public SubjectInfo GetAssociatedSubjectInPeriod(
            String sensorserialid,
            String startperiod,
            String endperiod)
        {
            DateTime? start = CrackDateStampString(startperiod);
            DateTime? end = CrackDateStampString(endperiod);
            if (!start.HasValue || !end.HasValue)
            {
                WebUtils.SetResponseInvalid("Bad date stamp was specified.");
                return null;
            }
            if (start.Value > end.Value)
            {
                WebUtils.SetResponseInvalid("Bad date stamp was specified.");
                return null;
            }

            return GetAssociatedSubjectInternal(sensorserialid, start, end);
        }

        public SubjectInfo CreateSubjectAsJson(
            SubjectInfo subjectInfo)
        {
            return CreateSubject(subjectInfo);
        }

        /// <summary>
        /// Finds the allocation of a sensor with the latest start that began by startPeriod and is
        /// open or ends after endPeriod, with both defaulting to now. With exclusiveEnd false, an
        /// end equal to endPeriod also matches. Example: allocation 09:00–10:00 queried at 10:00 is
        /// found only when exclusiveEnd is false.
        /// </summary>
        public SensorAllocation GetSensor(DataStoreEntities context, String sensorId, DateTime? startPeriod = null, DateTime? endPeriod = null, bool exclusiveEnd = true)
        {
            if (startPeriod == null) startPeriod = DateTime.UtcNow;
            if (endPeriod == null) endPeriod = DateTime.UtcNow;

            if (exclusiveEnd)
            {
                var allocation = (from s in context.SensorAllocations
                                  where s.SensorSerial == sensorId && s.Start <= startPeriod.Value && (s.End == null || s.End > endPeriod.Value)
                                  orderby s.Start descending
                                  select s).Take(1)
                                   .FirstOrDefault();

                return allocation;
            }
            else
            {
                var allocation = (from s in context.SensorAllocations
                                  where s.SensorSerial == sensorId && s.Start <= startPeriod.Value && (s.End == null || s.End >= endPeriod.Value)
                                  orderby s.Start descending
                                  select s).Take(1)
                                  .FirstOrDefault();

                return allocation;
            }
        }

        /// <summary>
        /// Same matching rules as the sensor overload, but selects allocations by the subject's
        /// internal key.
        /// </summary>
        public SensorAllocation GetSensor(DataStoreEntities context, long subjectRef, DateTime? startPeriod = null, DateTime? endPeriod = null, bool exclusiveEnd = true)
        {
            if (startPeriod == null) startPeriod = DateTime.UtcNow;
            if (endPeriod == null) endPeriod = DateTime.UtcNow;

            if (exclusiveEnd)
            {
                var allocation = (from s in context.SensorAllocations
                                  where s.SubRef == subjectRef && s.Start <= startPeriod.Value && (s.End == null || s.End > endPeriod.Value)
                                  orderby s.Start descending
                                  select s).Take(1)
                                   .FirstOrDefault();

                return allocation;
            }
            else
            {
                var allocation = (from s in context.SensorAllocations
                                  where s.SubRef == subjectRef && s.Start <= startPeriod.Value && (s.End == null || s.End >= endPeriod.Value)
                                  orderby s.Start descending
                                  select s).Take(1)
                                  .FirstOrDefault();

                return allocation;
            }
        }

        /// <summary>
        /// Returns allocations of the sensor that start at or after startPeriod and are open or end
        /// at or before endPeriod, oldest first. Example window 10:00–12:00: 09:00–11:00 is
        /// excluded, 10:30 open is included, 11:00–13:00 is excluded.
        /// </summary>
        public List<SensorAllocation> GetSensorHistory(DataStoreEntities context, String sensorId, DateTime startPeriod, DateTime endPeriod)
        {
            return (from s in context.SensorAllocations where s.SensorSerial == sensorId && s.Start >= startPeriod && (s.End == null || s.End <= endPeriod) orderby s.Start select s)
                   .ToList();
        }

        /// <summary>
        /// Same window rule as GetSensorHistory, applied to one subject's allocations.
        /// </summary>
        public List<SensorAllocation> GetSensorHistoryForSubject(DataStoreEntities context, long subjectRef, DateTime startPeriod, DateTime endPeriod)
        {
            return (from s in context.SensorAllocations where s.SubRef == subjectRef && s.Start >= startPeriod && (s.End == null || s.End <= endPeriod) orderby s.Start select s)
                    .ToList();
        }

        public SensorAllocationInfo DisassociateSensorAsJson(
            String sensorserialid)
        {
            return DisassociateSensor(sensorserialid);
        }

        public SensorAllocationInfo DisassociateSensorAtTimeAsJson(
            String sensorserialid,
            String endtimestamp)
        {
            return DisassociateSensorAtTime(sensorserialid, endtimestamp);
        }

        public SensorAllocationInfo DisassociateSensor(String sensorserialid)
        {
            return DisassociateSensorInternal(sensorserialid);
        }

        /// <summary>
        /// The end may be past or future, but DisassociateSensorInternal still looks for the
        /// allocation active now, not at this time.
        /// </summary>
        public SensorAllocationInfo DisassociateSensorAtTime(String sensorserialid, String endtimestamp)
        {
            DateTime? t = CrackDateStampString(endtimestamp);
            if (!t.HasValue)
            {
                WebUtils.SetResponseInvalid("Invalid time stamp specified.");
                return null;
            }

            return DisassociateSensorInternal(sensorserialid, t);
        }

        /// <summary>
        /// Closes the sensor's allocation that is active now. Only an open allocation can be
        /// closed, and the end must not fall before its start; the allocation and its subject get
        /// new RowVersions and the subject is refreshed in the cache.
        /// </summary>
        private SensorAllocationInfo DisassociateSensorInternal(String sensorserialid, DateTime? endPeriod = null)
        {
            if (!FormatSensorID(ref sensorserialid))
            {
                WebUtils.SetResponseInvalid("Invalid sensor ID specified.");
                return null;
            }

            SensorAllocationInfo theAssociation = null;

            if (_serviceConfig.MemoryCache)
                RecordCache.Init(_db);          // [MC]

            try
            {
                using (DataStoreEntities context = _db.CreateEFContext(true))
                {
                    using (TransactionScope scope = new TransactionScope())
                    {
                        try
                        {
                            // Uses the default exclusive-end lookup at the current time, so an
                            // allocation that already ended is not found here.
                            var allocation = GetSensor(context, sensorserialid);        // DisassociateSensorInternal() => use exclusive end on Endtime

                            if (allocation == null)
                            {
                                WebUtils.SetResponseInvalid("Specified sensor is not associated with a subject.");
                                return null;
                            }

                            // A closed allocation that is still running, such as a period ending
                            // in the future, is found by the lookup but refused here.
                            if (allocation.End != null)
                            {
                                WebUtils.SetResponseInvalid("Specified sensor was already disassociated at " + allocation.End.ToString());
                                return null;
                            }

                            if (endPeriod == null)
                                endPeriod = DateTime.UtcNow;
                            
                            // Only an end earlier than the start is refused, so an end equal to
                            // the start gives a zero-length allocation. Example: open since 08:00,
                            // ending at 10:00 succeeds; ending at 07:00 is refused.
                            if (allocation.Start > endPeriod.Value)
                            {
                                WebUtils.SetResponseInvalid("Specified end period time stamp cannot be earlier than the allocation start.");
                                return null;
                            }

                            allocation.End = endPeriod.Value;
                            allocation.RowVersion = DateTime.UtcNow.Ticks;
                            // The subject's version is bumped as well, so delta polls report the
                            // subject as updated after its association ends.
                            allocation.Subject.RowVersion = DateTime.UtcNow.Ticks;

                            context.SaveChanges();

                            if (_serviceConfig.MemoryCache)
                                RecordCache.Insert(allocation.Subject.CreateSubjectInfo(null, null));

                            theAssociation = new SensorAllocationInfo()
                            {
                                ManifestId = allocation.Id,
                                InclusiveStart = (DateTime)allocation.Start,
                                ExclusiveEnd = allocation.End,
                                SubjectId = allocation.Subject.SubjectId,
                                SensorNumber = allocation.SensorSerial
                            };

                            scope.Complete();
                        }
                        catch (Exception ex)
                        {
                            WebUtils.SetResponseError(ex.Message);
                            return null;
                        }
                    }
                }
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
                return null;
            }

            if (theAssociation != null)
            {
                Console.WriteLine("DisassociateSensorInternal() returned 1 record.");
                return theAssociation;
            }
            else
            {
                WebUtils.SetResponseInvalid("Sensor specified was not found in any subject association.");
                return null;
            }

        }

        /// <summary>
        /// Checks the id, refuses duplicates, builds the Subject with its name, current attributes
        /// and snapshot attributes, saves, updates the cache and only then writes the collected
        /// audit lines. subjectInfo must be non-null, as it is written to before any check.
        /// </summary>
        public SubjectInfo CreateSubject(
            SubjectInfo subjectInfo)
        {
            // The client id in the request is always replaced by the current user's.
            subjectInfo.ClientId = Utilities.CurrentUser.CurrentClientId;

            if (String.IsNullOrWhiteSpace(subjectInfo.SubjectId))
            {
                WebUtils.SetResponseInvalid("Invalid subject ID specified.");
                return null;
            }

            SubjectInfo theSubject = null;

            if (_serviceConfig.MemoryCache)
                RecordCache.Init(_db);          // [MC]

            try
            {
                using (DataStoreEntities context = _db.CreateEFContext(true))
                {
                    using (System.Transactions.TransactionScope scope = new TransactionScope())
                    {
                        try
                        {
                            // The duplicate check runs inside the transaction scope, just before
                            // the insert.
                            var duplicate = (from x in context.Subjects where x.SubjectId == subjectInfo.SubjectId select x).Any();
                            if (duplicate)
                            {
                                WebUtils.SetResponseInvalid("Duplicate subject ID specified.");
                                return null;
                            }

                            Subject newSubject = new Subject();
                            // The name is stored scrambled only when EncryptData is set.
                            newSubject.Name = _serviceConfig.EncryptData ? Encryptor.Scramble(subjectInfo.Name) : subjectInfo.Name;
                            newSubject.SubjectId = subjectInfo.SubjectId;
                            newSubject.RowVersion = DateTime.UtcNow.Ticks;

                            //
                            // Log an audit
                            // 
                            List<String> auditMsg = new List<string>() { "New subject record '{SID}' has been created." };
                            if (!String.IsNullOrWhiteSpace(subjectInfo.Name))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Name", "set"));

                            //
                            // Add HR and breathing rate thresholds
                            //
                            if (newSubject.SetCurrentMappedAttribute(HeartRateAlertHighThreshold, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR High Alert Threshold", "set"));
                            if (newSubject.SetCurrentMappedAttribute(HeartRateAlertLowThreshold, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR Low Alert Threshold", "set"));
                            if (newSubject.SetCurrentMappedAttribute(RespRateAlertHighThreshold, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "BR High Alert Threshold", "set"));
                            if (newSubject.SetCurrentMappedAttribute(RespRateAlertLowThreshold, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "BR Low Alert Threshold", "set"));
                            if (newSubject.SetCurrentMappedAttribute(HeartRateMax, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR Max", "set"));
                            if (newSubject.SetCurrentMappedAttribute(HeartRateResting, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR Resting", "set"));
                            if (newSubject.SetCurrentMappedAttribute(WeightInKilograms, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Weight", "set"));
                            if (newSubject.SetCurrentMappedAttribute(HeightInMetres, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Height", "set"));
                            if (newSubject.SetCurrentMappedAttribute(MaleGender, subjectInfo, _serviceConfig.EncryptData))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Gender", "set"));
                            if (newSubject.SetCurrentMappedAttribute(DateOfBirth, subjectInfo, _serviceConfig.EncryptData))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "D.O.B.", "set"));

                            // Each dated snapshot in the request applies the four snapshot-capable
                            // keys; its SnapshotDate is cast to DateTime for the audit line, so it
                            // must be present.
                            if (subjectInfo.Snapshots != null)
                            {
                                foreach (var s in subjectInfo.Snapshots)
                                {
                                    if (newSubject.SetSnapshotMappedAttribute(HeartRateMax, s))
                                        auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR Max", "set", (DateTime)s.SnapshotDate));
                                    if (newSubject.SetSnapshotMappedAttribute(HeartRateResting, s))
                                        auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR Resting", "set", (DateTime)s.SnapshotDate));
                                    if (newSubject.SetSnapshotMappedAttribute(WeightInKilograms, s))
                                        auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Weight", "set", (DateTime)s.SnapshotDate));
                                    if (newSubject.SetSnapshotMappedAttribute(HeightInMetres, s))
                                        auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Height", "set", (DateTime)s.SnapshotDate));
                                }
                            }

                            context.AddToSubjects(newSubject);
                            context.SaveChanges();

                            // One SubjectInfo serves as the cache entry, the source of the id in
                            // audit lines and the return value.
                            theSubject = newSubject.CreateSubjectInfo(null, null);              // [MC] Create this one to insert into the cache...

                            if (_serviceConfig.MemoryCache)
                                RecordCache.Insert(theSubject);                                 // [MC]

                            //
                            // Log an audit
                            // 
                            foreach (var msg in auditMsg)
                                ServiceCore.LogOutput(msg.Replace("{SID}", theSubject.SubjectId));

                            scope.Complete();
                        }
                        catch (Exception ex)
                        {
                            WebUtils.SetResponseError(ex.Message);
                            return null;
                        }
                    }
                }
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
                return null;
            }

            if (theSubject != null)
            {
                Console.WriteLine("CreateSubject() returned 1 record for subject ID '" + theSubject.SubjectId + "'");
                return theSubject;
            }
            else
            {
                WebUtils.SetResponseInvalid("Sensor specified was not found in any subject asssociation.");
                return null;
            }

        }

        /// <summary>
        /// Builds one audit sentence. Example: ("{SID}", "Weight", "set", null) gives "Subject
        /// '{SID}' Weight attribute was set (in CURRENT dataset)."; with a snapshot date the suffix
        /// becomes " (in &lt;short date&gt; dataset)", formatted by the current culture.
        /// </summary>
        private String CreateAttributeChangeMessage(String subjectId, String attributeName, String term, DateTime? snapshot = null)
        {
            var scope = (snapshot != null) ? " (in " + ((DateTime)snapshot).ToShortDateString() + " dataset)" : " (in CURRENT dataset)";
            return "Subject '" + subjectId + "' " + attributeName + " attribute was " + term + scope + ".";
        }

        /// <summary>
        /// Writes the message at once, unlike the audit lists in CreateSubject and UpdateSubject,
        /// which are held until the save completes.
        /// </summary>
        private void LogAttributeChange(String subjectId, String attributeName, String term, DateTime? snapshot = null)
        {
            ServiceCore.LogOutput(CreateAttributeChangeMessage(subjectId, attributeName, term, snapshot));
        }

        public SubjectInfo UpdateSubjectAsJson(
            String subjectid,
            SubjectInfo subjectInfo)
        {
            return UpdateSubject(subjectid, subjectInfo);
        }

        /// <summary>
        /// The id from the argument overrides the one in the body, and the client id is replaced
        /// with the current user's. A stale RowVersion gets a conflict status and returns the
        /// stored subject; otherwise the name, attributes and snapshots are applied and saved
        /// optimistically.
        /// </summary>
        public SubjectInfo UpdateSubject(
            String subjectid,
            SubjectInfo subjectInfo)
        {
            subjectInfo.ClientId = Utilities.CurrentUser.CurrentClientId;
            subjectInfo.SubjectId = subjectid;

            if (String.IsNullOrWhiteSpace(subjectInfo.SubjectId))
            {
                WebUtils.SetResponseInvalid("Invalid subject ID specified.");
                return null;
            }

            if (_serviceConfig.MemoryCache)
                RecordCache.Init(_db);          // [MC]

            SubjectInfo theSubject = null;

            try
            {
                using (DataStoreEntities context = _db.CreateEFContext(true))
                {
                    using (System.Transactions.TransactionScope scope = new TransactionScope())
                    {
                        try
                        {
                            var subject = (from x in context.Subjects where x.SubjectId == subjectInfo.SubjectId select x).FirstOrDefault();
                            if (subject == null)
                            {
                                WebUtils.SetResponseInvalid("Specified subject ID not found.");
                                return null;
                            }

                            // When the stored RowVersion differs from the one the client sent, the
                            // current server copy is returned alongside the conflict status, so
                            // the caller receives fresh data instead of null.
                            if (!context.CheckRowVersion(subject, "RowVersion", subjectInfo.RowVersion))
                            {
                                WebUtils.SetResponseConflicted("The specified subject has already been modified by another user.");
                                return subject.CreateSubjectInfo(null, null);
                            }

                            //
                            // Compare with old data
                            //
                            var auditMsg = new List<String>();
                            // The stored name is passed through Encryptor.Unscramble before
                            // comparison whatever EncryptData is set to; the result only decides
                            // whether a Name audit line is added.
                            bool isNameSame = Encryptor.Unscramble(subject.Name) == subjectInfo.Name;

                            // Name is always overwritten and RowVersion always bumped, so every
                            // accepted update yields a new version even when nothing else changed.
                            subject.Name = _serviceConfig.EncryptData ? Encryptor.Scramble(subjectInfo.Name) : subjectInfo.Name;
                            subject.RowVersion = DateTime.UtcNow.Ticks;

                            //
                            // Save audit info till a bit later - just to be safe as we don't want audits if we fail at the 
                            // save changes step
                            //
                            if (!isNameSame)
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Name", "modified"));

                            //
                            // Update HR and breathing rate thresholds
                            //
                            if (subject.SetCurrentMappedAttribute(HeartRateAlertHighThreshold, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR High Alert Threshold", "modified"));
                            if (subject.SetCurrentMappedAttribute(HeartRateAlertLowThreshold, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR Low Alert Threshold", "modified"));
                            if (subject.SetCurrentMappedAttribute(RespRateAlertHighThreshold, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "BR High Alert Threshold", "modified"));
                            if (subject.SetCurrentMappedAttribute(RespRateAlertLowThreshold, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "BR Low Alert Threshold", "modified"));
                            if (subject.SetCurrentMappedAttribute(HeartRateMax, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR Max", "modified"));
                            if (subject.SetCurrentMappedAttribute(HeartRateResting, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR Resting", "modified"));
                            if (subject.SetCurrentMappedAttribute(WeightInKilograms, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Weight", "modified"));
                            if (subject.SetCurrentMappedAttribute(HeightInMetres, subjectInfo, false))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Height", "modified"));
                            // special treatment for gender as it uses 'IsMale' attrib which is encrypted
                            if (subject.SetCurrentMappedAttribute(MaleGender, subjectInfo, _serviceConfig.EncryptData))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Gender", "modified"));
                            if (subject.SetCurrentMappedAttribute(DateOfBirth, subjectInfo, _serviceConfig.EncryptData))
                                auditMsg.Add(CreateAttributeChangeMessage("{SID}", "D.O.B.", "modified"));

                            //
                            // Update all snapshot records that mapped to SD2 'special attributes'
                            //
                            if (subjectInfo.Snapshots != null)
                            {
                                foreach (var s in subjectInfo.Snapshots)
                                {
                                    if (subject.SetSnapshotMappedAttribute(HeartRateMax, s))
                                        auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR Max", "modified", (DateTime)s.SnapshotDate));
                                    if (subject.SetSnapshotMappedAttribute(HeartRateResting, s))
                                        auditMsg.Add(CreateAttributeChangeMessage("{SID}", "HR Resting", "modified", (DateTime)s.SnapshotDate));
                                    if (subject.SetSnapshotMappedAttribute(WeightInKilograms, s))
                                        auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Weight", "modified", (DateTime)s.SnapshotDate));
                                    if (subject.SetSnapshotMappedAttribute(HeightInMetres, s))
                                        auditMsg.Add(CreateAttributeChangeMessage("{SID}", "Height", "modified", (DateTime)s.SnapshotDate));
                                }

                                //
                                // Delete snapshot attributes as necessary
                                //
                                var detected = new List<DateTime>();
                                // Stored dated attributes whose date is absent from the request
                                // are removed from the collection and marked deleted. The query is
                                // copied with ToList because the collection is modified inside the
                                // loop, and detected limits the audit to one line per date.
                                foreach (var s in subject.SubjectAttributes.Where(x => x.SnapshotDate != null).ToList())
                                {
                                    if (subjectInfo.Snapshots.Count(x => x.SnapshotDate == s.SnapshotDate) < 1)
                                    {
                                        subject.SubjectAttributes.Remove(s);
                                        context.DeleteObject(s);

                                        if (!detected.Contains((DateTime)s.SnapshotDate))
                                        {
                                            detected.Add((DateTime)s.SnapshotDate);
                                            auditMsg.Add("Subject {SID} all snapshot attributes for " + ((DateTime)s.SnapshotDate).ToShortDateString() + " have been deleted.");
                                        }
                                    }
                                }
                            }

                            // The audit lines are written only when SaveChangesOptimistically
                            // returns true; building the reply, refreshing the cache and
                            // completing the scope happen either way.
                            bool isSuccess = context.SaveChangesOptimistically("The specified subject could not be updated as it has already been modified by another user.");
                            theSubject = subject.CreateSubjectInfo(null, null);

                            //
                            // Log an audit
                            // 
                            if (isSuccess)
                            {
                                foreach (var msg in auditMsg)
                                    ServiceCore.LogOutput(msg.Replace("{SID}", theSubject.SubjectId));
                            }

                            if (_serviceConfig.MemoryCache)
                                RecordCache.Insert(theSubject);                                 // [MC] Update the cache with the item...

                            scope.Complete();
                        }
                        catch (Exception ex)
                        {
                            WebUtils.SetResponseError(ex.Message);
                            return null;
                        }
                    }
                }
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
                return null;
            }

            if (theSubject != null)
            {
                Console.WriteLine("UpdateSubject() returned 1 record for subject ID '" + theSubject.SubjectId + "'");
                return theSubject;
            }
            else
            {
                WebUtils.SetResponseInvalid("Sensor specified was not found in any subject asssociation.");
                return null;
            }

        }

        public void DeleteAssociationAsJson(
            String manifestid)
        {
            DeleteAssociation(manifestid);
        }

        /// <summary>
        /// Parses the manifest id as Int64, loads that allocation with its subject, bumps the
        /// subject's RowVersion, deletes the allocation and saves inside a TransactionScope, then
        /// refreshes the subject in the cache.
        /// </summary>
        public void DeleteAssociation(
            String manifestid)
        {
            if (_serviceConfig.MemoryCache)
                RecordCache.Init(_db);          // [MC]

            long manifestId = 0;
            if (!Int64.TryParse(manifestid, out manifestId))
            {
                WebUtils.SetResponseInvalid("Invalid manifest ID specified.");
                return;
            }

            try
            {
                using (DataStoreEntities context = _db.CreateEFContext(true))
                {
                    using (System.Transactions.TransactionScope scope = new TransactionScope())
                    {
                        try
                        {
                            // Include("Subject") loads the owning subject in the same query, so
                            // its version can be bumped and it can be re-cached after the
                            // allocation is gone.
                            var allocation = (from x in context.SensorAllocations.Include("Subject") where x.Id == manifestId select x).FirstOrDefault();
                            if (allocation == null)
                            {
                                WebUtils.SetResponseInvalid("Specified manifest ID not found.");
                                return;
                            }

                            var subject = allocation.Subject;

                            // The subject's version changes before the delete, so delta polls
                            // report the subject as updated once the allocation disappears.
                            subject.RowVersion = DateTime.UtcNow.Ticks;
                            context.DeleteObject(allocation);
                            context.SaveChanges();

                            if (_serviceConfig.MemoryCache)
                                RecordCache.Insert(subject.CreateSubjectInfo(null, null));      // [MC]

                            Console.WriteLine("DeleteAssociation() Manifest-ID '" + manifestid + "' succeeded.");

                            scope.Complete();
                        }
                        catch (Exception ex)
                        {
                            WebUtils.SetResponseError(ex.Message);
                            return;
                        }
                    }
                }
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
            }
        }

        public void DeleteSubjectAsJson(
            String subjectid)
        {
            DeleteSubject(subjectid);
        }

        /// <summary>
        /// Deletes the subject together with its attributes and allocations in one SaveChanges,
        /// without a TransactionScope, then drops it from the cache and logs an audit line. Success
        /// sets no response status.
        /// </summary>
        public void DeleteSubject(
            String subjectid)
        {
            if (String.IsNullOrWhiteSpace(subjectid))
            {
                WebUtils.SetResponseInvalid("Invalid subject ID specified.");
                return;
            }

            if (_serviceConfig.MemoryCache)
                RecordCache.Init(_db);          // [MC]

            try
            {
                using (DataStoreEntities context = _db.CreateEFContext(true))
                {
                    try
                    {
                        var subject = (from x in context.Subjects where x.SubjectId == subjectid select x).FirstOrDefault();
                        if (subject == null)
                        {
                            WebUtils.SetResponseInvalid("Specified subject ID not found.");
                            return;
                        }

                        // ToList takes a copy so the set can be deleted from while iterating, and
                        // the collection is cleared afterwards.
                        foreach (var s in subject.SubjectAttributes.ToList<SubjectAttribute>())
                            context.DeleteObject(s);                // delete attribs manually

                        subject.SubjectAttributes.Clear();

                        foreach (var s in subject.SensorAllocations.ToList<SensorAllocation>())
                            context.DeleteObject(s);                // delete sensor allocs manually

                        subject.SensorAllocations.Clear();

                        context.DeleteObject(subject);

                        context.SaveChanges();

                        // subject.SubjectId is still readable after the delete because the entity
                        // object remains in memory.
                        if (_serviceConfig.MemoryCache)
                            RecordCache.Remove(subject.SubjectId);                              // [MC]

                        //
                        // Log an audit
                        // 
                        ServiceCore.LogOutput("Subject record '" + subject.SubjectId + "' has been deleted.");

                    }
                    catch (Exception ex)
                    {
                        WebUtils.SetResponseError(ex.Message);
                        return;
                    }
                }
            }
            catch (BadClientException)
            {
                WebUtils.SetResponseInvalid("Client not found.");
            }
        }
    }
}
