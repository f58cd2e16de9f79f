using System;
using System.Runtime.Serialization;

namespace SMLibrary
{
    /// <summary>
    /// A sensor's association with a subject, from its inclusive start to its exclusive end (none
    /// while current).
    /// </summary>
    [DataContract]
    public class SensorAllocationInfo
    {
        [DataMember]
        public long ManifestId { get; set; }

        [DataMember]
        public string SensorNumber { get; set; }

        [DataMember]
        public string SubjectId { get; set; }

        [DataMember]
        public DateTime InclusiveStart { get; set; }

        [DataMember]
        public DateTime? ExclusiveEnd { get; set; }
    }
}
