// Part of the stand-in for the Bluetooth access servers on the network, which are not here: a
// Bluetooth device a server found.
namespace WrapServerUtilities
{
    public class WrapBluetoothDeviceInfo
    {
        public string Name { get; set; }

        public string Address { get; set; }
    }
}
