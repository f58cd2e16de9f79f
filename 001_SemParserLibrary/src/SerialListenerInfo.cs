namespace EDNLibrary
{
    using System.Collections.Generic;

    /// <summary>
    /// A serial port listener of the node (serial ports, and iWRAP modules): which connections it
    /// takes, how often it polls its ports and which ports it accepts or rejects. A section of
    /// EDNPhysiStream.config.
    /// </summary>
    public class SerialListenerInfo
    {
        public SerialListenerInfo()
        {
            this.AcceptedPorts = new List<string>();
            this.RejectedPorts = new List<string>();
        }

        public SerialListenerInfo(bool enabled, bool allowBluetoothConnections, bool allowBlueoneBTConnections, bool allowWiredConnections, int pollTime, int pollRetryFrequency, List<string> acceptedPorts, List<string> rejectedPorts)
        {
            this.Enabled = enabled;
            this.AllowBluetoothConnections = allowBluetoothConnections;
            this.AllowBlueoneBTConnections = allowBlueoneBTConnections;
            this.AllowWiredConnections = allowWiredConnections;
            this.PollTime = pollTime;
            this.PollRetryFrequency = pollRetryFrequency;
            this.AcceptedPorts = acceptedPorts;
            this.RejectedPorts = rejectedPorts;
        }

        public bool Enabled { get; set; }

        public bool AllowBluetoothConnections { get; set; }

        public bool AllowBlueoneBTConnections { get; set; }

        public bool AllowWiredConnections { get; set; }

        /// <summary>
        /// Gets or sets the milliseconds between polls of the ports.
        /// </summary>
        public int PollTime { get; set; }

        /// <summary>
        /// Gets or sets the milliseconds before a port that failed is polled again.
        /// </summary>
        public int PollRetryFrequency { get; set; }

        public List<string> AcceptedPorts { get; set; }

        public List<string> RejectedPorts { get; set; }

        public override string ToString()
        {
            return "Serial listener " + (this.Enabled ? "enabled" : "disabled") + ", poll " + this.PollTime + "ms, retry " + this.PollRetryFrequency + "ms, accepted ["
                + string.Join(" ", this.AcceptedPorts) + "], rejected [" + string.Join(" ", this.RejectedPorts) + "]";
        }
    }
}
