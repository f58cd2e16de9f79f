using System.Collections.Generic;
using EDNLibrary;

namespace EdnConfigurationUI
{
	/// <summary>
	/// The Bluetooth sensors a search finds; the search starts with the view model.
	/// </summary>
	public sealed class BluetoothDevicePickerViewModel
	{
		public BluetoothDevicePickerViewModel(BluetoothDevicePickerServices services)
		{
			DiscoveredDevices = new List<LanratiaBluetoothSensorInfo>();
			services.SensorDiscovered += (sender, e) =>
			{
				lock (DiscoveredDevices)
				{
					DiscoveredDevices.Add(e.Info);
				}
			};
			services.DiscoverSensors();
		}

		public List<LanratiaBluetoothSensorInfo> DiscoveredDevices { get; private set; }
	}
}
