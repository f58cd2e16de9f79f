/*
 * Listens on one address and port and turns each accepted TcpClient into a stream connection, kept
 * in a list capped at maxConnections. The connections list is also the lock for the listener
 * field, so Start, Stop and the accept loop do not race on either. Each listener gets its own
 * accept thread, which ends when that listener is stopped. A connection's Closed handler drops it
 * from the list and reports its address AVAILABLE.
 */
namespace SemParserLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Takes sensors that connect to the node's sensor TCP port, up to a number of connections.
    /// </summary>
    public class SemTcpConnectionManager : SemConnectionManager
    {
        private readonly List<SemStreamConnection> connections = new List<SemStreamConnection>();

        private string address;

        private int port;

        private int maxConnections;

        /// <summary>
        /// Null while not listening; Start and Stop set and clear it under the lock on connections.
        /// </summary>
        private TcpListener listener;

        public SemTcpConnectionManager(string address, int port, int maxConnections)
        {
            // Only stores the settings; nothing listens until Start is called.
            this.ResetTcpServer(address, port, maxConnections);
        }

        /// <summary>
        /// Sets where the next Start listens.
        /// </summary>
        public void ResetTcpServer(string address, int port, int maxConnections)
        {
            // A running listener keeps its old endpoint; the new values take effect after Stop and
            // the next Start.
            this.address = address;
            this.port = port;
            this.maxConnections = maxConnections;
        }

        /// <summary>
        /// Starts listening; the connections it takes are announced through ConnectionAdded.
        /// </summary>
        public override void Start()
        {
            lock (this.connections)
            {
                // A second Start while already listening does nothing.
                if (this.listener != null)
                {
                    return;
                }

                IPAddress bind;
                if (!IPAddress.TryParse(this.address, out bind))
                {
                    // A host name is resolved and its first IPv4 address is used; First throws
                    // InvalidOperationException when there is none, and Start then fails with
                    // listener still null.
                    bind = Dns.GetHostAddresses(this.address).First(candidate => candidate.AddressFamily == AddressFamily.InterNetwork);
                }

                TcpListener started = new TcpListener(bind, this.port);
                started.Start();
                this.listener = started;
                this.Log("Listening on " + started.LocalEndpoint);
                // The thread gets this listener, not the field, so after Stop and a new Start the
                // old thread ends on its own stopped listener.
                new Thread(() => this.Accept(started)) { IsBackground = true, Name = "Sensor TCP listener" }.Start();
            }
        }

        /// <summary>
        /// Stops listening; connected sensors stay.
        /// </summary>
        public void Stop()
        {
            lock (this.connections)
            {
                if (this.listener != null)
                {
                    // Stopping makes the blocked AcceptTcpClient throw, which ends the accept
                    // thread; open connections are left alone.
                    this.listener.Stop();
                    this.listener = null;
                    this.Log("Stopped listening");
                }
            }
        }

        /// <summary>
        /// Stops listening and closes every connection.
        /// </summary>
        public override void Terminate()
        {
            // Stops first, so no connection is added while the list is copied and closed.
            this.Stop();
            List<SemStreamConnection> open;
            lock (this.connections)
            {
                // A copy, since each Close runs the Closed handler that removes the connection
                // from the list.
                open = this.connections.ToList();
            }

            open.ForEach(connection => connection.Close());
        }

        public override void UpdateDiagnosticStatus()
        {
            lock (this.connections)
            {
                foreach (SemStreamConnection connection in this.connections)
                {
                    // Only live connections are reported; each closed one already reported
                    // AVAILABLE from its Closed handler.
                    this.FireStatusEvent(SemConnectionDiagnosticResolvers.ConnectionStatusPropertyName, connection.Address, SemConnectionDiagnosticsStatus.IN_USE);
                }
            }
        }

        private void Accept(TcpListener from)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Throws once this listener is stopped, which ends the thread.
                    client = from.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                string remote = client.Client.RemoteEndPoint.ToString();
                SemStreamConnection connection = new SemStreamConnection(client.GetStream(), client, "WIRE/IWRAP " + remote, remote);
                lock (this.connections)
                {
                    // Example: with maxConnections 2 and two open, a third client is closed at
                    // once and the loop waits for the next; its connection object is dropped
                    // without being announced.
                    if (this.connections.Count >= this.maxConnections)
                    {
                        this.Log("Refused " + remote + ": " + this.maxConnections + " connections are open");
                        client.Close();
                        continue;
                    }

                    this.connections.Add(connection);
                }

                // Frees the connection's slot under maxConnections, then reports its address
                // AVAILABLE and raises ConnectionRemoved.
                connection.Closed += (sender, e) =>
                {
                    lock (this.connections)
                    {
                        this.connections.Remove(connection);
                    }

                    this.FireStatusEvent(SemConnectionDiagnosticResolvers.ConnectionStatusPropertyName, remote, SemConnectionDiagnosticsStatus.AVAILABLE);
                    this.OnConnectionRemoved(new SemConnectionEventArgs { Connection = connection });
                };
                this.Log("Connection from " + remote);
                this.FireStatusEvent(SemConnectionDiagnosticResolvers.ConnectionStatusPropertyName, remote, SemConnectionDiagnosticsStatus.IN_USE);
                this.OnConnectionAdded(new SemConnectionEventArgs { Connection = connection });
            }
        }
    }
}
