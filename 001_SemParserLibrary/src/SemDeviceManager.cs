namespace SemParserLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Turns the connections of its connection managers into devices: a device is announced once
    /// its sensor has told an accepted serial number, and put into the idle state when it falls silent.
    /// </summary>
    public class SemDeviceManager
    {
        private static readonly SemDeviceManager instance = new SemDeviceManager();

        private readonly List<SemConnectionManager> managers = new List<SemConnectionManager>();

        /// <summary>
        /// The announced devices whose connection is open
        /// </summary>
        private readonly List<SemDevice> devices = new List<SemDevice>();

        private Timer idleTimer;

        private SemDeviceManager()
        {
            this.AcceptedSensors = new List<string>();
            this.RejectedSensors = new List<string>();
        }

        public event EventHandler<SemDeviceEventArgs> DeviceCreated;

        public static SemDeviceManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Gets the only sensors accepted; when empty, every sensor not rejected is
        /// </summary>
        public List<string> AcceptedSensors { get; private set; }

        public List<string> RejectedSensors { get; private set; }

        public bool PreCacheResponses { get; set; }

        public IEnumerable<SemDevice> ConnectedDevices
        {
            get
            {
                lock (this.devices)
                {
                    return this.devices.ToList();
                }
            }
        }

        /// <summary>
        /// Adds a connection manager; once the device manager is started, the manager starts too.
        /// </summary>
        public void AddConnectionManager(SemConnectionManager manager)
        {
            lock (this.managers)
            {
                if (this.managers.Contains(manager))
                {
                    return;
                }

                this.managers.Add(manager);
                manager.ConnectionAdded += this.OnConnectionAdded;
                if (this.idleTimer != null)
                {
                    manager.Start();
                }
            }
        }

        public bool ContainsManager(SemConnectionManager manager)
        {
            lock (this.managers)
            {
                return this.managers.Contains(manager);
            }
        }

        /// <summary>
        /// Starts the connection managers.
        /// </summary>
        /// <param name="idleSeconds">Seconds without data after which a device is idle</param>
        public void Start(int idleSeconds)
        {
            lock (this.managers)
            {
                TimeSpan limit = TimeSpan.FromSeconds(idleSeconds);
                if (this.idleTimer != null)
                {
                    this.idleTimer.Dispose();
                }

                this.idleTimer = new Timer(state => this.ConnectedDevices.ToList().ForEach(device => device.CheckIdle(limit)), null, 1000, 1000);
                foreach (SemConnectionManager manager in this.managers)
                {
                    manager.Start();
                }
            }
        }

        /// <summary>
        /// Terminates the connection managers, which closes their devices' connections, and lets
        /// them go: a new start takes the managers added after it.
        /// </summary>
        public void Stop()
        {
            lock (this.managers)
            {
                if (this.idleTimer != null)
                {
                    this.idleTimer.Dispose();
                    this.idleTimer = null;
                }

                foreach (SemConnectionManager manager in this.managers)
                {
                    manager.ConnectionAdded -= this.OnConnectionAdded;
                    manager.Terminate();
                }

                this.managers.Clear();
            }
        }

        /// <summary>
        /// Finds an announced device by its sensor's serial number.
        /// </summary>
        /// <param name="sensorId">The serial number</param>
        /// <param name="includePrevious">True to match the serial number a stopped device had</param>
        public SemDevice GetDeviceBySensorId(string sensorId, bool includePrevious)
        {
            return this.ConnectedDevices.FirstOrDefault(device => device.SensorId == sensorId || (includePrevious && device.PreviousSensorId == sensorId));
        }

        internal bool Accepts(string sensorId)
        {
            return (this.AcceptedSensors.Count == 0 || this.AcceptedSensors.Contains(sensorId)) && !this.RejectedSensors.Contains(sensorId);
        }

        internal void Announce(SemDevice device)
        {
            lock (this.devices)
            {
                this.devices.Add(device);
            }

            EventHandler<SemDeviceEventArgs> handler = this.DeviceCreated;
            if (handler != null)
            {
                handler(this, new SemDeviceEventArgs { Device = device });
            }
        }

        internal void Remove(SemDevice device)
        {
            lock (this.devices)
            {
                this.devices.Remove(device);
            }
        }

        private void OnConnectionAdded(object sender, SemConnectionEventArgs e)
        {
            SemStreamConnection connection = e.Connection as SemStreamConnection;
            if (connection == null)
            {
                return;
            }

            new SemDevice(connection, this).Start();
        }
    }
}
