namespace SemParserLibrary
{
    /// <summary>
    /// The state of a sensor's connection: connected once the sensor has told its serial number,
    /// idle when it has sent nothing for a while, disconnected when the connection is gone.
    /// </summary>
    public enum SemDeviceConnectionState
    {
        Disconnected,
        Connected,
        Idle
    }
}
