namespace SemParserLibrary
{
    using System;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// A sensor connection over a byte stream (a TCP client or a serial port): reads on a thread of
    /// its own once started, writes on demand, and closes once.
    /// </summary>
    public class SemStreamConnection : ISemConnection
    {
        private readonly Stream stream;

        private readonly IDisposable owner;

        private readonly object writeLock = new object();

        private int closed;

        /// <param name="stream">The stream to read and write</param>
        /// <param name="owner">What the stream belongs to; disposed on close</param>
        /// <param name="connectionInfo">A description of the connection</param>
        /// <param name="address">The address of the other end</param>
        public SemStreamConnection(Stream stream, IDisposable owner, string connectionInfo, string address)
        {
            this.stream = stream;
            this.owner = owner;
            this.ConnectionInfo = connectionInfo;
            this.Address = address;
        }

        public event EventHandler<SemDataReceivedEventArgs> DataReceived;

        public event EventHandler Closed;

        public string ConnectionInfo { get; private set; }

        public string Address { get; private set; }

        public bool IsClosed
        {
            get { return this.closed != 0; }
        }

        /// <summary>
        /// Starts reading: each read raises DataReceived, the end of the stream closes the connection.
        /// </summary>
        public void Start()
        {
            Thread reader = new Thread(this.Read) { IsBackground = true, Name = "Sensor " + this.Address };
            reader.Start();
        }

        public bool Write(byte[] data)
        {
            try
            {
                lock (this.writeLock)
                {
                    this.stream.Write(data, 0, data.Length);
                    this.stream.Flush();
                }

                return true;
            }
            catch (Exception)
            {
                this.Close();
                return false;
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref this.closed, 1) != 0)
            {
                return;
            }

            try
            {
                this.stream.Dispose();
                this.owner.Dispose();
            }
            catch (Exception)
            {
            }

            EventHandler handler = this.Closed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void Read()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while (!this.IsClosed && (count = this.stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] data = new byte[count];
                    Buffer.BlockCopy(buffer, 0, data, 0, count);
                    EventHandler<SemDataReceivedEventArgs> handler = this.DataReceived;
                    if (handler != null)
                    {
                        handler(this, new SemDataReceivedEventArgs { Data = data, Offset = 0, Count = count });
                    }
                }
            }
            catch (Exception)
            {
            }

            this.Close();
        }
    }
}
