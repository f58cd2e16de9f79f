/*
 * Checks that NetworkSettingsViewModel writes back the EDN configuration the node reads. A
 * temporary configuration folder is seeded with an XML file in which all listeners are off and a
 * sensors file with one disabled sensor. The view model is then loaded, changed and applied, and
 * the result is read back through EDNConfigurationUtility and BluetoothServices rather than
 * through the view model.
 */
using System.Linq;
using EdnConfigurationUI;
using EDNLibrary;
using Xunit;

namespace Program.Tests.Settings
{
    public class NetworkSettingsTests
    {
        // The job: the settings applied are the EDN configuration that the node then reads.
        [Fact]
        public void AppliedSettingsAreWhatTheNodeReads()
        {
            using (EdnConfigurationFolder folder = new EdnConfigurationFolder())
            {
                // AdminInfo sets port 9060 and domain "Ward"; the test never touches the domain,
                // so it must survive Apply unchanged.
                folder.Write(EdnConfigurationFolder.Config, "<EDNConfiguration>" + EdnConfigurationFolder.AdminInfo(9060, "Ward")
                    + "<AccessServerListener><Enabled>false</Enabled><TcpAddress>127.0.0.1</TcpAddress><TcpPort>9070</TcpPort></AccessServerListener>"
                    + "<BluetoothListener><Enabled>false</Enabled></BluetoothListener>"
                    + "<SerialListener><Enabled>false</Enabled><AcceptedPorts><string>/dev/edn-test-port-9</string></AcceptedPorts></SerialListener>"
                    + "<IWrapListener><Enabled>false</Enabled></IWrapListener></EDNConfiguration>");
                folder.Write(EdnConfigurationFolder.Sensors, "[{\"Name\":\"Belt 1\",\"Address\":\"(00:07:80:4B:2C:1D)\",\"Enabled\":false}]");

                EDNServiceTasks tasks = new EDNServiceTasks();
                NetworkSettingsViewModel settings = new NetworkSettingsViewModel(tasks, string.Empty, 15000);
                // The accepted port in the file appears as an enabled row.
                Assert.Contains(settings.BluetoothSettings.SerialPorts, port => port.PortId == "/dev/edn-test-port-9" && port.Enabled);

                // as the configuration file switch applies a file's lines
                settings.BluetoothSettings.SerialPortsEnabled = true;
                // Port 7 is added to the tasks object's serial info rather than through the view
                // model; with port 9 unticked, port 7 is the only accepted port after Apply.
                tasks.GetEDNSerialInfo(string.Empty).AcceptedPorts.Add("/dev/edn-test-port-7");
                settings.BluetoothSettings.SerialPorts.Single(port => port.PortId == "/dev/edn-test-port-9").Enabled = false;
                settings.BluetoothSettings.Enabled = true;
                settings.BluetoothSettings.IWrapBT = true;
                settings.BluetoothSettings.BluetoothSensors.Single().Enabled = true;
                settings.AccessServerSettings.Enabled = true;
                settings.AccessServerSettings.TcpPort = 9071;
                settings.Apply();

                // A fresh configuration instance reads the files that Apply wrote.
                EDNConfigurationUtility configuration = EDNConfigurationUtility.CreateInstance("test");
                Assert.True(configuration.GetSerialListenerInfo().Enabled);
                Assert.Equal(new[] { "/dev/edn-test-port-7" }, configuration.GetSerialListenerInfo().AcceptedPorts);
                Assert.True(configuration.GetBluetoothListenerInfo().Enabled);
                Assert.True(configuration.GetIWrapListenerInfo().Enabled);
                Assert.True(configuration.GetAccessServerInfo().Enabled);
                Assert.Equal(9071, configuration.GetAccessServerInfo().TcpPort);
                Assert.Equal("Ward", configuration.GetAdminInfo().NodeDomain);
                // The sensor switched on in the view model is read back as enabled from the
                // sensors file.
                Assert.True(new BluetoothServices().ReadSensorInformation(true).Single().Enabled);
            }
        }
    }
}
