namespace SemParserLibrary
{
    /// <summary>
    /// The calibration parameters a sensor is sent with the 't' command.
    /// </summary>
    public enum SemCalibrationParameterType
    {
        Offset = 0,
        Gain = 1
    }
}
