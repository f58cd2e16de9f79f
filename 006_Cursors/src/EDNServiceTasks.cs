using System;
using EDNLibrary;

namespace EdnConfigurationUI
{
	/// <summary>
	/// The EDN configuration as the settings edit it: each section is read once, changed in place
	/// and saved together.
	/// </summary>
	public sealed class EDNServiceTasks
	{
		private SerialListenerInfo serialInfo;

		private SerialListenerInfo iwrapInfo;

		private BluetoothListenerInfo bluetoothInfo;

		private AccessServerListenerInfo accessServerInfo;

		public SerialListenerInfo GetEDNSerialInfo(string applicationName)
		{
			return serialInfo ?? (serialInfo = Open(applicationName).GetSerialListenerInfo() ?? new SerialListenerInfo());
		}

		public SerialListenerInfo GetEDNIWrapInfo(string applicationName)
		{
			return iwrapInfo ?? (iwrapInfo = Open(applicationName).GetIWrapListenerInfo() ?? new SerialListenerInfo());
		}

		public BluetoothListenerInfo GetEDNBluetoothInfo(string applicationName)
		{
			return bluetoothInfo ?? (bluetoothInfo = Open(applicationName).GetBluetoothListenerInfo() ?? new BluetoothListenerInfo());
		}

		public AccessServerListenerInfo GetEDNAccessServerInfo(string applicationName)
		{
			return accessServerInfo ?? (accessServerInfo = Open(applicationName).GetAccessServerInfo() ?? new AccessServerListenerInfo());
		}

		/// <summary>
		/// Writes every section read so far back to the configuration.
		/// </summary>
		public void SaveEDNConfiguration(string applicationName)
		{
			EDNConfigurationUtility configuration = Open(applicationName);
			if (serialInfo != null) configuration.SetSerialListenerInfo(serialInfo);
			if (iwrapInfo != null) configuration.SetIWrapListenerInfo(iwrapInfo);
			if (bluetoothInfo != null) configuration.SetBluetoothListenerInfo(bluetoothInfo);
			if (accessServerInfo != null) configuration.SetAccessServerInfo(accessServerInfo);
		}

		private static EDNConfigurationUtility Open(string applicationName)
		{
			EDNConfigurationUtility configuration = EDNConfigurationUtility.CreateInstance(applicationName);
			if (configuration == null)
			{
				throw new InvalidOperationException("The EDN configuration cannot be read in " + EDNController.DefaultConfigurationPath);
			}

			return configuration;
		}
	}
}
