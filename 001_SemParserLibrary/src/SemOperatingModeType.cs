namespace SemParserLibrary
{
    /// <summary>
    /// The operating modes a sensor is set to with the 'm' command.
    /// </summary>
    public enum SemOperatingModeType
    {
        Standby = 0,
        Monitoring = 1,
        GeneralPurpose1 = 2,
        GeneralPurpose2 = 3,
        BatchMonitoring = 4
    }
}
