namespace SemParserLibrary
{
    /// <summary>
    /// Names of the properties that diagnostics events report.
    /// </summary>
    public static class SemConnectionDiagnosticResolvers
    {
        public const string ConnectionStatusPropertyName = "ConnectionStatus";
    }
}
