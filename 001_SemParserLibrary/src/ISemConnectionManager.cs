namespace SemParserLibrary
{
    /// <summary>
    /// A manager of sensor connections.
    /// </summary>
    public interface ISemConnectionManager
    {
    }
}
