/*
 * Event data for a connected sensor, carrying its SensorInfo.
 */
namespace EDNLibrary
{
    using System;

    public class EDNSensorConnectedEventArgs : EventArgs
    {
        public SensorInfo Info { get; set; }
    }
}
