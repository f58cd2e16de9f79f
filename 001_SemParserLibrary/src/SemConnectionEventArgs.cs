namespace SemParserLibrary
{
    using System;

    /// <summary>
    /// A connection that was added to or removed from a connection manager.
    /// </summary>
    public class SemConnectionEventArgs : EventArgs
    {
        public ISemConnection Connection { get; set; }
    }
}
