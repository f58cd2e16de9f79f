/*
 * Hosts the subject management service as a process-wide singleton. StartServices creates the
 * configuration folder and log directory, waits for an IPv4 address, initialises every SQLite
 * store found there, then calls StartServiceHost to build and open the WCF host from the saved
 * configuration. A FileSystemWatcher on SystemConfig.xml calls ConfigurationFileChanged, which
 * shuts the service down and re-runs StartServiceHost, so the host and service fields are replaced
 * at runtime. StopServices disposes the watcher before closing the host. The static LogOutput
 * overloads write to the console and to a daily file whose directory is static state set by the
 * start methods.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.ServiceModel.Description;
using System.IO;
using SMLibrary;
using SMServices;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceModel.Configuration;
using System.Xml;
using System.ServiceModel.Web;
using System.Web;
using System.Net;
using System.Net.Sockets;
namespace SMServices
{
    public class ServiceCore
    {
        /// <summary>
        /// Created lazily by Instance with no locking, and replaced outright by NewInstance.
        /// </summary>
        static ServiceCore _instance = null;   //Singleton instance.
        private SubjectManagementService _connectionService;
        private ServiceHost _hostConnections;
        private FileSystemWatcher _fw;                      //Watches the configuration folder for changes.
        private String _connectionUri = "";
        /// <summary>
        /// Tick count at construction; StartServiceHost overwrites it on every start, so the logged
        /// ID changes after each configuration reload.
        /// </summary>
        private String _instanceId = Environment.TickCount.ToString();
        /// <summary>
        /// Serialises ConfigurationFileChanged so that overlapping watcher events reload the host
        /// one at a time.
        /// </summary>
        private Object _syncInfo = new Object();
        /// <summary>
        /// Last write time of the config file already acted on; it starts at DateTime.MinValue, so
        /// the first change event always passes the check.
        /// </summary>
        private DateTime _configLastModified;

        public static ServiceCore Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ServiceCore();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Each read builds a fresh ServiceCore and makes it the singleton, so the host and watcher
        /// of the previous instance are no longer reachable through Instance.
        /// </summary>
        public static ServiceCore NewInstance
        {
            get
            {
                _instance = new ServiceCore();
                return _instance;
            }
        }

        private ServiceCore()
        {
        }

        //Starts the Subject Management Service.
        public bool StartServices()
        {
            try
            {
                // The folder must exist before configuration is read, logs are created under it or
                // databases are scanned.
                if (!Directory.Exists(SMController.DefaultConfigurationPath))
                {
                    Directory.CreateDirectory(SMController.DefaultConfigurationPath);
                }

                Configuration config = new Configuration(null);
                ConfigurationInfo configInfo = config.GetConfigurationInfo();
                // When no saved configuration is returned, the defaults enable only the named pipe
                // channel, with no HTTP address, no encryption and logging on.
                if (configInfo == null)
                {
                    configInfo = new ConfigurationInfo();
                    configInfo.PipeChannelEnabled = true;
                    configInfo.ServiceAddress = "";
                    configInfo.EncryptData = false;
                    configInfo.Logging = true;
                }

                // _loggingDir is static and starts null, so with logging off the LogOutput calls
                // below write to the console only.
                if (configInfo.Logging)
                {
                    //We will be logging. So initialize log directory.
                    _loggingDir = Path.Combine(SMController.DefaultConfigurationPath, "System Logs");
                    if (!Directory.Exists(_loggingDir))
                    {
                        Directory.CreateDirectory(_loggingDir);
                    }

                    //Create a new log for this instance.
                    LogOutput((string)null);
                    // The preceding null call writes a separator rule to the file; passing false
                    // keeps this banner off the console.
                    LogOutput("--- BOOTSTRAPPER STARTED ---", false);
                }

                #region NetworkCheck
                // Polls until the host resolves at least one IPv4 address, sleeping 10 seconds
                // between attempts with no retry limit. The host name and addresses are logged
                // only on the first pass. A DNS exception leaves the loop and makes StartServices
                // return false.
                bool first = true;
                int addresses = 0;
                do
                {
                    if (!first) Thread.Sleep(10000);
                    addresses = 0;
                    string hostName = Dns.GetHostName(); // Retrive the Name of HOST
                    if (first)
                    {
                        LogOutput("        Host Name: " + hostName);
                    }

                    // Get the IP
                    foreach (IPAddress ipa in Dns.GetHostEntry(hostName).AddressList)
                    {
                        if (ipa.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            addresses++;
                            if (first) LogOutput("            IP #" + addresses + ": " + ipa.ToString());
                        }
                    }
                    first = false;
                    //There should be at least 1 IP address for this to work. Loop until we get
                    //the IP or terminating error.
                } while (addresses < 1); 
                #endregion

                //Init all databases within the configuration directory.
                SQLiteDatabase db = new SQLiteDatabase();
                DirectoryInfo info = new DirectoryInfo(SMController.DefaultConfigurationPath);
                // Receives the schema version reported by each InitDatabase call; it is used only
                // in the status log line.
                long highestDbVersion = 0;
                SQLiteDatabase.DatabaseStatus status;

                //Check for default database file. If it is missing then create it.
                string defaultPath = Path.Combine(SMController.DefaultConfigurationPath, "DataStore.sqldb");
                if (!info.Exists) info.Create();

                //Check for archives (photo service db files).
                foreach (FileInfo f in info.GetFiles("*.sqldb"))
                {
                    // Archive files are named <name>_<id>.sqldb with a positive integer id. For
                    // DataStore_12.sqldb the name is DataStore_12, the last underscore is at index
                    // 9 and "12" parses to 12, so the file is initialised. Names with no
                    // underscore, an underscore in first position, or a non-numeric or zero suffix
                    // are skipped, which excludes DataStore.sqldb itself.
                    string fileName = Path.GetFileNameWithoutExtension(f.Name);
                    int lastIndex = fileName.LastIndexOf('_');
                    if (lastIndex > 0)
                    {
                        int photoServiceId = 0;
                        if (int.TryParse(fileName.Substring(lastIndex + 1), out photoServiceId) &&
                            photoServiceId > 0)
                        {
                            //This is a legitimate archive database file.
                            status = db.InitDatabase(f.FullName, out highestDbVersion);
                            LogOutput("        DATABASE STATUS [" + f.Name + "]: " + status.ToString() + " v" + highestDbVersion.ToString());
                        }
                    }
                }

                //Initialize a new instance of the data store.
                status = db.InitDatabase(defaultPath, out highestDbVersion);
                LogOutput("        DATABASE STATUS [" + Path.GetFileName(defaultPath) + "]: " + status.ToString() + " v" + highestDbVersion.ToString());

                //Start the main service host and instantiate service file.
                StartServiceHost();

                //Watch the configuration folder for changes.
                LogOutput("        Starting configuration watcher...");
                // Only SystemConfig.xml is watched. The watcher starts after the host is up, so a
                // config edit during startup does not trigger a reload.
                _fw = new FileSystemWatcher(SMController.DefaultConfigurationPath, "SystemConfig.xml");
                _fw.Changed += new FileSystemEventHandler(ConfigurationFileChanged);
                _fw.EnableRaisingEvents = true;

                LogOutput("--- BOOTSTRAPPER COMPLETE ---", false);

                // Returns true even if StartServiceHost failed, because that method logs and
                // swallows its own exceptions.
                return true;
            }
            catch (Exception ex)
            {
                LogOutput(ex, "StartServices");
                return false;
            }
        }

        /// <summary>
        /// Builds and opens the host from the current configuration; it runs at startup and after
        /// each configuration change. Every failure is logged and swallowed, which leaves the host
        /// unopened or absent.
        /// </summary>
        private void StartServiceHost()
        {
            try
            {
                Configuration config = new Configuration(null);
                ConfigurationInfo configInfo = config.GetConfigurationInfo();
                // Unlike the fallback in StartServices, this one does not switch logging on.
                if (configInfo == null)
                {
                    configInfo = new ConfigurationInfo();
                    configInfo.PipeChannelEnabled = true;
                    configInfo.ServiceAddress = "";
                    configInfo.EncryptData = false;
                }

                // Re-evaluated on each start so a reload can turn file logging on or off; clearing
                // _loggingDir stops all file output.
                if (!configInfo.Logging) _loggingDir = null;
                else
                {
                    //We will be logging. So initialize log directory.
                    _loggingDir = Path.Combine(SMController.DefaultConfigurationPath, "System Logs");
                    if (!Directory.Exists(_loggingDir))
                    {
                        Directory.CreateDirectory(_loggingDir);
                    }
                }
                LogOutput("        Initializing Handler.. [Pipe=" + configInfo.PipeChannelEnabled + ", Encryption=" + configInfo.EncryptData + ", Cache=" + configInfo.MemoryCache + ", Logging=" + configInfo.Logging + "]");

                LogOutput("        SERVICE \"" + configInfo.Name + "\" IS COMING ONLINE.. [ID: " + configInfo.ServerId + "]");
                // A single service object serves every request, because it is passed to the host
                // as an instance rather than as a type.
                _connectionService = new SubjectManagementService(new SQLiteDatabaseLayer(), configInfo);

                _instanceId = Environment.TickCount.ToString();
                LogOutput("        INSTANCE ID: " + _instanceId);

                LogOutput("        Creating connection service.");

                //Initialize with the service address found in config.
                _connectionUri = configInfo.ServiceAddress;

                // bind as a rest service
                string pipeAddress = "net.pipe://localhost/SubjectManagement";

                List<Uri> uris = new List<Uri>();
                if (!string.IsNullOrWhiteSpace(configInfo.ServiceAddress))
                {
                    string serviceAddress = _connectionUri;
                    if (!serviceAddress.EndsWith("/SubjectManagement/") && !serviceAddress.EndsWith("/SubjectManagement"))
                        serviceAddress += "/SubjectManagement";
                    uris.Add(new Uri(serviceAddress));
                }

                if (configInfo.PipeChannelEnabled)
                    uris.Add(new Uri(pipeAddress));

                // With neither an address nor the pipe channel there is nothing to host, and the
                // method returns without replacing _hostConnections.
                if (uris.Count < 1)
                {
                    LogOutput("        No endpoints are defined.");
                    return;
                }
                _hostConnections = new WebServiceHost(_connectionService, uris.ToArray());

                foreach (Uri uri in uris)
                {
                    // "http" also matches https addresses, which get the same binding with
                    // transport security switched on below.
                    if (uri.ToString().StartsWith("http"))
                    {
                        var metadataBehavior = new ServiceMetadataBehavior();
                        metadataBehavior.HttpGetEnabled = true;
                        metadataBehavior.MetadataExporter.SetPolicyVersion(PolicyVersion.Policy15);
                        _hostConnections.Description.Behaviors.Add(metadataBehavior);

                        WebHttpBinding binding = new WebHttpBinding();
                        binding.BypassProxyOnLocal = true;
                        binding.UseDefaultWebProxy = false;
                        binding.HostNameComparisonMode = HostNameComparisonMode.WeakWildcard;

                        binding.SendTimeout = TimeSpan.FromSeconds(60.0);
                        binding.OpenTimeout = TimeSpan.FromSeconds(60.0);
                        binding.ReceiveTimeout = TimeSpan.FromSeconds(60.0);
                        // Size limits are raised to Int32.MaxValue and requests are streamed, so
                        // large uploads are not rejected by the default quotas.
                        binding.MaxReceivedMessageSize = Int32.MaxValue;
                        binding.MaxBufferSize = Int32.MaxValue;
                        binding.MaxBufferPoolSize = Int32.MaxValue;
                        binding.TransferMode = TransferMode.StreamedRequest;
                        binding.CrossDomainScriptAccessEnabled = true;
                        binding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
                        binding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
                        binding.Security.Mode = WebHttpSecurityMode.None;
                        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;

                        // allow ssl
                        if (uri.ToString().StartsWith("https"))
                        {
                            binding.Security.Mode = WebHttpSecurityMode.Transport;
                        }

                        // The empty relative address places the endpoint at the host's base
                        // address.
                        _hostConnections.AddServiceEndpoint(typeof(ISubjectManagementService), binding, "");
                        // ServiceDebugBehavior is added to every ServiceHost by default, so Find
                        // returns it here.
                        var serviceDebugBehavior = _hostConnections.Description.Behaviors.Find<ServiceDebugBehavior>();
                        serviceDebugBehavior.HttpsHelpPageEnabled = true;
                        serviceDebugBehavior.HttpHelpPageEnabled = true;
                    }
                    else if (uri.ToString().StartsWith("net.pipe"))
                    {
                        // The pipe endpoint has no transport security; its behavior adds the
                        // dispatch inspector that copies the web status into a reply header.
                        _hostConnections.AddServiceEndpoint(typeof(ISubjectManagementService), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None), "")
                            .Behaviors.Add(new NetNamedPipeAuthenticationResponseCodeBehavior());
                    }
                }

                // The authorization manager and behavior apply to every endpoint of this host.
                _hostConnections.Authorization.ServiceAuthorizationManager = new SubjectManagementServiceAuthorizationManager();
                _hostConnections.Description.Behaviors.Add(new MonoAuthorizationBehavior());

                // All endpoints must be added before Open. An exception here leaves the host
                // faulted, and the reload path releases a faulted host with Abort.
                _hostConnections.Open();

                foreach (Uri uri in _hostConnections.BaseAddresses)
                {
                    LogOutput("          Bound endpoint " + uri.ToString());
                }

            }
            catch (Exception ex)
            {
                LogOutput(ex, "StartServiceHost");
            }
        }

        // New configuration changed watcher
        private void ConfigurationFileChanged(object sender, FileSystemEventArgs e)
        {
            string configFile = Path.Combine(SMController.DefaultConfigurationPath, "SystemConfig.Xml");
            // The lock covers the whole if statement below. The path built here differs in case
            // from the watcher filter, so the case-insensitive compare is what makes the two
            // match.
            lock (_syncInfo)
            if (string.Compare(e.FullPath, configFile, true) == 0)
            {
                FileInfo fileInfo = new FileInfo(e.FullPath);
                // One save raises several Changed events; only an event whose write time is newer
                // than the last one handled proceeds.
                if (fileInfo.LastWriteTime > _configLastModified)
                    _configLastModified = fileInfo.LastWriteTime;
                else
                    return;

                // Waits for the writer to finish, then records the latest write time so the events
                // raised during that save fail the check above.
                Thread.Sleep(1000);
                _configLastModified = File.GetLastWriteTime(e.FullPath);
                LogOutput("SERVICE CONFIGURATION CHANGED");
                LogOutput((string)null);
                // The old service is shut down and its host released before StartServiceHost
                // creates replacements.
                _connectionService.Shutdown();
                // A host that failed to open is faulted: Close would throw, Abort releases it.
                if (_hostConnections != null && _hostConnections.State == CommunicationState.Faulted)
                    _hostConnections.Abort();
                else if (_hostConnections != null)
                    _hostConnections.Close();
                StartServiceHost();
            }
        }

        //Stops the Subject Management Service (if running) cleanly.
        public bool StopServices()
        {
            try
            {
                LogOutput("--- GENERAL SHUTDOWN STARTED ---");

                LogOutput("        Stopping configuration watcher.");
                // The watcher goes first so that a config change during shutdown cannot restart
                // the host.
                if (_fw != null)
                {
                    _fw.EnableRaisingEvents = false;
                    _fw.Dispose();
                }
                _fw = null;

                LogOutput("        Preparing connection service for termination.");
                // Shutdown runs before Close, in the same order as the reload path.
                if (_connectionService != null) _connectionService.Shutdown();

                LogOutput("        Terminating connection service.");
                if (_hostConnections != null)
                    _hostConnections.Close();

                LogOutput("--- GENERAL SHUTDOWN COMPLETE ---");
                return true;
            }
            catch (Exception ex)
            {
                LogOutput(ex, "StopServices");
                return false;
            }
        }



        //Parses input commands from the service control interface and reports whether the service should keep running.
        #region ConsoleStuff
        internal bool ParseInputQuery(string userInput)
        {
            // Null, empty or whitespace input returns false, the same result as exit or quit.
            if (string.IsNullOrWhiteSpace(userInput)) return false;

            bool bContinueRunning = true;
            // Commands are compared after lower-casing and trimming, so " EXIT " matches.
            userInput = userInput.ToLower().Trim();

            Console.WriteLine("\r\n");
            Console.ForegroundColor = ConsoleColor.Green;

            if (userInput == "exit" || userInput == "quit")
            {
                Console.WriteLine("Terminate signal received from console.");
                bContinueRunning = false;
            }
            else
            {
                Console.WriteLine("? '" + userInput + "' COMMAND UNKNOWN.");
            }

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine();

            return bContinueRunning;
        }
        #endregion

        #region Power Management

        //Triggered when Windows OS Power Management indicates a suspend has received and application may be shutting down.
        //This event is prior to the global stop signal.
        private void ServiceIdle(object sender, EventArgs e)
        {
            // Only logs; no service state is changed.
            LogOutput("Disabling Services (Idle).");
        }

        //Triggered when Windows OS Power Management indicates a resume has received.
        private void ServiceActive(object sender, EventArgs e)
        {
            LogOutput("Enabling Services (Non-Idle).");
        }

        //Called by the Windows Service Dispatcher when notified of a suspend/hibernation signal.
        internal void PowerSuspend()
        {
            LogOutput("Power management - computer going into suspended state.");
        }
        #endregion

        #region AppLogging
        public void Log(String output)
        {
            LogOutput(output);
        }

        /// <summary>
        /// Writes to both the console and the file.
        /// </summary>
        public static void LogOutput(String output)
        {
            LogOutput(output, true);
        }

        static string _loggingDir = null;                   //Directory where logs will be dumped. If this "null" no log will be created.
        static Object _logSync = new Object();              //Thread lock for log sequencing.

        public static void LogOutput(String output, bool logToConsole)
        {
            // Whitespace-only text is dropped, while null requests a separator rule written
            // without a timestamp.
            if (output != null && string.IsNullOrWhiteSpace(output)) return;

            String outAppend = "[" + DateTime.Now.ToString("dd/MM/yyyy (HH:mm:ss)") + "] ";

            if (output != null)
            {
                if (logToConsole)
                    Console.WriteLine(output);
            }
            else
            {
                output = "\r\n=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-\r\n\r\n";
                outAppend = "";
            }

            // Console output above happens even when file logging is off.
            if (_loggingDir == null) return;

            // Serialises writers across threads. The file is reopened in append mode for each
            // line, and its name is SMSLOG_ plus the current yyyyMMdd date, so each day starts a
            // new file.
            lock (_logSync)
            {
                FileStream fs = null;
                try
                {
                    String logFilename = "SMSLOG_" + DateTime.Now.ToString("yyyyMMdd") + ".TXT";
                    fs = new FileStream(Path.Combine(_loggingDir, logFilename), FileMode.Append, FileAccess.Write, FileShare.Read);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(outAppend + output);
                    sw.Flush();
                    fs.Close();
                    fs = null;
                }
                catch
                {
                }
                finally
                {
                    // Closes the stream only when the write failed before its own Close; write
                    // errors are otherwise ignored.
                    if (fs != null) fs.Close();
                }
            }
        }
        
        //Appends single exception message to logger via sys stream writer.
        public static void LogOutput(Exception ex)
        {
            if (ex != null)
            {
                // Exception details go to the file only, never to the console.
                LogOutput(ex.Message + "\r\n" + ex.StackTrace, false);
            }
        }

        //Appends single exception message appended with a bootstrap message, via the log stream writer.
        public static void LogOutput(Exception ex, string prefix)
        {
            if (ex != null)
            {
                LogOutput(prefix + ": " + ex.Message + "\r\n" + ex.StackTrace, false);
            }
        }
        #endregion
    }
}
