/*
 * Gives each test its own EDN configuration: the constructor moves any configuration and sensor
 * files aside, Write puts the test's text in their place, and Dispose deletes what the test wrote
 * and moves the saved files back.
 */
using System;
using System.IO;
using EDNLibrary;

namespace Program.Tests
{
    /// <summary>
    /// Writes the EDN configuration files for a test into the EDN configuration folder and puts back
    /// what was there when the test ends.
    /// </summary>
    public sealed class EdnConfigurationFolder : IDisposable
    {
        public const string Config = "EDNPhysiStream.config";
        public const string Sensors = "EDNBTConnections.json";

        /// <summary>
        /// A new Guid per instance gives each folder a backup directory of its own under the temp
        /// path.
        /// </summary>
        private readonly string backup = Path.Combine(Path.GetTempPath(), "edn-backup-" + Guid.NewGuid());

        public EdnConfigurationFolder()
        {
            // Created first so that Move and Write find the folder even where no configuration
            // existed.
            Directory.CreateDirectory(EDNController.DefaultConfigurationPath);
            Directory.CreateDirectory(backup);
            foreach (string name in new[] { Config, Sensors })
            {
                string path = Path.Combine(EDNController.DefaultConfigurationPath, name);
                // Only files that exist are moved, so a file that was missing stays missing after
                // Dispose.
                if (File.Exists(path)) File.Move(path, Path.Combine(backup, name));
            }
        }

        public void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(EDNController.DefaultConfigurationPath, name), text);
        }

        public static string AdminInfo(int discoveryPort, string domain)
        {
            // The response port is always one above the broadcast port: 19060 gives 19061. The id
            // N1, the name Ward node and the IdleTimeOut of 300 are fixed here.
            return "<AdminInfo><Id>N1</Id><FriendlyName>Ward node</FriendlyName><NodeDomain>" + domain + "</NodeDomain>"
                + "<DiscoveryBroadcastPort>" + discoveryPort + "</DiscoveryBroadcastPort><DiscoveryResponsePort>" + (discoveryPort + 1) + "</DiscoveryResponsePort>"
                + "<TcpAddress>localhost</TcpAddress><TcpPort>9062</TcpPort><MaxConnections>5</MaxConnections><IdleTimeOut>300</IdleTimeOut></AdminInfo>";
        }

        public void Dispose()
        {
            foreach (string name in new[] { Config, Sensors })
            {
                string path = Path.Combine(EDNController.DefaultConfigurationPath, name);
                // The test's file is deleted before the saved one moves back, because File.Move
                // does not overwrite an existing file.
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(Path.Combine(backup, name))) File.Move(Path.Combine(backup, name), path);
            }
            Directory.Delete(backup, true);
        }
    }
}
