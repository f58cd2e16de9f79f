using System;
using System.IO;

namespace SMLibrary
{
    public static class SMController
    {
        /// <summary>
        /// Gets the Subject Management Service's folder: settings, databases and logs
        /// </summary>
        public static string DefaultConfigurationPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanratia", "SubjectManagement"); }
        }
    }
}
