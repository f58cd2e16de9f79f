namespace SemParserLibrary
{
    /// <summary>
    /// One message a sensor sent: its command, its value and its raw bytes.
    /// </summary>
    public class SemMessage
    {
        public char Command { get; internal set; }

        public uint Value { get; internal set; }

        public byte[] RawBuffer { get; internal set; }
    }
}
