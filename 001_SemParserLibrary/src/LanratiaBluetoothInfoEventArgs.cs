namespace EDNLibrary
{
    using System;

    /// <summary>
    /// A Bluetooth sensor that a search found.
    /// </summary>
    public class LanratiaBluetoothInfoEventArgs : EventArgs
    {
        public LanratiaBluetoothSensorInfo Info { get; set; }
    }
}
