namespace SemParserLibrary
{
    /// <summary>
    /// A connection to one sensor, as a connection manager hands it out.
    /// </summary>
    public interface ISemConnection
    {
        string ConnectionInfo { get; }

        string Address { get; }
    }
}
