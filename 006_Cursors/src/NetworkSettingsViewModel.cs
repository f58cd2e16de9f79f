using EDNLibrary;

namespace EdnConfigurationUI
{
	/// <summary>
	/// The node's network settings as the settings dialog edits them; Apply writes them to the EDN
	/// configuration that the node reads.
	/// </summary>
	public sealed class NetworkSettingsViewModel
	{
		private readonly EDNServiceTasks serviceTasks;

		private readonly string applicationName;

		private readonly BluetoothServices bluetoothServices = new BluetoothServices();

		/// <param name="serviceTasks">The EDN configuration</param>
		/// <param name="applicationName">The program that opens the configuration</param>
		/// <param name="searchInterval">Milliseconds between searches for access servers</param>
		public NetworkSettingsViewModel(EDNServiceTasks serviceTasks, string applicationName, int searchInterval)
		{
			this.serviceTasks = serviceTasks;
			this.applicationName = applicationName;
			BluetoothSettings = new BluetoothSettingsInfo(bluetoothServices, serviceTasks.GetEDNSerialInfo(applicationName), serviceTasks.GetEDNBluetoothInfo(applicationName), serviceTasks.GetEDNIWrapInfo(applicationName));
			AccessServerSettings = new AccessServerSettingsInfo(serviceTasks.GetEDNAccessServerInfo(applicationName), searchInterval);
		}

		/// <summary>
		/// Gets or sets a value indicating whether the dialog shows its advanced settings
		/// </summary>
		public bool AdvancedDialog { get; set; }

		public BluetoothSettingsInfo BluetoothSettings { get; private set; }

		public AccessServerSettingsInfo AccessServerSettings { get; private set; }

		/// <summary>
		/// Writes the settings: the listeners, the accepted serial ports and the configured sensors.
		/// </summary>
		public void Apply()
		{
			SerialListenerInfo serialInfo = serviceTasks.GetEDNSerialInfo(applicationName);
			serialInfo.Enabled = BluetoothSettings.SerialPortsEnabled;
			foreach (BluetoothSerialPortInfo port in BluetoothSettings.SerialPorts)
			{
				serialInfo.AcceptedPorts.Remove(port.PortId);
				if (port.Enabled)
				{
					serialInfo.AcceptedPorts.Add(port.PortId);
				}
			}

			serviceTasks.GetEDNBluetoothInfo(applicationName).Enabled = BluetoothSettings.Enabled;
			serviceTasks.GetEDNIWrapInfo(applicationName).Enabled = BluetoothSettings.Enabled && BluetoothSettings.IWrapBT;

			AccessServerListenerInfo accessServerInfo = serviceTasks.GetEDNAccessServerInfo(applicationName);
			accessServerInfo.Enabled = AccessServerSettings.Enabled;
			accessServerInfo.TcpAddress = AccessServerSettings.TcpBinding;
			accessServerInfo.TcpPort = AccessServerSettings.TcpPort;

			serviceTasks.SaveEDNConfiguration(applicationName);
			bluetoothServices.WriteSensorInformation(BluetoothSettings.BluetoothSensors);
		}
	}
}
