namespace SemParserLibrary
{
    using System;
    using EDNLibrary;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Class to provide a facade for shared source connections.  These connections utilize EDN internally.
    /// </summary>
    public class SemEDNConnection : ISemConnection, ISemOnDemandDataConnection, IDisposable
    {
        /// <summary>
        /// Stores status of data acquisition, whether started or not
        /// </summary>
        private bool isDataStreamAcquired;

        /// <summary>
        /// Stores status of connection, whether we are still connected or closed (end)
        /// </summary>
        private bool isClosed;

        /// <summary>
        /// Synchronizes reads and writes of data to instance 
        /// </summary>
        private Object synchronize = new Object();

        /// <summary>
        /// Object for handling all reads and writes to buffer
        /// </summary>
        private Object readWriteSync = new Object();

        /// <summary>
        /// Object for handling programmatic locks
        /// </summary>
        private Object syncLockObject = new Object();

        /// <summary>
        /// Handler to all reads and writes
        /// </summary>
        private SemEDNConnectionManager ourManager;

        /// <summary>
        /// Contains info on the particular sensors we are running
        /// </summary>
        private SensorInfo sensorInfo;

        /// <summary>
        /// Contains a temporary lock for the connection
        /// </summary>
        private Guid? sensorLock;

        /// <summary>
        /// Contains count of lock requests on the connection
        /// </summary>
        private int sensorLockCount;

        /// <summary>
        /// Information router used to identify the shared source connection
        /// </summary>
        private String route;

        /// <summary>
        /// Holds a list of SemDataReceivedEventArgs objects in order of execution
        /// </summary>
        List<SemDataReceivedEventArgs> data = new List<SemDataReceivedEventArgs>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SemEDNConnection" /> class.
        /// </summary>
        /// <param name="informationRouter">Sink/Source address.  Not used by shared source.</param>
        /// <param name="info">Information for the sensor, sensor name or other useful data</param>
        /// <param name="route">Information router used to identify the shared source connection</param>
        /// <exception cref="System.ArgumentNullException">informationRouter is null.</exception>
        internal SemEDNConnection(SemEDNConnectionManager informationRouter, SensorInfo info, String route)
        {
            // Only the manager is checked. info must also be non-null, since nearly every member
            // reads its SensorId. route may be null and then shows as UNKNOWN in ConnectionInfo.
            if (informationRouter == null)
            {
                throw new System.ArgumentNullException("informationRouter");
            }

            this.route = route;
            this.ourManager = informationRouter;
            this.isClosed = false;
            this.sensorInfo = info;
            this.sensorLock = null;
            this.sensorLockCount = 0;
        }

        /// <summary>
        /// Gets the Connection Manager instance that is managing this Connection
        /// </summary>
        public ISemConnectionManager Manager
        {
            get { return this.ourManager; }
        }

        /// <summary>
        /// Gets a value indicating whether connection is to a Shared Source
        /// </summary>
        public bool IsSharedConnection
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether connection is locked
        /// </summary>
        public bool IsLocked
        {
            get 
            { 
                lock (syncLockObject)
                {
                    return this.sensorLock.HasValue;
                }
            }
        }

        /// <summary>
        /// Locks down access to the connection instance for 
        /// </summary>
        /// <returns>True if locked, False if not</returns>
        public bool Lock()
        {
            // Locks are counted. The manager lock is requested only when none is held, and every
            // successful call adds one. A null result from LockConnection leaves the count
            // unchanged and returns false.
            lock (syncLockObject)
            {
                if (!this.sensorLock.HasValue)
                {
                    // No lock, need to lock
                    this.sensorLock = this.ourManager.LockConnection(this.sensorInfo.SensorId);
                }

                if (this.sensorLock.HasValue)
                {
                    // Success, count the lock
                    this.sensorLockCount++;
                }

                return this.IsLocked;
            }
        }

        /// <summary>
        /// Unlocks all access from the connection instance.
        /// </summary>
        public void Unlock()
        {
            lock (syncLockObject)
            {
                // The manager lock is released only when the count falls to zero. Example: after
                // two Lock calls, one Unlock leaves count 1 and the lock held; the second releases
                // it with the stored Guid. Further calls at zero do nothing.
                if (this.sensorLockCount > 0)
                {
                    // Uncount the lock
                    this.sensorLockCount--;
                }

                // Lock and Unlock keep sensorLock set exactly while the count is above zero.
                // SourceConnectionClosing relies on this when it loops on IsLocked until the lock
                // is released.
                if (this.sensorLockCount < 1 && this.sensorLock.HasValue)
                { 
                    // Lock Count is 0 (or less)
                    this.ourManager.UnlockConnection(this.sensorInfo.SensorId, this.sensorLock.Value);
                    this.sensorLock = null;
                }
            }
        }

