namespace SemParserLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// A sensor on one connection. Reads the sensor's messages (one command character and
    /// hexadecimal digits) into its serial number, type, firmware, session time and data frames,
    /// and sends it modes and commands.
    /// </summary>
    public class SemDevice
    {
        private readonly SemStreamConnection connection;

        private readonly SemDeviceManager manager;

        /// <summary>
        /// Bytes received and not yet read into a message
        /// </summary>
        private readonly List<byte> pending = new List<byte>();

        private SemMessage serialLow;

        private SemMessage serialHigh;

        private DateTime lastDataTime = DateTime.UtcNow;

        internal SemDevice(SemStreamConnection connection, SemDeviceManager manager)
        {
            this.connection = connection;
            this.manager = manager;
            this.Firmware = new SemFirmware();
            this.SessionInformation = new SessionTimer();
            this.EnableDataPackets = true;
            this.EnableSummaryData = true;
        }

        public event EventHandler<SemDeviceConnectionStateEventArgs> ConnectionStateChanged;

        public event EventHandler<SensorIdEventArgs> SensorIdDataReceived;

        public event EventHandler<SyncrhonisationTimerEventArgs> SynchronisationTimerDataReceived;

        public event EventHandler<SemDataFrameEventArgs> DataFramePacketReceived;

        public event EventHandler<SemConnectionIdleEventArgs> ConnectionIdle;

        /// <summary>
        /// Gets the stack of the current call, for log lines
        /// </summary>
        public static string CallStack
        {
            get { return Environment.StackTrace; }
        }

        /// <summary>
        /// Gets the sensor's serial number as 8 decimal digits: null until the sensor has told it,
        /// and again once the device is stopped
        /// </summary>
        public string SensorId { get; private set; }

        /// <summary>
        /// Gets the serial number the device had before it was stopped
        /// </summary>
        public string PreviousSensorId { get; private set; }

        public ISemConnection Connection
        {
            get { return this.connection; }
        }

        /// <summary>
        /// Gets a description of the sensor and its connection
        /// </summary>
        public string SensorInfo
        {
            get { return "Sensor " + (this.SensorId ?? this.PreviousSensorId) + " (" + this.connection.ConnectionInfo + ")"; }
        }

        public SemDeviceConnectionState ConnectionState { get; private set; }

        public SemFirmware Firmware { get; private set; }

        public SessionTimer SessionInformation { get; private set; }

        public int? SensorTypeId { get; private set; }

        public int? SensorTypeVariantId { get; private set; }

        public bool? SensorTypeVariantSafeFlag { get; private set; }

        /// <summary>
        /// Gets the summary of the last data frame
        /// </summary>
        public SemSummaryInfo SummaryData { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the sensor echoes the modes it is set to
        /// </summary>
        public bool IsEchoRequestProtocolEnabled { get; private set; }

        public bool ResponseCacheEnabled { get; set; }

        public bool EnableDataPacketCompression { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether SummaryData follows the data frames
        /// </summary>
        public bool EnableSummaryData { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether data frames are raised
        /// </summary>
        public bool EnableDataPackets { get; set; }

        public bool Write(byte[] data)
        {
            return this.connection.Write(data);
        }

        public void SetOperatingMode(SemOperatingModeType mode)
        {
            this.Write(SemUtility.EncodeExtendedMessageData('m', (uint)mode));
        }

        /// <summary>
        /// Gets the mode of each report slot of a batch mode
        /// </summary>
        /// <returns>The array, or null for a direct mode</returns>
        public int[] GetOperatingModeArray(SemOperatingModeType mode)
        {
            int reports;
            return SemOperatingModeTypeUtility.ReportTable.TryGetValue(mode, out reports) ? Enumerable.Repeat((int)mode, reports).ToArray() : null;
        }

        /// <summary>
        /// Forgets the sensor's session time until its timer reports again.
        /// </summary>
        public void InvalidateRTC()
        {
            this.SessionInformation = new SessionTimer();
        }

        /// <summary>
        /// Closes the connection and forgets the serial number (it stays in PreviousSensorId).
        /// </summary>
        public void Stop()
        {
            if (this.SensorId != null)
            {
                this.PreviousSensorId = this.SensorId;
            }

            this.SensorId = null;
            this.connection.Close();
        }

        internal void Start()
        {
            this.connection.DataReceived += (sender, e) => this.Receive(e.Data, e.Offset, e.Count);
            this.connection.Closed += (sender, e) =>
            {
                this.manager.Remove(this);
                this.SetState(SemDeviceConnectionState.Disconnected);
            };
            this.connection.Start();
        }

        /// <summary>
        /// Puts a connected device that has received nothing for the given time into the idle state.
        /// </summary>
        internal void CheckIdle(TimeSpan limit)
        {
            TimeSpan idle = DateTime.UtcNow - this.lastDataTime;
            if (this.ConnectionState == SemDeviceConnectionState.Connected && idle > limit)
            {
                EventHandler<SemConnectionIdleEventArgs> handler = this.ConnectionIdle;
                if (handler != null)
                {
                    handler(this, new SemConnectionIdleEventArgs { Reason = "No data received", TimeIdle = idle });
                }

                this.SetState(SemDeviceConnectionState.Idle);
            }
        }

        /// <summary>
        /// Reads received bytes into messages. A message split across reads waits for its rest; a byte
        /// that starts no known message, or a message with a digit that is not hexadecimal, is skipped.
        /// </summary>
        internal void Receive(byte[] data, int offset, int count)
        {
            this.lastDataTime = DateTime.UtcNow;
            if (this.ConnectionState == SemDeviceConnectionState.Idle && this.SensorId != null)
            {
                this.SetState(SemDeviceConnectionState.Connected);
            }

            lock (this.pending)
            {
                this.pending.AddRange(data.Skip(offset).Take(count));
                while (this.pending.Count > 0)
                {
                    char command = (char)this.pending[0];
                    int length = "{}".IndexOf(command) >= 0 || command == '#' ? 4 : ("SFTM".IndexOf(command) >= 0 ? 7 : 0);
                    if (length == 0 || (this.pending.Count >= length && !IsHex(this.pending, length)))
                    {
                        this.pending.RemoveAt(0);
                        continue;
                    }

                    if (command == '#' && this.pending.Count >= length)
                    {
                        length += 9 * (int)ReadHex(this.pending, 1, 3);
                        if (this.pending.Count >= length && !IsHex(this.pending, length))
                        {
                            this.pending.RemoveAt(0);
                            continue;
                        }
                    }

                    if (this.pending.Count < length)
                    {
                        return;
                    }

                    byte[] raw = this.pending.GetRange(0, length).ToArray();
                    this.pending.RemoveRange(0, length);
                    this.Handle(new SemMessage { Command = command, Value = command == '#' ? 0 : ReadHex(raw, 1, length - 1), RawBuffer = raw });
                }
            }
        }

        private static bool IsHex(IList<byte> bytes, int length)
        {
            for (int index = 1; index < length; index++)
            {
                if (Uri.IsHexDigit((char)bytes[index]) && !char.IsLower((char)bytes[index]))
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        private static uint ReadHex(IList<byte> bytes, int start, int digits)
        {
            return uint.Parse(Encoding.ASCII.GetString(bytes.Skip(start).Take(digits).ToArray()), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }

        private void Handle(SemMessage message)
        {
            switch (message.Command)
            {
                case '{':
                    this.serialLow = message;
                    this.Identify();
                    break;
                case '}':
                    this.serialHigh = message;
                    this.Identify();
                    break;
                case 'S':
                    this.SensorTypeId = (int)(message.Value >> 6) & 0x3F;
                    this.SensorTypeVariantId = (int)(message.Value >> 1) & 0x1F;
                    this.SensorTypeVariantSafeFlag = (message.Value & 1) != 0;
                    break;
                case 'F':
                    this.Firmware.MajorRelease = (int)(message.Value >> 12) & 0xFFF;
                    this.Firmware.MinorBuild = (int)message.Value & 0xFFF;
                    break;
                case 'T':
                    this.SessionInformation.SessionTime = TimeSpan.FromSeconds(message.Value);
                    EventHandler<SyncrhonisationTimerEventArgs> timer = this.SynchronisationTimerDataReceived;
                    if (timer != null)
                    {
                        timer(this, new SyncrhonisationTimerEventArgs { TimeStamp = message.Value, SessionTime = this.SessionInformation.SessionTime });
                    }

                    break;
                case 'M':
                    this.IsEchoRequestProtocolEnabled = true;
                    break;
                case '#':
                    this.ReadFrame(message.RawBuffer);
                    break;
            }
        }

        /// <summary>
        /// Takes the serial number once both halves are in: the device is announced on its first
        /// serial number, or stopped when the manager does not accept the sensor.
        /// </summary>
        private void Identify()
        {
            if (this.serialLow == null || this.serialHigh == null)
            {
                return;
            }

            string sensorId = ((this.serialHigh.Value << 12) | this.serialLow.Value).ToString("D8", CultureInfo.InvariantCulture);
            List<SemMessage> messages = new List<SemMessage> { this.serialLow, this.serialHigh };
            this.serialLow = null;
            this.serialHigh = null;

            if (!this.manager.Accepts(sensorId))
            {
                this.Stop();
                return;
            }

            bool first = this.SensorId == null;
            this.SensorId = sensorId;
            if (first)
            {
                this.manager.Announce(this);
            }

            this.SetState(SemDeviceConnectionState.Connected);
            EventHandler<SensorIdEventArgs> handler = this.SensorIdDataReceived;
            if (handler != null)
            {
                handler(this, new SensorIdEventArgs { MessageInfo = messages });
            }
        }

        /// <summary>
        /// Reads a data frame: '#', the sample count n, then n samples of ECG lead one, n of lead
        /// two and n of the belt sensor, three digits each.
        /// </summary>
        private void ReadFrame(byte[] raw)
        {
            int samples = (raw.Length - 4) / 9;
            Func<int, List<int>> waveform = block => Enumerable.Range(0, samples).Select(index => (int)ReadHex(raw, 4 + (((block * samples) + index) * 3), 3)).ToList();
            SemSummaryInfo summary = new SemSummaryInfo { SessionTime = this.SessionInformation.SessionTime };
            SemDataFrame frame = new SemDataFrame
            {
                Summary = summary,
                Waveforms = new SemWaveforms
                {
                    ECGLeadOne = new SemEcgWaveform { Raw = waveform(0) },
                    ECGLeadTwo = new SemEcgWaveform { Raw = waveform(1) },
                    BeltSensor = waveform(2)
                }
            };

            if (this.EnableSummaryData)
            {
                this.SummaryData = summary;
            }

            EventHandler<SemDataFrameEventArgs> handler = this.DataFramePacketReceived;
            if (this.EnableDataPackets && handler != null)
            {
                handler(this, new SemDataFrameEventArgs { DataFrame = frame, RawData = new SemDataReceivedEventArgs { Data = raw, Offset = 0, Count = raw.Length } });
            }
        }

        private void SetState(SemDeviceConnectionState state)
        {
            SemDeviceConnectionState previous;
            lock (this.connection)
            {
                previous = this.ConnectionState;
                if (previous == state)
                {
                    return;
                }

                this.ConnectionState = state;
            }

            EventHandler<SemDeviceConnectionStateEventArgs> handler = this.ConnectionStateChanged;
            if (handler != null)
            {
                handler(this, new SemDeviceConnectionStateEventArgs { State = state, PreviousState = previous });
            }
        }

        /// <summary>
        /// The licence the host program sets: two plain values.
        /// </summary>
        public static class License
        {
            public static string DeveloperName { get; set; }

            public static string LicenseCode { get; set; }
        }
    }
}
