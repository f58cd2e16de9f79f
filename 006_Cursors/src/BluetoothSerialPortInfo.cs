namespace EdnConfigurationUI
{
	/// <summary>
	/// A serial port of this machine, and whether the node accepts it.
	/// </summary>
	public sealed class BluetoothSerialPortInfo
	{
		public string PortId { get; set; }

		public bool Enabled { get; set; }
	}
}
