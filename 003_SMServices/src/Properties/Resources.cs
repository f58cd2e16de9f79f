using System.Configuration;

namespace SMServices.Properties
{
    /// <summary>
    /// The service's resources: the password names are scrambled with (the "spw" setting of the
    /// exe's configuration), and no licence key.
    /// </summary>
    internal static class Resources
    {
        internal static string spw
        {
            get { return ConfigurationManager.AppSettings["spw"]; }
        }

        internal static string pk
        {
            get { return string.Empty; }
        }

        internal static string ek
        {
            get { return string.Empty; }
        }
    }
}
