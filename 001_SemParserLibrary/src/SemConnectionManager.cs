namespace SemParserLibrary
{
    using System;
    using SemCoreDecoderIWrapExtension;

    /// <summary>
    /// Base of the connection managers: they start and stop their connections, report them to
    /// diagnostics and announce the connections they add and remove.
    /// </summary>
    public abstract class SemConnectionManager : ISemConnectionManager
    {
        /// <summary>
        /// Gets or sets where the manager's log lines go.
        /// </summary>
        public ISemCoreDecoderOutputLogging LogHandler { get; set; }

        public event EventHandler<SemConnectionDiagnosticsEventArgs> StatusUpdated;

        public event EventHandler<SemConnectionEventArgs> ConnectionAdded;

        public event EventHandler<SemConnectionEventArgs> ConnectionRemoved;

        public abstract void Start();

        public abstract void Terminate();

        /// <summary>
        /// Reports the status of every connection through StatusUpdated.
        /// </summary>
        public abstract void UpdateDiagnosticStatus();

        protected void FireStatusEvent(string propertyName, string key, SemConnectionDiagnosticsStatus status)
        {
            EventHandler<SemConnectionDiagnosticsEventArgs> handler = this.StatusUpdated;
            if (handler != null)
            {
                handler(this, new SemConnectionDiagnosticsEventArgs { PropertyName = propertyName, Key = key, Status = status });
            }
        }

        protected void Log(string message)
        {
            ISemCoreDecoderOutputLogging handler = this.LogHandler;
            if (handler != null)
            {
                handler.Log(this.GetType().Name + ": " + message);
            }
        }

        protected void OnConnectionAdded(SemConnectionEventArgs e)
        {
            EventHandler<SemConnectionEventArgs> handler = this.ConnectionAdded;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected void OnConnectionRemoved(SemConnectionEventArgs e)
        {
            EventHandler<SemConnectionEventArgs> handler = this.ConnectionRemoved;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
