/*
 * Caches each EDN configuration section the first time it is asked for, then writes the cached
 * sections back together. A getter opens the configuration only while its field is null. Later
 * calls return the same object whatever name they pass. Callers therefore edit that object in
 * place, and SaveEDNConfiguration writes those edits.
 */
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
			// The assignment inside ?? fills the cache on the first call. If the configuration
			// returns null, it is read again on the next call.
			return serialInfo ?? (serialInfo = EDNConfigurationUtility.CreateInstance(applicationName).GetSerialListenerInfo());
		}

		public SerialListenerInfo GetEDNIWrapInfo(string applicationName)
		{
			return iwrapInfo ?? (iwrapInfo = EDNConfigurationUtility.CreateInstance(applicationName).GetIWrapListenerInfo());
		}

		public BluetoothListenerInfo GetEDNBluetoothInfo(string applicationName)
		{
			return bluetoothInfo ?? (bluetoothInfo = EDNConfigurationUtility.CreateInstance(applicationName).GetBluetoothListenerInfo());
		}

		public AccessServerListenerInfo GetEDNAccessServerInfo(string applicationName)
		{
			return accessServerInfo ?? (accessServerInfo = EDNConfigurationUtility.CreateInstance(applicationName).GetAccessServerInfo());
		}

		/// <summary>
		/// Writes every section read so far back to the configuration.
		/// </summary>
		public void SaveEDNConfiguration(string applicationName)
		{
			EDNConfigurationUtility configuration = EDNConfigurationUtility.CreateInstance(applicationName);
			// A section never read stays null, so it is not passed to the configuration.
			if (serialInfo != null) configuration.SetSerialListenerInfo(serialInfo);
			if (iwrapInfo != null) configuration.SetIWrapListenerInfo(iwrapInfo);
			if (bluetoothInfo != null) configuration.SetBluetoothListenerInfo(bluetoothInfo);
			if (accessServerInfo != null) configuration.SetAccessServerInfo(accessServerInfo);
		}
	}
}
