namespace SemParserLibrary
{
    using System;

    /// <summary>
    /// A data frame of a sensor, read and raw.
    /// </summary>
    public class SemDataFrameEventArgs : EventArgs
    {
        public SemDataFrame DataFrame { get; internal set; }

        public SemDataReceivedEventArgs RawData { get; internal set; }
    }
}
