namespace EDNLibrary
{
    using System.Collections.Generic;

    /// <summary>
    /// The node's own settings: who it is, its discovery ports, its stream endpoint and how it
    /// treats clients and sensors. A section of EDNPhysiStream.config.
    /// </summary>
    public class EDNAdminInfo
    {
        public EDNAdminInfo()
        {
            this.DiscoveryBroadcastPort = 9060;
            this.DiscoveryResponsePort = 9061;
            this.AcceptedSensors = new List<string>();
            this.RejectedSensors = new List<string>();
        }

        public string Id { get; set; }

        public string FriendlyName { get; set; }

        public string NodeDomain { get; set; }

        public bool AllowRemoteConnections { get; set; }

        public int DiscoveryBroadcastPort { get; set; }

        public int DiscoveryResponsePort { get; set; }

        public string TcpAddress { get; set; }

        public int TcpPort { get; set; }

        /// <summary>
        /// Gets or sets the port the stream endpoint took when TcpPort was in use; 0 when none.
        /// </summary>
        public int TemporaryTcpPort { get; set; }

        public int MaxConnections { get; set; }

        public string ConnectionKey { get; set; }

        /// <summary>
        /// Gets or sets the seconds without a client after which the node goes idle.
        /// </summary>
        public int IdleTimeOut { get; set; }

        public bool IdleOnStartUp { get; set; }

        public bool PreCacheResponses { get; set; }

        public bool EnableFrameCompression { get; set; }

        public List<string> AcceptedSensors { get; set; }

        public List<string> RejectedSensors { get; set; }

        public override string ToString()
        {
            return "Node " + this.Id + " (" + this.FriendlyName + "), domain " + this.NodeDomain + ", discovery " + this.DiscoveryBroadcastPort + "/" + this.DiscoveryResponsePort
                + ", stream " + this.TcpAddress + ":" + this.TcpPort + ", remote " + this.AllowRemoteConnections + ", idle time-out " + this.IdleTimeOut + "s";
        }
    }
}
