namespace SemParserLibrary
{
    using System;
    using System.Globalization;

    /// <summary>
    /// A sensor's session time, from its timer messages, and the node's date/time meta message for
    /// clients: "$DT,UTC date and time,session seconds;".
    /// </summary>
    public class SessionTimer
    {
        /// <summary>
        /// Gets the session time the sensor last reported
        /// </summary>
        public TimeSpan SessionTime { get; internal set; }

        public static string CreateDTMetaMessage(TimeSpan sessionTime)
        {
            return string.Format(CultureInfo.InvariantCulture, "$DT,{0:yyyy-MM-ddTHH:mm:ssZ},{1};", DateTime.UtcNow, (long)sessionTime.TotalSeconds);
        }

        public string CreateDTMetaMessage()
        {
            return CreateDTMetaMessage(this.SessionTime);
        }
    }
}
