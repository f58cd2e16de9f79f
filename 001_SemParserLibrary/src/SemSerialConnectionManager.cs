/*
 * Keeps one stream connection per serial port in AcceptedPorts minus RejectedPorts, opened by a
 * one-shot timer callback that re-arms itself after each pass. The open and failed dictionaries
 * and the timer field are all guarded by locking open. Poll and OpenPort run under that lock, and
 * each connection's Closed handler takes it to drop its port, so the next poll opens that port
 * again. Start begins the polling; Terminate ends it before closing the connections outside the
 * lock.
 */
namespace SemParserLibrary
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Opens the accepted serial ports that are not rejected, polling every PollFrequency
    /// milliseconds; a port that failed to open is tried again after PollRetryFrequency milliseconds.
    /// </summary>
    public class SemSerialConnectionManager : SemConnectionManager
    {
        /// <summary>
        /// Maps a port name to its live connection; a port found here is skipped by Poll and
        /// reported IN_USE.
        /// </summary>
        private readonly Dictionary<string, SemStreamConnection> open = new Dictionary<string, SemStreamConnection>();

        /// <summary>
        /// Maps a port name to the UTC time its last open attempt failed; the entry is removed when
        /// an open succeeds.
        /// </summary>
        private readonly Dictionary<string, DateTime> failed = new Dictionary<string, DateTime>();

        private Timer pollTimer;

        public SemSerialConnectionManager(int pollTime, SerialConnectionType acceptedConnectionTypes, SemConnectionAcceptancePolicy acceptancePolicy)
        {
            // PollRetryFrequency is not set here, so it stays 0 until assigned, and a failed port
            // is then tried again on the very next poll.
            this.PollFrequency = pollTime;
            this.AcceptedConnectionTypes = acceptedConnectionTypes;
            this.AcceptancePolicy = acceptancePolicy;
            this.AcceptedPorts = new List<string>();
            this.RejectedPorts = new List<string>();
        }

        public int PollFrequency { get; set; }

        public int PollRetryFrequency { get; set; }

        public List<string> AcceptedPorts { get; private set; }

        public List<string> RejectedPorts { get; private set; }

        public SerialConnectionType AcceptedConnectionTypes { get; set; }

        public SemConnectionAcceptancePolicy AcceptancePolicy { get; private set; }

        public override void Start()
        {
            lock (this.open)
            {
                if (this.pollTimer == null)
                {
                    // Due time 0 runs the first poll at once. The infinite period makes the timer
                    // fire only once, and Poll re-arms it, so two polls never overlap.
                    this.pollTimer = new Timer(this.Poll, null, 0, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Stops polling and closes the open ports.
        /// </summary>
        public override void Terminate()
        {
            List<SemStreamConnection> connections;
            lock (this.open)
            {
                if (this.pollTimer != null)
                {
                    this.pollTimer.Dispose();
                    this.pollTimer = null;
                }

                // A copy, because each Close raises Closed, whose handler removes the port from
                // open and would break an enumeration of the live dictionary.
                connections = this.open.Values.ToList();
            }

            connections.ForEach(connection => connection.Close());
        }

        public override void UpdateDiagnosticStatus()
        {
            lock (this.open)
            {
                foreach (string port in this.AcceptedPorts.Except(this.RejectedPorts))
                {
                    // Ports with a connection report IN_USE and the other accepted ports
                    // AVAILABLE; a port listed in both lists is not reported at all.
                    this.FireStatusEvent(SemConnectionDiagnosticResolvers.ConnectionStatusPropertyName, port, this.open.ContainsKey(port) ? SemConnectionDiagnosticsStatus.IN_USE : SemConnectionDiagnosticsStatus.AVAILABLE);
                }
            }
        }

        private void Poll(object state)
        {
            lock (this.open)
            {
                // A callback already queued when Terminate disposed the timer ends here, without
                // polling or re-arming.
                if (this.pollTimer == null)
                {
                    return;
                }

                foreach (string port in this.AcceptedPorts.Except(this.RejectedPorts).ToList())
                {
                    DateTime failedAt;
                    // Example: a port that failed at time T with PollRetryFrequency 5000 is
                    // skipped by every poll before T plus 5 seconds, and the first poll after that
                    // tries it.
                    if (this.open.ContainsKey(port) || (this.failed.TryGetValue(port, out failedAt) && DateTime.UtcNow < failedAt.AddMilliseconds(this.PollRetryFrequency)))
                    {
                        continue;
                    }

                    this.OpenPort(port);
                }

                // Re-armed only after the pass, so the next poll starts PollFrequency milliseconds
                // after this one ends, however long the opens took.
                this.pollTimer.Change(this.PollFrequency, Timeout.Infinite);
            }
        }

        private void OpenPort(string port)
        {
            SerialPort serialPort = new SerialPort(port, 115200);
            Stream stream;
            IDisposable owner = serialPort;
            try
            {
                try
                {
                    serialPort.Open();
                    stream = serialPort.BaseStream;
                }
                catch (IOException) when (File.Exists(port))
                {
                    // A device without modem-control lines (a pseudo-terminal) refuses the DTR
                    // signal that opening sets: it is read and written as a plain file instead.
                    stream = new FileStream(port, FileMode.Open, FileAccess.ReadWrite);
                    // From here the connection disposes the file stream on close, not the serial
                    // port.
                    owner = stream;
                }
            }
            catch (Exception error)
            {
                // Any failure, including one from the file fallback, records the time, so Poll
                // waits PollRetryFrequency before the next attempt.
                this.failed[port] = DateTime.UtcNow;
                this.Log("Cannot open " + port + ": " + error.Message);
                return;
            }

            this.failed.Remove(port);
            SemStreamConnection connection = new SemStreamConnection(stream, owner, "SERIAL " + port, port);
            this.open[port] = connection;
            // Runs on whichever thread closes the connection; removing the port under the lock
            // lets the next poll reopen it.
            connection.Closed += (sender, e) =>
            {
                lock (this.open)
                {
                    this.open.Remove(port);
                }

                this.OnConnectionRemoved(new SemConnectionEventArgs { Connection = connection });
            };
            this.Log("Opened " + port);
            this.OnConnectionAdded(new SemConnectionEventArgs { Connection = connection });
        }
    }
}
