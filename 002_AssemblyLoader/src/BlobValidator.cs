using System;

namespace AssemblyLoader {
    /// <summary>
    /// Checks a resource key before a cipher is built from it.
    /// </summary>
    internal static class BlobValidator {
        public static void CheckKey(byte[] key) {
            if (key == null || key.Length == 0) {
                throw new ArgumentException("The resource key is empty.", "key");
            }
        }
    }
}
