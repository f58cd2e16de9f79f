namespace SemParserLibrary
{
    /// <summary>
    /// The state a connection manager reports for one of its connections.
    /// </summary>
    public enum SemConnectionDiagnosticsStatus
    {
        AVAILABLE,
        IN_USE
    }
}
