namespace SemCoreDecoderIWrapExtension
{
    /// <summary>
    /// Receives the log output of the connection managers (their LogHandler).
    /// </summary>
    public interface ISemCoreDecoderOutputLogging
    {
        void Log(string message);
    }
}
