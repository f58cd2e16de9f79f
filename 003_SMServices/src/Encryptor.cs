using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SMServices.Properties;
namespace SMServices
{
    public static class Encryptor
    {
        static RandomNumberGenerator rnd = RandomNumberGenerator.Create();

        /// <summary>
        /// Reverses a cipherText Scrambling and decrypts it.
        /// With validity checks.
        /// Returns null if it fails any point.
        /// </summary>
        public static string Unscramble(string cipherText)
        {
            if (string.IsNullOrWhiteSpace(cipherText))
            {
                return cipherText; //should always pass ... it's decryption, not encryption
            }

            // Scramble emits this fixed token when encryption yields an empty string. It maps
            // straight back to "" without decrypting.
            if (cipherText == "$E0000")
            {
                return ""; //special condition, represents an encrypted empty string
            }

            var scrambledVersion = GetScrambledVersion(cipherText);

            if (scrambledVersion < 0)
            {
                return cipherText;  //if it isn't scrambled, just return it directly
            }

            // Strips the three-character prefix and the three-digit tail. For "$E1" + meat +
            // "123", Substring(3, Length - 6) yields meat. Version 1 means the decoded bytes start
            // with the IV. Returns null if decryption fails.
            return Decrypt(cipherText.Substring(3, cipherText.Length - 6), Resources.spw, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07 }, scrambledVersion==1);
        }

        /// <summary>
        /// Encrypts a clear text and returns it scrambled vs tampering.
        /// </summary>
        internal static string Scramble(string clearText)
        {
            if (string.IsNullOrWhiteSpace(clearText))
            {
                return clearText; //nothing to scramble or encrypt
            }

            // Scramble always produces version 1, with a fresh random IV embedded in the output.
            var scrambleMeat = Encrypt(clearText, Resources.spw, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07 },true);

            if (scrambleMeat=="")
            {
                return "$E0000"; //special condition, represents an encrypted empty string
            }

            // The tail is computed over the meat only, so the prefix takes no part in the check.
            var postFix = ScramblePostFix(scrambleMeat);

            //in order for either encryption version to be unscrambled, they just need the specific pattern

