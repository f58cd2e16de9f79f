using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace SMLibrary.Classes
{
    /// <summary>
    /// Reads blocks that the holder of a private RSA key signed: raw RSA with the public key, then
    /// the PKCS #1 type 1 padding removed.
    /// </summary>
    public sealed class RSAEncryption : IDisposable
    {
        private RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

        private RSAParameters key;

        public void LoadPublicFromXmlString(string xml)
        {
            rsa.FromXmlString(xml);
            key = rsa.ExportParameters(false);
        }

        public byte[] PublicDecryption(byte[] block)
        {
            BigInteger modulus = FromBigEndian(key.Modulus);
            BigInteger value = BigInteger.ModPow(FromBigEndian(block), FromBigEndian(key.Exponent), modulus);
            byte[] padded = value.ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();

            // 01 FF .. FF 00 data (the leading 00 is gone with the number's leading zeros)
            int separator = Array.IndexOf(padded, (byte)0);
            if (padded.Length == 0 || padded[0] != 1 || separator < 0)
            {
                throw new CryptographicException("The block is not signed with this key.");
            }

            return padded.Skip(separator + 1).ToArray();
        }

        public void Dispose()
        {
            rsa.Dispose();
        }

        private static BigInteger FromBigEndian(byte[] bytes)
        {
            return new BigInteger(bytes.Reverse().Concat(new byte[] { 0 }).ToArray());
        }
    }
}
