namespace EDNLibrary
{
    /// <summary>
    /// Values the EDN programs share.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The registry key, under HKEY_LOCAL_MACHINE, of the EDN host's switches.
        /// </summary>
        public const string CONFIGURATION_HOST_REGISTRY_KEY = @"SOFTWARE\Lanratia\EDN";
    }
}
