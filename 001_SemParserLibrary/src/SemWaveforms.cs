namespace SemParserLibrary
{
    using System.Collections.Generic;

    /// <summary>
    /// The samples of one data frame.
    /// </summary>
    public class SemWaveforms
    {
        public SemEcgWaveform ECGLeadOne { get; internal set; }

        public SemEcgWaveform ECGLeadTwo { get; internal set; }

        public List<int> BeltSensor { get; internal set; }
    }
}
