// Stand-in for a sensor, which is a device: plays one sensor to the node's sensor TCP port or
// through a serial device. Wire format: ASCII, a command character and upper-case hex digits.
// Sensor to node: '{' and '}' 3 digits each, the low and high 12 bits of the serial number;
// 'S' 6 digits, the type word; 'F' 6 digits, firmware major (bits 12-23) and minor (bits 0-11);
// 'T' 6 digits, session time in seconds; 'M' 6 digits, the mode echo; '#' 3 digits n, then n
// samples each of ECG lead one, lead two and the belt sensor, 3 digits a sample (a data frame).
// Node to sensor: 'm' 6 digits, operating mode; 't' 6 digits, calibration parameter.
// Usage: SensorSimulator HOST:PORT|DEVICE-PATH [SERIAL-NUMBER] [SECONDS]
namespace SensorSimulator
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    internal static class Program
    {
        private static readonly object WriteLock = new object();

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: SensorSimulator HOST:PORT|DEVICE-PATH [SERIAL-NUMBER] [SECONDS]");
                return 2;
            }

            uint serial = args.Length > 1 ? uint.Parse(args[1]) : 4660;
            int seconds = args.Length > 2 ? int.Parse(args[2]) : int.MaxValue;
            Stream stream;
            int colon = args[0].LastIndexOf(':');
            if (colon > 0 && !args[0].StartsWith("/"))
            {
                stream = new TcpClient(args[0].Substring(0, colon), int.Parse(args[0].Substring(colon + 1))).GetStream();
            }
            else
            {
                stream = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite);
            }

            new Thread(() => Echo(stream)) { IsBackground = true }.Start();

            // Serial number in two 12-bit halves, type 2 variant 4 (safe), firmware 2.15.
            Send(stream, "{" + (serial & 0xFFF).ToString("X3") + "}" + ((serial >> 12) & 0xFFF).ToString("X3") + "S000089F00200F");
            Random random = new Random();
            for (int second = 1; second <= seconds; second++)
            {
                Thread.Sleep(1000);
                StringBuilder frame = new StringBuilder("T" + second.ToString("X6") + "#004");
                for (int sample = 0; sample < 12; sample++)
                {
                    frame.Append(random.Next(0x1000).ToString("X3"));
                }

                Send(stream, frame.ToString());
            }

            return 0;
        }

        private static void Send(Stream stream, string message)
        {
            byte[] data = Encoding.ASCII.GetBytes(message);
            lock (WriteLock)
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }

            Console.WriteLine("sent " + message);
        }

        /// <summary>
        /// Answers each 'm' (mode) command with its 'M' echo.
        /// </summary>
        private static void Echo(Stream stream)
        {
            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[256];
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    int mode;
                    while ((mode = received.ToString().IndexOf('m')) >= 0 && received.Length >= mode + 7)
                    {
                        Send(stream, "M" + received.ToString(mode + 1, 6));
                        received.Remove(0, mode + 7);
                    }
                }
            }
            catch (IOException)
            {
            }

            Environment.Exit(0);
        }
    }
}
