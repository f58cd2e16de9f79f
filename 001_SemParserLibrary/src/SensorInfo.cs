namespace EDNLibrary
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Identifies a sensor to the node's clients: its id and the hub it is connected through.
    /// </summary>
    [DataContract]
    public class SensorInfo
    {
        [DataMember]
        public string SensorId { get; set; }

        [DataMember]
        public string HubId { get; set; }
    }
}
