namespace SemParserLibrary
{
    using System.Collections.Generic;

    public static class SemOperatingModeTypeUtility
    {
        /// <summary>
        /// The batch modes and the number of reports each one answers with; other modes are direct.
        /// </summary>
        public static readonly Dictionary<SemOperatingModeType, int> ReportTable = new Dictionary<SemOperatingModeType, int>
        {
            { SemOperatingModeType.BatchMonitoring, 4 }
        };

        /// <summary>
        /// Reads the mode of an 'm' message.
        /// </summary>
        public static SemOperatingModeType SemDataToEnumurationMember(byte[] data)
        {
            return (SemOperatingModeType)SemUtility.DecodeExtendedMessageData(data);
        }
    }
}
