/*
 * SemDevice.CheckIdle fills it with how long no data came.
 */
namespace SemParserLibrary
{
    using System;

    public class SemConnectionIdleEventArgs : EventArgs
    {
        public string Reason { get; internal set; }

        public TimeSpan TimeIdle { get; internal set; }
    }
}
