namespace SemParserLibrary
{
    /// <summary>
    /// How a connection manager treats the connections it finds.
    /// </summary>
    public enum SemConnectionAcceptancePolicy
    {
        Default,
        AcceptAll
    }
}
