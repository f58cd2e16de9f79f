namespace EDNLibrary
{
    using System;

    /// <summary>
    /// Data a node sent for one of its sensors: Count bytes of Data from Offset.
    /// </summary>
    public class EDNSensorDataReceivedEventArgs : EventArgs
    {
        public SensorInfo SensorInfo { get; set; }

        public byte[] Data { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }
    }
}