        /// <summary>
        /// Gets information about the sensor, such as name
        /// </summary>
        /// <returns>SensorInfo instance</returns>
        internal SensorInfo GetSensorInfo()
        {
            return this.sensorInfo;
        }

        /// <summary>
        /// Gets a value indicating whether connection is currently connected
        /// </summary>
        public bool IsConnected
        {
            get { return !this.isClosed; }
        }

        // This event is raised when there is data to be received
        private EventHandler<SemDataReceivedEventArgs> dataReceivedEvent;

        /// <summary>
        /// Adds handler to event for any new data received
        /// </summary>
        /// <param name="value">Event handler of the subscriber to receive event.  Receiver must call Read to access data.</param>
        private void AddEvent(EventHandler<SemDataReceivedEventArgs> value)
        {
            EventHandler<SemDataReceivedEventArgs> prevHandler = this.dataReceivedEvent;
            EventHandler<SemDataReceivedEventArgs> newEvent;
            do
            {
                newEvent = prevHandler;
                EventHandler<SemDataReceivedEventArgs> temp = (EventHandler<SemDataReceivedEventArgs>)Delegate.Combine(newEvent, value);
                // Lock-free add. If another thread changed the field between the read and the
                // swap, CompareExchange returns the newer value and the loop retries, so no
                // concurrent add or remove is lost.
                prevHandler = System.Threading.Interlocked.CompareExchange<EventHandler<SemDataReceivedEventArgs>>(
                    ref dataReceivedEvent, temp, newEvent);
            }
            while (prevHandler != newEvent);
        }

        /// <summary>
        /// Removes a connection's data received handler to event
        /// </summary>
        /// <param name="value">Event handler.  Receiver must call Read to access data.</param>
        private void RemoveEvent(EventHandler<SemDataReceivedEventArgs> value)
        {
            EventHandler<SemDataReceivedEventArgs> prevHandler = this.dataReceivedEvent;
            EventHandler<SemDataReceivedEventArgs> newEvent;
            do
            {
                newEvent = prevHandler;
                EventHandler<SemDataReceivedEventArgs> temp = (EventHandler<SemDataReceivedEventArgs>)Delegate.Remove(newEvent, value);
                prevHandler = System.Threading.Interlocked.CompareExchange<EventHandler<SemDataReceivedEventArgs>>(
                    ref dataReceivedEvent, temp, newEvent);
            }
            while (prevHandler != newEvent);
        }

        /// <summary>
        /// Event for any new data received.  Events must complete execution before next data
        /// event is called.
        /// </summary>
        public event EventHandler<SemDataReceivedEventArgs> DataReceived
        {
            add
            {
                this.AddEvent(value);
                // The handler is in place before the sync request, so data arriving after it is
                // not dropped by EnqueueData's no-subscriber check. Every add asks for a sync,
                // even when other handlers already exist.
                this.ourManager.SyncSensor(this.sensorInfo.SensorId);
            }

            remove
            {
                this.RemoveEvent(value);
            }
        }

        /// <summary>
        /// This event is raised when there the connection is closed
        /// </summary>
        private EventHandler connectionClosedEvent;

        /// <summary>
        /// Event raised when the connection is closed
        /// </summary>
        public event EventHandler ConnectionClosed
        {
            add
            {
                EventHandler prevHandler = this.connectionClosedEvent;
                EventHandler newEvent;
                do
                {
                    newEvent = prevHandler;
                    EventHandler temp = (EventHandler)Delegate.Combine(newEvent, value);
                    prevHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(
                        ref connectionClosedEvent, temp, newEvent);
                }
                while (prevHandler != newEvent);
            }

            remove
            {
                EventHandler prevHandler = this.connectionClosedEvent;
                EventHandler newEvent;
                do
                {
                    newEvent = prevHandler;
                    EventHandler temp = (EventHandler)Delegate.Remove(newEvent, value);
                    prevHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(
                        ref connectionClosedEvent, temp, newEvent);
                }
                while (prevHandler != newEvent);
            }
        }

        /// <summary>
        /// Puts data into the internal writer of the connection 
        /// </summary>
        /// <param name="data">Array of bytes to be added to the writer (leave up to the connection to determine if should block if no space available)</param>
        /// <param name="offset">Offset into byte[] data array to start reading from</param>
        /// <param name="count">Count of bytes to read out of data array.</param>
        internal void EnqueueData(byte[] data, int offset, int count)
        {
            // Data arriving while nobody subscribes is dropped rather than kept, so a later
            // subscriber never sees it.
            if (this.dataReceivedEvent == null)
            {
                // No one to receive it
                return;
            }

            // Put data into our list
            bool firstToStart = false;
            // The caller's array is stored by reference and read when the handler runs, so it must
            // not be reused before then.
            SemDataReceivedEventArgs args = new SemDataReceivedEventArgs
            { 
                Data = data, 
                Offset = offset, 
                Count = count 
            };

            lock (this.data)
            {
                // An empty list means no worker is queued or running. Any other count means the
                // running worker will reach this entry.
                firstToStart = this.data.Count < 1;
                this.data.Add(args);
            }

            if (firstToStart)
            {
                // There was no event handler executing, need to start one...theirs won't exit until list is empty
                this.InvokeDataReceivedEvent();
            }
        }

