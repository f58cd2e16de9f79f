/*
 * A device's new and previous state; SetState raises it only when they differ.
 */
namespace SemParserLibrary
{
    using System;

    public class SemDeviceConnectionStateEventArgs : EventArgs
    {
        public SemDeviceConnectionState State { get; internal set; }

        public SemDeviceConnectionState PreviousState { get; internal set; }
    }
}
