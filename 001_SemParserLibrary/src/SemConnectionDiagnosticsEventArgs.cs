namespace SemParserLibrary
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// One diagnostics report of a connection manager: a property of one connection and its status.
    /// Sent to diagnostics clients, so it is a data contract.
    /// </summary>
    [DataContract]
    public class SemConnectionDiagnosticsEventArgs : EventArgs
    {
        [DataMember]
        public string PropertyName { get; set; }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public SemConnectionDiagnosticsStatus Status { get; set; }
    }
}
