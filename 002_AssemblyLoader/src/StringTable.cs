using System.Globalization;

namespace AssemblyLoader {
    /// <summary>
    /// The program's hidden strings are not restored: each look-up gives its id as decimal text.
    /// </summary>
    internal static class StringTable {
        public static string GetString(int id) {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
