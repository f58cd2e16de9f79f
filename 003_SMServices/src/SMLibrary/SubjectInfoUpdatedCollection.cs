using System;
using System.Runtime.Serialization;

namespace SMLibrary
{
    /// <summary>
    /// The answer to a change poll: the subjects created, updated and deleted since the poll that
    /// gave the correlation key.
    /// </summary>
    [DataContract]
    public class SubjectInfoUpdatedCollection
    {
        [DataMember]
        public string CorrelationKey { get; set; }

        [DataMember]
        public SubjectInfoCollection NewItems { get; set; }

        [DataMember]
        public SubjectInfoCollection UpdatedItems { get; set; }

        [DataMember]
        public SubjectInfoCollection DeletedItems { get; set; }

        [DataMember]
        public SubjectInfoUpdatedStatus Flags { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }
    }
}
