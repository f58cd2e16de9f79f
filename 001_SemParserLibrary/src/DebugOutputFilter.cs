namespace SemParserLibrary
{
    using System.Diagnostics;

    /// <summary>
    /// Debug output of the library, written to the trace listeners under a category.
    /// </summary>
    public static class DebugOutputFilter
    {
        public const string EDNConnection = "EDNConnection";

        public const string EDNConnectionRawData = "EDNConnectionRawData";

        public static void Log(string category, string message)
        {
            Trace.WriteLine(message, category);
        }
    }
}
