/*
 * Translates between a Subject's key/value attribute rows and the typed SubjectInfo and
 * SubjectSnapshotInfo objects, and keeps sensor association lists current. A static constructor
 * fills four dictionaries keyed by attribute name: forward maps parse an unscrambled string into a
 * property, and reverse maps format a property back into a string. CreateSubjectInfo reads rows
 * through the forward maps, putting undated rows onto the subject and grouping dated rows into
 * per-date snapshots. SetCurrentMappedAttribute and SetSnapshotMappedAttribute write one key back
 * through the reverse maps. RefreshAssociations later prunes expired allocations from a built
 * SubjectInfo, and the Make* parsers and Cooerce formatters define the string forms that both
 * directions share.
 */
using SMLibrary;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SMServices
{
    public static class ServiceHelperExtensions
    {
        /// <summary>
        /// Forward maps take a key name to a setter that parses the string and assigns it. Variable
        /// keys target IVariableAttributes, so CreateSubjectInfo applies them to both the subject
        /// and each snapshot; static keys target SubjectInfo only.
        /// </summary>
        private static Dictionary<string, Action<IVariableAttributes, string>> _keyMapVariable = new Dictionary<string, Action<IVariableAttributes, string>>();
        private static Dictionary<string, Action<SubjectInfo, string>> _keyMapStatic = new Dictionary<string, Action<SubjectInfo, string>>();

        /// <summary>
        /// Reverse maps use the same key names and return null when the property is unset, which
        /// SetCurrentMappedAttribute turns into an empty string.
        /// </summary>
        private static Dictionary<string, Func<IVariableAttributes, string>> _keyReverseMapVariable = new Dictionary<string, Func<IVariableAttributes, string>>();
        private static Dictionary<string, Func<SubjectInfo, string>> _keyReverseMapStatic = new Dictionary<string, Func<SubjectInfo, string>>();

        /// <summary>
        /// A single static lock, so RefreshAssociations calls on different SubjectInfo objects also
        /// wait on each other.
        /// </summary>
        private static object _updateLockSync = new object();

        /// <summary>
        /// Each key is added to both the forward and the reverse map of the same kind;
        /// Dictionary.Add throws on a duplicate key, which would fail type initialization.
        /// </summary>
        static ServiceHelperExtensions()
        {
            _keyMapStatic.Add("HRHigh", (i, s) => { i.HeartRateAlertHighThreshold = s.MakeFloat(); });
            _keyReverseMapStatic.Add("HRHigh", i => { return Cooerce(i.HeartRateAlertHighThreshold); });

            _keyMapStatic.Add("HRLow", (i, s) => { i.HeartRateAlertLowThreshold = s.MakeFloat(); });
            _keyReverseMapStatic.Add("HRLow", i => { return Cooerce(i.HeartRateAlertLowThreshold); });

            _keyMapStatic.Add("BRHigh", (i, s) => { i.RespirationRateAlertHighThreshold = s.MakeFloat(); });
            _keyReverseMapStatic.Add("BRHigh", i => { return Cooerce(i.RespirationRateAlertHighThreshold); });

            _keyMapStatic.Add("BRLow", (i, s) => { i.RespirationRateAlertLowThreshold = s.MakeFloat(); });
            _keyReverseMapStatic.Add("BRLow", i => { return Cooerce(i.RespirationRateAlertLowThreshold); });

            _keyMapVariable.Add("HRMax", (i, s) => { i.MaxHR = s.MakeFloat(); });
            _keyReverseMapVariable.Add("HRMax", i => { return Cooerce(i.MaxHR); });

            _keyMapVariable.Add("HRRest", (i, s) => { i.RestingHR = s.MakeFloat(); });
            _keyReverseMapVariable.Add("HRRest", i => {return Cooerce( i.RestingHR);});

            _keyMapVariable.Add("WeightKG", (i, s) => { i.WeightInKilograms = s.MakeFloat(); });
            _keyReverseMapVariable.Add("WeightKG", i => { return Cooerce(i.WeightInKilograms); });

            _keyMapVariable.Add("HeightM", (i, s) => { i.HeightInMetres = s.MakeFloat(); });
            _keyReverseMapVariable.Add("HeightM", i => { return Cooerce(i.HeightInMetres); });

            _keyMapStatic.Add("IsMale", (i, s) => { i.MaleGender = s.MakeBoolean(); });
            _keyReverseMapStatic.Add("IsMale", i => { return Cooerce(i.MaleGender); });

            // DOB is written without time, giving 8 characters, which is the length MakeDate uses
            // to pick the yyyyMMdd format when reading it back.
            _keyMapStatic.Add("DOB", (i, s) => { i.DateOfBirth = s.MakeDate(); });
            _keyReverseMapStatic.Add("DOB", i => { return Cooerce(i.DateOfBirth, false); });
        }

        /// <summary>
        /// Uses ToString with the current culture, matching MakeFloat's culture-dependent TryParse
        /// when the value is read back under the same culture.
        /// </summary>
        private static string Cooerce<T>(T? value) where T : struct
        {
            if (value == null) { return null; }
            return value.Value.ToString();
        }

        /// <summary>
        /// Writes 0 or 1 rather than True/False; MakeBoolean reads these back through its integer
        /// fallback.
        /// </summary>
        private static string Cooerce(bool? value)
        {
            if (value == null) { return null; }
            if (value.Value == false) { return "0"; }
            return "1";
        }


        private static string Cooerce(DateTime? value,bool includeTime=true)
        {
            if (value == null) { return null; }

            if (includeTime == false)
            {
                return value.Value.ToString("yyyyMMdd");
            }

            return value.Value.ToString("yyyyMMddHHmmss");
        }


        /// <summary>
        /// Compares two sequences as multisets: the first pass counts each element and the second
        /// decrements, so order is ignored but repetition is not. For [a, a, b] against [b, a, a]
        /// every count ends at 0 and it returns true; for [a, b] against [a] the count for b stays
        /// at 1 and it returns false; an element absent from the first list returns false at once.
        /// </summary>
        public static bool ScrambledEquals<T>(IEnumerable<T> list1, IEnumerable<T> list2)
        {
            var cnt = new Dictionary<T, int>();
            foreach (T s in list1)
            {
                if (cnt.ContainsKey(s))
                {
                    cnt[s]++;
                }
                else
                {
                    cnt.Add(s, 1);
                }
            }
            foreach (T s in list2)
            {
                if (cnt.ContainsKey(s))
                {
                    cnt[s]--;
                }
                else
                {
                    return false;
                }
            }
            return cnt.Values.All(c => c == 0);
        }


        /// <summary>
        /// Drops allocations that have ended and rebuilds CurrentSensorAssociation from those that
        /// have started; returns true when either list changed, and false for a null target or no
        /// change.
        /// </summary>
        public static bool RefreshAssociations(this SubjectInfo target)
        {
            if (target == null) { return false; }

            lock (_updateLockSync)
            {

                var endAlloc = DateTime.UtcNow;

                bool isRemoved = false;

                if (target.AssociationInfo != null && target.AssociationInfo.Count > 0)
                {
                    // An allocation with a null ExclusiveEnd compares false here and is kept as
                    // open-ended.
                    isRemoved = target.AssociationInfo.RemoveAll((x) => x.ExclusiveEnd <= endAlloc) > 0;
                }

                if (target.CurrentSensorAssociation == null)
                {
                    target.CurrentSensorAssociation = new List<string>();
                }

                // The query is deferred, so it is enumerated once by ScrambledEquals and again by
                // AddRange; it reads AssociationInfo, not the list cleared below, so Clear does
                // not empty it.
                var updatedList = (target.AssociationInfo ?? new SensorAllocationInfoCollection()).Where(x => x.InclusiveStart <= endAlloc).Select(x => x.SensorNumber).Distinct();

                if (ScrambledEquals(updatedList, target.CurrentSensorAssociation))
                {
                    // The serials are the same, possibly in another order: keep the existing list
                    // and report only whether pruning removed anything.
                    return isRemoved;
                }

                target.CurrentSensorAssociation.Clear();
                target.CurrentSensorAssociation.AddRange(updatedList);
                return true;

            }
        }


        /// <summary>
        /// Creates subject information from a subject.
        /// </summary>
        /// <param name="targetSubject"></param>
        /// <returns></returns>
        public static SubjectInfo CreateSubjectInfo(this Subject targetSubject, DateTime? startAlloc = null, DateTime? endAlloc = null)
        {
            // With no arguments both bounds are the current UTC time; passing only startAlloc
            // makes the end bound equal to it.
            if (startAlloc == null) { startAlloc = DateTime.UtcNow; }
            if (endAlloc == null) { endAlloc = startAlloc; }

            // Keeps allocations still open or ending after endAlloc, with the newest start first.
            var sAlloc = targetSubject.SensorAllocations
                .Where((ts) => (ts.End == null || ts.End > endAlloc))
                .OrderByDescending((ts) => ts.Start)
                .Select((ts) => new { SensorSerial = ts.SensorSerial, Start = ts.Start, End = ts.End,Id=ts.Id})
                .ToList();

            var ret = new SubjectInfo()
            {
                ClientId = SMServices.Utilities.CurrentUser.CurrentClientId,
                Name = Encryptor.Unscramble(targetSubject.Name),
                SubjectId = targetSubject.SubjectId,
                RowVersion = targetSubject.RowVersion,

                AssociationInfo = new SensorAllocationInfoCollection(),
                CurrentSensorAssociation = new List<string>(),
                Snapshots = new List<SubjectSnapshotInfo>(),
            };

            if (sAlloc != null && sAlloc.Count > 0)
            {
                foreach (var item in sAlloc)
                {
                    // Start must be set, since Start.Value throws when it is null. Every kept
                    // allocation goes into AssociationInfo, but only one already started by
                    // startAlloc joins CurrentSensorAssociation, once per serial.
                    ret.AssociationInfo.Add(new SensorAllocationInfo {SubjectId=targetSubject.SubjectId, SensorNumber = item.SensorSerial, InclusiveStart = item.Start.Value, ExclusiveEnd = item.End, ManifestId=item.Id });
                    if (item.Start <= startAlloc && ret.CurrentSensorAssociation.Contains(item.SensorSerial) == false)
                    {
                        ret.CurrentSensorAssociation.Add(item.SensorSerial);
                    }
                }
            }

            var snapShotCache = new Dictionary<DateTime, SubjectSnapshotInfo>();

            // Values are unscrambled before parsing; keys missing from the maps are ignored.
            foreach (var attr in targetSubject.SubjectAttributes)
            {

                if (attr.SnapshotDate == null)
                {
                    // Undated rows set current values on the subject, with static keys taking
                    // precedence over variable ones.
                    if (_keyMapStatic.ContainsKey(attr.Key))
                    {
                        _keyMapStatic[attr.Key](ret, Encryptor.Unscramble(attr.Value));
                    }
                    else if (_keyMapVariable.ContainsKey(attr.Key))
                    {
                        _keyMapVariable[attr.Key](ret, Encryptor.Unscramble(attr.Value));
                    }
                    continue;
                }

                

                // The snapshot is created before the key is checked, so a date whose rows have
                // only static or unknown keys still yields a snapshot holding just its date.
                if (snapShotCache.ContainsKey(attr.SnapshotDate.Value) == false)
                {
                    snapShotCache[attr.SnapshotDate.Value] = new SubjectSnapshotInfo { SnapshotDate = attr.SnapshotDate.Value };
                }

                var snap = snapShotCache[attr.SnapshotDate.Value];
                if (_keyMapVariable.ContainsKey(attr.Key))
                {
                    _keyMapVariable[attr.Key](snap, Encryptor.Unscramble(attr.Value));
                }

            }

            // Snapshots follow the dictionary's enumeration order; no sort by date is applied.
            foreach (var kvp in snapShotCache)
            {
                ret.Snapshots.Add(kvp.Value);
            }

            return ret;
        }


        /// <summary>
        /// Writes one undated attribute from sourceSubject, returning true only if the row was
        /// added or its value changed.
        /// </summary>
        public static bool SetCurrentMappedAttribute(this Subject targetSubject, string keyName, SubjectInfo sourceSubject, bool encryptData = false)
        {
            if (sourceSubject == null) { return false; }

            // Pass 0 looks the key up in the static reverse map and pass 1 in the variable one. v
            // stays null only when that pass's map lacks the key, because an unset property is
            // coalesced to an empty string.
            for (int t = 0; t < 2; t++)
            {
                string v = null;
                if (t == 0 && _keyReverseMapStatic.ContainsKey(keyName))
                {
                    v = _keyReverseMapStatic[keyName](sourceSubject) ?? "";
                }
                else if (t == 1 && _keyReverseMapVariable.ContainsKey(keyName))
                {
                    v = _keyReverseMapVariable[keyName](sourceSubject) ?? "";
                }

                if (v != null)
                {

                    var sAttr = targetSubject.SubjectAttributes.FirstOrDefault(x => x.Key == keyName && x.SnapshotDate == null);

                    if (sAttr != null)
                    {
                        // The stored value is unscrambled before comparing, whatever encryptData
                        // is. A null property overwrites an existing row with an empty value,
                        // scrambled if encryptData is set.
                        if (Encryptor.Unscramble(sAttr.Value) == v) { return false; }
                        if (encryptData) { v = Encryptor.Scramble(v); }
                        sAttr.Value = v;
                    }
                    else
                    {
                        // A blank value never creates a new row.
                        if (string.IsNullOrWhiteSpace(v)) { return false; }
                        if (encryptData) { v = Encryptor.Scramble(v); }
                        targetSubject.SubjectAttributes.Add(new SubjectAttribute
                        {
                            Key = keyName,
                            Value = v,
                        });
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes one variable key for the snapshot's date; static keys return false.
        /// </summary>
        public static bool SetSnapshotMappedAttribute(this Subject targetSubject, string keyName, SubjectSnapshotInfo sourceSubject)
        {
            if (sourceSubject == null) { return false; }


            if (_keyReverseMapVariable.ContainsKey(keyName))
            {
                
                // Unlike SetCurrentMappedAttribute, v is not coalesced and is neither scrambled
                // nor unscrambled, so it is compared with and stored over the raw row value.
                var v =_keyReverseMapVariable[keyName](sourceSubject);

                var sAttr = targetSubject.SubjectAttributes.FirstOrDefault(x => x.Key == keyName && (x.SnapshotDate.HasValue && x.SnapshotDate.Value == sourceSubject.SnapshotDate));

                if (sAttr != null)
                {
                    if (sAttr.Value == v) { return false; }
                    sAttr.Value = v;
                }
                else
                {
                    // A null or blank value never creates a new row, but it does overwrite an
                    // existing row whose value differs.
                    if (string.IsNullOrWhiteSpace(v)) { return false; }
                    targetSubject.SubjectAttributes.Add(new SubjectAttribute
                    {
                        Key = keyName,
                        Value = v,
                        SnapshotDate = sourceSubject.SnapshotDate
                    });
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts string values to assigned types.
        /// </summary>
        /// <param name="s">A string value.</param>
        /// <returns>Returns the strongly typed value if possible. If the value cannot be typed it will return null.</returns>
        public static float? MakeFloat(this String s)
        {
            float i;

            // TryParse uses the current culture and returns false for null, so null or unparsable
            // input gives null; MakeDouble and MakeInteger follow the same pattern.
            if (float.TryParse(s, out i))
            {
                return i;
            }

            return null;
        }

        /// <summary>
        /// Converts string values to assigned types.
        /// </summary>
        /// <param name="s">A string value.</param>
        /// <returns>Returns the strongly typed value if possible. If the value cannot be typed it will return null.</returns>
        public static double? MakeDouble(this String s)
        {
            double i;

            if (double.TryParse(s, out i))
            {
                return i;
            }

            return null;
        }


        /// <summary>
        /// Converts string values to assigned types.
        /// </summary>
        /// <param name="s">A string value.</param>
        /// <returns>Returns the strongly typed value if possible. If the value cannot be typed it will return null.</returns>
        public static int? MakeInteger(this String s)
        {
            int i;

            if (int.TryParse(s, out i))
            {
                return i;
            }

            return null;
        }

        /// <summary>
        /// Converts string values to assigned types.
        /// </summary>
        /// <param name="s">A string value.</param>
        /// <returns>Returns the strongly typed value if possible. If the value cannot be typed it will return null.</returns>
        public static DateTime? MakeDate(this String s)
        {
            if (string.IsNullOrWhiteSpace(s) == false)
            {
                DateTime i;

                // An 8-character value is read as a date only; any other length is tried as
                // yyyyMMddHHmmss and fails unless it is exactly that 14-character form.
                var f = s.Length == 8 ? "yyyyMMdd" : "yyyyMMddHHmmss";

                // The text is taken as UTC and the result is returned with Kind Utc.
                if (DateTime.TryParseExact(s, f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out i))
                {
                    return i;
                }


            }

            return null;
        }

        /// <summary>
        /// Converts string values to assigned types.
        /// </summary>
        /// <param name="s">A string value.</param>
        /// <returns>Returns the strongly typed value if possible. If the value cannot be typed it will return null.</returns>
        public static bool? MakeBoolean(this String s)
        {
            bool i;

            // bool.TryParse accepts True or False in any case; otherwise an integer is accepted,
            // with 0 meaning false and any other value true, so the 0 and 1 written by Cooerce
            // round-trip.
            if (bool.TryParse(s, out i))
            {
                return i;
            }

            int? i2 = MakeInteger(s);
            if (i2 != null)
            {
                return i2 != 0;
            }

            return null;
        }

    }
}
