/*
 * Holds the sensor TCP listener settings that EDNConfigurationUtility reads and writes as the
 * AccessServerListener section, and renders them as one line for display.
 */
namespace EDNLibrary
{
    /// <summary>
    /// The node's sensor TCP listener. A section of EDNPhysiStream.config.
    /// </summary>
    public class AccessServerListenerInfo
    {
        public bool Enabled { get; set; }

        public string TcpAddress { get; set; }

        public int TcpPort { get; set; }

        public int MaxConnections { get; set; }

        public override string ToString()
        {
            return "Sensor TCP listener " + (this.Enabled ? "enabled" : "disabled") + " on " + this.TcpAddress + ":" + this.TcpPort + ", up to " + this.MaxConnections + " connections";
        }
    }
}
