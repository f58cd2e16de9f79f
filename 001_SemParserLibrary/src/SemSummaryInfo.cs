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
        /// <summary>
        /// Gets the session time of the sensor's last data frame
        /// </summary>
        public TimeSpan SessionTime { get; internal set; }
    }
}
