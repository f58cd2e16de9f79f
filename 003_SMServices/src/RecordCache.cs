using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SMLibrary;
using System.IO.Compression;
using System.Transactions;
namespace SMServices
{
    public class RecordCacheItem
    {
        public int ClientId
        { get; set; }

        public bool Initialized
        { get; set; }      
    }

    /// <summary>
    /// Caches SubjectInfo records per client, keyed by SubjectId. The client is read from the
    /// current user on every call, and every dictionary access holds _lockSync.
    /// </summary>
    public static class RecordCache
    {
        private static Dictionary<int, Dictionary<string, SubjectInfo>> _cache;

        private static object _lockSync;
       
        //all cache data objects are isolated by client via dictionary bucketing
        static RecordCache() 
        {
            _lockSync = new object();
            _cache = new Dictionary<int, Dictionary<string, SubjectInfo>>();      
        }

        /// <summary>
        /// Clears the active record cache for the current user's associated client.
        /// </summary>
        public static void Clear()
        {
            lock (_lockSync)
            {
                var clientId = Utilities.CurrentUser.CurrentClientId;

                // Dropping the bucket lets the next Init load the client's subjects again
                _cache.Remove(clientId);
            }
        }

        /// <summary>
        /// Initialize the record cache if it has not previously been set.
        /// Only the first request to this method will build a full cache from the EF subjects.
        /// </summary>
        public static bool Init(IDatabaseLayer dal)
        {
            try
            {
                var clientId = Utilities.CurrentUser.CurrentClientId;

                lock (_lockSync)
                {
                    // An existing bucket, including one created by Insert or left empty, makes
                    // Init return false without reading the store.
                    if (_cache.ContainsKey(clientId))
                    {
                        //save the cost of a roundtrip. no chance of invalidating assignments here
                        return false;
                    }

                    // The store query runs inside the lock, so calls for every client wait until
                    // it finishes.
                    var subjects = new Dictionary<string, SubjectInfo>();

                    //first establish the complete list of subjects.
                    using (var dbContext = dal.CreateEFContext(true))
                    {
                        foreach (var subject in dbContext.Subjects)
                        {
                            // The indexer is used, so a duplicate SubjectId keeps the last subject
                            // read instead of throwing.
                            subjects[subject.SubjectId] = subject.CreateSubjectInfo();
                        }       
                    }              

                    // Registered only once loaded, so a failed load is tried again by the next Init
                    _cache.Add(clientId, subjects);
                }

                return true;
            }
            catch
            {
            }

            // Failures also return false, so callers cannot tell an error from an already-loaded
            // bucket.
            return false;
        }


        /// <summary>
        /// Get the pointer to the record collection.
        /// </summary>
        public static SubjectInfoCollection Collection()
        {
            try
            {
                var clientId = Utilities.CurrentUser.CurrentClientId;

                lock (_lockSync)
                {
                    if (_cache.ContainsKey(clientId))
                    {
                        // Built under the lock from the bucket's current entries, so later inserts
                        // or removals do not change its membership.
                        var collection = new SubjectInfoCollection();

                        foreach (var kv in _cache[clientId])
                        {
                            collection.Add(kv.Value);
                        }

                        return collection;
                    }                   
                }
            }
            catch
            {
            }

            // Returns null when the client has no bucket (Init never ran, or Clear dropped it) or
            // on any error.
            return null;
        }

        /// <summary>
        /// Returns the indicated record from the cache if present for the current client. Null otherwise.
        /// </summary>
        public static SubjectInfo Lookup(string subjectId)
        {
            try
            {
                var clientId = Utilities.CurrentUser.CurrentClientId;

                lock (_lockSync)
                {
                    if (_cache.ContainsKey(clientId) && _cache[clientId].ContainsKey(subjectId))
                    {
                        var record=_cache[clientId][subjectId];

                        if (record != null)
                        {
                            // Runs while the lock is held, on the same instance that stays in the
                            // cache.
                            record.RefreshAssociations();
                        }

                        return record;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Inserts or updates an indicated SubjectInfo record to the current users client. All subjects are client-fenced.
        /// </summary>
        public static bool Insert(SubjectInfo record)
        {
            // Thrown outside the try, so bad input surfaces as ArgumentException instead of false.
            // A RowVersion of 0 is rejected.
            if (record == null || string.IsNullOrWhiteSpace(record.SubjectId) || record.RowVersion==0)
            {
                throw new ArgumentException();
            }

            try
            {
                var clientId = Utilities.CurrentUser.CurrentClientId;

                lock (_lockSync)
                {
                    if (!_cache.ContainsKey(clientId))
                    {
                        _cache.Add(clientId, new Dictionary<string, SubjectInfo>());
                    }

                    // Replaces any record already held for this SubjectId.
                    _cache[clientId][record.SubjectId] = record;
                }

                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Removes the active cached record for the indicated subjectId for the current client. 
        /// </summary>
        public static bool Remove(string subjectId)
        {
            // Thrown before the try, so the catch below never swallows it.
            if (string.IsNullOrWhiteSpace(subjectId))
            {
                throw new ArgumentException();
            }

            try
            {
                lock (_lockSync)
                {
                    var clientId = Utilities.CurrentUser.CurrentClientId;

                    if (_cache.ContainsKey(clientId))
                    {
                        // Removing an absent id is a no-op and still returns true.
                        _cache[clientId].Remove(subjectId);
                    }
                }

                return true;
            }
            catch
            {
            }

            return false;
        }
    }
}
