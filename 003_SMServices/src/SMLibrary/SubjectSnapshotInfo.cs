using System;
using System.Runtime.Serialization;

namespace SMLibrary
{
    /// <summary>
    /// A subject's variable attributes as they were from a date.
    /// </summary>
    [DataContract]
    public class SubjectSnapshotInfo : IVariableAttributes
    {
        [DataMember]
        public DateTime? SnapshotDate { get; set; }

        [DataMember]
        public float? MaxHR { get; set; }

        [DataMember]
        public float? RestingHR { get; set; }

        [DataMember]
        public float? WeightInKilograms { get; set; }

        [DataMember]
        public float? HeightInMetres { get; set; }
    }
}
