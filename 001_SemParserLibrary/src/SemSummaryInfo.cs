namespace SemParserLibrary
{
    using System;

    /// <summary>
    /// The last summary a sensor reported. It travels from the node to its clients with
    /// BinaryFormatter, so it is serializable.
    /// </summary>
    [Serializable]
    public class SemSummaryInfo
    {
    }
}
