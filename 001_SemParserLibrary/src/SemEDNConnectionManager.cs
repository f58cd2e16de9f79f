using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace SemParserLibrary
{
    using EDNLibrary;
    using System.Runtime.Serialization.Formatters.Binary;

    /// <summary>
    /// Provides the global shared connection manager for EDN.  This manager will keep track of EDN
    /// sensor connections and data transfers.  It will also create Source instances for clients to 
    /// read and write to the sensors.
    /// </summary>
    public class SemEDNConnectionManager : SemConnectionManager
    {
        /// <summary>
        /// The EDN Controller instance
        /// </summary>
        private EDNController edn;

        /// <summary>
        /// The connection list, keyed with sensor id
        /// </summary>
        private Dictionary<String, SemEDNConnection> connections;

        /// <summary>
        /// The singleton that will be used for all accesses
        /// </summary>
        private static SemEDNConnectionManager instance = null;

        /// <summary>
        /// Prevents a default instance of the <see cref="SemEDNConnectionManager" /> class from being created.
        /// </summary>
        private SemEDNConnectionManager(): base()
        {
            this.edn = EDNController.Instance;
            this.edn.SensorConnected += new EventHandler<EDNSensorConnectedEventArgs>(SensorConnected);
            this.edn.SensorDisconnected += new EventHandler<EDNSensorDisconnectedEventArgs>(SensorDisconnected);
            this.edn.SensorDataReceived += new EventHandler<EDNSensorDataReceivedEventArgs>(SensorDataReceived);
            this.connections = new Dictionary<string, SemEDNConnection>();
        }

        /// <summary>
        /// Specifies the Application Name used by EDN
        /// </summary>
        public string ApplicationName
        {
            get
            {
                return this.edn.ApplicationName;
            }

            set
            {
                this.edn.ApplicationName = value;
            }
        }


        /// <summary>
        /// Gets the singleton instance of the manager
        /// </summary>
        public static SemEDNConnectionManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SemEDNConnectionManager();
                }

                return instance;
            }
        }

        /// <summary>
        /// Writes raw data to sensor delimited command (write immediate if satisfiable)
        /// </summary>
        /// <param name="sensorId">Sensor designated sensorId</param>
        /// <param name="sensorLock">Sensor-A-Port lock id</param>
        /// <param name="data">Data to write to sensor</param>
        /// <returns>True if success, False if not successful</returns>
        internal bool WriteControl(string sensorId, Guid sensorLock, byte[] data)
        {
            return this.edn.WriteControlData(sensorId, sensorLock, data);
        }

        /// <summary>
        /// Updates Diagnostic status for all connections being managed
        /// </summary>
        public override void UpdateDiagnosticStatus()
        {
            lock (this.connections)
            {
                // Update status for each connection
                foreach (KeyValuePair<String, SemEDNConnection> kvp in this.connections)
                {
                    // Every tracked connection is reported IN_USE, and the events are raised while
                    // connections is locked.
                    base.FireStatusEvent(SemConnectionDiagnosticResolvers.ConnectionStatusPropertyName, kvp.Key, SemConnectionDiagnosticsStatus.IN_USE);
                }
            }
        }

        /// <summary>
        /// Gets the connected nodes
        /// </summary>
        public String ConnectedNodes
        {
            get 
            {
                StringBuilder result = new StringBuilder();
                IEnumerable<EDNNodeInformation> nodeInformations =  this.edn.DiscoverNodes();

                // Format the result
                foreach (var node in nodeInformations)
                {
                    // Null nodes and nodes outside the local domain are skipped; with none left,
                    // the result is an empty string.
                    if (node == null || !node.IsLocalDomain)
                    {
                        continue;
                    }

                    String value = "Domain ID Disabled";

                    // Checks run in order of precedence: Offline, then Connected, then Not Open.
                    // An online, open, unconnected node reads Sensor Disabled only when Enabled is
                    // false, and Port Disabled when it is true or unknown.
                    if (!node.OnLine)
                    {
                        value = "Offline";
                    }
                    else if (node.Connected)
                    {
                        value = "Connected";
                    }
                    else if (!node.NodeOpen)
                    {
                        value = "Not Open";
                    }
                    else
                    {
                        if (node.Enabled.HasValue)
                        {
                            if (!node.Enabled.Value)
                            {
                                value = "Sensor Disabled";
                            }
                            else
                            {
                                value = "Port Disabled";
                            }
                        }
                        else
                        {
                            value = "Port Disabled";
                        }
                    }

                    result.AppendLine(node.Name + ": " + value);
                }

                return result.ToString();
            }
        }

        /// <summary>
        /// Gets last summary info for a specified sensor
        /// </summary>
        /// <param name="sensorId">Sensor id</param>
        /// <returns>Last received summary info, if available</returns>
        public SemSummaryInfo GetSummaryInformation(string sensorId)
        {
            // Any failure returns null, including a null array from EDN, a corrupt stream, a
            // rejected type or a root of another type at the cast. SemEDNConnection.GetSummaryInfo
            // passes this null on unchanged.
            try
            {
                // Deserialize the summary information received from EDN
                MemoryStream memStream = new MemoryStream(this.edn.GetSummaryInformation(sensorId));
                BinaryFormatter formatter = new BinaryFormatter { Binder = new SummaryInfoBinder() };
                SemSummaryInfo summaryInformation = (SemSummaryInfo)formatter.Deserialize(memStream);
                memStream.Close();
                return summaryInformation;
            }
            catch (Exception)
            {
                // Return failure
                return null;
            }
        }

        public bool TelemetrySubscribe(string sensorId)
        {
            // Any exception from EDN becomes false, and its detail is discarded.
            try
            {
                this.edn.TelemetrySubscribe(sensorId);
                return true;
            }
            catch
            {
                // Failure
            }

            return false;
        }

        public bool TelemetryUnsubscribe(string sensorId)
        {
            try
            {
                this.edn.TelemetryUnsubscribe(sensorId);
                return true;
            }
            catch
            {
                // Failure
            }

            return false;
        }

        public void SyncSensor(string sensorId)
        {
            this.edn.SyncSensor(sensorId);
        }

        public Guid? LockConnection(string sensorId)
        {
            // A null result is treated by SemEDNConnection.Lock as a refused lock.
            return this.edn.LockConnection(sensorId);
        }

        public bool UnlockConnection(string sensorId, Guid lockingKey)
        {
            return this.edn.UnlockConnection(sensorId, lockingKey);
        }

        public bool ExclusiveLock(string sensorId, bool forceIfConnectionIsWriteLocked)
        {
            return this.edn.ExclusivelyLockConnection(sensorId, forceIfConnectionIsWriteLocked);
        }

        public bool ExclusiveUnlock(string sensorId)
        {
            return this.edn.ExclusivelyUnlockConnection(sensorId);
        }

        /// <summary>
        /// Call to terminate all sensor declarations inside the EDN and shut down all open connections.
        /// </summary>
        public override void Terminate()
        {
            this.Log("Terminating");

            this.edn.Terminate();

            // Entries are copied out under the lock and closed after it. Each Close runs
            // SourceConnectionClosing, which removes from connections; closing while enumerating
            // would change the dictionary under the enumerator and make it throw.
            List<SemEDNConnection> newList = new List<SemEDNConnection>();
            lock (this.connections)
            {
                // Close all the connections
                foreach (KeyValuePair<String, SemEDNConnection> kvp in this.connections)
                {
                    newList.Add(kvp.Value);
                }
            }

            foreach (SemEDNConnection connection in newList)
            {
                connection.Close();
            }

            this.Log("SHUTDOWN COMPLETE");
        }

        /// <summary>
        /// Call to start the connection manager.  This allows EDN to be declared and to 
        /// discover nodes.
        /// </summary>
        public override void Start()
        {
            this.edn.Start();
        }

        /// <summary>
        /// Occurs when the connection registers for updates and the sensor is connected (already started)
        /// </summary>
        /// <param name="sender">EDN instance</param>
        /// <param name="e">New sensor information</param>
        private void SensorConnected(object sender, EDNSensorConnectedEventArgs e)
        {
            DebugOutputFilter.Log(DebugOutputFilter.EDNConnection, "Sensor Connected " + e.Info.SensorId);
            // CreateConnection returns null for a sensor already tracked, so a repeated connect
            // event leaves the existing connection in place.
            this.CreateConnection(e.Info);
        }

        /// <summary>
        /// Creates a new connection for the supplied given sensor information.  The connection returned supports ISemConnection 
        /// interface.  If the connection fails to create, null will be returned.
        /// </summary>
        /// <param name="info">Sensor information as provided by EDN</param>
        /// <returns>ISemConnection instance on success</returns>
        private SemEDNConnection CreateConnection(SensorInfo info)
        {
            // The sensor is checked here and again before insertion, because the lock is released
            // for the path lookup and construction. When two threads race, the later one finds the
            // entry, returns null, and its connection is discarded.
            lock (this.connections)
            {
                if (this.connections.ContainsKey(info.SensorId))
                {
                    // We already have a connection for the sensor
                    return null;
                }
            }

            String route = this.edn.GetConnectionPath(info.SensorId);

            // Do not create connection if path not yet known
            if (route == null)
            {
                // No connection is made while the path is unknown; a later connect or data event
                // for the sensor tries again.
                return null;
            }

            DebugOutputFilter.Log(DebugOutputFilter.EDNConnection, "Creating connection to " + info.SensorId);

            // We don't have an existing connection...create it
            SemEDNConnection created = new SemEDNConnection(this, info, route);

            // Hook connection closure
            created.ConnectionClosed += new EventHandler(SourceConnectionClosing);

            // Add it to our map to prevent re-connect
            lock (this.connections)
            {
                if (this.connections.ContainsKey(info.SensorId))
                {
                    // Another thread created the sensor's connection meanwhile
                    return null;
                }

                // ConnectionClosed is already hooked when the entry is published, so any Close
                // reached through the map runs SourceConnectionClosing and removes it again.
                this.connections[info.SensorId] = created;
            }

            // The status and ConnectionAdded events are raised after the lock is released, so
            // listeners run without connections held.
            this.FireStatusEvent(SemConnectionDiagnosticResolvers.ConnectionStatusPropertyName, info.SensorId, SemConnectionDiagnosticsStatus.IN_USE);

            // Notify connection has been created
            this.OnConnectionAdded(new SemConnectionEventArgs { Connection = created });

            return created;
        }

        /// <summary>
        /// Disconnects a connection if in place
        /// </summary>
        /// <param name="sensorId">Sensor Id of connection to check</param>
        private void DisconnectConnection(string sensorId)
        {
            SemEDNConnection connection = null;
            lock (this.connections)
            {
                if (this.connections.ContainsKey(sensorId))
                {
                    connection = this.connections[sensorId];
                }
            }

            if (connection != null)
            {
                DebugOutputFilter.Log(DebugOutputFilter.EDNConnection, "Disconnecting connection to " + sensorId);
                // Close runs outside the lock, and its ConnectionClosed handler takes the lock
                // again to remove the entry.
                connection.Close();
            }
        }

        /// <summary>
        /// Occurs when a sensor has been disconnected and the connection should be closed.  The connection is looked 
        /// up in the collection and closed if so.
        /// </summary>
        /// <param name="sender">EDN instance</param>
        /// <param name="e">Sensor information for the disconnected sensor</param>
        private void SensorDisconnected(object sender, EDNSensorDisconnectedEventArgs e)
        {
            this.DisconnectConnection(e.SensorId);
        }

        /// <summary>
        /// Occurs when data is received from EDN.  The receiver is first looked up in our collection.  If not there,
        /// the receiver is created.  Once the receiver is present, the data is sent into the connection for PULL from 
        /// decoder instance or any other consumer.
        /// </summary>
        /// <param name="sender">EDN instance</param>
        /// <param name="e">Event args containing data received information</param>
        private void SensorDataReceived(object sender, EDNSensorDataReceivedEventArgs e)
        {
            SemEDNConnection connection = null;
            lock (this.connections)
            {
                if (this.connections.ContainsKey(e.SensorInfo.SensorId))
                {
                    connection = this.connections[e.SensorInfo.SensorId];
                }
            }

            // Data for an untracked sensor creates the connection on the spot. A null result,
            // caused by an unknown path or by another thread registering the sensor first, drops
            // this chunk. The new connection also drops it in EnqueueData unless a ConnectionAdded
            // listener has subscribed to DataReceived by then.
            if (connection == null)
            {
                DebugOutputFilter.Log(DebugOutputFilter.EDNConnection, "Connection to " + e.SensorInfo.SensorId + " NOT PRESENT...Creating legacy connection");
                connection = this.CreateConnection(e.SensorInfo);
            }

            if (connection != null)
            {
                connection.EnqueueData(e.Data, e.Offset, e.Count);
            }
        }

        /// <summary>
        /// Occurs when source connection is closing.  Sets the status back to Available.
        /// </summary>
        /// <param name="sender">EDN instance</param>
        /// <param name="e">Event args</param>
        private void SourceConnectionClosing(object sender, EventArgs e)
        {
            SemEDNConnection connection = sender as SemEDNConnection;
            if (connection == null)
            {
                return;
            }

            DebugOutputFilter.Log(DebugOutputFilter.EDNConnection, "Cleaning up connection to " + connection.GetSensorInfo().SensorId);

            lock (this.connections)
            {
                // Removing the entry lets a later connect or data event create a fresh connection
                // for the same sensor.
                if (this.connections.ContainsKey(connection.GetSensorInfo().SensorId))
                {
                    this.FireStatusEvent(SemConnectionDiagnosticResolvers.ConnectionStatusPropertyName, connection.GetSensorInfo().SensorId, SemConnectionDiagnosticsStatus.AVAILABLE);
                    this.connections.Remove(connection.GetSensorInfo().SensorId);
                }
            }

            // Each Unlock lowers the count by one, and the lock is released when the count reaches
            // zero; a count of 3 takes three passes. The loop ends because sensorLock stays set
            // only while the count is above zero.
            while (connection.IsLocked)
            {
                // Close releases locks!
                connection.Unlock();
            }

            this.OnConnectionRemoved(new SemConnectionEventArgs
            { 
                Connection = connection 
            });
        }

        /// <summary>
        /// Lets a summary received from a node be read only as a SemSummaryInfo, so its bytes make no other type.
        /// </summary>
        private sealed class SummaryInfoBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the exact full name of SemSummaryInfo binds, and the assembly name is not
                // checked. Any other class named in the stream throws, so the whole read fails.
                if (typeName != typeof(SemSummaryInfo).FullName)
                {
                    throw new System.Runtime.Serialization.SerializationException("Not a summary: " + typeName);
                }

                return typeof(SemSummaryInfo);
            }
        }
    }
}
