/*
 * Carries the device DeviceCreated announces after its first accepted serial number.
 */
namespace SemParserLibrary
{
    using System;

    public class SemDeviceEventArgs : EventArgs
    {
        public SemDevice Device { get; internal set; }
    }
}
