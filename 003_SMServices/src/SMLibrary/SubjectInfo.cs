using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SMLibrary
{
    /// <summary>
    /// A subject: who it is, its alert thresholds and attributes, and its sensor associations.
    /// </summary>
    [DataContract]
    public class SubjectInfo : IVariableAttributes
    {
        [DataMember]
        public int ClientId { get; set; }

        [DataMember]
        public string SubjectId { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the version of the stored record an update is based on
        /// </summary>
        [DataMember]
        public long? RowVersion { get; set; }

        [DataMember]
        public SensorAllocationInfoCollection AssociationInfo { get; set; }

        [DataMember]
        public List<string> CurrentSensorAssociation { get; set; }

        [DataMember]
        public List<SubjectSnapshotInfo> Snapshots { get; set; }

        [DataMember]
        public float? HeartRateAlertHighThreshold { get; set; }

        [DataMember]
        public float? HeartRateAlertLowThreshold { get; set; }

        [DataMember]
        public float? RespirationRateAlertHighThreshold { get; set; }

        [DataMember]
        public float? RespirationRateAlertLowThreshold { get; set; }

        [DataMember]
        public float? MaxHR { get; set; }

        [DataMember]
        public float? RestingHR { get; set; }

        [DataMember]
        public float? WeightInKilograms { get; set; }

        [DataMember]
        public float? HeightInMetres { get; set; }

        [DataMember]
        public bool? MaleGender { get; set; }

        [DataMember]
        public DateTime? DateOfBirth { get; set; }
    }
}
