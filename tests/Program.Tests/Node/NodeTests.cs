/*
 * Runs real EDN nodes in-process and checks them from outside, the way clients and sensors would:
 * by UDP broadcasts to the discovery port, by a SensorSimulator process on the sensor TCP port,
 * and through the node's captured console. RunningNode sets up in a fixed order: configuration
 * files, console redirection, then a fresh gateway that is started. Dispose reverses this: it
 * stops the gateway, restores the console and puts the files back. The console-command test uses a
 * gateway that is never started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AssemblyLoader;
using EDNLibrary;
using Xunit;

namespace Program.Tests.Node
{
    /// <summary>
    /// An EDN node started as HostService starts it, on test ports, with its console captured.
    /// Stop leaves the node answering discovery, so each node has a discovery port of its own.
    /// </summary>
    internal sealed class RunningNode : IDisposable
    {
        public const int SensorPort = 19170;
        private readonly int discoveryPort;
        /// <summary>
        /// As a field initializer this runs before the constructor, so the existing configuration
        /// is moved aside before the test's own is written.
        /// </summary>
        private readonly EdnConfigurationFolder folder = new EdnConfigurationFolder();
        /// <summary>
        /// Taken before the constructor redirects Console.Out, so that Dispose can restore it.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        public readonly EdnGateway Gateway;

        public RunningNode(int idleSeconds, int discoveryPort)
        {
            this.discoveryPort = discoveryPort;
            folder.Write(EdnConfigurationFolder.Config, "<EDNConfiguration>" + EdnConfigurationFolder.AdminInfo(discoveryPort, "Ward").Replace("<IdleTimeOut>300", "<IdleTimeOut>" + idleSeconds)
                + "<AccessServerListener><Enabled>true</Enabled><TcpAddress>127.0.0.1</TcpAddress><TcpPort>" + SensorPort + "</TcpPort><MaxConnections>2</MaxConnections></AccessServerListener>"
                + "<BluetoothListener><Enabled>true</Enabled></BluetoothListener><SerialListener><Enabled>true</Enabled><PollTime>1000</PollTime></SerialListener></EDNConfiguration>");
            // The sensor list is copied from the AssemblyLoader configuration, five folders up
            // from the test output; the discovery test expects its two belts.
            folder.Write(EdnConfigurationFolder.Sensors, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../002_AssemblyLoader/config/EDNBTConnections.json")));
            // Synchronized because the node writes from its own threads while the test reads Log.
            Console.SetOut(TextWriter.Synchronized(output));
            Gateway = EdnGateway.ResetInstance();
            Assert.True(Gateway.Start());
        }

        public string Log { get { return output.ToString(); } }

        public void WaitForLog(string text)
        {
            // Polls every 100 ms at most 100 times, about 10 s. The assertion carries the whole
            // log as its message, so a failure shows what the node did write.
            for (int wait = 0; wait < 100 && !Log.Contains(text); wait++) Thread.Sleep(100);
            Assert.True(Log.Contains(text), Log);
        }

        /// <summary>
        /// Broadcasts one instruction to this node's discovery port from a free local port and
        /// returns the first reply with its CMP1 framing removed. If no reply comes within 5 s,
        /// Receive throws SocketException.
        /// </summary>
        public string Ask(string instruction)
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                client.EnableBroadcast = true;
                client.Client.ReceiveTimeout = 5000;
                byte[] request = Encoding.ASCII.GetBytes(instruction);
                client.Send(request, request.Length, new IPEndPoint(IPAddress.Broadcast, discoveryPort));
                IPEndPoint node = new IPEndPoint(IPAddress.Any, 0);
                return Encoding.ASCII.GetString(EDNController.Unpack(client.Receive(ref node)));
            }
        }

        public void Dispose()
        {
            // The gateway is stopped while the console is still captured and before the
            // configuration files go back.
            Gateway.Stop();
            Console.SetOut(console);
            folder.Dispose();
        }
    }

    public class NodeTests
    {
        // The jobs: the node starts from its configuration and answers discovery.
        [Fact]
        public void AStartedNodeAnswersDiscoveryWithItsConfiguredSensors()
        {
            using (RunningNode node = new RunningNode(300, 19160))
            {
                string answer = node.Ask("$WCR");
                Assert.StartsWith("$WCR,N1,Ward node,", answer);
                // The sensor list comes from the copied sensor file: count 2, then each belt as
                // (address)name.
                Assert.Contains(",N,2,Ward,2|(00:07:80:4B:2C:1D)Belt 1|(00:07:80:4B:2C:1E)Belt 2,", answer);
                Assert.Contains("SemTcpConnectionManager: Listening on 127.0.0.1:" + RunningNode.SensorPort, node.Log);
                Assert.Contains(",N,2,Ward,2|(00:07:80:4B:2C:1D)Belt 1|(00:07:80:4B:2C:1E)Belt 2,", node.Ask("$WCRUNABRIDGED"));   // every answer lists them
                // The using's Dispose then calls Stop a second time.
                Assert.True(node.Gateway.Stop());   // without a diagnostics endpoint the stop still closes the services

                UdpBroadcaster closed = new UdpBroadcaster(0, 0, null, false, false);
                closed.CloseSocket();
                closed.Dispose();                    // a closed socket is not closed again
            }
        }

        // The job: a sensor on the sensor port is logged frame by frame and reported until it leaves.
        [Fact]
        public void ASensorIsInTheConnectedSensorReportUntilItLeaves()
        {
            using (RunningNode node = new RunningNode(300, 19163))
            {
                // Runs the built simulator under mono with serial number 4660. The simulator sends
                // it as the 12-bit halves 0x234 and 0x001, and the node is expected to report it
                // as 00004660.
                string simulator = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/SensorSimulator/bin/Debug/net48/SensorSimulator.exe"));
                using (Process sensor = Process.Start(new ProcessStartInfo("mono", simulator + " 127.0.0.1:" + RunningNode.SensorPort + " 4660") { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    // Each simulator frame carries '#004': four samples for each of the three
                    // channels, one frame a second.
                    node.WaitForLog("Status of Frame data... from 00004660");
                    Assert.Contains("Lead One:4", node.Log);
                    // The $WDS reply lists a connected sensor's source address and id after the
                    // node's own fields.
                    Assert.StartsWith("$WCR&3,N1,Ward node,N,Ward,127.0.0.1,00004660,", node.Ask("$WDS"));
                    sensor.Kill();
                }

                // Polls at most 50 times, 100 ms apart, for the killed sensor to drop out of the
                // report; after that the sensor fields are empty.
                for (int wait = 0; wait < 50 && node.Ask("$WDS").Contains("00004660"); wait++) Thread.Sleep(100);
                Assert.StartsWith("$WCR&3,N1,Ward node,N,Ward,,", node.Ask("$WDS"));
            }
        }

        // The job: with no client for IdleTimeOut seconds the node goes idle and stops taking sensors.
        [Fact]
        public void WithoutAClientTheNodeGoesIdleAndStopsItsManagers()
        {
            // With an IdleTimeOut of 1 s and no client, the sensor listener has to stop within
            // WaitForLog's roughly 10 s.
            using (RunningNode node = new RunningNode(1, 19166))
            {
                node.WaitForLog("TCP socket service stopping");
                // Once the listener has stopped, a connection to port 19170 is refused.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", RunningNode.SensorPort));
            }
        }

        [Fact]
        public void ConsoleCommandsAnswerHelpUnknownAndBlank()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The gateway is never started, so the commands are handled without any listener
                // running.
                EdnGateway gateway = EdnGateway.ResetInstance();
                // Help and an unknown word both return true; only blank input returns false.
                Assert.True(gateway.HandleCommand("Help"));
                Assert.Contains("restartlisteners has no additional parameters.", output.ToString());
                Assert.True(gateway.HandleCommand("frobnicate"));
                Assert.Contains("[EDN] frobnicate is not a known command.", output.ToString());
                Assert.False(gateway.HandleCommand("   "));
            }
            finally
            {
                // Restored even when an assertion fails, so later tests do not write into this
                // StringWriter.
                Console.SetOut(console);
            }
        }
    }
}
