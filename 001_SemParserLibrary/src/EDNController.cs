/*
 * Finds EDN nodes with a UDP broadcast, keeps one record per node id across discoveries, and opens
 * a WCF duplex TCP channel to each open node of the local domain that has a stream address. Each
 * channel carries a NodeCallback that records which node announced a sensor and raises the
 * controller's events. That sensor map is how every per-sensor call is routed to a node's service.
 * Start must run before sensor calls can succeed, since only the callbacks fill the map, and
 * Terminate closes the channels and empties it. The static members check whether an address is
 * local and query, start or stop the node's Windows service.
 */
namespace EDNLibrary
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.ServiceModel;
    using System.ServiceProcess;
    using System.Text;

    /// <summary>
    /// The client of the EDN nodes: discovers the nodes of the network, registers with their stream
    /// services and passes on their sensors' events; calls for a sensor go to the node that holds it.
    /// Also the static helpers of the EDN programs.
    /// </summary>
    public class EDNController
    {
        /// <summary>
        /// The name of the EDN Node Service in the service manager
        /// </summary>
        private const string HostServiceName = "EDN Node Service";

        /// <summary>
        /// Milliseconds to wait for the service manager and for discovery answers
        /// </summary>
        private const int ServiceTimeOut = 15000;

        /// <summary>
        /// Milliseconds for the whole discovery listen window and also for each single receive
        /// within it.
        /// </summary>
        private const int DiscoveryTimeOut = 2000;

        /// <summary>
        /// Set on the first read of Instance and then returned by every later read.
        /// </summary>
        private static EDNController instance;

        /// <summary>
        /// The nodes seen so far, keyed with node id
        /// </summary>
        private readonly Dictionary<string, EDNNodeInformation> nodes = new Dictionary<string, EDNNodeInformation>();

        /// <summary>
        /// The node of each connected sensor, keyed with sensor id
        /// </summary>
        private readonly Dictionary<string, EDNNodeInformation> sensors = new Dictionary<string, EDNNodeInformation>();

        private EDNController()
        {
        }

        /// <summary>
        /// Raised on WCF callback threads, possibly several at once, because the callbacks neither
        /// use the synchronization context nor run one at a time.
        /// </summary>
        public event EventHandler<EDNSensorConnectedEventArgs> SensorConnected;

        public event EventHandler<EDNSensorDisconnectedEventArgs> SensorDisconnected;

        public event EventHandler<EDNSensorDataReceivedEventArgs> SensorDataReceived;

        public static EDNController Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new EDNController();
                }

                return instance;
            }
        }

        /// <summary>
        /// Gets the EDN configuration folder
        /// </summary>
        public static string DefaultConfigurationPath
        {
            // Resolves under the machine-wide common application data folder, so the configuration
            // files are read from the same place for every user.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanratia", "EDN"); }
        }

        /// <summary>
        /// Gets or sets the name this client registers with at the nodes
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Tells whether an address faces this machine locally: a loopback address, or one on the
        /// subnet of one of this machine's IPv4 interfaces.
        /// </summary>
        public static bool IsLocalFacingAddress(string address)
        {
            IPAddress candidate;
            // Anything that does not parse as an IP address, such as a host name, counts as not
            // local.
            if (!IPAddress.TryParse(address, out candidate))
            {
                return false;
            }

            if (IPAddress.IsLoopback(candidate))
            {
                return true;
            }

            // IPv6 addresses other than loopback never match, because only IPv4 masks are compared
            // below.
            if (candidate.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            byte[] bytes = candidate.GetAddressBytes();
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    // An address without an IPv4 mask cannot define a subnet and is skipped.
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
                    {
                        continue;
                    }

                    byte[] local = unicast.Address.GetAddressBytes();
                    byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                    if (Enumerable.Range(0, 4).All(index => (local[index] & mask[index]) == (bytes[index] & mask[index])))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static bool IsEDNHostServiceRunning()
        {
            try
            {
                using (ServiceController service = new ServiceController(HostServiceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception)
            {
                // Any error, such as the service not being installed or access being denied, reads
                // as not running.
                return false;
            }
        }

        public static bool StartEDNHostService()
        {
            return ChangeHostServiceStatus(true);
        }

        public static bool StopEDNHostService()
        {
            return ChangeHostServiceStatus(false);
        }

        /// <summary>
        /// Sends "$WCR" to the nodes' discovery port and reads their answers.
        /// </summary>
        /// <returns>Every node seen so far; those that did not answer now are off line</returns>
        public IEnumerable<EDNNodeInformation> DiscoverNodes()
        {
            // Takes the broadcast port and the local domain from the configuration, or from
            // EDNAdminInfo's defaults when the file or section cannot be read.
            EDNAdminInfo admin = GetAdminInfo();
            List<EDNNodeInformation> answered = new List<EDNNodeInformation>();

            // Binds to any free local port, so the nodes' answers come back to this socket.
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                client.EnableBroadcast = true;
                client.Client.ReceiveTimeout = DiscoveryTimeOut;
                byte[] request = Encoding.ASCII.GetBytes("$WCR");
                // Sends a single request to the limited broadcast address, so it reaches only
                // hosts on the local network segment.
                client.Send(request, request.Length, new IPEndPoint(IPAddress.Broadcast, admin.DiscoveryBroadcastPort));

                DateTime deadline = DateTime.UtcNow.AddMilliseconds(DiscoveryTimeOut);
                // Listening stops at the deadline or at the first receive that times out,
                // whichever comes first.
                while (DateTime.UtcNow < deadline)
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] answer;
                    try
                    {
                        answer = client.Receive(ref sender);
                    }
                    catch (SocketException)
                    {
                        // A receive timeout raises SocketException, so two quiet seconds end
                        // discovery; any other socket error also ends it with the answers gathered
                        // so far.
                        break;
                    }

                    // Answers shorter than the 8-byte packet header are dropped before Unpack
                    // reads the header's length fields.
                    EDNNodeInformation node = answer.Length < 8 ? null : ParseDiscoveryAnswer(Encoding.ASCII.GetString(Unpack(answer)), sender.Address.ToString(), admin.NodeDomain);
                    if (node != null)
                    {
                        answered.Add(node);
                    }
                }
            }

            // Every known node is marked off line first, so only the nodes that answered this
            // round end up on line.
            lock (this.nodes)
            {
                foreach (EDNNodeInformation known in this.nodes.Values)
                {
                    known.OnLine = false;
                }

                foreach (EDNNodeInformation node in answered)
                {
                    EDNNodeInformation known;
                    if (this.nodes.TryGetValue(node.Id, out known))
                    {
                        // The fresh record replaces the old one, so connection state, the service
                        // proxy and the channel are copied over; otherwise they would be lost
                        // while the channel stays open.
                        node.Connected = known.Connected;
                        node.Enabled = known.Enabled;
                        node.Service = known.Service;
                        node.Channel = known.Channel;
                    }

                    this.nodes[node.Id] = node;
                }

                // Returns a copy taken under the lock, so callers can enumerate it while later
                // discoveries change the dictionary.
                return this.nodes.Values.ToList();
            }
        }

        /// <summary>
        /// Discovers the nodes and registers with the stream service of each one of this domain
        /// that is open to this machine.
        /// </summary>
        public void Start()
        {
            foreach (EDNNodeInformation node in this.DiscoverNodes())
            {
                // Connected nodes are skipped, so calling Start again connects only nodes that are
                // new or that could not be reached before.
                if (node.IsLocalDomain && node.OnLine && node.NodeOpen && !node.Connected && !string.IsNullOrEmpty(node.StreamUri))
                {
                    this.Connect(node);
                }
            }
        }

        /// <summary>
        /// Leaves every node.
        /// </summary>
        public void Terminate()
        {
            List<EDNNodeInformation> connected;
            lock (this.nodes)
            {
                // Takes the connected nodes under the lock, then makes the network calls outside
                // it, so slow calls do not hold the lock that DiscoverNodes takes.
                connected = this.nodes.Values.Where(node => node.Connected).ToList();
            }

            foreach (EDNNodeInformation node in connected)
            {
                try
                {
                    node.Service.Disconnect();
                    node.Channel.Close();
                }
                catch (Exception)
                {
                    // If Disconnect or Close fails, Abort tears the channel down without waiting,
                    // so either way the node is left closed and marked not connected.
                    node.Channel.Abort();
                }

                node.Connected = false;
                node.Service = null;
                node.Channel = null;
            }

            lock (this.sensors)
            {
                // Clearing the sensor map makes later per-sensor calls fail in GetService until a
                // new Start brings the sensors back.
                this.sensors.Clear();
            }
        }

        /// <summary>
        /// Gets the route to a sensor: its node's stream address and the sensor id.
        /// </summary>
        /// <returns>The route, or null while no node has announced the sensor</returns>
        public string GetConnectionPath(string sensorId)
        {
            EDNNodeInformation node = this.FindNode(sensorId);
            return node == null ? null : node.StreamUri + "/" + sensorId;
        }

        public bool WriteControlData(string sensorId, Guid lockKey, byte[] data)
        {
            try
            {
                this.GetService(sensorId).WriteControlData(sensorId, lockKey, data);
                return true;
            }
            catch (Exception)
            {
                // GetService throws when the sensor has no connected node; that case and any
                // service fault both come back as false.
                return false;
            }
        }

        /// <summary>
        /// Gets the last summary of a sensor, as the node serialized it.
        /// </summary>
        public byte[] GetSummaryInformation(string sensorId)
        {
            // The node replies with a packed buffer that Unpack turns into the payload; unlike the
            // bool methods, a missing route or a service fault reaches the caller as an exception.
            return Unpack(this.GetService(sensorId).GetSummaryInformation(sensorId));
        }

        public void TelemetrySubscribe(string sensorId)
        {
            // Throws InvalidOperationException when no connected node holds the sensor, and lets
            // service faults through.
            this.GetService(sensorId).TelemetrySubscribe(sensorId);
        }

        public void TelemetryUnsubscribe(string sensorId)
        {
            this.GetService(sensorId).TelemetryUnsubscribe(sensorId);
        }

        public void SyncSensor(string sensorId)
        {
            EDNNodeInformation node = this.FindNode(sensorId);
            // Unlike the other calls, a sensor without a connected node is ignored here.
            if (node != null && node.Connected)
            {
                node.Service.SyncSensor(sensorId);
            }
        }

        public Guid? LockConnection(string sensorId)
        {
            try
            {
                // Returns the key the node hands out, to be passed to WriteControlData and
                // UnlockConnection; null means either no route or a failed call.
                return this.GetService(sensorId).Lock(sensorId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool UnlockConnection(string sensorId, Guid key)
        {
            try
            {
                return this.GetService(sensorId).Unlock(sensorId, key);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ExclusivelyLockConnection(string sensorId, bool force)
        {
            try
            {
                // The force flag is passed to the node as it is; false covers both a refused lock
                // and any failure to reach the node.
                return this.GetService(sensorId).ExclusiveLock(sensorId, force);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ExclusivelyUnlockConnection(string sensorId)
        {
            try
            {
                return this.GetService(sensorId).ExclusiveUnlock(sensorId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one discovery answer: "$WCR,id,name,token,remote flag,version,domain,sensors,stream address".
        /// </summary>
        /// <param name="answer">The answer's text</param>
        /// <param name="address">The address it came from</param>
        /// <param name="localDomain">This machine's EDN domain</param>
        /// <returns>The node, or null when the text is no discovery answer</returns>
        internal static EDNNodeInformation ParseDiscoveryAnswer(string answer, string address, string localDomain)
        {
            string[] fields = answer.Split(',');
            // Fields past the ninth are ignored; fewer than nine fields or a first field other
            // than $WCR yield null.
            if (fields.Length < 9 || fields[0] != "$WCR")
            {
                return null;
            }

            return new EDNNodeInformation
            {
                Id = fields[1],
                Name = string.IsNullOrWhiteSpace(fields[2]) ? fields[1] : fields[2],
                NodeOpen = fields[4] == "Y" || IsLocalFacingAddress(address),
                NodeDomain = fields[6],
                IsLocalDomain = string.Equals(fields[6], localDomain ?? string.Empty, StringComparison.OrdinalIgnoreCase),
                StreamUri = fields[8],
                OnLine = true
            };
        }

        /// <summary>
        /// Undoes a node's packet: "CMP1", the packet length and the original size (0 when stored
        /// uncompressed) as little-endian UInt16 values, then the payload, gzip or raw.
        /// </summary>
        internal static byte[] Unpack(byte[] packet)
        {
            // Bytes 4-5 hold the total packet length and bytes 6-7 the original size, each
            // little-endian; for example 0x2C 0x01 in bytes 4-5 gives 300, so the payload is the
            // 292 bytes from offset 8.
            int length = packet[4] | (packet[5] << 8);
            int size = packet[6] | (packet[7] << 8);
            if (size == 0)
            {
                // Bytes past the stated length are ignored in both branches.
                byte[] raw = new byte[length - 8];
                Buffer.BlockCopy(packet, 8, raw, 0, raw.Length);
                return raw;
            }

            // The gzip stream reads only the stated payload range; the output size comes from the
            // data itself, because the header's size is checked only for zero.
            using (GZipStream zip = new GZipStream(new MemoryStream(packet, 8, length - 8), CompressionMode.Decompress))
            {
                MemoryStream result = new MemoryStream();
                zip.CopyTo(result);
                return result.ToArray();
            }
        }

        private static EDNAdminInfo GetAdminInfo()
        {
            // A missing or unreadable configuration, or one without an AdminInfo section, falls
            // back to default settings.
            EDNConfigurationUtility configuration = EDNConfigurationUtility.CreateInstance(HostServiceName);
            EDNAdminInfo admin = configuration == null ? null : configuration.GetAdminInfo();
            return admin ?? new EDNAdminInfo();
        }

        private static bool ChangeHostServiceStatus(bool start)
        {
            try
            {
                using (ServiceController service = new ServiceController(HostServiceName))
                {
                    if (start)
                    {
                        service.Start();
                    }
                    else
                    {
                        service.Stop();
                    }

                    // Waits up to 15 seconds for the target state. A timeout, a missing service, a
                    // service already in that state or a lack of rights all throw and so return
                    // false.
                    service.WaitForStatus(start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(ServiceTimeOut));
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private EDNNodeInformation FindNode(string sensorId)
        {
            // Takes the same lock the callbacks take when they add or remove sensors.
            lock (this.sensors)
            {
                EDNNodeInformation node;
                return this.sensors.TryGetValue(sensorId, out node) ? node : null;
            }
        }

        private ISemEDNConnectionService GetService(string sensorId)
        {
            EDNNodeInformation node = this.FindNode(sensorId);
            // Throws instead of returning null, so each caller either catches the failure in its
            // own try block or passes it on.
            if (node == null || !node.Connected)
            {
                throw new InvalidOperationException("No connected node holds sensor " + sensorId);
            }

            return node.Service;
        }

        /// <summary>
        /// Registers with a node's stream service and asks it for its connected sensors.
        /// </summary>
        private void Connect(EDNNodeInformation node)
        {
            DuplexChannelFactory<ISemEDNConnectionService> factory = null;
            try
            {
                // The callback instance carries this node, so every sensor it announces is routed
                // back through this same channel.
                factory = new DuplexChannelFactory<ISemEDNConnectionService>(
                    new InstanceContext(new NodeCallback(this, node)), new NetTcpBinding(SecurityMode.None), new EndpointAddress(node.StreamUri));
                ISemEDNConnectionService service = factory.CreateChannel();
                // Registers with the configured connection key and this client's name; a null
                // reply means the node refused, which Enabled records as false.
                string nodeName = service.ConnectApplication(GetAdminInfo().ConnectionKey, this.ApplicationName);
                node.Enabled = nodeName != null;
                if (nodeName == null)
                {
                    factory.Abort();
                    return;
                }

                node.Service = service;
                node.Channel = factory;
                node.Connected = true;
                // Asked only after the node is marked connected, so handlers of the
                // SensorConnected events it triggers can already make per-sensor calls.
                service.EnumerateConnectedSensors();
            }
            catch (Exception)
            {
                // A failure to reach or register leaves the node not connected with its channel
                // aborted, so a later Start tries it again.
                if (factory != null)
                {
                    factory.Abort();
                }
            }
        }

        /// <summary>
        /// Receives one node's calls and raises the controller's events for them.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private sealed class NodeCallback : ISemEDNConnectionServiceCallback
        {
            private readonly EDNController controller;

            private readonly EDNNodeInformation node;

            public NodeCallback(EDNController controller, EDNNodeInformation node)
            {
                this.controller = controller;
                this.node = node;
            }

            public void SensorConnected(SensorInfo sensor)
            {
                lock (this.controller.sensors)
                {
                    // Records the announcing node as the sensor's route before raising the event,
                    // so handlers can make per-sensor calls at once; a sensor id announced by two
                    // nodes routes to the last one.
                    this.controller.sensors[sensor.SensorId] = this.node;
                }

                EventHandler<EDNSensorConnectedEventArgs> handler = this.controller.SensorConnected;
                if (handler != null)
                {
                    handler(this.controller, new EDNSensorConnectedEventArgs { Info = sensor });
                }
            }

            public void SensorDisconnected(SensorInfo sensor)
            {
                lock (this.controller.sensors)
                {
                    // Removes the route whichever node reports the disconnect, then raises the
                    // event with only the id.
                    this.controller.sensors.Remove(sensor.SensorId);
                }

                EventHandler<EDNSensorDisconnectedEventArgs> handler = this.controller.SensorDisconnected;
                if (handler != null)
                {
                    handler(this.controller, new EDNSensorDisconnectedEventArgs { SensorId = sensor.SensorId });
                }
            }

            public void DataFrameReceived(SensorInfo sensor, byte[] buffer, int offset, int length)
            {
                // Data frames and control data take the same path and raise the same
                // SensorDataReceived event.
                this.ControlDataReceived(sensor, buffer, offset, length);
            }

            public void ControlDataReceived(SensorInfo sensor, byte[] buffer, int offset, int length)
            {
                lock (this.controller.sensors)
                {
                    // Data also refreshes the sensor's route, so a sensor first heard through data
                    // becomes reachable too.
                    this.controller.sensors[sensor.SensorId] = this.node;
                }

                EventHandler<EDNSensorDataReceivedEventArgs> handler = this.controller.SensorDataReceived;
                if (handler != null)
                {
                    // The args pass the node's buffer along with its offset and length, so
                    // handlers must read only Count bytes starting at Offset.
                    handler(this.controller, new EDNSensorDataReceivedEventArgs { SensorInfo = sensor, Data = buffer, Offset = offset, Count = length });
                }
            }

            /// <summary>
            /// Inquiry results are received and dropped; the controller raises no event for them.
            /// </summary>
            public void InquiryResponse(SensorInfo sensor, object userdata)
            {
            }

            public void InquiryCompleted(object userdata)
            {
            }
        }
    }
}
