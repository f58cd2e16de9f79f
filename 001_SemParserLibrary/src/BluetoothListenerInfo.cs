namespace EDNLibrary
{
    /// <summary>
    /// The node's listener for sensors paired with the operating system's Bluetooth stack. A section
    /// of EDNPhysiStream.config.
    /// </summary>
    public class BluetoothListenerInfo
    {
        public bool Enabled { get; set; }

        public override string ToString()
        {
            return "Bluetooth listener " + (this.Enabled ? "enabled" : "disabled");
        }
    }
}
