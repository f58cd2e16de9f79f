/*
 * Checks the EDN client side against a fake node and against hand-built discovery answers. The
 * tests cover the node-listing call, the parser of discovery answers, and a sensor connection's
 * locking and data delivery. Packet wraps text in the CMP1 framing that EDNController.Unpack
 * reads, compressed or not, so the same answers can be sent over UDP or handed straight to the
 * parser. The listing test writes a configuration first: its discovery port and domain are what
 * the fake node listens on and what the listing filters by.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EDNLibrary;
using SemParserLibrary;
using Xunit;

namespace Program.Tests.Edn
{
    public class EdnClientTests
    {
        /// <summary>
        /// The header is eight bytes: 'CMP1', then the whole packet length and the uncompressed
        /// text length, each 16-bit little-endian; the second is 0 for a plain payload. The 10-byte
        /// plain text "$WCR,N1,,1" gives an 18-byte packet with bytes 4-7 = 18, 0, 0, 0.
        /// </summary>
        private static byte[] Packet(string text, bool compress)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            byte[] payload = data;
            if (compress)
            {
                MemoryStream zipped = new MemoryStream();
                // leaveOpen true keeps zipped readable after the using disposes zip, and disposing
                // zip is what writes the gzip end, so ToArray has to come after it.
                using (GZipStream zip = new GZipStream(zipped, CompressionMode.Compress, true)) zip.Write(data, 0, data.Length);
                payload = zipped.ToArray();
            }
            byte[] packet = new byte[payload.Length + 8];
            Encoding.ASCII.GetBytes("CMP1").CopyTo(packet, 0);
            packet[4] = (byte)packet.Length; packet[5] = (byte)(packet.Length >> 8);
            int size = compress ? data.Length : 0;
            packet[6] = (byte)size; packet[7] = (byte)(size >> 8);
            payload.CopyTo(packet, 8);
            return packet;
        }

        // The job: an application lists the nodes of its domain that answer discovery.
        [Fact]
        public void ConnectedNodesListsTheNodesOfThisDomainThatAnswerDiscovery()
        {
            using (EdnConfigurationFolder folder = new EdnConfigurationFolder())
            using (UdpClient node = new UdpClient(new IPEndPoint(IPAddress.Any, 19060)))
            {
                // Discovery port 19060 and domain Ward come from this file.
                folder.Write(EdnConfigurationFolder.Config, "<EDNConfiguration>" + EdnConfigurationFolder.AdminInfo(19060, "Ward") + "</EDNConfiguration>");
                // Bounds the wait for a request to 10 s: on timeout Receive throws
                // SocketException, the thread ends and the assertions fail instead of the test
                // hanging.
                node.Client.ReceiveTimeout = 10000;
                string request = null;
                Thread responder = new Thread(() =>
                {
                    IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
                    try { request = Encoding.ASCII.GetString(node.Receive(ref client)); }
                    catch (SocketException) { return; }
                    // Both answers go back to the request's source endpoint: one of domain Ward,
                    // gzip-compressed, and one of domain Theatre, plain, so both framings and the
                    // domain filter are exercised.
                    foreach (byte[] answer in new[] {
                        Packet("$WCR,N1,Ward node,1,N,2,Ward,0,net.tcp://localhost:1/x", true),
                        Packet("$WCR,N2,Other node,1,Y,2,Theatre,0,net.tcp://localhost:1/y", false) })
                        node.Send(answer, answer.Length, client);
                });
                responder.Start();

                string nodes = SemEDNConnectionManager.Instance.ConnectedNodes;

                // Joined before asserting so that request holds what the responder thread
                // received.
                responder.Join();
                Assert.Equal("$WCR", request);
                // Only the Ward node is listed, one line per node ending in the platform newline;
                // the Theatre node is left out.
                Assert.Equal("Ward node: Port Disabled" + Environment.NewLine, nodes);
            }
        }

        [Fact]
        public void DiscoveryAnswersAreReadFieldByField()
        {
            // The sensor list field is a count followed by one |(address)name entry per sensor.
            string text = "$WCR,N1,,77,N,2,Ward,1|(00:07:80:4B:2C:1D)Belt 1,net.tcp://node:9062/EDN";
            // Unpack gives back the same text for a gzip payload and a plain one, so it tells them
            // apart from the packet bytes alone.
            Assert.Equal(text, Encoding.ASCII.GetString(EDNController.Unpack(Packet(text, true))));
            Assert.Equal(text, Encoding.ASCII.GetString(EDNController.Unpack(Packet(text, false))));

            // The domain is matched without regard to case: "ward" here matches Ward in the
            // answer.
            EDNNodeInformation node = EDNController.ParseDiscoveryAnswer(text, "203.0.113.9", "ward");
            Assert.Equal("N1", node.Name);                 // no friendly name: the id
            Assert.True(node.IsLocalDomain);
            Assert.False(node.NodeOpen);                   // remote flag N, not local facing
            Assert.Equal("net.tcp://node:9062/EDN", node.StreamUri);
            Assert.True(EDNController.ParseDiscoveryAnswer(text.Replace(",N,", ",Y,"), "203.0.113.9", "Ward").NodeOpen);
            Assert.True(EDNController.ParseDiscoveryAnswer(text, "127.0.0.1", "Ward").NodeOpen);
            Assert.False(EDNController.ParseDiscoveryAnswer(text, "127.0.0.1", "Theatre").IsLocalDomain);
            // The $WCR& form, which is what a $WDS request gets back, parses to null as a
            // discovery answer.
            Assert.Null(EDNController.ParseDiscoveryAnswer("$WCR&,3,N1,Ward,N,Ward,", "127.0.0.1", "Ward"));
        }

        [Fact]
        public void AConnectionWritesOnlyUnderALockThatANodeGranted()
        {
            // No node holds sensor 00009999, so every step below takes the refusing path.
            SemEDNConnection connection = new SemEDNConnection(SemEDNConnectionManager.Instance, new SensorInfo { SensorId = "00009999" }, "route");

            Assert.False(connection.Write("m000001"));      // not locked
            Assert.False(connection.Lock());                 // no node holds the sensor
            Assert.False(connection.IsLocked);
            connection.Unlock();                             // nothing to release
            Assert.False(connection.IsLocked);
            // Closing a connection that was never locked still leaves Write refusing.
            connection.Close();
            Assert.False(connection.Write("m000001"));
        }

        [Fact]
        public void DataKeepsComingAfterASubscriberFails()
        {
            SemEDNConnection connection = new SemEDNConnection(SemEDNConnectionManager.Instance, new SensorInfo { SensorId = "00009998" }, "route");
            // Counts the calls so that only the first throws; the event marks that a second call
            // arrived.
            int calls = 0;
            ManualResetEvent second = new ManualResetEvent(false);
            connection.DataReceived += (sender, e) =>
            {
                if (Interlocked.Increment(ref calls) == 1) throw new InvalidOperationException("subscriber failed");
                second.Set();
            };

            connection.EnqueueData(new byte[] { 1 }, 0, 1);
            connection.EnqueueData(new byte[] { 2 }, 0, 1);
            // Waits at most 10 s; false would mean the first subscriber's exception stopped later
            // deliveries.
            Assert.True(second.WaitOne(10000));
        }
    }
}
