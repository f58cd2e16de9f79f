/*
 * Loads the EDN configuration XML once into an in-memory document and maps each named child
 * element of its root to a settings class through XmlSerializer. Getters deserialize a section
 * when they are called. Each setter serializes its object into a fresh element, puts it in place
 * of the old one or appends it, and saves the whole document back to the same path. The
 * constructor is private, so instances come only from CreateInstance and every instance holds a
 * document that loaded.
 */
namespace EDNLibrary
{
    using System;
    using System.IO;
    using System.Xml.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Reads and writes the EDN configuration: one XML file, EDNPhysiStream.config, in the EDN
    /// configuration folder, with one section a listener. A section that is missing reads as null.
    /// </summary>
    public class EDNConfigurationUtility
    {
        private const string ConfigurationFileName = "EDNPhysiStream.config";

        /// <summary>
        /// The file the document came from; each Set writes the whole document back here.
        /// </summary>
        private readonly string path;

        private readonly XDocument document;

        private EDNConfigurationUtility(string path, XDocument document)
        {
            this.path = path;
            this.document = document;
        }

        /// <summary>
        /// Opens the configuration for a program.
        /// </summary>
        /// <param name="applicationName">The program that opens it</param>
        /// <returns>The configuration, or null when its file is missing or unreadable</returns>
        public static EDNConfigurationUtility CreateInstance(string applicationName)
        {
            // The file name is fixed under the EDN configuration folder, so every caller opens the
            // same file.
            string path = Path.Combine(EDNController.DefaultConfigurationPath, ConfigurationFileName);
            try
            {
                return new EDNConfigurationUtility(path, XDocument.Load(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public EDNAdminInfo GetAdminInfo()
        {
            return this.Get<EDNAdminInfo>("AdminInfo");
        }

        public void SetAdminInfo(EDNAdminInfo info)
        {
            this.Set("AdminInfo", info);
        }

        public void SetAccessServerInfo(AccessServerListenerInfo info)
        {
            this.Set("AccessServerListener", info);
        }

        public void SetBluetoothListenerInfo(BluetoothListenerInfo info)
        {
            this.Set("BluetoothListener", info);
        }

        public void SetSerialListenerInfo(SerialListenerInfo info)
        {
            this.Set("SerialListener", info);
        }

        /// <summary>
        /// The IWrap listener uses SerialListenerInfo like the serial listener but is kept in its
        /// own section.
        /// </summary>
        public void SetIWrapListenerInfo(SerialListenerInfo info)
        {
            this.Set("IWrapListener", info);
        }

        public AccessServerListenerInfo GetAccessServerInfo()
        {
            return this.Get<AccessServerListenerInfo>("AccessServerListener");
        }

        public BluetoothListenerInfo GetBluetoothListenerInfo()
        {
            return this.Get<BluetoothListenerInfo>("BluetoothListener");
        }

        public SerialListenerInfo GetSerialListenerInfo()
        {
            return this.Get<SerialListenerInfo>("SerialListener");
        }

        public SerialListenerInfo GetIWrapListenerInfo()
        {
            return this.Get<SerialListenerInfo>("IWrapListener");
        }

        private T Get<T>(string section) where T : class
        {
            // Only direct children of the root are searched, matched on a name with no namespace.
            XElement element = this.document.Root.Element(section);
            if (element == null)
            {
                return null;
            }

            using (var reader = element.CreateReader())
            {
                // The root attribute renames the expected root to the section name, so an
                // AdminInfo element deserializes as EDNAdminInfo without attributes on the type.
                return (T)new XmlSerializer(typeof(T), new XmlRootAttribute(section)).Deserialize(reader);
            }
        }

        private void Set<T>(string section, T value)
        {
            XDocument written = new XDocument();
            using (var writer = written.CreateWriter())
            {
                XmlSerializerNamespaces noNamespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops the serializer from adding
                // xsi and xsd declarations to each written section.
                noNamespaces.Add(string.Empty, string.Empty);
                new XmlSerializer(typeof(T), new XmlRootAttribute(section)).Serialize(writer, value, noNamespaces);
            }

            // Replacing in place keeps an existing section at its position among its siblings; a
            // new section goes last under the root.
            XElement element = this.document.Root.Element(section);
            if (element == null)
            {
                this.document.Root.Add(written.Root);
            }
            else
            {
                element.ReplaceWith(written.Root);
            }

            // Every setter saves at once, so several Set calls in a row rewrite the file once
            // each.
            this.document.Save(this.path);
        }
    }
}
