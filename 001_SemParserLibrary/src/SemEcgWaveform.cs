namespace SemParserLibrary
{
    using System.Collections.Generic;

    /// <summary>
    /// One ECG lead of a data frame.
    /// </summary>
    public class SemEcgWaveform
    {
        public List<int> Raw { get; internal set; }
    }
}
