// Stand-in for the connections of Windows' Bluetooth stack, which is not on this machine: there is
// no stack to close.
namespace SemParserLibrary
{
    public static class SemBluetoothConnection
    {
        public static void CloseBluetoothStack()
        {
        }
    }
}
