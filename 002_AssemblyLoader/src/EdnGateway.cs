/*
 * Runs a sensor gateway. It starts Bluetooth, serial, TCP and iwrap connection managers and feeds
 * them into the shared SemDeviceManager. Device events (connect, disconnect, data frame, sensor
 * id, sync timer) are relayed to a SemConnectionService hosted by WCF over net.tcp, while UDP
 * discovery requests are answered with strings built from the admin settings and the sensor lists.
 * Start reads the registry and configuration, waits for an IPv4 address, builds the managers,
 * hooks the device events, and then opens the streaming host, the broadcaster, the config file
 * watcher and the diagnostics host, in that order. A file watcher re-reads the configuration and
 * applies only the changed settings under syncRoot. Stop tears these down again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using EDNLibrary;
using SemCoreDecoderIWrapExtension;
using SemParserLibrary;
using WrapServerUtilities;

namespace AssemblyLoader {

    /// <summary>
    /// Implements ISemCoreDecoderOutputLogging so that the gateway itself can be set as the
    /// LogHandler of every connection manager; their output arrives through Log and goes on to
    /// WriteLog.
    /// </summary>
    public sealed class EdnGateway : ISemCoreDecoderOutputLogging {

        /// <summary>
        /// The WCF service instance hosted by streamHost. StartStreamingService replaces it, and it
        /// receives every sensor connect, disconnect, frame and control notification.
        /// </summary>
        private SemConnectionService connectionService;
        /// <summary>
        /// Stays null until StartDiagnosticsService has opened its host, so PublishLog and
        /// OnConnectionDiagnostics do nothing before that point or if that setup fails.
        /// </summary>
        private DiagnosticService diagnosticService;
        private SemDeviceManager deviceManager;
        private SemBluetoothConnectionManager bluetoothManager;
        private SemSerialConnectionManager serialManager;
        private SemIWrapConnectionManager iwrapManager;
        private SemTcpConnectionManager tcpManager;
        /// <summary>
        /// Built from a string-table template and the admin TCP address and port. After the
        /// alternate-port fallback it holds the URI the listener actually bound to.
        /// </summary>
        private string streamUri;
        /// <summary>
        /// Set to Environment.TickCount as text each time the streaming service starts, and sent
        /// back in every $WCR discovery reply.
        /// </summary>
        private string discoveryToken;
        private UdpBroadcaster broadcaster;
        private System.Threading.Timer serverSearchTimer;
        /// <summary>
        /// Current configuration snapshots. OnConfigurationChanged compares each one field by field
        /// with a freshly read copy and then replaces it.
        /// </summary>
        private EDNAdminInfo adminInfo;
        private AccessServerListenerInfo accessServerInfo;
        private BluetoothListenerInfo bluetoothListenerInfo;
        private SerialListenerInfo serialListenerInfo;
        /// <summary>
        /// Reuses the SerialListenerInfo type. When the configuration has no iwrap section, Start
        /// and the reload build a disabled default that copies the serial poll settings and port
        /// lists.
        /// </summary>
        private SerialListenerInfo iwrapListenerInfo;
        private ServiceHost streamHost;
        private ServiceHost diagnosticsHost;
        /// <summary>
        /// Known access servers, keyed by IP address text. ServerDiscovered fills it, ResolveHubId
        /// reads it, and code locks on the dictionary itself; it stays null until Start.
        /// </summary>
        private Dictionary<string, IAccessServerInfo> accessServers;
        private BluetoothServices bluetoothServices;

        /// <summary>
        /// The process-wide gateway. It is created lazily by GetInstance or replaced outright by
        /// ResetInstance.
        /// </summary>
        private static EdnGateway instance = null;

        /// <summary>
        /// logLock serialises appends to the log file. logEnabled and logPath are read from the
        /// registry once and then cached, with null meaning not read yet.
        /// </summary>
        private static object logLock = new object();
        private static bool? logEnabled = null;
        private static string logPath = null;

        /// <summary>
        /// Creates the instance on first call and returns the same one afterwards. Because static
        /// WriteLog calls this, logging before Start already creates the instance.
        /// </summary>
        public static EdnGateway GetInstance() {
            if (instance == null) instance = new EdnGateway();
            return instance;
        }

        /// <summary>
        /// Always builds a fresh gateway and returns it; the previous instance is not stopped here.
        /// </summary>
        public static EdnGateway ResetInstance() {
            instance = new EdnGateway();
            return instance;
        }

        /// <summary>
        /// Returns false for blank input and for the two string-table stop commands, which tells
        /// the caller to leave its command loop; every other input returns true. The input is
        /// lower-cased and trimmed first, so " Help " matches "help". Output is printed in green
        /// and the colour is reset to white at the end.
        /// </summary>
        internal bool HandleCommand(string command) {
            if (string.IsNullOrWhiteSpace(command))
                return false;

            bool keepRunning = true;
            command = command.ToLower().Trim();

            Console.WriteLine(StringTable.GetString(-121642199));
            Console.ForegroundColor = ConsoleColor.Green;

            switch (command) {
                case "help":
                case "?":
                case "listcommands":
                    Console.WriteLine("The following commands are available:\n");
                    Console.ForegroundColor = ConsoleColor.DarkGreen;
                    Console.WriteLine("help has no additional parameters.");
                    Console.WriteLine("restartlisteners has no additional parameters.");
                    Console.WriteLine("monitortas has no additional parameters.");
                    Console.WriteLine("listenerstatus has no additional parameters.");

                    break;

                case "monitortas":
                    // The handler is a static method, so the later -= with a new delegate removes
                    // a matching subscription. Issuing monitortas twice adds two subscriptions,
                    // and each exception is then printed twice.
                    AppDomain.CurrentDomain.FirstChanceException += new EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs>(OnFirstChanceException);
                    Console.WriteLine("[EDN] Monitoring TCP First Chance Exceptions");
                    break;

                case "monitortasstop":
                    AppDomain.CurrentDomain.FirstChanceException -= new EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs>(OnFirstChanceException);
                    Console.WriteLine("[EDN] Monitoring TCP Ended");
                    break;


                default:
                    // Any command not matched above is compared with string-table entries. The
                    // first pair dumps the connection service state; the second pair ends the
                    // loop.
                    if (command == StringTable.GetString(-121640458) || command == StringTable.GetString(-121640454)) {
                        DumpConnectionServiceState();
                    } else if (command == StringTable.GetString(-121640469) || command == StringTable.GetString(-121640546)) {
                        Console.WriteLine("[EDN] Running Server STP Tests Only");
                        keepRunning = false;
                    } else
                        Console.WriteLine("[EDN] " + command + " is not a known command. Please use \"Help\"");
                    break;
            }

            Console.ForegroundColor = ConsoleColor.White;

            Console.WriteLine(string.Empty);

            return keepRunning;
        }


        /// <summary>
        /// Prints every first-chance exception raised in the current AppDomain, including ones that
        /// are later caught. It is active only between monitortas and monitortasstop.
        /// </summary>
        private static void OnFirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e) {
            Console.WriteLine("[EDNPRC] EXCEPTION in...{0}\r\n.\r\n.\r\n{1}\r\n {2}", AppDomain.CurrentDomain.FriendlyName, e.Exception.Message, e.Exception.StackTrace);
        }


        /// <summary>
        /// Requires Start to have created connectionService, because the call goes straight through
        /// to it.
        /// </summary>
        internal void DumpConnectionServiceState() {
            connectionService.DumpState();
        }

        /// <summary>
        /// The interface entry point for the connection managers' log output. It always writes to
        /// the console as well.
        /// </summary>
        public void Log(string message) {
            WriteLog(message);
        }

        /// <summary>
        /// Output a debug message to the console, the diagnostics clients and, when
        /// enabled, the log file.
        /// </summary>
        ///
        /// <param name="message">The message to output.</param>
        public static void WriteLog(string message) {
            WriteLog(message, true);
        }

        /// <summary>
        /// Output goes, in this order, to diagnostics clients, the console if asked, and then the
        /// log file if the registry enables it. Blank messages are dropped before any of these. A
        /// registry failure is swallowed and leaves logEnabled null, which skips the file write and
        /// causes the registry read to be retried on the next call.
        /// </summary>
        public static void WriteLog(string message, bool writeToConsole) {
            if (string.IsNullOrWhiteSpace(message))
                return;

            // "mm" is minutes, so a message written at 14:05:07.123 gets the prefix
            // "[EDNPRC].0507123]". The prefix goes only into the file, not to the console or
            // diagnostics.
            string prefix = "[EDNPRC]" + DateTime.Now.ToString(".mmssfff") + "]";

            // Goes through GetInstance, so this can create the singleton; diagnostics output is
            // skipped while diagnosticService is null.
            GetInstance().PublishLog(message);

            if (writeToConsole)
                Console.WriteLine(message);

            try {
                // Read once per process. Later registry edits are not seen until the cached value
                // is cleared.
                if (!logEnabled.HasValue) {

                    RegistryHelper registry = new RegistryHelper(StringTable.GetString(-121642834));
                    logEnabled = registry.GetBoolean(StringTable.GetString(-121640163), false);
                }

                if (logPath == null) {
                    logPath = new RegistryHelper(StringTable.GetString(-121642834)).GetString(StringTable.GetString(-121640177), EDNController.DefaultConfigurationPath);
                    // A configured folder that does not exist falls back to the default
                    // configuration path instead of failing on every write.
                    if (!Directory.Exists(logPath))
                        logPath = EDNController.DefaultConfigurationPath;
                }
            }
            catch {
            }


            if (!logEnabled.HasValue || !logEnabled.Value)
                return;

            // The file is opened and closed for each message in append mode. FileShare.Read lets
            // other readers open it meanwhile, and the lock keeps concurrent callers from
            // interleaving.
            lock (logLock) {
                FileStream stream = null;

                try {
                    stream = new FileStream(Path.Combine(logPath, @"EDNConsole.log"), FileMode.Append, FileAccess.Write, FileShare.Read);
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(prefix + message);
                    writer.Flush();
                    // Clearing the reference after Close keeps the finally block from closing
                    // twice. Any failure loses the message from the file only, since console and
                    // diagnostics already got it.
                    stream.Close();
                    stream = null;
                }
                catch {
                }
                finally {
                    if (stream != null)
                        stream.Close();
                }
            }
        }

        /// <summary>
        /// Both exception overloads ignore a null error and never write to the console; they go to
        /// diagnostics and the file only.
        /// </summary>
        public static void WriteLog(Exception error) {
            if (error != null)
                WriteLog(error.Message + StringTable.GetString(-121642199) + error.StackTrace, false);
        }

        public static void WriteLog(Exception error, string message) {
            if (error != null)
                WriteLog(message + StringTable.GetString(-121640147) + error.Message + StringTable.GetString(-121642199) + error.StackTrace, false);
        }

        /// <summary>
        /// Derives the diagnostics address from the same template as the stream address by applying
        /// two string replacements in order.
        /// </summary>
        private string GetDiagnosticsUri() {
            return StringTable.GetString(-121640930).Replace(StringTable.GetString(-121639726), StringTable.GetString(-121639735)).Replace(StringTable.GetString(-121639700), StringTable.GetString(-121639806));
        }

        /// <summary>
        /// Answers a $WCR request as "$WCR,id,name,token,Y|N,2,domain,sensors,uri". The sensors
        /// part is a count followed by "|" plus address and name joined with no separator, for
        /// example "2|&lt;addr1&gt;&lt;name1&gt;|&lt;addr2&gt;&lt;name2&gt;". An empty list gives
        /// "0". "localhost" in the stream URI is replaced by the host name so that remote callers
        /// can reach it.
        /// </summary>
        private string BuildDiscoveryResponse() {
            StringBuilder sensors = new StringBuilder();

            // The configured sensors are read again at most once each ten minutes; every answer lists them.
            if (cachedSensors == null || Environment.TickCount - lastSensorReadTick > 600000) {
                // The cache is refilled when it is empty or when more than 600000 ms (ten minutes)
                // of tick count have passed since the last read.
                cachedSensors = bluetoothServices.ReadSensorInformation(false);
                lastSensorReadTick = Environment.TickCount;
            }

            sensors.Append(cachedSensors.Count);
            foreach (LanratiaBluetoothSensorInfo sensor in cachedSensors) {
                sensors.Append('|');
                sensors.Append(sensor.Address + sensor.Name);
            }


            // Holds syncRoot so that adminInfo and streamUri are read consistently while a
            // configuration reload may be replacing them.
            lock (syncRoot) {
                return "$WCR," + adminInfo.Id + "," + adminInfo.FriendlyName + "," + discoveryToken + "," + (adminInfo.AllowRemoteConnections ? "Y" : "N") + "," + 2 + ","
                    + adminInfo.NodeDomain + "," + sensors.ToString() + "," + streamUri.Replace(@"localhost", Dns.GetHostName());
            }

        }

        private string BuildConnectedSensorReport() {
            StringBuilder report = new StringBuilder();
            Dictionary<string, List<string>> sensorsByHub = new Dictionary<string, List<string>>();

            lock (connectedSensors) {
                foreach (KeyValuePair<string, short> entry in connectedSensors) {
                    SemDevice device = deviceManager.GetDeviceBySensorId(entry.Key, false);
                    if (device != null) {
                        SensorInfo info = CreateSensorInfo(device);

                        List<string> hubSensors = null;
                        // Connections with no resolvable hub, such as any connection that is not
                        // iwrap, are collected under "00000000".
                        string hubId = info.HubId ?? "00000000";

                        if (!sensorsByHub.ContainsKey(hubId)) {
                            hubSensors = new List<string>();
                            sensorsByHub[hubId] = hubSensors;
                        } else
                            hubSensors = sensorsByHub[hubId];

                        hubSensors.Add(info.SensorId);
                    }
                }

            }

            bool first = true;

            foreach (KeyValuePair<string, List<string>> hub in sensorsByHub) {
                if (first == false) {
                    report.Append('&');
                }

                report.Append(hub.Key);

                foreach (string sensorId in hub.Value) {
                    report.Append(',');
                    report.Append(sensorId);
                }


                first = false;
            }

            // The prefix "$WCR&3" differs from the discovery reply, and this report carries no
            // token or URI.
            return "$WCR&" + 3 + "," + adminInfo.Id + "," + adminInfo.FriendlyName + "," + (adminInfo.AllowRemoteConnections ? "Y" : "N") + "," + adminInfo.NodeDomain + "," + report.ToString();
        }



        /// <summary>
        /// Appends the connection service's session description and the diagnostics URI, with
        /// localhost replaced by the host name, after the sensor report.
        /// </summary>
        private string BuildNodeConnectionResponse() {
            return BuildConnectedSensorReport() + "," + connectionService.DescribeSessions() + "," + GetDiagnosticsUri().Replace(@"localhost", Dns.GetHostName());
        }

        /// <summary>
        /// Recognises only $WCR, $WCRUNABRIDGED and $WDS; any other instruction gets no reply. Only
        /// the unabridged form passes true as the third SendBroadcast argument. The endpoint is
        /// null-checked for logging only and is passed to SendBroadcast as given.
        /// </summary>
        private void OnBroadcastReceived(UdpBroadcaster sender, string instruction, IPEndPoint endPoint) {
            if (instruction == "$WCR") {
                if (endPoint != null)
                    WriteLog("Broadcast Instruction Received from: " + endPoint.ToString());

                sender.SendBroadcast(BuildDiscoveryResponse(), endPoint, false);
            } else if (instruction == "$WCRUNABRIDGED") {
                sender.SendBroadcast(BuildDiscoveryResponse(), endPoint, true);
            } else if (instruction == "$WDS") {
                if (endPoint != null)
                    WriteLog("Node Connection Instruction Received from: " + endPoint.ToString());

                sender.SendBroadcast(BuildNodeConnectionResponse(), endPoint, false);
            }
        }

        #region Interface Implementation

        /// <summary>
        /// Returns false when any configuration section is missing or when any exception escapes.
        /// Otherwise it builds all managers and hosts and returns true, even if the streaming or
        /// diagnostics host failed to open, because those failures are only logged.
        /// </summary>
        public bool Start() {
            try {
                bool clearLog = true;

                try {
                    // The registry flag defaults to true, and a registry failure also keeps it
                    // true, so by default the old log is deleted on each start.
                    clearLog = new RegistryHelper(StringTable.GetString(-121642834)).GetBoolean(StringTable.GetString(-121639517), true);
                }
                catch {
                }

                //delete any existing log files
                if (clearLog && Directory.Exists(EDNController.DefaultConfigurationPath)) {
                    string logFile = Path.Combine(EDNController.DefaultConfigurationPath, @"EDNConsole.log");
                    // Deletes only the file in the default configuration folder, even when the
                    // registry points logging somewhere else. File.Delete does not throw when the
                    // file is absent.
                    File.Delete(logFile);
                }


                int addressCount = 0;

                bool firstAttempt = true;

                // Blocks until the host has at least one IPv4 address, retrying every 10 seconds
                // with no upper limit. Addresses are logged only on the first pass.
                do {
                    if (!firstAttempt)
                        Thread.Sleep(10000);

                    addressCount = 0;

                    string hostName = Dns.GetHostName();

                    if (firstAttempt)
                        WriteLog("Host Name is: " + hostName);

                    IPAddress[] addresses = Dns.GetHostEntry(hostName).AddressList;

                    for (int index = 0; index < addresses.Length; index++) {
                        IPAddress address = addresses[index];

                        if (address.AddressFamily == AddressFamily.InterNetwork) {

                            addressCount++;
                            if (firstAttempt)
                                WriteLog("Suitable IP Address in slot " + addressCount + StringTable.GetString(-121640147) + address.ToString());
                        }
                    }

                    firstAttempt = false;
                } while (addressCount < 1);

                WriteLog("Preparing to initialize wire");

                accessServers = new Dictionary<string, IAccessServerInfo>();

                // The first discovery from an IP address is kept; later announcements from the
                // same address are ignored, even if their details differ.
                AccessServerFinder.Instance.ServerDiscovered += ((sender, e) => {
                    lock (accessServers) {
                        if (!accessServers.ContainsKey(e.ServerInfo.IPAddress.ToString())) {
                            WriteLog("Discovered access server: " + e.ServerInfo.Description + " at " + e.ServerInfo.IPAddress.ToString());
                            accessServers[e.ServerInfo.IPAddress.ToString()] = e.ServerInfo;
                        }
                    }
                });


                // The timer fires at once and then every 15 seconds, and each tick asks
                // AccessServerFinder to search again. Start then pauses for one second before
                // reading the configuration.
                serverSearchTimer = new System.Threading.Timer(OnServerSearchTimer, null, 0, 15000);

                Thread.Sleep(1000);

                EDNConfigurationUtility configuration = EDNConfigurationUtility.CreateInstance(StringTable.GetString(-121639673));

                if (configuration != null) {
                    adminInfo = configuration.GetAdminInfo();
                    accessServerInfo = configuration.GetAccessServerInfo();
                    bluetoothListenerInfo = configuration.GetBluetoothListenerInfo();
                    serialListenerInfo = configuration.GetSerialListenerInfo();
                    // If the configuration has no iwrap section, a default is built with all four
                    // flags false and the serial poll timings and port lists copied over.
                    iwrapListenerInfo = configuration.GetIWrapListenerInfo() ??
                    new SerialListenerInfo(false, false, false, false, serialListenerInfo.PollTime, serialListenerInfo.PollRetryFrequency, serialListenerInfo.AcceptedPorts, serialListenerInfo.RejectedPorts);

                }

                // Start stops here, before any manager exists, if any section could not be read or
                // the configuration utility could not be created.
                if (adminInfo == null || accessServerInfo == null || bluetoothListenerInfo == null || serialListenerInfo == null || iwrapListenerInfo == null) {
                    WriteLog("Error Occurred on Configuration Setup - Exiting");
                    return false;

                }




                WriteLog(adminInfo.ToString());
                WriteLog(accessServerInfo.ToString());
                WriteLog(bluetoothListenerInfo.ToString());
                WriteLog(serialListenerInfo.ToString());


                WriteLog("Serial/BT Manager is " + (bluetoothListenerInfo.Enabled ? "Enabled" : "Disabled") + "]");

                // Create the Bluetooth connection manager

                bluetoothServices = new BluetoothServices();


                // Read once here and shared by the Bluetooth manager, the iwrap manager and the
                // iwrap friendly-name table; only sensors marked Enabled are added as connectable
                // devices.
                var sensors = bluetoothServices.ReadSensorInformation(false);

                // A failure while building the Bluetooth sensor list is logged and Start carries
                // on with whatever the manager holds at that point.
                try {
                    bluetoothManager = new SemBluetoothConnectionManager();
                    bluetoothManager.LogHandler = this;
                    bluetoothManager.StatusUpdated += OnConnectionDiagnostics;

                    foreach (LanratiaBluetoothSensorInfo enabledSensor in from candidate in sensors
                                                                          where candidate.Enabled
                                                                          select candidate) {
                        bluetoothManager.AddBluetoothConnectableDevice(enabledSensor, true);
                    }

                }
                catch (Exception error) {
                    WriteLog("EXCEPTION while preparing Serial/BT manager sensor list - " + error.Message + "\r\n\r\n");
                }


                WriteLog("EQO V2 Serial Manager is " + (serialListenerInfo.Enabled ? "Enabled" : "Disabled") + "]");

                // Create and configure serial connection manager
                SerialConnectionType connectionTypes = 0;
                if (serialListenerInfo.AllowBluetoothConnections)
                    connectionTypes |= SerialConnectionType.Bluetooth;

                if (serialListenerInfo.AllowBlueoneBTConnections)
                    connectionTypes |= SerialConnectionType.BluetoothLE;

                if (serialListenerInfo.AllowWiredConnections)
                    connectionTypes |= SerialConnectionType.WireSerial;

                // The serial manager accepts every connection, whereas the iwrap manager below
                // uses the Default policy.
                serialManager = new SemSerialConnectionManager(serialListenerInfo.PollTime, connectionTypes, SemConnectionAcceptancePolicy.AcceptAll);
                serialManager.LogHandler = this;
                serialManager.StatusUpdated += OnConnectionDiagnostics;

                serialManager.PollRetryFrequency = serialListenerInfo.PollRetryFrequency;

                if (serialListenerInfo.AcceptedPorts != null && serialListenerInfo.AcceptedPorts.Count > 0)
                    serialManager.AcceptedPorts.AddRange(serialListenerInfo.AcceptedPorts.ToArray());

                if (serialListenerInfo.RejectedPorts != null && serialListenerInfo.RejectedPorts.Count > 0)
                    serialManager.RejectedPorts.AddRange(serialListenerInfo.RejectedPorts.ToArray());


                WriteLog("EQOv4 TCP Manager is " + (accessServerInfo.Enabled ? "Enabled" : "Disabled") + "]");

                // Create the node-TCP connection manager.
                tcpManager = new SemTcpConnectionManager(accessServerInfo.TcpAddress, accessServerInfo.TcpPort, accessServerInfo.MaxConnections);
                tcpManager.LogHandler = this;
                tcpManager.StatusUpdated += OnConnectionDiagnostics;

                WriteLog("EQOv5 IWRAP Manager is " + (iwrapListenerInfo.Enabled ? "Enabled" : "Disabled") + "]");

                iwrapManager = SemIWrapConnectionManager.Instance;

                // ToDictionary throws if two sensors share an AddressNoBrackets. The outer catch
                // then makes Start log the error and return false.
                iwrapManager.PrepopulateBluetoothFriendlyNames(sensors.ToDictionary(item => item.AddressNoBrackets, item => item.Name));

                iwrapManager.PollFrequency = iwrapListenerInfo.PollTime;
                iwrapManager.DefaultAcceptancePolicy = SemConnectionAcceptancePolicy.Default;
                iwrapManager.LogHandler = this;
                iwrapManager.PollRetryFrequency = iwrapListenerInfo.PollRetryFrequency;

                if (iwrapListenerInfo.AcceptedPorts != null && iwrapListenerInfo.AcceptedPorts.Count > 0)
                    iwrapManager.AcceptedPorts.AddRange(iwrapListenerInfo.AcceptedPorts.ToArray());

                if (iwrapListenerInfo.RejectedPorts != null && iwrapListenerInfo.RejectedPorts.Count > 0)
                    iwrapManager.RejectedPorts.AddRange(iwrapListenerInfo.RejectedPorts.ToArray());

                foreach (LanratiaBluetoothSensorInfo enabledSensor in sensors.Where(item => item.Enabled)) {
                    iwrapManager.AddBluetoothConnectableDevice(enabledSensor);
                }

                iwrapManager.StatusUpdated += OnConnectionDiagnostics;

                WriteLog("Loaded preconfigured sensors");

                // Create the connection manager engine.
                deviceManager = SemDeviceManager.Instance;
                deviceManager.PreCacheResponses = adminInfo.PreCacheResponses;

                // Add the connection managers
                if (bluetoothListenerInfo.Enabled && !adminInfo.IdleOnStartUp)
                    deviceManager.AddConnectionManager(bluetoothManager); //Bluetooth - Windows TAS Stack - SerialPorts V2

                if (serialListenerInfo.Enabled && !adminInfo.IdleOnStartUp)
                    deviceManager.AddConnectionManager(serialManager); //Serial Port

                if (accessServerInfo.Enabled && !adminInfo.IdleOnStartUp)
                    deviceManager.AddConnectionManager(tcpManager); //TCP

                if (iwrapListenerInfo.Enabled && !adminInfo.IdleOnStartUp)
                    deviceManager.AddConnectionManager(iwrapManager); //IWRAP - IWrap


                // Set accepted / rejected sensors on the Device Manager

                if (adminInfo.AcceptedSensors != null && adminInfo.AcceptedSensors.Count > 0)
                    deviceManager.AcceptedSensors.AddRange(adminInfo.AcceptedSensors.ToArray());

                if (adminInfo.RejectedSensors != null && adminInfo.RejectedSensors.Count > 0)
                    deviceManager.RejectedSensors.AddRange(adminInfo.RejectedSensors.ToArray());

                // Configure how new Semaphore devices are handled when a connection is available.
                deviceManager.DeviceCreated += ((sender, e) => {
                    SemDevice newDevice = e.Device;

                    newDevice.ResponseCacheEnabled = true;
                    // Compression is taken from adminInfo at the moment the device is created; a
                    // later configuration change updates existing devices separately.
                    newDevice.EnableDataPacketCompression = adminInfo.EnableFrameCompression;
                    newDevice.EnableSummaryData = true;
                    newDevice.EnableDataPackets = true;

                    // Device has connected to a remote host.
                    newDevice.ConnectionStateChanged += ((stateSender, stateArgs) => {
                        SemDevice device = stateSender as SemDevice;
                        if (device != null) {
                            // Both infos share the hub id, but previousInfo carries
                            // PreviousSensorId. That lets a disconnect that follows Idle report
                            // the id the device had before.
                            SensorInfo currentInfo = CreateSensorInfo(device);
                            SensorInfo previousInfo = CreateSensorInfo(device);
                            previousInfo.SensorId = device.PreviousSensorId;

                            if (stateArgs.State == SemDeviceConnectionState.Connected) {
                                if (currentInfo.SensorId != null)
                                    OnSensorConnected(currentInfo, device);

                                return;
                            }

                            // An Idle device is stopped; nothing is reported to the connection
                            // service for this state.
                            if (stateArgs.State == SemDeviceConnectionState.Idle) {
                                device.Stop();
                                return;
                            }

                            // If we disconnect, send out the current sensor being used in the metadata

                            if (stateArgs.State == SemDeviceConnectionState.Disconnected) {
                                // A disconnect straight after Idle reports the previous id. Any
                                // other disconnect reports the current id, and only if one exists.
                                // States other than Connected, Idle and Disconnected are ignored.
                                if (stateArgs.PreviousState == SemDeviceConnectionState.Idle && previousInfo.SensorId != null) {
                                    OnSensorDisconnected(previousInfo);
                                    return;
                                }

                                // We did not invoke 'DataConnectionEstablished' at connection time because the
                                // sensor had not supplied us with a 'sensor id' yet.
                                if (currentInfo.SensorId != null) {
                                    OnSensorDisconnected(currentInfo);
                                }
                            }
                        }
                    });

                    // Define sensor id data received handler.
                    newDevice.SensorIdDataReceived += OnSensorIdReceived;

                    // Define synchronisation timer handler.
                    newDevice.SynchronisationTimerDataReceived += OnSynchronisationTimer;

                    // Define data frame received handler
                    newDevice.DataFramePacketReceived += ((frameSender, frameArgs) => {
                        // CreateSensorInfo accepts null, so the info is built before the null
                        // check. Frames from devices without a sensor id are dropped, and the rest
                        // are logged with their lead and belt sample counts and then forwarded as
                        // the raw buffer segment.
                        SemDevice device = frameSender as SemDevice;
                        SensorInfo info = CreateSensorInfo(device);
                        if (device != null && info.SensorId != null) {
                            int leadOne = frameArgs.DataFrame.Waveforms.ECGLeadOne.Raw.Count;
                            int leadTwo = frameArgs.DataFrame.Waveforms.ECGLeadTwo.Raw.Count;
                            int belt = frameArgs.DataFrame.Waveforms.BeltSensor.Count;

                            WriteLog("Status of Frame data... from " + info.SensorId + StringTable.GetString(-121640147)
                                + frameArgs.RawData.Count + " Timestamp:" + frameArgs.DataFrame.Summary.SessionTime.ToString()

                                + " Lead One:" + leadOne + StringTable.GetString(-121636874) + leadTwo + StringTable.GetString(-121636874) + belt + "\r\n");


                            connectionService.NotifyDataFrame(info, frameArgs.RawData.Data, frameArgs.RawData.Offset, frameArgs.RawData.Count);
                        }
                    });

                    // Device is currently idle and is waiting for a new connection.
                    newDevice.ConnectionIdle += ((idleSender, idleArgs) => {
                        SemDevice device = idleSender as SemDevice;

                        if (device != null) {
                            WriteLog(StringTable.GetString(-121641324) + device.SensorInfo + " is now idle. Reason:" + idleArgs.Reason + "   Time Idle:" + idleArgs.TimeIdle + "\r\n");
                        }
                    });

                    // Covers devices that already know their sensor id when they are created,
                    // because no Connected state change may follow for them.
                    SensorInfo createdInfo = CreateSensorInfo(newDevice);
                    if (createdInfo.SensorId != null)
                        OnSensorConnected(createdInfo, newDevice);
                });

                // Must run before the broadcaster is created: discovery replies read streamUri and
                // discoveryToken, which this method sets.
                StartStreamingService(configuration, adminInfo);

                WriteLog("Setting up the raw socket service");
                // Passes true as the last argument here, while the reload in
                // OnConfigurationChanged passes false.
                broadcaster = new UdpBroadcaster(adminInfo.DiscoveryBroadcastPort, adminInfo.DiscoveryResponsePort, OnBroadcastReceived, true, true);

                WriteLog("Starting up the Connection Managers");
                deviceManager.Start(5);

                WriteLog("Listeners services are ready and accepting connections");

                // The watcher's filter comes from the string table. Its Changed events arrive on
                // thread-pool threads and are handled by OnConfigurationChanged.
                configWatcher = new FileSystemWatcher(EDNController.DefaultConfigurationPath, StringTable.GetString(-121639093));
                configWatcher.Changed += new FileSystemEventHandler(OnConfigurationChanged);
                configWatcher.EnableRaisingEvents = true;

                // Diagnostics are opened last, so log messages written before this point never
                // reach diagnostics clients.
                StartDiagnosticsService(adminInfo);

                return true;
            }
            catch (Exception error) {
                // Any exception during start-up is logged together with a string-table message and
                // makes Start return false; anything already created stays as it is.
                WriteLog(error, StringTable.GetString(-121639041));
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Forwards manager status events to diagnostics clients, and drops them while the
        /// diagnostics service is not open.
        /// </summary>
        private void OnConnectionDiagnostics(object sender, SemConnectionDiagnosticsEventArgs e) {
            if (diagnosticService != null)
                diagnosticService.PublishConnectionEvent(e);
        }

        /// <summary>
        /// Asks each manager that exists to refresh its status. The results come back through
        /// StatusUpdated into OnConnectionDiagnostics.
        /// </summary>
        public void UpdateDiagnostics() {
            if (bluetoothManager != null)
                bluetoothManager.UpdateDiagnosticStatus();

            if (serialManager != null)
                serialManager.UpdateDiagnosticStatus();

            if (tcpManager != null)
                tcpManager.UpdateDiagnosticStatus();

            if (iwrapManager != null)
                iwrapManager.UpdateDiagnosticStatus();
        }

        private void PublishLog(string message) {
            if (diagnosticService != null)
                diagnosticService.PublishLogOutput(message);
        }

        /// <summary>
        /// The host uses NetTcpBinding without security. The service is stored in diagnosticService
        /// only after Open succeeds, so a failure leaves the field null and is only logged.
        /// </summary>
        private void StartDiagnosticsService(EDNAdminInfo admin) {
            DiagnosticService service = null;
            try {
                WriteLog("Setting up the diagnostics service");
                service = new DiagnosticService();

                diagnosticsHost = new ServiceHost(service);
                NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
                diagnosticsHost.AddServiceEndpoint(typeof(ISemEDNDiagnosticService), binding, GetDiagnosticsUri());
                diagnosticsHost.Open();

                WriteLog(StringTable.GetString(-121639114) + GetDiagnosticsUri());
                diagnosticService = service;
                service = null;

            }
            catch (Exception error) {

                WriteLog(error, "Diagnostics service");
            }


        }

        /// <summary>
        /// Opens the streaming endpoint on the configured TCP address and port. The listen backlog
        /// and concurrent calls are set to MaxConnections, while instances and sessions are capped
        /// at 10. Because the host wraps an existing object, WCF requires that service to run as a
        /// single instance. On AddressAlreadyInUseException it retries on an alternate address and
        /// stores the chosen port as TemporaryTcpPort.
        /// </summary>
        private void StartStreamingService(EDNConfigurationUtility configuration, EDNAdminInfo admin) {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.ListenBacklog = admin.MaxConnections;

            try {
                // Each restart of the streaming service produces a new token, so discovery replies
                // after a reload carry a different token.
                discoveryToken = Environment.TickCount.ToString();
                WriteLog(StringTable.GetString(-121638705) + discoveryToken);

                WriteLog("Setting up the tcp streaming wire");

                streamUri = StringTable.GetString(-121640930).Replace(StringTable.GetString(-121639700), admin.TcpAddress.ToString() + StringTable.GetString(-121638778) + admin.TcpPort.ToString());

                connectionService = new SemConnectionService(admin);
                // The idle handlers are attached to each new connection service. The reload
                // removes them from the old service before this method runs again.
                connectionService.AddIdleEnded(new EventHandler(OnIdleEnded));
                connectionService.AddIdleStarted(new EventHandler(OnIdleStarted));

                streamHost = new ServiceHost(connectionService);

                ServiceThrottlingBehavior throttling = new ServiceThrottlingBehavior();
                throttling.MaxConcurrentCalls = admin.MaxConnections;
                throttling.MaxConcurrentInstances = 10;
                throttling.MaxConcurrentSessions = 10;

                streamHost.Description.Behaviors.Add(throttling);


                streamHost.AddServiceEndpoint(typeof(ISemEDNConnectionService), binding, streamUri);
                streamHost.Open();


                WriteLog(StringTable.GetString(-121639114) + streamUri);

                // A successful open on the configured port clears any leftover alternate port and
                // saves the configuration.
                if (admin.TemporaryTcpPort != 0) {
                    admin.TemporaryTcpPort = 0;
                    configuration.SetAdminInfo(admin);
                }

            }
            catch (AddressAlreadyInUseException) {
                WriteLog("The Desired Standard TCP Port is in use involving a certain device. Setting up an Alternate Port and Re-Attempting... ");

                try {
                    try {

                        // The half-built host is closed and any error from Close is ignored,
                        // because a ServiceHost cannot be reopened and a new one is built.
                        streamHost.Close();
                    }
                    catch {
                    }

                    streamHost = new ServiceHost(connectionService);

                    streamUri = StringTable.GetString(-121640930).Replace(StringTable.GetString(-121639700), admin.TcpAddress.ToString() + StringTable.GetString(-121638840));

                    // ListenUriMode.Unique lets WCF pick a unique listen address, so the real URI
                    // is only known after Open.
                    streamHost.AddServiceEndpoint(typeof(ISemEDNConnectionService), binding, streamUri).ListenUriMode = ListenUriMode.Unique;

                    //Start up endpoints AGAIN
                    streamHost.Open();

                    System.ServiceModel.Dispatcher.ChannelDispatcherBase dispatcher = streamHost.ChannelDispatchers.FirstOrDefault();
                    // Takes the bound URI from the first channel dispatcher. The port is cast to
                    // ushort and saved so the configuration records where clients can connect.
                    streamUri = dispatcher.Listener.Uri.ToString();
                    admin.TemporaryTcpPort = (ushort)dispatcher.Listener.Uri.Port;

                    WriteLog(StringTable.GetString(-121639114) + streamUri);
                    configuration.SetAdminInfo(admin);
                }
                catch (Exception retryError) {

                    // If the retry also fails, the error is only logged and Start continues
                    // without an open streaming host.
                    WriteLog(retryError, "Failed to recover on an alternate TCP port");
                }


            } //end of address in use
            catch (Exception error) {

                WriteLog(error, "Failed to recover on an alternate TCP port");
            }




        }

        /// <summary>
        /// Runs when the connection service goes idle. TCP is stopped, Bluetooth is disabled but
        /// kept registered, and serial and iwrap are terminated.
        /// </summary>
        private void OnIdleStarted(object sender, EventArgs e) {
            WriteLog("TCP socket service stopping");
            tcpManager.Stop();
            bluetoothManager.IsEnabled = false;
            serialManager.Terminate();
            iwrapManager.Terminate();

        }

        /// <summary>
        /// Reverses OnIdleStarted for each manager that is enabled in the current configuration. A
        /// manager already registered is restarted or re-enabled; otherwise it is added to the
        /// device manager.
        /// </summary>
        private void OnIdleEnded(object sender, EventArgs e) {
            WriteLog("TCP socket service ready and accepting connections");

            if (bluetoothListenerInfo.Enabled) {
                if (deviceManager.ContainsManager(bluetoothManager)) {
                    bluetoothManager.IsEnabled = true;
                } else
                    deviceManager.AddConnectionManager(bluetoothManager);

            }

            if (accessServerInfo.Enabled) {
                if (deviceManager.ContainsManager(tcpManager)) {
                    tcpManager.Start();

                } else
                    deviceManager.AddConnectionManager(tcpManager);

            }

            if (serialListenerInfo.Enabled) {
                if (deviceManager.ContainsManager(serialManager)) {
                    serialManager.Start();
                } else
                    deviceManager.AddConnectionManager(serialManager);
            }

            if (iwrapListenerInfo.Enabled) {
                if (deviceManager.ContainsManager(iwrapManager)) {
                    iwrapManager.Start();
                } else
                    deviceManager.AddConnectionManager(iwrapManager);
            }

        }

        /// <summary>
        /// Handles saves to two files, the Bluetooth sensor list and the main configuration. Each
        /// branch continues only when the file's LastWriteTime is newer than the last one handled,
        /// then waits a second before reading it.
        /// </summary>
        private void OnConfigurationChanged(object sender, FileSystemEventArgs e) {
            string configFile = Path.Combine(EDNController.DefaultConfigurationPath, "EDNPhysiStream.config");
            string bluetoothFile = Path.Combine(EDNController.DefaultConfigurationPath, "EDNBTConnections.json");

            if (string.Compare(e.FullPath, bluetoothFile, true) == 0) {
                FileInfo fileInfo = new FileInfo(e.FullPath);
                // The watcher often raises several Changed events for one save. Later events with
                // the same write time return here, so the reload runs once.
                if (fileInfo.LastWriteTime > bluetoothConfigLastWrite)
                    bluetoothConfigLastWrite = fileInfo.LastWriteTime;
                else
                    return;

                Thread.Sleep(1000);

                // Both Bluetooth-based managers get the re-read sensor list in place of their
                // current one.
                if (bluetoothManager != null || iwrapManager != null) {
                    WriteLog("A change to the Sensor Bluetooth Configuration file was detected. Reloading ...");

                    var sensors = bluetoothServices.ReadSensorInformation(true);

                    if (bluetoothManager != null)
                        bluetoothManager.ReplaceBluetoothConnectableDevices(sensors);
                    if (iwrapManager != null)
                        iwrapManager.ReplaceBluetoothConnectableDevices(sensors);
                }
            }

            if (string.Compare(e.FullPath, configFile, true) == 0) {
                FileInfo fileInfo = new FileInfo(e.FullPath);
                if (fileInfo.LastWriteTime > configLastWrite)
                    configLastWrite = fileInfo.LastWriteTime;
                else
                    return;

                Thread.Sleep(1000);

                WriteLog("A change to the EDN Configuration file was detected. Reloading ...");

                // A failed re-read (null configuration) leaves every current setting untouched.
                EDNConfigurationUtility configuration = EDNConfigurationUtility.CreateInstance(StringTable.GetString(-121639673));

                if (configuration != null) {
                    EDNAdminInfo newAdminInfo = configuration.GetAdminInfo();

                    bool networkChanged = false;

                    // The whole comparison and update runs under syncRoot, the same lock that
                    // discovery replies take before reading adminInfo.
                    lock (syncRoot) {
                        if (newAdminInfo.DiscoveryBroadcastPort != adminInfo.DiscoveryBroadcastPort || newAdminInfo.DiscoveryResponsePort != adminInfo.DiscoveryResponsePort) {
                            WriteLog("Detected a change in administrative settings. Resetting broadcast port listener.");

                            // A port change disposes the old broadcaster and creates one on the
                            // new ports.
                            broadcaster.Dispose();
                            broadcaster = new UdpBroadcaster(newAdminInfo.DiscoveryBroadcastPort, newAdminInfo.DiscoveryResponsePort, OnBroadcastReceived, true, false);
                            networkChanged = true;
                        }

                        if (newAdminInfo.FriendlyName != adminInfo.FriendlyName || newAdminInfo.Id != adminInfo.Id || newAdminInfo.NodeDomain != adminInfo.NodeDomain) {
                            WriteLog("Detected a change in administrative settings. Re-sending updated network information.");
                            networkChanged = true;
                        }

                        if (newAdminInfo.TcpAddress.ToString() != adminInfo.TcpAddress.ToString() || newAdminInfo.TcpPort != adminInfo.TcpPort || newAdminInfo.ConnectionKey != adminInfo.ConnectionKey || newAdminInfo.MaxConnections != adminInfo.MaxConnections) {
                            WriteLog("Detected a change in administrative settings. Setting up new administrative TCP connection manager.");

                            // Unsubscribing with new delegates works because delegates compare by
                            // target and method. The old service is detached and its clients are
                            // dropped before the host is rebuilt.
                            connectionService.RemoveIdleEnded(new EventHandler(OnIdleEnded));
                            connectionService.RemoveIdleStarted(new EventHandler(OnIdleStarted));
                            connectionService.DisconnectAll();

                            streamHost.Close();
                            StartStreamingService(configuration, newAdminInfo);
                            networkChanged = true;
                        }

                        if (newAdminInfo.AllowRemoteConnections != adminInfo.AllowRemoteConnections) {
                            networkChanged = true;
                        }


                        // The config value is in seconds and the service value in milliseconds,
                        // with Infinite counted as 0. For example, IdleTimeOut 30 against a
                        // current 30000 means no change, and IdleTimeOut 0 against Infinite also
                        // means no change.
                        if ((connectionService.GetIdleTimeout() != Timeout.Infinite ? connectionService.GetIdleTimeout() : 0) != newAdminInfo.IdleTimeOut * 1000) {
                            WriteLog(StringTable.GetString(-121638193));

                            connectionService.SetIdleTimeout(newAdminInfo.IdleTimeOut * 1000);

                        }

                        if (newAdminInfo.PreCacheResponses != adminInfo.PreCacheResponses)
                            deviceManager.PreCacheResponses = newAdminInfo.PreCacheResponses;

                        // Computed before adminInfo is replaced, because after that assignment
                        // both sides would be equal.
                        bool compressionChanged = newAdminInfo.EnableFrameCompression != adminInfo.EnableFrameCompression;

                        adminInfo = newAdminInfo;
                        connectionService.UpdateAdminInfo(adminInfo);

                        //we need to invoke this through iteration of the connected devices, as the parser may have set
                        //it independenty of the config file data
                        if (compressionChanged) {
                            // Only devices in ConnectedDevices are updated; devices created later
                            // take the value from adminInfo in DeviceCreated.
                            foreach (SemDevice device in deviceManager.ConnectedDevices) {
                                device.EnableDataPacketCompression = newAdminInfo.EnableFrameCompression;
                            }
                        }

                        AccessServerListenerInfo newAccessServerInfo = configuration.GetAccessServerInfo();

                        bool restartTcp = false;
                        // A change of address, port or connection limit resets the TCP server. It
                        // is restarted below only if it was enabled before.
                        if (newAccessServerInfo.MaxConnections != accessServerInfo.MaxConnections || newAccessServerInfo.TcpAddress.ToString() != accessServerInfo.TcpAddress.ToString() || newAccessServerInfo.TcpPort != accessServerInfo.TcpPort) {
                            WriteLog("Detected a change in access server settings. Resetting access server listener.");
                            tcpManager.Stop();
                            tcpManager.ResetTcpServer(newAccessServerInfo.TcpAddress, newAccessServerInfo.TcpPort, newAccessServerInfo.MaxConnections);
                            restartTcp = accessServerInfo.Enabled;
                        }

                        // Runs when a reset happened or the enabled flag changed. Disabled stops
                        // the manager; enabled restarts it if registered and adds it otherwise.
                        if (restartTcp || newAccessServerInfo.Enabled != accessServerInfo.Enabled) {
                            if (!newAccessServerInfo.Enabled) {
                                WriteLog("EQOv4 Manager enabled flag has been set to FALSE. Manager will no longer accept new connections.");
                                tcpManager.Stop();
                            } else {
                                WriteLog("EQOv4 Manager enabled flag is set to TRUE. Start manager connection polling.");

                                if (deviceManager.ContainsManager(tcpManager))
                                    tcpManager.Start();
                                else
                                    deviceManager.AddConnectionManager(tcpManager);
                            }
                        }

                        accessServerInfo = newAccessServerInfo;

                        SerialListenerInfo newSerialInfo = configuration.GetSerialListenerInfo();
                        if (newSerialInfo.AllowBluetoothConnections != serialListenerInfo.AllowBluetoothConnections) {
                            WriteLog("Detected a change in serial listener settings. Opt for BlueTooth connection.");

                            // Each allowed connection kind is toggled by setting or clearing its
                            // bit, leaving the other kinds as they are.
                            if (newSerialInfo.AllowBluetoothConnections)
                                serialManager.AcceptedConnectionTypes |= SerialConnectionType.Bluetooth;
                            else
                                serialManager.AcceptedConnectionTypes &= ~SerialConnectionType.Bluetooth;
                        }

                        if (newSerialInfo.AllowBlueoneBTConnections != serialListenerInfo.AllowBlueoneBTConnections) {
                            WriteLog("Detected a change in serial listener settings. Opt for V4+ connection.");

                            if (newSerialInfo.AllowBlueoneBTConnections)
                                serialManager.AcceptedConnectionTypes |= SerialConnectionType.BluetoothLE;
                            else
                                serialManager.AcceptedConnectionTypes &= ~SerialConnectionType.BluetoothLE;
                        }

                        if (newSerialInfo.AllowWiredConnections != serialListenerInfo.AllowWiredConnections) {
                            WriteLog("Detected a change in serial listener settings. Opt for Serial connection.");

                            if (newSerialInfo.AllowWiredConnections)
                                serialManager.AcceptedConnectionTypes |= SerialConnectionType.WireSerial;
                            else
                                serialManager.AcceptedConnectionTypes &= ~SerialConnectionType.WireSerial;
                        }
                        if (newSerialInfo.PollRetryFrequency != serialListenerInfo.PollRetryFrequency || newSerialInfo.PollTime != serialListenerInfo.PollTime) {
                            WriteLog("Detected a change in serial listener settings. Update connection frequency settings.");

                            serialManager.PollFrequency = newSerialInfo.PollTime;
                            serialManager.PollRetryFrequency = newSerialInfo.PollRetryFrequency;
                        }

                        // The new list is compared with the manager's current list, not with the
                        // old settings. For example, new {COM3, COM4} against {COM3, COM5} gives a
                        // union of 3, which differs from 2, so the list is replaced.
                        if (newSerialInfo.AcceptedPorts.Count != serialListenerInfo.AcceptedPorts.Count || newSerialInfo.AcceptedPorts.Union(serialManager.AcceptedPorts).Count() != newSerialInfo.AcceptedPorts.Count) {
                            WriteLog("Detected a change in serial listener settings. Amended accepted ports list.");

                            serialManager.AcceptedPorts.Clear();
                            serialManager.AcceptedPorts.AddRange(newSerialInfo.AcceptedPorts);
                        }

                        if (newSerialInfo.RejectedPorts.Count != serialListenerInfo.RejectedPorts.Count || newSerialInfo.RejectedPorts.Union(serialManager.RejectedPorts).Count() != newSerialInfo.RejectedPorts.Count) {
                            WriteLog("Detected a change in serial listener settings. Amended rejected ports list.");

                            serialManager.RejectedPorts.Clear();
                            serialManager.RejectedPorts.AddRange(newSerialInfo.RejectedPorts);
                        }

                        // Disabling terminates the serial manager. Enabling restarts it if it is
                        // registered, or adds it otherwise.
                        if (newSerialInfo.Enabled != serialListenerInfo.Enabled) {
                            if (!newSerialInfo.Enabled) {
                                WriteLog("Serial Port Service enabled flag has been set to FALSE. Manager will no longer accept new connections.");
                                serialManager.Terminate();
                            } else {
                                WriteLog("Serial Port Service enabled flag is set to TRUE. Start manager connection polling.");

                                if (deviceManager.ContainsManager(serialManager))
                                    serialManager.Start();
                                else
                                    deviceManager.AddConnectionManager(serialManager);
                            }
                        }

                        serialListenerInfo = newSerialInfo;

                        BluetoothListenerInfo newBluetoothInfo = configuration.GetBluetoothListenerInfo();
                        // Bluetooth is toggled through IsEnabled rather than stopped, matching
                        // what OnIdleStarted does.
                        if (newBluetoothInfo.Enabled != bluetoothListenerInfo.Enabled) {
                            if (!newBluetoothInfo.Enabled) {
                                WriteLog("Bluetooth enabled flag has been set to FALSE. Manager will no longer accept new connections.");
                                bluetoothManager.IsEnabled = false;
                            } else {
                                WriteLog("Bluetooth enabled flag is set to TRUE. Start manager connection polling.");

                                if (deviceManager.ContainsManager(bluetoothManager))
                                    bluetoothManager.IsEnabled = true;
                                else
                                    deviceManager.AddConnectionManager(bluetoothManager);
                            }
                        }

                        bluetoothListenerInfo = newBluetoothInfo;

                        // As in Start, a missing iwrap section gets a disabled default, here built
                        // from the newly read serial settings.
                        SerialListenerInfo newIWrapInfo = configuration.GetIWrapListenerInfo() ??
                        new SerialListenerInfo(false, false, false, false, newSerialInfo.PollTime, newSerialInfo.PollRetryFrequency, newSerialInfo.AcceptedPorts, newSerialInfo.RejectedPorts);
                        if (newIWrapInfo.PollRetryFrequency != iwrapListenerInfo.PollRetryFrequency || newIWrapInfo.PollTime != iwrapListenerInfo.PollTime) {
                            WriteLog("Detected a change in EQOv5 listener settings. Update connection frequency settings.");

                            iwrapManager.PollFrequency = newIWrapInfo.PollTime;
                            iwrapManager.PollRetryFrequency = newIWrapInfo.PollRetryFrequency;
                        }

                        if (newIWrapInfo.AcceptedPorts.Count != iwrapListenerInfo.AcceptedPorts.Count || newIWrapInfo.AcceptedPorts.Union(iwrapManager.AcceptedPorts).Count() != newIWrapInfo.AcceptedPorts.Count) {
                            WriteLog("Detected a change in EQOv5 listener settings. Amended accepted ports list.");

                            iwrapManager.AcceptedPorts.Clear();
                            iwrapManager.AcceptedPorts.AddRange(newIWrapInfo.AcceptedPorts);
                        }

                        if (newIWrapInfo.RejectedPorts.Count != iwrapListenerInfo.RejectedPorts.Count || newIWrapInfo.RejectedPorts.Union(iwrapManager.RejectedPorts).Count() != newIWrapInfo.RejectedPorts.Count) {
                            WriteLog("Detected a change in EQOv5 listener settings. Amended rejected ports list.");

                            iwrapManager.RejectedPorts.Clear();
                            iwrapManager.RejectedPorts.AddRange(newIWrapInfo.RejectedPorts);
                        }

                        if (newIWrapInfo.Enabled != iwrapListenerInfo.Enabled) {
                            if (!newIWrapInfo.Enabled) {
                                WriteLog("EQOv5 Manager enabled flag has been set to FALSE. Manager will no longer accept new connections.");
                                iwrapManager.Terminate();
                            } else {
                                WriteLog("EQOv5 Manager enabled flag is set to TRUE. Start manager connection polling.");

                                // Unlike the other managers, iwrap is added if missing and then
                                // always started.
                                if (!deviceManager.ContainsManager(iwrapManager))
                                    deviceManager.AddConnectionManager(iwrapManager);

                                iwrapManager.Start();
                            }
                        }

                        iwrapListenerInfo = newIWrapInfo;

                    }

                    // Runs after syncRoot is released and tells the broadcaster to announce its
                    // endpoints again when any network-visible setting changed.
                    if (networkChanged) //report new network services if the changes mandate
                        broadcaster.RaiseLocalEndpoints();
                }

            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 15 seconds; servers found are added through the
        /// ServerDiscovered handler set up in Start.
        /// </summary>
        private void OnServerSearchTimer(object state) {
            AccessServerFinder.Instance.SearchForServers();
        }

        /// <summary>
        /// Looks up a discovered server by IP address text and returns null when none has announced
        /// itself from that address.
        /// </summary>
        private IAccessServerInfo FindAccessServer(string address) {


            lock (accessServers) {
                if (accessServers.ContainsKey(address))
                    return accessServers[address];

            }
            return null;
        }

        /// <summary>
        /// Returns null before Start; afterwards it returns a copy of the known servers taken under
        /// the lock, so callers can iterate it freely.
        /// </summary>
        internal List<IAccessServerInfo> GetAccessServers() {
            if (accessServers == null)
                return null;

            List<IAccessServerInfo> servers = null;
            lock (accessServers) {
                servers = accessServers.Values.ToList();
            }
            return servers;
        }

        /// <summary>
        /// Tears down in a fixed order: config watcher, search timer, device manager, Bluetooth
        /// manager, diagnostics callbacks, connection service, and then both hosts. An exception
        /// ends the sequence, skips the remaining steps and returns false. If Start returned before
        /// creating the watcher, the first step throws.
        /// </summary>
        public bool Stop() {
            try {
                WriteLog("Cleaning up file system watcher, managers, and service instances..");
                WriteLog(StringTable.GetString(-121637563));
                configWatcher.EnableRaisingEvents = false;
                configWatcher.Dispose();
                configWatcher = null;

                WriteLog("Cleaning up timer");
                serverSearchTimer.Dispose();
                serverSearchTimer = null;

                WriteLog("Cleaning up managed connections");

                deviceManager.Stop();

                bluetoothManager.Terminate();

                WriteLog("Cleaning up serial communication objects");

                if (diagnosticService != null)
                    diagnosticService.DisconnectAllCallbacks();

                WriteLog("Attempting shut down of service instances");
                connectionService.DisconnectAll();

                WriteLog("Closing down config admin service endpoint");
                diagnosticsHost.Close();

                WriteLog("Closing down main stream socket service endpoint ");
                streamHost.Close();

                WriteLog("System reset is complete.");
                return true;
            }
            catch (Exception error) {
                WriteLog(error, "Error resetting EQO manager..");
                return false;
            }
        }

        #region Helper Methods

        /// <summary>
        /// Fetch the sensor information for the specified device, together with the
        /// hub it is connected through.
        /// </summary>
        ///
        /// <param name="device">The device to fetch the sensor information for.</param>
        ///
        /// <returns>sensor information.</returns>
        internal SensorInfo CreateSensorInfo(SemDevice device) {
            // A null device yields a SensorInfo with its fields left at their defaults, which
            // callers then treat as having no sensor id.
            SensorInfo info = new SensorInfo();


            if (device != null) {




                info.SensorId = device.SensorId;
                info.HubId = ResolveHubId(device.Connection);
            }

            return info;
        }


        internal string ResolveHubId(ISemConnection connection) {


            string hubId = null;
            if (connection != null) {

                if (connection.ConnectionInfo.Contains("WIRE/IWRAP")) {
                    string address = connection.Address;

                    int separator = address.IndexOf(':');
                    // An address with no ':' or starting with ':' yields no hub id.
                    if (separator > 0) {

                        hubId = address.Remove(separator);

                        //attempt to relate the IP address to a Broadcast Discovery Packet RX
                        IAccessServerInfo server = FindAccessServer(hubId);
                        if (server != null)
                            hubId += "[" + server.SerialNumber + "]";


                    }
                }


            }

            return hubId;
        }

        /// <summary>
        /// Forwards a DT meta message only when TimeStamp is a multiple of 5, for example 0, 5, 10.
        /// ASCII gives one byte per character, so message.Length equals the byte count.
        /// </summary>
        private void OnSynchronisationTimer(object sender, SyncrhonisationTimerEventArgs e) {
            SemDevice device = sender as SemDevice;
            SensorInfo info = CreateSensorInfo(device);

            if (device != null && info.SensorId != null && e.TimeStamp % 5 == 0) {
                string message = SessionTimer.CreateDTMetaMessage(e.SessionTime);
                connectionService.NotifyControlData(info, Encoding.ASCII.GetBytes(message), 0, message.Length);
            }


        }

        /// <summary>
        /// Concatenates the raw buffers of all received messages, in order, into one control-data
        /// packet for the connection service.
        /// </summary>
        private void OnSensorIdReceived(object sender, SensorIdEventArgs e) {
            SemDevice device = sender as SemDevice;
            SensorInfo info = CreateSensorInfo(device);

            if (device != null && info.SensorId != null) {
                List<byte> buffer = new List<byte>();
                foreach (var message in e.MessageInfo) {
                    buffer.AddRange(message.RawBuffer);
                }

                connectionService.NotifyControlData(info, buffer.ToArray(), 0, buffer.Count);
            }

        }


        /// <summary>
        /// connectedSensors is used as a set with the value always 0, so a repeated connect for the
        /// same id just overwrites its entry.
        /// </summary>
        private void OnSensorConnected(SensorInfo info, SemDevice device) {
            WriteLog(StringTable.GetString(-121641324) + info.SensorId + ".");

            lock (connectedSensors) {
                connectedSensors[info.SensorId] = 0;
            }

            connectionService.NotifySensorConnected(info);
        }

        /// <summary>
        /// Removing an id that is not present does nothing; the connection service is notified
        /// either way.
        /// </summary>
        private void OnSensorDisconnected(SensorInfo info) {
            WriteLog(StringTable.GetString(-121641324) + info.SensorId + StringTable.GetString(-121636977));

            lock (connectedSensors) {
                connectedSensors.Remove(info.SensorId);
            }

            connectionService.NotifySensorDisconnected(info);
        }

        /// <summary>
        /// Does nothing before Start has assigned the iwrap manager.
        /// </summary>
        internal void SuspendIWrapConnections() {
            WriteLog("Attempting hard suspension on any existing iWRAP connections");
            if (iwrapManager != null)
                iwrapManager.FastSuspend();

        }
        #endregion

        /// <summary>
        /// Both start at DateTime.MinValue, so the first change event for each file is always
        /// processed.
        /// </summary>
        DateTime configLastWrite;
        DateTime bluetoothConfigLastWrite;
        /// <summary>
        /// Guards adminInfo, streamUri and the broadcaster between discovery replies and
        /// configuration reloads.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// The ids of sensors currently reported as connected. It is locked on itself and read by
        /// BuildConnectedSensorReport.
        /// </summary>
        private readonly Dictionary<string, short> connectedSensors = new Dictionary<string, short>();

        /// <summary>
        /// The tick count of the last sensor read; together with cachedSensors it sets the
        /// ten-minute refresh in BuildDiscoveryResponse.
        /// </summary>
        int lastSensorReadTick;

        IList<LanratiaBluetoothSensorInfo> cachedSensors;
        /// <summary>
        /// Created near the end of Start and disposed and set to null by Stop.
        /// </summary>
        private FileSystemWatcher configWatcher;
    }
}