            return "$E1" + scrambleMeat + postFix;
        }

        /// <summary>
        /// Computes the 3 character checksum tail for a scramble meat.
        /// </summary>
        static string ScramblePostFix(string scrambleMeat)
        {
            if (scrambleMeat == null)
            {
                return "000";
            }

            // The tail is the sum of character codes mod 999, so it is always 000 to 998,
            // zero-padded to three digits. For example, "AB" gives 65 + 66 = 131, so the tail is
            // "131".
            int hackValue = 0;
            foreach (char c in scrambleMeat)
            {
                hackValue += c;
            }

            return String.Format("{0:D3}", hackValue % 999);
        }

        /// <summary>
        /// Returns true if cipherText matches the pattern of scrambled text.
        /// </summary>
        public static bool IsScrambled(string cipherText)
        {
            if (cipherText == "$E0000")
            {
                return true;
            }

            // Needs at least one meat character between the three-character prefix and the
            // three-character tail.
            if (cipherText.Length > 6)
            {
                if (cipherText.StartsWith("$E0") || cipherText.StartsWith("$E1"))
                {
                    var scrambleMeat = cipherText.Substring(3, cipherText.Length - 6);
                    var hackValue = cipherText.Substring(cipherText.Length - 3);

                    if (ScramblePostFix(scrambleMeat) == hackValue)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Examines the third character to determine which scrambled encryption version it uses.
        /// Returns -1 if it doesn't look scrambled at all.
        /// </summary>
        public static int GetScrambledVersion(string cipherText)
        {
            if (!IsScrambled(cipherText))
            {
                return -1;
            }

            // Index 2 is the digit after "$E". IsScrambled already limits it to '0' or '1', and
            // "$E0000" reports version 0.
            switch (cipherText[2])
            {
                case '0':
                    return 0;

                case '1':
                    return 1;

                default:
                    return -1;
            }
        }

        /// <summary>
        /// Encrypt text based upon the passed values. Returns the result Base64 encoded.
        /// </summary>
        public static string Encrypt(string clearText, string password, byte[] salt, bool generateIV=false)
        {
            try
            {
                var clearBytes = Encoding.Unicode.GetBytes(clearText);

                //version 0 - original - Uses a static IV, derived from password and salt
                //version 1 -  IV is a random local element. is stored in the output

                byte[] inPlaceIV=null;

                DeriveBytes rgb = null;

                // An 8-byte salt selects Rfc2898DeriveBytes and any other length selects
                // PasswordDeriveBytes. Decrypt makes the same choice, so both sides derive the
                // same key.
                if(salt.Length==8)
                {
                    rgb = new Rfc2898DeriveBytes(password, salt);
                }
                else
                {
                    //NOTE *** this method is DEPRECATED! Must be phased out...
                    rgb = new PasswordDeriveBytes(password, salt);
                }

                var memoryStream = new MemoryStream();
                var aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                // The key is taken before the IV. In version 0 the IV is the next 16 derived
                // bytes, so Decrypt must draw key then IV in this same order.
                aes.Key = rgb.GetBytes(32);              

                //NEW V1
                if(generateIV)
                {
                    inPlaceIV = new byte[16];
                    rnd.GetBytes(inPlaceIV);
                    aes.IV = inPlaceIV;
                    // The IV is written before the CryptoStream wraps the stream, so the output is
                    // the IV followed by the ciphertext.
                    memoryStream.Write(inPlaceIV,0,16); //copy random IV first on the scrambled text
                }
                else
                {             
                    //OLD V0
                    aes.IV = rgb.GetBytes(16);
                }

                var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
                cryptoStream.Write(clearBytes, 0, clearBytes.Length);
                // Closing flushes the final padded block, so ToArray must come after it.
                cryptoStream.Close();
                return Convert.ToBase64String(memoryStream.ToArray());
            }
            catch
            {
            }

            // Any exception during encryption ends here with null.
            return null;
        }

        /// <summary>
        /// Decrypts the encrypted text. First converts it from Base64. Uses passed values for decryption.
        /// </summary>
        public static string Decrypt(string cipherText, string password, byte[] salt, bool inplaceIV=false)
        {
            try
            {
                //version 0 - original - Uses a static IV, derived from password and salt
                //version 1 -  IV is a random local element. is stored in the output

                var cipherBytes = Convert.FromBase64String(cipherText);

                DeriveBytes rgb = null;
                if (salt.Length == 8)
                {
                    rgb = new Rfc2898DeriveBytes(password, salt);
                }
                else
                {
                    //NOTE *** this method is DEPRECATED! Must be phased out...
                    rgb = new PasswordDeriveBytes(password, salt);
                }

                var memoryStream = new MemoryStream();
                var aes = Aes.Create();
                aes.Mode = CipherMode.CBC;

                byte[] inPlaceIV = null;

                if (inplaceIV)
                {
                    inPlaceIV = new byte[16];

                    // In version 1 the first 16 decoded bytes are the IV. Shorter input throws,
                    // and the method returns null.
                    Buffer.BlockCopy(cipherBytes, 0, inPlaceIV, 0, 16);                  
                }

                //new v1
                aes.Key = rgb.GetBytes(32);
                aes.IV = inplaceIV ? inPlaceIV : rgb.GetBytes(16);

                
                var cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Write);

                // In version 1 the 16 IV bytes are skipped, so only the ciphertext reaches the
                // decryptor.
                cryptoStream.Write(cipherBytes, inplaceIV ? 16 : 0, cipherBytes.Length - (inplaceIV ? 16 : 0));
                cryptoStream.Close();
                var clearBytes = memoryStream.ToArray();
                // Uses the same UTF-16 encoding as Encrypt.
                return Encoding.Unicode.GetString(clearBytes);
            }
            catch
            {
            }

            return null;
        }
    }
}
