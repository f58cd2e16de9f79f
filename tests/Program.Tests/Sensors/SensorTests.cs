/*
 * Tests the sensor side both end to end and in pieces. Two tests start an external simulator
 * process for one sensor and plug a connection manager into the shared SemDeviceManager singleton;
 * one manager uses TCP and the other a socat pseudo-terminal pair. They then read the device's
 * announcements, in order, from SimulatedSensor's blocking queue. The other tests feed bytes
 * straight into a SemDevice over a MemoryStream to check parsing and rejection, or call the
 * encoders directly. Because the manager is a singleton, handlers, rejected ids and devices that a
 * test adds are taken back, and the manager is stopped, in finally blocks or Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SemParserLibrary;
using Xunit;

namespace Program.Tests.Sensors
{
    /// <summary>
    /// Watches what SemDeviceManager announces for one sensor while the simulator plays it.
    /// </summary>
    internal sealed class SimulatedSensor : IDisposable
    {
        /// <summary>
        /// Filled by the device's event handlers, which may run on other threads; Next blocks on
        /// it, so the test sees announcements in the order they arrived.
        /// </summary>
        public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
        /// <summary>
        /// Set by the DeviceCreated handler once the matching sensor appears, and null until then,
        /// so read it only after Next has returned the "created" event.
        /// </summary>
        public SemDevice Device;
        private readonly Process simulator;
        /// <summary>
        /// Kept so Dispose can unsubscribe this exact delegate; left attached, it would go on
        /// firing on the singleton manager during later tests.
        /// </summary>
        private readonly EventHandler<SemDeviceEventArgs> created;

        public SimulatedSensor(string target, string serial)
        {
            // The serial is padded to eight digits, the form SensorId takes, so "4660" is matched
            // as "00004660".
            string sensorId = uint.Parse(serial).ToString("D8");
            SemDeviceManager.Instance.DeviceCreated += created = (sender, e) =>
            {
                // Devices announced by the same manager for other sensors are ignored.
                if (e.Device.SensorId != sensorId) return;
                Device = e.Device;
                Events.Add("created " + e.Device.SensorId);
                // The state is formatted with ToString, so a connect is queued as "Connected
                // <id>".
                e.Device.ConnectionStateChanged += (s, a) => Events.Add(a.State + " " + Device.SensorId);
                e.Device.SynchronisationTimerDataReceived += (s, a) => Events.Add("time " + a.SessionTime.TotalSeconds);
                // Records the sample counts of both ECG leads and the belt waveform plus the raw
                // byte count, such as "frame 4/4/4 40", so a whole frame can be checked with one
                // string comparison.
                e.Device.DataFramePacketReceived += (s, a) => Events.Add("frame " + a.DataFrame.Waveforms.ECGLeadOne.Raw.Count + "/" + a.DataFrame.Waveforms.ECGLeadTwo.Raw.Count + "/" + a.DataFrame.Waveforms.BeltSensor.Count + " " + a.RawData.Count);
            };
            // The simulator build is found five folders above the test output folder, so this path
            // depends on both build layouts.
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/SensorSimulator/bin/Debug/net48/SensorSimulator.exe"));
            // Started under mono with the connection target and the serial as arguments; the
            // handler is attached first, so the creation event cannot be missed.
            simulator = Process.Start(new ProcessStartInfo("mono", exe + " " + target + " " + serial) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        public string Next()
        {
            string item;
            // Waits up to 10 seconds for the next event and fails the test if none comes, instead
            // of hanging.
            Assert.True(Events.TryTake(out item, 10000), "no event from the sensor");
            return item;
        }

        public void Dispose()
        {
            // Removes the handler from the singleton and kills the simulator if it is still
            // running.
            SemDeviceManager.Instance.DeviceCreated -= created;
            if (!simulator.HasExited) simulator.Kill();
        }
    }

    public class SensorTests
    {
        /// <summary>
        /// Shared by the TCP and serial tests: it registers the manager, starts the singleton and
        /// expects announcements in a fixed order: created, Connected, a timer of 1 s, then a
        /// frame, with type 2, variant 4, the safe flag and firmware minor build 15 read in
        /// between. Stop runs in finally, so a failed assertion does not leave the manager running
        /// for later tests.
        /// </summary>
        private static void PlaysThroughTheManager(SemConnectionManager manager, string target, string serial)
        {
            SemDeviceManager.Instance.AddConnectionManager(manager);
            SemDeviceManager.Instance.Start(30);
            try
            {
                using (SimulatedSensor sensor = new SimulatedSensor(target, serial))
                {
                    string id = uint.Parse(serial).ToString("D8");
                    Assert.Equal("created " + id, sensor.Next());
                    Assert.Equal("Connected " + id, sensor.Next());
                    Assert.Equal("time 1", sensor.Next());
                    Assert.Equal(2, sensor.Device.SensorTypeId);
                    Assert.Equal(4, sensor.Device.SensorTypeVariantId);
                    Assert.True(sensor.Device.SensorTypeVariantSafeFlag);
                    Assert.Equal(15, sensor.Device.Firmware.MinorBuild);
                    Assert.Equal("frame 4/4/4 40", sensor.Next());
                    // The manager must return the same instance it announced for this id.
                    Assert.Same(sensor.Device, SemDeviceManager.Instance.GetDeviceBySensorId(id, false));

                    Assert.False(sensor.Device.IsEchoRequestProtocolEnabled);
                    sensor.Device.SetOperatingMode(SemOperatingModeType.GeneralPurpose2);
                    // Polls every 100 ms for up to 10 s, because the echo comes back from the
                    // simulator asynchronously after the mode command.
                    for (int wait = 0; wait < 100 && !sensor.Device.IsEchoRequestProtocolEnabled; wait++) Thread.Sleep(100);
                    Assert.True(sensor.Device.IsEchoRequestProtocolEnabled);   // the 'M' echo came back
                }
            }
            finally
            {
                SemDeviceManager.Instance.Stop();
            }
        }

        // The job: a sensor on the node's sensor TCP port becomes an announced device.
        [Fact]
        public void ASensorOnTheTcpPortBecomesADevice()
        {
            // The manager and the simulator are given the same port, 19070; the serial "4660"
            // becomes id "00004660".
            PlaysThroughTheManager(new SemTcpConnectionManager("localhost", 19070, 2), "127.0.0.1:19070", "4660");
        }

        // The job: a sensor on an accepted serial port becomes an announced device.
        [Fact]
        public void ASensorOnAnAcceptedSerialPortBecomesADevice()
        {
            // A unique name for each run keeps links from colliding; the node end goes to the
            // manager and the "-sensor" end to the simulator.
            string node = Path.Combine(Path.GetTempPath(), "sensor-node-" + Guid.NewGuid().ToString("N"));
            string sensor = node + "-sensor";
            // socat makes a linked pair of raw pseudo-terminals with echo off, so bytes written at
            // one link path are read at the other.
            using (Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + node + " pty,raw,echo=0,link=" + sensor))
            {
                try
                {
                    // Waits up to 5 s (50 × 100 ms) for socat to create both links before the
                    // manager tries to open them.
                    for (int wait = 0; wait < 50 && !(File.Exists(node) && File.Exists(sensor)); wait++) Thread.Sleep(100);
                    SemSerialConnectionManager serial = new SemSerialConnectionManager(200, SerialConnectionType.WireSerial, SemConnectionAcceptancePolicy.AcceptAll);
                    // One path is listed as both accepted and rejected, exercising the rejected
                    // list alongside AcceptAll; only the node path has a sensor behind it.
                    serial.AcceptedPorts.AddRange(new[] { node, "/dev/rejected-port" });
                    serial.RejectedPorts.Add("/dev/rejected-port");
                    // The simulator is pointed at the sensor end; the serial "2236962" pads to
                    // "02236962".
                    PlaysThroughTheManager(serial, sensor, "2236962");
                }
                finally
                {
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void MessagesAreReadAcrossSplitsAndUnknownBytesAreSkipped()
        {
            MemoryStream stream = new MemoryStream();
            // The same MemoryStream serves as input and output; the test hands bytes to Receive
            // directly.
            SemDevice device = new SemDevice(new SemStreamConnection(stream, stream, "test", "test"), SemDeviceManager.Instance);
            int frames = 0;
            // Frames are subscribed from the DeviceCreated handler, so they are counted only after
            // the manager announces this device.
            EventHandler<SemDeviceEventArgs> created = (s, e) => { if (e.Device == device) device.DataFramePacketReceived += (f, a) => frames++; };
            SemDeviceManager.Instance.DeviceCreated += created;
            // ASCII gives one byte per character, so text.Length is the byte count.
            Action<string> receive = text => device.Receive(Encoding.ASCII.GetBytes(text), 0, text.Length);
            try
            {
                receive("\r\n?{A");                     // unknown bytes, then half a message
                Assert.Null(device.SensorId);
                receive("BC}1");
                Assert.Null(device.SensorId);            // only the low half is in
                receive("23");
                // The low half ABC and the high half 123 combine as (0x123 << 12) | 0xABC =
                // 0x123ABC = 1194684, which pads to "01194684".
                Assert.Equal(((0x123 << 12) | 0xABC).ToString("D8"), device.SensorId);

                receive("Tzz0005T00000A#001");           // a malformed timer is skipped; a frame starts
                // After the malformed timer is skipped, "T00000A" gives a session time of 0x0A =
                // 10 s.
                Assert.Equal(10, device.SessionInformation.SessionTime.TotalSeconds);
                Assert.Equal(0, frames);
                receive("001002003x3");                  // the frame ends; 'x' and '3' are skipped
                Assert.Equal(1, frames);
                // The frame's summary takes its session time from the last timer message.
                Assert.Equal(10, device.SummaryData.SessionTime.TotalSeconds);

                receive("F00200FS00008A");              // type 2, variant 5
                Assert.Equal(2, device.Firmware.MajorRelease);
                Assert.Equal(2, device.SensorTypeId);
                Assert.Equal(5, device.SensorTypeVariantId);
                Assert.False(device.SensorTypeVariantSafeFlag);
                // Stop clears the current id but keeps it as PreviousSensorId.
                device.Stop();
                Assert.Null(device.SensorId);
                Assert.Equal(((0x123 << 12) | 0xABC).ToString("D8"), device.PreviousSensorId);
            }
            finally
            {
                // Both cleanups are needed because the device registered itself with the singleton
                // manager.
                SemDeviceManager.Instance.DeviceCreated -= created;
                SemDeviceManager.Instance.Remove(device);
            }
        }

        [Fact]
        public void ARejectedSensorIsNeverAnnounced()
        {
            MemoryStream stream = new MemoryStream();
            SemDevice device = new SemDevice(new SemStreamConnection(stream, stream, "test", "test"), SemDeviceManager.Instance);
            // The rejected id uses the same eight-digit form as SensorId.
            SemDeviceManager.Instance.RejectedSensors.Add("00000007");
            try
            {
                // "{007}" and "000" are the two halves of id 7, and all 8 bytes are passed.
                device.Receive(Encoding.ASCII.GetBytes("{007}000"), 0, 8);
                Assert.Null(device.SensorId);
                Assert.Null(SemDeviceManager.Instance.GetDeviceBySensorId("00000007", true));
            }
            finally
            {
                // Taken off the singleton's list so that later tests can use id 7.
                SemDeviceManager.Instance.RejectedSensors.Remove("00000007");
            }
        }

        [Fact]
        public void ModeAndCalibrationCommandsAreReadAndEncoded()
        {
            // Extended data is written as the letter plus six hex digits, so bits above 24 are
            // dropped and 0x1000003 gives "000003"; plain data keeps three hex digits, so 0xF123
            // gives "123".
            Assert.Equal("m000003", Encoding.ASCII.GetString(SemUtility.EncodeExtendedMessageData('m', 0x1000003)));
            Assert.Equal("z123", Encoding.ASCII.GetString(SemUtility.EncodeMessageData('z', 0xF123)));
            // Encoding a mode or calibration member and then decoding it must give the same member
            // back.
            Assert.Equal(SemOperatingModeType.BatchMonitoring, SemOperatingModeTypeUtility.SemDataToEnumurationMember(SemUtility.EncodeExtendedMessageData('m', (uint)SemOperatingModeType.BatchMonitoring)));
            Assert.Equal(SemCalibrationParameterType.Gain, SemCalibrationTypeUtility.SemDataToEnumerationMember(SemUtility.EncodeExtendedMessageData('t', (uint)SemCalibrationParameterType.Gain)));
            // Three bytes are too short for the extended form and must throw FormatException.
            Assert.Throws<FormatException>(() => SemOperatingModeTypeUtility.SemDataToEnumurationMember(Encoding.ASCII.GetBytes("m01")));
        }
    }
}
