namespace SemParserLibrary
{
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// The sensor messages: one command character and upper-case hexadecimal digits, three for a
    /// plain message and six for an extended one.
    /// </summary>
    public static class SemUtility
    {
        public static byte[] EncodeMessageData(char command, uint value)
        {
            return Encoding.ASCII.GetBytes(command + (value & 0xFFF).ToString("X3", CultureInfo.InvariantCulture));
        }

        public static byte[] EncodeExtendedMessageData(char command, uint value)
        {
            return Encoding.ASCII.GetBytes(command + (value & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads the value of an extended message.
        /// </summary>
        /// <exception cref="FormatException">The message is no extended message</exception>
        internal static uint DecodeExtendedMessageData(byte[] message)
        {
            if (message == null || message.Length != 7)
            {
                throw new FormatException("Not an extended message");
            }

            return uint.Parse(Encoding.ASCII.GetString(message, 1, 6), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }
    }
}
