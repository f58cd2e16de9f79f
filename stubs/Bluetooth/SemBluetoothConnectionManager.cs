// Stand-in for the connection manager of Windows' Bluetooth stack, which is not on this machine:
// it keeps the sensors it is given and finds no connection.
namespace SemParserLibrary
{
    using System.Collections.Generic;
    using EDNLibrary;

    public class SemBluetoothConnectionManager : SemConnectionManager
    {
        private readonly List<LanratiaBluetoothSensorInfo> devices = new List<LanratiaBluetoothSensorInfo>();

        public bool IsEnabled { get; set; }

        public void AddBluetoothConnectableDevice(LanratiaBluetoothSensorInfo sensor, bool enabled)
        {
            this.devices.Add(sensor);
        }

        public void ReplaceBluetoothConnectableDevices(IList<LanratiaBluetoothSensorInfo> sensors)
        {
            this.devices.Clear();
            this.devices.AddRange(sensors);
        }

        public override void Start()
        {
            this.IsEnabled = true;
            this.Log("No Bluetooth stack on this machine: " + this.devices.Count + " sensors kept, none reachable");
        }

        public override void Terminate()
        {
            this.IsEnabled = false;
        }

        public override void UpdateDiagnosticStatus()
        {
        }
    }
}
