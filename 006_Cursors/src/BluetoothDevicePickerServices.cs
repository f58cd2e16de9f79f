using System;
using EDNLibrary;
using SemCoreDecoderIWrapExtension;

namespace EdnConfigurationUI
{
	/// <summary>
	/// Searches for Bluetooth sensors through the iWRAP connection manager.
	/// </summary>
	public sealed class BluetoothDevicePickerServices
	{
		public event EventHandler<LanratiaBluetoothInfoEventArgs> SensorDiscovered;

		public event EventHandler DiscoveryComplete;

		/// <summary>
		/// Starts a search: each sensor found raises SensorDiscovered, the end DiscoveryComplete.
		/// </summary>
		public void DiscoverSensors()
		{
			SemIWrapConnectionManager manager = SemIWrapConnectionManager.Instance;
			EventHandler<LanratiaBluetoothInfoEventArgs> found = (sender, e) => SensorDiscovered?.Invoke(this, e);
			EventHandler complete = null;
			complete = (sender, e) =>
			{
				manager.LanratiaSensorFound -= found;
				manager.SensorDiscoveryComplete -= complete;
				DiscoveryComplete?.Invoke(this, EventArgs.Empty);
			};
			manager.LanratiaSensorFound += found;
			manager.SensorDiscoveryComplete += complete;
			manager.DiscoverDevicesAsync();
		}
	}
}
