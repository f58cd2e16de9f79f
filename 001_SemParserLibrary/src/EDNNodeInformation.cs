namespace EDNLibrary
{
    using System.ServiceModel;

    /// <summary>
    /// An EDN node as its discovery answer describes it, and the client's state towards it.
    /// </summary>
    public class EDNNodeInformation
    {
        public string Id { get; internal set; }

        public string Name { get; internal set; }

        public string NodeDomain { get; internal set; }

        /// <summary>
        /// Gets the address of the node's stream service.
        /// </summary>
        public string StreamUri { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the node is in this machine's EDN domain.
        /// </summary>
        public bool IsLocalDomain { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the node answered the last discovery.
        /// </summary>
        public bool OnLine { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the node takes connections from this machine: it allows
        /// remote connections, or this machine faces it locally.
        /// </summary>
        public bool NodeOpen { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether this client is registered with the node's stream service.
        /// </summary>
        public bool Connected { get; internal set; }

        /// <summary>
        /// Gets whether the node accepted this client's registration: null before any attempt.
        /// </summary>
        public bool? Enabled { get; internal set; }

        internal ISemEDNConnectionService Service { get; set; }

        internal ICommunicationObject Channel { get; set; }
    }
}
