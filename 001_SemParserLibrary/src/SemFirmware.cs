namespace SemParserLibrary
{
    /// <summary>
    /// A sensor's firmware version; null parts are not yet reported.
    /// </summary>
    public class SemFirmware
    {
        public int? MajorRelease { get; internal set; }

        public int? MinorBuild { get; internal set; }
    }
}
