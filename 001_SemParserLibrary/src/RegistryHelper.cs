/*
 * Each call opens the key anew and disposes it, so a registry change is seen on the next read.
 */
namespace EDNLibrary
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Reads values of one registry key under HKEY_LOCAL_MACHINE; a value that is missing or
    /// unreadable gives the default.
    /// </summary>
    public class RegistryHelper
    {
        private readonly string key;

        public RegistryHelper(string key)
        {
            this.key = key;
        }

        public string GetString(string name, string defaultValue)
        {
            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(this.key))
                {
                    // A missing key makes OpenSubKey return null, which falls to the default; a
                    // DWORD 1 becomes "1".
                    object value = registryKey == null ? null : registryKey.GetValue(name);
                    return value == null ? defaultValue : value.ToString();
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public bool GetBoolean(string name, bool defaultValue)
        {
            string value = this.GetString(name, null);
            bool result;
            if (bool.TryParse(value, out result))
            {
                return result;
            }

            int number;
            // Failing "True"/"false", a number counts: "0" gives false and "2" gives true. A
            // missing value is null, so both parses fail and the default is returned.
            return int.TryParse(value, out number) ? number != 0 : defaultValue;
        }
    }
}
