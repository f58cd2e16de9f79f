namespace SemParserLibrary
{
    using System;

    /// <summary>
    /// Data received on a connection: Count bytes of Data from Offset.
    /// </summary>
    public class SemDataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }
    }
}
