namespace SemParserLibrary
{
    using System;

    /// <summary>
    /// A sensor's synchronisation timer: its session time in seconds.
    /// </summary>
    public class SyncrhonisationTimerEventArgs : EventArgs
    {
        public uint TimeStamp { get; internal set; }

        public TimeSpan SessionTime { get; internal set; }
    }
}
