/*
 * Holds a hash string next to a SecureString password. SetPassword always clears the secure string
 * first, then copies the characters only when the input has non-whitespace content, so null, empty
 * or blank input leaves it empty.
 */
using System.Security;

namespace SMServices
{
    public class HashPassword
    {
        public HashPassword(string hash)
        {
            Password = new SecureString();
            Hash = hash;
        }

        public HashPassword(string hash, string passWord) : this (hash)
        {
            SetPassword(passWord);
        }

        public void SetPassword(string passWord)
        {
            Password.Clear();
            if (!string.IsNullOrWhiteSpace(passWord))
            {
                foreach (var c in passWord)
                {
                    Password.AppendChar(c);
                }
            }
        }

        public string Hash { get; private set; }
        public SecureString Password { get; private set; }
    }
}
