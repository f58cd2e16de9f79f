namespace EDNLibrary
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A Bluetooth sensor configured for the node (an entry of EDNBTConnections.json). The
    /// address is written in brackets, as "(00:07:80:4B:2C:1D)".
    /// </summary>
    [DataContract]
    public class LanratiaBluetoothSensorInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        public string AddressNoBrackets
        {
            get { return this.Address == null ? null : this.Address.Trim('(', ')'); }
        }
    }
}
