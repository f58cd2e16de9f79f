namespace SemParserLibrary
{
    using System;

    /// <summary>
    /// The kinds of serial connection a serial connection manager accepts.
    /// </summary>
    [Flags]
    public enum SerialConnectionType
    {
        Bluetooth = 1,
        BluetoothLE = 2,
        WireSerial = 4
    }
}