        /// <summary>
        /// Start processing connection received parsed events
        /// </summary>
        private void InvokeDataReceivedEvent()
        {
            // Schedule callback
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ProcessDataReceived));
        }

        /// <summary>
        /// Sends the passed buffer of characters out the connection
        /// </summary>
        /// <param name="dataToWrite">Array of bytes to send out the connection.  Must not be null.</param>
        /// <returns>True for success, False for failure</returns>
        public bool Write(byte[] dataToWrite)
        {
            // Writes are refused once closed. A write also needs a held lock, because the lock
            // Guid is passed along with the data.
            if (this.isClosed)
            {
                return false;
            }


            // Can't write without being locked!
            if (!this.IsLocked)
            {
                return false;
            }

            lock (this.synchronize)
            {
                // Write does not hold syncLockObject, so Unlock may clear sensorLock after the
                // IsLocked check. The key is read once and tested again, so a cleared lock gives
                // false instead of an InvalidOperationException from Value.
                Guid? key = this.sensorLock;
                return key.HasValue && this.ourManager.WriteControl(this.sensorInfo.SensorId, key.Value, dataToWrite);
            }
        }

        /// <summary>
        /// Sends the passed buffer of characters out the connection
        /// </summary>
        /// <param name="dataToWrite">String to send out the connection.</param>
        /// <returns>True for success, False for failure</returns>
        public bool Write(String dataToWrite)
        {
            // Encoding.ASCII turns characters outside 0 to 127 into '?'. A null string throws
            // ArgumentNullException rather than returning false.
            return this.Write(System.Text.Encoding.ASCII.GetBytes(dataToWrite));
        }

        /// <summary>
        /// Closes connection
        /// </summary>
        public void Close()
        {
            if (this.isClosed)
            {
                // Already closed, nothing to do
                return;
            }

            // Stop the connection reading
            this.isClosed = true;

            // isClosed is set before ConnectionClosed fires, so handlers, including the manager's
            // cleanup, already see IsConnected false and Write refuses. A second Close returns
            // without raising the event again. Close itself neither unsubscribes the data stream
            // nor releases locks.
            EventHandler evnt = this.connectionClosedEvent;
            if (evnt != null)
            {
                evnt(this, new EventArgs());
            }
        }

        /// <summary>
        /// Acquires the data stream for the shared connection.  If not acquired by the caller, then other data clients cannot recieve
        /// data.
        /// </summary>
        /// <returns>True or False if acquired successfully.</returns>
        public bool DataStreamSubscribe()
        {
            // Returns false, not true, when this connection has already acquired the stream. A
            // failed subscribe leaves the flag false, so it can be tried again.
            if (this.isClosed || this.isDataStreamAcquired)
            {
                return false;
            }

            this.isDataStreamAcquired = this.ourManager.TelemetrySubscribe(this.sensorInfo.SensorId);

            return this.isDataStreamAcquired;
        }

        /// <summary>
        /// Releases data stream acquired if it was acquired
        /// </summary>
        /// <returns>True or False if released successfully.</returns>
        public bool DataStreamUnsubscribe()
        {
            if (this.isClosed && !this.isDataStreamAcquired)
            {
                return false;
            }

            if (this.ourManager.TelemetryUnsubscribe(this.sensorInfo.SensorId))
            {
                this.isDataStreamAcquired = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Disposes resources as required prior to GC cleanup
        /// </summary>
        public void Dispose()
        {
            // Dispose only releases the data stream; it neither closes the connection nor releases
            // locks.
            this.DataStreamUnsubscribe();
        }

        /// <summary>
        /// Returns summary info of attached EDN sensor
        /// </summary>
        /// <returns>Summary Information</returns>
        public SemSummaryInfo GetSummaryInfo()
        {
            if (this.isClosed)
            {
                return null;
            }

            return this.ourManager.GetSummaryInformation(this.sensorInfo.SensorId);
        }

        /// <summary>
        /// Gets a value indicating whether connection has subscribed to the data stream and has acquired the lock on 
        /// the stream
        /// </summary>
        public bool IsDataStreamAcquired
        {
            get { return this.isDataStreamAcquired; }
        }


        /// <summary>
        /// Gets Connection Info that can be resolved through the IConnectionDiagnostics Interface get_ConnectionInfo method
        /// </summary>
        public string ConnectionInfo
        {
            get
            {
                return "SemParserLibrary.IConnectionDiagnostics.get_ConnectionInfo Shared Connection READER: " + ((this.route == null) ? "UNKNOWN" : this.route) + " (SHARED)";
            }
        }

        /// <summary>
        /// Gets Address property that can be resolved through the IConnectionDiagnostics Interface get_ConnectionAddress method
        /// </summary>
        public string Address
        {
            get
            {
                return this.route;
            }
        }


        /// <summary>
        /// Notifies (if enabled) reader to start inserting data commands automatically for other connections.
        /// This method is not reentrant.  It should only be called once by the connection that has taken exclusive control
        /// of the reader (SemEDNConnection)
        /// </summary>
        /// <param name="forceIfConnectionIsWriteLocked">True if you would like to commandeer the reader.</param>
        /// <returns>True if delimited command insert was enabled, false if not.</returns>
        public bool ExclusiveLock(bool forceIfConnectionIsWriteLocked)
        {
            return this.ourManager.ExclusiveLock(this.sensorInfo.SensorId, forceIfConnectionIsWriteLocked);
        }

        /// <summary>
        /// Notifies (if exclusive lock enabled) reader to release reader commandeering.  
        /// This method is not reentrant.  It should only be called once by the connection that has taken exclusive control
        /// of the reader.  Implement this method to move the reader back to snyced mode for multi-band reporting.
        /// (SemEDNConnection)
        /// </summary>
        /// <returns>True if exclusive op release succeeds.</returns>
        public bool ExclusiveUnlock()
        {
            return this.ourManager.ExclusiveUnlock(this.sensorInfo.SensorId);
        }

        /// <summary>
        /// Gets whether the connection expects a response after writing data to the connection
        /// </summary>
        public bool ResponseExpected
        {
            get { return true; }
        }

        /// <summary>
        /// Executed from a thread pool thread to handle firing the DataReceived event (ALWAYS in SEQUENTIAL ORDER
        /// NEVER to allow 2 events to overlap)
        /// </summary>
        /// <param name="obj">Not used (required for compatibility)</param>
        private void ProcessDataReceived(object obj)
        {
            // Runs one queued entry per thread-pool callback. The entry stays at the head of data
            // while its handler runs, so EnqueueData sees a non-empty list and starts no second
            // worker. The next worker is queued only after removal. Example: A arrives on an empty
            // list and schedules a worker; B arrives during A's handler and is only appended;
            // after A is removed one item remains, so a worker is queued for B.
            bool haveAnotherItem = false;
            SemDataReceivedEventArgs args = null;

            // Find oldest item to process
            lock (this.data)
            {
                if (this.data.Count > 0)
                {
                    args = this.data[0];
                }
            }

            if (args != null)
            { 
                // Process the event
                lock (this.readWriteSync)
                {
                    // This is a snapshot of the subscribers; a handler removed after this read can
                    // still be called once for this entry.
                    EventHandler<SemDataReceivedEventArgs> dataEvent = this.dataReceivedEvent;
                    if (dataEvent != null)
                    {
                        // Data.Length is the whole buffer, while the text shows only Count bytes
                        // from Offset. For a 512-byte buffer with Offset 10 and Count 20, the log
                        // says 512 Bytes and shows 20 characters.
                        DebugOutputFilter.Log(DebugOutputFilter.EDNConnectionRawData,  
                            "====================================\r\nSENCING " + this.sensorInfo.SensorId + " RECEIVED " +
                            args.Data.Length + " Bytes: " + ASCIIEncoding.ASCII.GetString(args.Data, args.Offset, args.Count) + "\r\n====================================");

                        // Execute the event; a subscriber's failure must not stop the queue
                        try
                        {
                            // Without the catch, a throwing handler would leave its entry at the
                            // head for good. Since the list would never empty, EnqueueData would
                            // never schedule another worker.
                            dataEvent(this, args);
                        }
                        catch (Exception error)
                        {
                            DebugOutputFilter.Log(DebugOutputFilter.EDNConnection, "DataReceived handler failed: " + error.Message);
                        }
                    }
                }

                // Erase current entry, determine if we have another item
                lock (this.data)
                {
                    // Removal must come after the handler. Removing when the entry is first read
                    // would let EnqueueData find an empty list mid-handler and start an
                    // overlapping worker.
                    this.data.RemoveAt(0);
                    haveAnotherItem = this.data.Count > 0;
                }

                if (haveAnotherItem)
                {
                    // Put it on the queue to execute after I exit.
                    this.InvokeDataReceivedEvent();
                }
            }
        }
    }
}
