namespace SemParserLibrary
{
    public static class SemCalibrationTypeUtility
    {
        /// <summary>
        /// Reads the parameter of a 't' message.
        /// </summary>
        public static SemCalibrationParameterType SemDataToEnumerationMember(byte[] data)
        {
            return (SemCalibrationParameterType)SemUtility.DecodeExtendedMessageData(data);
        }
    }
}
