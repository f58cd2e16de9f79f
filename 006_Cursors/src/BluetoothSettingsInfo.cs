using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using EDNLibrary;

namespace EdnConfigurationUI
{
	/// <summary>
	/// The Bluetooth and serial settings: the configured sensors, this machine's serial ports and
	/// which listeners the node runs.
	/// </summary>
	public sealed class BluetoothSettingsInfo
	{
		private readonly BluetoothServices bluetoothServices;

		private readonly SerialListenerInfo serialInfo;

		public BluetoothSettingsInfo(BluetoothServices bluetoothServices, SerialListenerInfo serialInfo, BluetoothListenerInfo bluetoothInfo, SerialListenerInfo iwrapInfo)
		{
			this.bluetoothServices = bluetoothServices;
			this.serialInfo = serialInfo;
			SerialPortsEnabled = serialInfo.Enabled;
			OsBT = bluetoothInfo.Enabled;
			IWrapBT = iwrapInfo.Enabled;
			Enabled = OsBT || IWrapBT;
			Refresh();
		}

		public List<LanratiaBluetoothSensorInfo> BluetoothSensors { get; private set; }

		public List<BluetoothSerialPortInfo> SerialPorts { get; private set; }

		public bool Enabled { get; set; }

		public bool SerialPortsEnabled { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether sensors are reached through the operating
		/// system's Bluetooth stack
		/// </summary>
		public bool OsBT { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether sensors are reached through iWRAP modules
		/// </summary>
		public bool IWrapBT { get; set; }

		/// <summary>
		/// Reads the configured sensors and this machine's serial ports again.
		/// </summary>
		public void Refresh()
		{
			BluetoothSensors = bluetoothServices.ReadSensorInformation(true).ToList();
			SerialPorts = SerialPort.GetPortNames().Union(serialInfo.AcceptedPorts)
				.Select(port => new BluetoothSerialPortInfo { PortId = port, Enabled = serialInfo.AcceptedPorts.Contains(port) }).ToList();
		}
	}
}
