namespace SemParserLibrary
{
    /// <summary>
    /// Marks a connection whose data stream is subscribed to on demand.
    /// </summary>
    public interface ISemOnDemandDataConnection
    {
    }
}
