// Stand-in for the connection manager of iWRAP Bluetooth modules, which are not on this machine: it
// keeps its settings and sensors, finds no module and no sensor.
namespace SemCoreDecoderIWrapExtension
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using EDNLibrary;
    using SemParserLibrary;

    public class SemIWrapConnectionManager : SemConnectionManager
    {
        private static readonly SemIWrapConnectionManager instance = new SemIWrapConnectionManager();

        private readonly List<LanratiaBluetoothSensorInfo> devices = new List<LanratiaBluetoothSensorInfo>();

        private SemIWrapConnectionManager()
        {
            this.AcceptedPorts = new List<string>();
            this.RejectedPorts = new List<string>();
        }

        public event EventHandler<LanratiaBluetoothInfoEventArgs> LanratiaSensorFound;

        public event EventHandler SensorDiscoveryComplete;

        public static SemIWrapConnectionManager Instance
        {
            get { return instance; }
        }

        public int PollFrequency { get; set; }

        public int PollRetryFrequency { get; set; }

        public SemConnectionAcceptancePolicy DefaultAcceptancePolicy { get; set; }

        public List<string> AcceptedPorts { get; private set; }

        public List<string> RejectedPorts { get; private set; }

        public int ConnectedIWrapDeviceCount
        {
            get { return 0; }
        }

        public void PrepopulateBluetoothFriendlyNames(Dictionary<string, string> names)
        {
        }

        public void AddBluetoothConnectableDevice(LanratiaBluetoothSensorInfo sensor)
        {
            this.devices.Add(sensor);
        }

        public void ReplaceBluetoothConnectableDevices(IList<LanratiaBluetoothSensorInfo> sensors)
        {
            this.devices.Clear();
            this.devices.AddRange(sensors);
        }

        /// <summary>
        /// Searches for sensors in the background: with no module there is none, so the search
        /// completes at once.
        /// </summary>
        public void DiscoverDevicesAsync()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                EventHandler handler = this.SensorDiscoveryComplete;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            });
        }

        public override void Start()
        {
            this.Log("No iWRAP module on this machine: " + this.devices.Count + " sensors kept, none reachable");
        }

        public override void Terminate()
        {
        }

        public void FastSuspend()
        {
        }

        public override void UpdateDiagnosticStatus()
        {
        }
    }
}
