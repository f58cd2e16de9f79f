/*
 * Plain data holders: SubjectInfoHeader pairs a subject id with a version number, and
 * SubjectInfoCacheItem keeps a list of such headers with an Updated timestamp, the list starting
 * empty.
 */
using System;
using System.Collections.Generic;

namespace SMServices
{
    public class SubjectInfoHeader
    {
        public string SubjectId;
        public long Version;

        public SubjectInfoHeader(string subjectId, long version)
        {
            SubjectId = subjectId;
            Version = version;
        }
    }

    public class SubjectInfoCacheItem
    {
        public DateTime Updated { get; set; }
        public List<SubjectInfoHeader> Items { get; set; }

        public SubjectInfoCacheItem()
        {
            Items = new List<SubjectInfoHeader>();
        }
    }
}
