using System;
using System.IO;
using System.Xml.Serialization;

namespace SMLibrary
{
    /// <summary>
    /// Reads the service's settings file.
    /// </summary>
    public class Configuration
    {
        private readonly string path;

        /// <param name="path">The settings file; null for SystemConfig.xml in the configuration folder</param>
        public Configuration(string path)
        {
            this.path = path ?? Path.Combine(SMController.DefaultConfigurationPath, "SystemConfig.xml");
        }

        /// <returns>The settings, or null when the file is missing or unreadable</returns>
        public ConfigurationInfo GetConfigurationInfo()
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    return (ConfigurationInfo)new XmlSerializer(typeof(ConfigurationInfo)).Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
