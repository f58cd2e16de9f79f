namespace SMServices.Properties
{
    /// <summary>
    /// The service's resources: the password that names are scrambled with, and no licence key.
    /// </summary>
    internal static class Resources
    {
        internal static string spw
        {
            get { return "SubjectManagementNames"; }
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
