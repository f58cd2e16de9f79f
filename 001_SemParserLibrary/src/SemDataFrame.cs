namespace SemParserLibrary
{
    /// <summary>
    /// One data frame of a sensor: its samples, and the summary it was taken under.
    /// </summary>
    public class SemDataFrame
    {
        public SemWaveforms Waveforms { get; internal set; }

        public SemSummaryInfo Summary { get; internal set; }
    }
}
