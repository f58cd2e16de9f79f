/*
 * Event data for a disconnected sensor, carrying only its id.
 */
namespace EDNLibrary
{
    using System;

    public class EDNSensorDisconnectedEventArgs : EventArgs
    {
        public string SensorId { get; set; }
    }
}
