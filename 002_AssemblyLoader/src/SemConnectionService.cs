/*
 * Runs as one shared service instance that lets remote client applications connect over duplex
 * callback channels, then relays sensor events, telemetry frames and discovery results back to
 * them. Each connected client is held as a callback in callbacks and as a ClientSession in
 * sessions, keyed by that callback. Most public operations first check that the caller is in
 * callbacks, then resolve its session from the current operation context. Outgoing notifications
 * are queued to the thread pool and filtered by a BroadcastScope rule, and a client whose callback
 * throws is torn down by RemoveClient, which also drops its sensor locks and telemetry
 * subscriptions. An idle timer runs while no client is connected, and a counter coordinates
 * inquiries that may run over two discovery paths at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceProcess;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

using EDNLibrary;

using SemParserLibrary;

using SemCoreDecoderIWrapExtension;

namespace AssemblyLoader
{
	/// <summary>
	/// One instance serves every client and calls may run at the same time, so each shared
	/// collection is guarded by locking the collection itself; discovered sensors use a separate
	/// lock object.
	/// </summary>
	[ServiceBehavior(InstanceContextMode=InstanceContextMode.Single, ConcurrencyMode=ConcurrencyMode.Multiple,AddressFilterMode=AddressFilterMode.Any)]
    public sealed class SemConnectionService : ISemEDNConnectionService
    {
		#region private variable section
        /// <summary>
        /// Maps an operating mode to the number of entries a batch reply must carry; a mode that is
        /// missing, or that maps to less than 1, is applied directly to the device in
        /// WriteControlData.
        /// </summary>
        private readonly Dictionary<SemOperatingModeType, Int32> reportTable = SemOperatingModeTypeUtility.ReportTable;

        /// <summary>
        /// Registered clients; membership here is what ConfirmRegistration tests, and its count
        /// drives the idle timer.
        /// </summary>
        private readonly List<ISemEDNConnectionServiceCallback> callbacks;
        /// <summary>
        /// Maps a sensor ID to the callbacks that asked for its telemetry frames; a list is created
        /// on the first subscribe and left in place, possibly empty, after unsubscribes.
        /// </summary>
        private readonly Dictionary<string, List<ISemEDNConnectionServiceCallback>> telemetrySubscriptions;
        /// <summary>
        /// Plain sensor locks: each sensor ID maps to an entry holding the issued key and the
        /// owning callback, so a sensor has at most one.
        /// </summary>
        private readonly Dictionary<string, LockEntry> sensorLocks;
        /// <summary>
        /// Session per callback; Resolve returns an entry only when its stored callback is the same
        /// object as the key.
        /// </summary>
        private readonly Dictionary<ISemEDNConnectionServiceCallback, ClientSession> sessions;
		private readonly SemDeviceManager deviceManager;
		private EDNAdminInfo adminInfo;
		private readonly Timer keepAliveTimer;
		private Timer idleTimer;
		/// <summary>
		/// Milliseconds; the constructor replaces it with the admin setting, which is given in
		/// seconds.
		/// </summary>
		private int idleTimeout = 300000;
		private bool isIdle = false;
		/// <summary>
		/// Starts true so ConnectApplication refuses calls until the constructor has finished;
		/// DisconnectAll sets it again.
		/// </summary>
		private bool isShuttingDown = true;
		private event EventHandler idleStarted;
		private event EventHandler idleEnded;
		/// <summary>
		/// Clients waiting for discovery results, each paired with the user data echoed back in
		/// InquiryResponse and InquiryCompleted.
		/// </summary>
		private List<KeyValuePair<ClientSession, object>> pendingInquiries;
		/// <summary>
		/// Number of discovery paths still running; EndInquiry completes the pending inquiries when
		/// it reaches zero.
		/// </summary>
		private int inquiryCount;
		/// <summary>
		/// Sensors found by any inquiry, unique by SensorId; entries are only ever added, so each
		/// new inquiry first replays all earlier finds.
		/// </summary>
		private List<EDNLibrary.SensorInfo> discoveredSensors;
		private object discoveredSensorsLock;
		#endregion

		/// <summary>
		/// Builds the collections, takes the shared device manager and starts the keep-alive and
		/// idle timers.
		/// </summary>
		public SemConnectionService(EDNLibrary.EDNAdminInfo admin)
		{
			this.adminInfo = admin;

			callbacks = new List<ISemEDNConnectionServiceCallback>();
			telemetrySubscriptions = new Dictionary<string, List<ISemEDNConnectionServiceCallback>>();
			sensorLocks = new Dictionary<string, LockEntry>();
            sessions = new Dictionary<ISemEDNConnectionServiceCallback, ClientSession>();
			pendingInquiries = new List<KeyValuePair<ClientSession, object>>();
			discoveredSensors = new List<EDNLibrary.SensorInfo>();
			discoveredSensorsLock = new object();
			
			this.deviceManager = SemDeviceManager.Instance;
			
			// Every 60 seconds, starting 60 seconds after construction, every session is sent a
			// SensorDisconnected for the sensor ID "local"; Send removes any session whose
			// callback throws.
			keepAliveTimer = new Timer(new TimerCallback(
				delegate(Object state)
				{
					Send(
						delegate(ClientSession info)
						{
							info.GetCallback().SensorDisconnected(new EDNLibrary.SensorInfo { SensorId = "local" });
						}
					);
					return;
				}
			), null, 60000, 60000);

			// Example: an IdleTimeOut of 300 seconds gives 300000 ms; a value of 0 or less makes
			// GetIdleTimeout return Infinite, so the timer never fires.
			this.idleTimeout = admin.IdleTimeOut * 1000;
			
			// Starting idle creates the timer stopped; the first client to connect calls
			// ExitIdleMode, which raises idleEnded.
			if(admin.IdleOnStartUp)
			{
				EdnGateway.WriteLog("Entering idle mode at startup");
				isIdle = true;
				idleTimer = new Timer(IdleCallback, null, Timeout.Infinite, Timeout.Infinite);
			}
			else
			{
				EdnGateway.WriteLog("Entering active mode at startup");
				// An active start arms the timer; if no client connects before it fires,
				// IdleCallback enters idle mode.
				idleTimer = new Timer(IdleCallback, null, GetIdleTimeout(), GetIdleTimeout());
			
			}


			EdnGateway.WriteLog("Idle Timeout set to " + admin.IdleTimeOut + " seconds.");
			isShuttingDown = false;
		}

		#region public property section
		/// <summary>
		/// Handlers are called on a thread pool thread, not on the thread that entered idle mode.
		/// </summary>
		public void AddIdleStarted(EventHandler eventhandler)
		{
			this.idleStarted += eventhandler;
		}
		
		public void RemoveIdleStarted(EventHandler eventhandler)
		{
			this.idleStarted -= eventhandler;
		}
		
		public void AddIdleEnded(EventHandler eventhandler)
		{
			idleEnded += eventhandler;
		}
		
		public void RemoveIdleEnded(EventHandler eventhandler)
		{
			idleEnded -= eventhandler;
		}

		/// <summary>
		/// Joins the ToString of each session with ", " and gives an empty string when no one is
		/// connected.
		/// </summary>
		public String DescribeSessions()
		{
			StringBuilder sb = new StringBuilder();

			bool first = true;
			lock(sessions)
			{
				foreach (KeyValuePair<ISemEDNConnectionServiceCallback, ClientSession> kvp in sessions)
				{
					if(!first)
					{
						sb.Append(", ");
					}

					sb.Append(kvp.Value.ToString());

					first = false;
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Sets isShuttingDown first so new ConnectApplication calls return null, then copies the
		/// sessions before removing them, because RemoveClient deletes from the dictionary being
		/// walked and would break the enumeration.
		/// </summary>
		public void DisconnectAll()
		{
			List<ClientSession> list;
			lock (callbacks)
			{
				lock (sessions)
				{
					isShuttingDown = true;

					list = new List<ClientSession>();

					foreach (KeyValuePair<ISemEDNConnectionServiceCallback, ClientSession> kvp in sessions)
					{
						list.Add(kvp.Value);
					}

					foreach (ClientSession item in list)
					{
						RemoveClient(item);
					}
				}
			}
		}

		public int GetIdleTimeout()
		{
			// A non-positive timeout leaves the timer stopped.
			if (idleTimeout <= 0)
				return Timeout.Infinite;

			return idleTimeout;
		}
		
		/// <summary>
		/// While idle the timer stays stopped; the new value takes effect when the last client next
		/// disconnects.
		/// </summary>
		public void SetIdleTimeout(int timeout)
		{
			idleTimeout = timeout;
			
			if(!isIdle && idleTimer != null)
			{
				idleTimer.Change(GetIdleTimeout(), GetIdleTimeout());
			}
		}

		/// <summary>
		/// The handler field is copied to a local before the null check, so an unsubscribe on
		/// another thread cannot null it between the test and the call; raising on the thread pool
		/// keeps the caller from waiting on handlers.
		/// </summary>
		private void EnterIdleMode()
		{
			isIdle = true;
			ThreadPool.QueueUserWorkItem(delegate(Object a) 
			{
				EventHandler h = idleStarted;
				if(h != null)
				{
					h(this, new EventArgs());
				}
			});
		}
		
		private void ExitIdleMode()
		{
			isIdle = false;
			ThreadPool.QueueUserWorkItem(SendActiveMessage);
		}
		
		/// <summary>
		/// Stops the timer first so each arming acts once; idle mode is entered only if no client
		/// is registered and the service is not already idle, so a client that connects in the
		/// meantime keeps it active.
		/// </summary>
		private void IdleCallback(Object state)
		{
			idleTimer.Change(Timeout.Infinite, Timeout.Infinite);
            lock (callbacks)
            {
                if (callbacks.Count == 0)
                {
                    if (!isIdle)
                    {
                        EnterIdleMode();
                    }
                }
			}
		}
		
		#endregion

		/// <summary>
		/// Writes callbacks, per-sensor subscriptions and lock owners to the console, identifying
		/// callbacks only by hash code; the subscription total counts distinct callbacks across all
		/// sensors.
		/// </summary>
		internal void DumpState()
		{
			lock (callbacks)
			{
				Console.WriteLine("Connected services = " + callbacks.Count);
				foreach (ISemEDNConnectionServiceCallback kvp in callbacks)
				{
					Console.WriteLine("    Types = " + kvp.GetHashCode());
				}
			}
			lock (telemetrySubscriptions)
			{
				List<ISemEDNConnectionServiceCallback> all = new List<ISemEDNConnectionServiceCallback>();
				Console.WriteLine("By sensor");
				foreach (KeyValuePair<string, List<ISemEDNConnectionServiceCallback>> kvp in telemetrySubscriptions)
				{
					Console.WriteLine("  Sensor: " + kvp.Key);
					foreach (ISemEDNConnectionServiceCallback callback in kvp.Value)
					{
						if (!all.Contains(callback))
							all.Add(callback);

						Console.WriteLine("    Callback = " + callback.GetHashCode());
					}
				}

				Console.WriteLine("Telemetry subscriptions = " + all.Count);
			}

			lock (sensorLocks)
			{
				Console.WriteLine("Locked sensors = " + sensorLocks.Count);
				foreach (KeyValuePair<string, LockEntry> kvp in sensorLocks)
				{
					Console.WriteLine("    Lock = " + kvp.Value.Owner.GetHashCode() + " Sensor = " + kvp.Key);
				}
			}
		}
		
		/// <summary>
		/// Broadcasts to every session regardless of sensor.
		/// </summary>
		private void Send(Action<ClientSession > fn)
		{
			Send(BroadcastScope.Globals, null, fn);
		}

		/// <summary>
		/// Nothing is queued when no client is registered. The worker holds the callbacks lock for
		/// the whole pass, so registrations and removals wait until every target has been called.
		/// </summary>
		private void Send(BroadcastScope level, String selector, Action<ClientSession > fn)
		{
			if (callbacks.Count > 0)
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(
					delegate(Object stateObj)
					{
						ClientSession info;
						
						lock (callbacks)
						{
							List<ClientSession> removals = new List<ClientSession>();

							foreach (ISemEDNConnectionServiceCallback response in callbacks)
							{
								info = Resolve(response);

								// Globals, or an empty selector, passes every session; Sensor
								// passes sessions that own the selector; Application passes those
								// that do not; ModelBeingID passes those for which the sensor is
								// free or owned by them.
								if (info != null &&
									(level == BroadcastScope.Globals || (String.IsNullOrWhiteSpace(selector) || ((level == BroadcastScope.Sensor && info.IsOwnedBy(selector)) || (level == BroadcastScope.Application && !info.IsOwnedBy(selector))
									|| (level == BroadcastScope.ModelBeingID && IsSensorAllowed(selector, info))))))
								{
									try
									{
										fn(info);
									}
									catch (Exception)
									{
										// Failures are collected and removed after the loop
										// because RemoveClient removes from callbacks, which would
										// break the foreach; RemoveClient can lock callbacks again
										// because this thread already holds that lock.
										removals.Add(info);
									}

								}
							}
							foreach (ClientSession item in removals)
							{
								RemoveClient(item);
							}
						}
					}));
			}
		}

		/// <summary>
		/// Works like Send, but considers only callbacks in the selector's telemetry list, copied
		/// under the lock so client calls run without holding it; unlike Send, an empty selector
		/// does not bypass the scope check.
		/// </summary>
		private void SendToSubscribers(BroadcastScope level, String selector, Action<ClientSession> fn)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(
				delegate(Object stateObj)
				{
					List<ISemEDNConnectionServiceCallback> subscribers = null;

					lock (telemetrySubscriptions)
					{
						if (telemetrySubscriptions.ContainsKey(selector))
						{
							subscribers = new List<ISemEDNConnectionServiceCallback>(telemetrySubscriptions[selector]);
						}
					}

					if (subscribers != null)
					{
						List<ClientSession> removals = new List<ClientSession>();

						foreach (ISemEDNConnectionServiceCallback subscriber in subscribers)
						{
							ClientSession info = Resolve(subscriber);

							if (info != null &&
								(level == BroadcastScope.Globals || (level == BroadcastScope.Sensor && info.IsOwnedBy(selector)) || (level == BroadcastScope.Application && !info.IsOwnedBy(selector))
								|| (level == BroadcastScope.ModelBeingID && IsSensorAllowed(selector, info))))
							{
								try
								{
									fn(info);
								}
								catch (Exception)
								{
									removals.Add(info);
								}
							}
						}

						// A failing subscriber is first taken out of this sensor's list and then
						// fully removed, which also clears it from every other sensor's list.
						foreach (ClientSession item in removals)
						{
							lock (telemetrySubscriptions)
							{
								if (telemetrySubscriptions.ContainsKey(selector))
								{
									telemetrySubscriptions[selector].Remove(item.GetCallback());
								}
							}

							RemoveClient(item);
						}
					}
				}));
		}

		/// <summary>
		/// Calls the callback on the caller's thread; any exception drops the client.
		/// </summary>
		private void SendSensorInquiry(ClientSession info, Action<ISemEDNConnectionServiceCallback> fn)
		{
			try
			{
				fn(info.GetCallback());
			}
			catch
			{
				RemoveClient(info);
			}
		}

		/// <summary>
		/// Tears a client down in a fixed order: session cleanup, its plain sensor locks, its
		/// registration, its subscriptions, then its log file and session entry. Calling it twice
		/// for one session is tolerated, because each removal does nothing once the entry is gone
		/// and the log file is closed only while the session is still present.
		/// </summary>
		private void RemoveClient(ClientSession session)
		{
			EdnGateway.WriteLog(session + " disconnected.");
			
			session.RemoveSessionsOfThis();

			RemoveLocks(session.GetCallback());

			lock (callbacks)
			{
				callbacks.Remove(session.GetCallback());

				if (callbacks.Count == 0)
				{
					// Once the last client is gone, the idle timer is rearmed so IdleCallback can
					// enter idle mode after the timeout.
					idleTimer.Change(GetIdleTimeout(), GetIdleTimeout());
				}
			}

			lock (telemetrySubscriptions)
			{
				foreach (KeyValuePair<string, List<ISemEDNConnectionServiceCallback>> pair in telemetrySubscriptions)
				{
					pair.Value.Remove(session.GetCallback());
				}
			}

			lock (sessions)
			{
				if (sessions.ContainsKey(session.GetCallback()))
				{
					session.GetLogger().CloseLogFile();
					sessions.Remove(session.GetCallback());
				}
			}
		}
		
		/// <summary>
		/// Returns null outside a service call, or when the calling callback has no session.
		/// </summary>
		private ClientSession ResolveCurrentContext()
		{
			OperationContext ctx = OperationContext.Current;

			if (ctx == null)
			{
				return null;
			}
			else
			{
				return Resolve(ctx.GetCallbackChannel<ISemEDNConnectionServiceCallback>());
			}
		}

		private ClientSession Resolve(ISemEDNConnectionServiceCallback callback)
		{
			if(callback == null)
			{
				return null;
			}
			lock (sessions)
			{
				if(sessions.ContainsKey(callback))
				{
					ClientSession retval = sessions[callback];

					if(retval.GetCallback() == callback)
					{
						return retval;
					}
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// Calls fn on the current caller's callback at once and drops the client if it throws;
		/// does nothing when the caller has no session.
		/// </summary>
		private void Send(Action<ISemEDNConnectionServiceCallback> fn)
		{
			ClientSession info = ResolveCurrentContext();

			if (info != null)
			{
				SendSensorInquiry(info, fn);
			}
		}

		/// <summary>
		/// Keys are gathered first because removing from a Dictionary while enumerating it throws.
		/// </summary>
		private void RemoveLocks(ISemEDNConnectionServiceCallback callback)
		{
			lock (sensorLocks)
			{
				List<string> keysToRemove = new List<string>();

				foreach (KeyValuePair<string, LockEntry> kvp in sensorLocks)
				{
					if (kvp.Value.Owner == callback)
					{
						keysToRemove.Add(kvp.Key);
					}
				}

				foreach (String key in keysToRemove)
				{
					sensorLocks.Remove(key);
				}
			}
		}

		#region helper function
		/// <summary>
		/// True only when this exact callback is in the sensor's telemetry list; a sensor with no
		/// list gives false.
		/// </summary>
		private bool HasSubscribersAtSensor(String selector, ISemEDNConnectionServiceCallback testSubject)
		{
			lock (telemetrySubscriptions)
			{
				if (telemetrySubscriptions.ContainsKey(selector))
				{
					List<ISemEDNConnectionServiceCallback> val = telemetrySubscriptions[selector];

					if (val != null)
						return val.Contains(testSubject);
				}
			}

			return false;
		}
		#endregion

        #region sensor notifications
		/// <summary>
		/// Telemetry frames go only to callbacks subscribed to this sensor for which the sensor is
		/// free or owned; each frame is written to the subscriber's log before it is forwarded.
		/// </summary>
		public void NotifyDataFrame(EDNLibrary.SensorInfo info, byte[] buffer, int offset, int length)
		{
			SendToSubscribers(BroadcastScope.ModelBeingID, info.SensorId, delegate(ClientSession subscriber)
			{
				subscriber.GetLogger().LogSensorData(info, buffer, offset, length);
				subscriber.GetCallback().DataFrameReceived(info, buffer, offset, length);
			});
		}

		/// <summary>
		/// Goes to every session allowed to see the sensor, except sessions subscribed to that
		/// sensor's telemetry, which HasSubscribersAtSensor excludes.
		/// </summary>
		public void NotifyControlData(EDNLibrary.SensorInfo sensor, byte[] buffer, int offset, int length)
		{
			Send(BroadcastScope.ModelBeingID, sensor.SensorId, delegate(ClientSession info)
			{
				if (!HasSubscribersAtSensor(sensor.SensorId, info.GetCallback()))
				{
					info.GetLogger().LogSensorData(sensor, buffer, offset, length);
					info.GetCallback().ControlDataReceived(sensor, buffer, offset, length);
				}
			});
		}

		/// <summary>
		/// Goes to all sessions; the sensor's plain lock is removed during each delivery, and later
		/// removals of the same key do nothing.
		/// </summary>
		public void NotifySensorDisconnected(EDNLibrary.SensorInfo sensor)
		{
			Send((ClientSession info) =>
			{
				lock (sensorLocks)
				{
					sensorLocks.Remove(sensor.SensorId);
				}

				info.GetCallback().SensorDisconnected(sensor);
			}
			);
		}

		/// <summary>
		/// Only sessions for which the sensor is free or owned are told that it connected.
		/// </summary>
		public void NotifySensorConnected(EDNLibrary.SensorInfo sensor)
		{
			Send(BroadcastScope.ModelBeingID, sensor.SensorId, delegate(ClientSession info)
			{		
				info.GetCallback().SensorConnected(sensor);
			}
			);
		}

		/// <summary>
		/// Later ConnectApplication calls read the new settings; sessions that are already
		/// connected are not checked again.
		/// </summary>
		public void UpdateAdminInfo(EDNAdminInfo config)
		{
			adminInfo = config;
		}
		#endregion		
		
		/// <summary>
		/// Returns null to refuse and the friendly name, or else the Id, to accept. It refuses when
		/// shutting down, with no operation context, when reading the endpoint fails, for a
		/// non-local caller while remote connections are off, for a null or already registered
		/// callback, or for a wrong key.
		/// </summary>
		public String ConnectApplication(string key, String friendlyName)
        {
            if(isShuttingDown)
            {
                return null;
            }
            OperationContext ctx = OperationContext.Current;

			if(ctx == null)
			{
                return null;
			}

			RemoteEndpointMessageProperty prop;

			ISemEDNConnectionServiceCallback cb = ctx.GetCallbackChannel<ISemEDNConnectionServiceCallback>();

			ClientSession info = new ClientSession();
			info.SetCallback(cb);
			info.SetName(friendlyName);

			try
			{
				OperationContext incomingContext = OperationContext.Current;
				
                // Any exception while reading the remote endpoint property refuses the connection.
                prop = incomingContext.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

                info.SetRemoteEndpoint(prop);
			}
			catch
			{
				return null;
			}

			bool isLocal = EDNController.IsLocalFacingAddress(info.GetRemoteEndpoint().Address);

            if (!adminInfo.AllowRemoteConnections && !isLocal)
            {
                return null;
            }
            // Local callers start enabled; remote callers are accepted but start disabled.
            info.SetEnabled(isLocal);

			if (cb != null && !callbacks.Contains(cb))
			{
				// A blank configured key accepts any key, including null.
				if (string.IsNullOrWhiteSpace(adminInfo.ConnectionKey) || key == adminInfo.ConnectionKey)
				{
					lock (callbacks)
					{
						EdnGateway.WriteLog(info + " connected.");
						
						callbacks.Add(cb);
						
						// The first registration stops the idle timer and, if the service was
						// idle, raises idleEnded on the thread pool.
						if (callbacks.Count == 1)
						{
							idleTimer.Change(Timeout.Infinite, Timeout.Infinite);
							if (isIdle)
							{
								ExitIdleMode();
							}
						}
					}

					lock (sessions)
					{
						info.GetLogger().OpenLogFile();
						// The log file is opened before the session becomes visible to Resolve, so
						// any message routed to the session can be logged.
						sessions[cb] = info;
					}

					if (!string.IsNullOrWhiteSpace(adminInfo.FriendlyName))
					{
						return adminInfo.FriendlyName;
					}
					else
					{
						return adminInfo.Id;
					}
				}
			}
		
			return null;
		}
		
		public String Connect(String key)
		{
			return ConnectApplication(key, null);
		}
		
		/// <summary>
		/// Returns false when the caller has no session.
		/// </summary>
		public Boolean Disconnect()
		{
			ClientSession info = ResolveCurrentContext();
			if (info != null)
			{
				RemoveClient(info);

				lock (telemetrySubscriptions)
				{
					foreach (KeyValuePair<string, List<ISemEDNConnectionServiceCallback>> pair in telemetrySubscriptions)
					{
						pair.Value.Remove(info.GetCallback());
					}
				}
				
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Registered means the caller's callback is in callbacks, and only a successful
		/// ConnectApplication adds it there.
		/// </summary>
		private bool ConfirmRegistration()
		{
			OperationContext ctx = OperationContext.Current;

			if (ctx == null)
			{
				return false;
			}

			ISemEDNConnectionServiceCallback cb = ctx.GetCallbackChannel<ISemEDNConnectionServiceCallback>();

			if(cb != null)
			{
				if(callbacks.Contains(cb))
				{
					return true;
				}
			}
			
			return false;
		}
		
		/// <summary>
		/// Sends only the caller a one-off ASCII control message describing the sensor: the
		/// device's meta message, the encoded type and serial from EncodeSerialNumber, and an
		/// optional firmware part. The work runs on the thread pool, so the call returns before the
		/// message is sent.
		/// </summary>
		public void SyncSensor(string sensorId)
        {
            if(!ConfirmRegistration())
            {
                return;
            }
            ClientSession session = ResolveCurrentContext();
            
            if(! IsSensorAllowed(sensorId, session))
            {
                return;
            }
           
            if (session != null)
			{
				ThreadPool.QueueUserWorkItem(delegate(Object stateObj)
				{
					try
					{
						SemDevice device = deviceManager.GetDeviceBySensorId(sensorId, false);

						if (device != null)
						{
							if (device.ConnectionState == SemDeviceConnectionState.Connected)
							{
								EDNLibrary.SensorInfo info = EdnGateway.GetInstance().CreateSensorInfo(device);
								if (info.SensorId != null)
								{
									String firmwareSuffix = String.Empty;
									// Example: major 3 and minor 12 give ",f:3.12"; if either is
									// null, the part is left out.
									if (device.Firmware.MajorRelease != null && device.Firmware.MinorBuild != null)
										firmwareSuffix = String.Format(",f:{0:D}.{1:D}", device.Firmware.MajorRelease, device.Firmware.MinorBuild);

									String message = device.SessionInformation.CreateDTMetaMessage() + EncodeSerialNumber(info) + firmwareSuffix;

									byte[] buf;

									try
									{
										buf = Encoding.ASCII.GetBytes(message);
										session.GetLogger().LogSensorData(info, buf, 0, buf.Length);
										session.GetCallback().ControlDataReceived(info, buf, 0, buf.Length);
									}
									catch
									{
										// A failing callback drops the client; other errors, such
										// as a non-numeric sensor ID in EncodeSerialNumber, reach
										// the outer catch and are only logged.
										RemoveClient(session);
									}
								}
							}
						}
					}
					catch (Exception e)
					{
						EdnGateway.WriteLog(e, "SyncSensor failed");
					}
				});
			}
		}

		/// <summary>
		/// Returns the optional type part followed by the serial, split into two 12-bit halves with
		/// the low half tagged '{' and the high half tagged '}'.
		/// </summary>
		private string EncodeSerialNumber(EDNLibrary.SensorInfo info)
		{
			if (info == null || info.SensorId == null)
				return String.Empty;

			SemDevice device = deviceManager.GetDeviceBySensorId(info.SensorId, false);
			string sensorInformation = String.Empty;

			if (device != null)
			{
				if ( device.SensorTypeId.HasValue && device.SensorTypeVariantId.HasValue )
				{
					// Packs the sensor type and variant into one 16-bit value. The type's low 6
					// bits go to bits 6 to 11, and the variant's low 5 bits, masked with 0x1F, go to
					// bits 1 to 5. The safe flag can then set bit 0. Example: type 2 and variant 4 give
					// (2 << 6) | (4 << 1) = 128 | 8 = 136, or 137 when the safe flag is true.
					UInt16 sensorType = (UInt16)((device.SensorTypeId.Value & 0x3F) << 6 | (device.SensorTypeVariantId.Value & 0x1F) << 1);

					if (device.SensorTypeVariantSafeFlag.HasValue)
					{
						if ( device.SensorTypeVariantSafeFlag.Value ) 
							sensorType |= 1;
					}

					sensorInformation = Encoding.ASCII.GetString(SemUtility.EncodeExtendedMessageData('S', sensorType));
				}
			}

		    // The sensor ID must be a decimal number that fits in 32 bits, or Parse throws.
		    // Example: "5000000" gives msn (5000000 >> 12) & 0xFFF = 1220 and lsn 5000000 & 0xFFF
		    // = 2880; bits above bit 23 are dropped.
		    UInt32 sensorSerial = UInt32.Parse(info.SensorId);

            UInt32 msn = (sensorSerial >> 12) & 0xFFF;
            UInt32 lsn = sensorSerial & 0xFFF;

			return sensorInformation + Encoding.ASCII.GetString(SemUtility.EncodeMessageData('{', lsn)) + Encoding.ASCII.GetString(SemUtility.EncodeMessageData('}', msn));
		}
		
		/// <summary>
		/// Reports each connected device the caller may see as a SensorConnected callback, from the
		/// thread pool. A failing callback removes the client but the loop keeps going, and later
		/// failures call RemoveClient again, which tolerates repeats.
		/// </summary>
		public void EnumerateConnectedSensors()
		{
            if(!ConfirmRegistration())
            {
                return;
            }
            ClientSession session = ResolveCurrentContext();
			if (session != null)
			{
				ThreadPool.QueueUserWorkItem(delegate(Object stateObj)
				{
					try
					{
						foreach (SemDevice device in deviceManager.ConnectedDevices)
						{
							if (device.ConnectionState == SemDeviceConnectionState.Connected)
							{
								EDNLibrary.SensorInfo info = EdnGateway.GetInstance().CreateSensorInfo(device);
								if (info.SensorId != null)
								{
									if (IsSensorAllowed(info.SensorId, session))
									{
										try
										{
											session.GetCallback().SensorConnected(info);
										}
										catch
										{
											RemoveClient(session);
										}
									}
								}
							}
						}
					}
					catch (Exception e)
					{
						EdnGateway.WriteLog(e, "EnumerateConnectedSensors failed");
					}
				});
			}
		}
		
		private bool IsSensorAllowed(String selector)
		{
			return IsSensorAllowed(selector, null);
		}
		
		/// <summary>
		/// With no session given, it falls back to the current caller; with neither, nothing is
		/// allowed.
		/// </summary>
		private bool IsSensorAllowed(String selector, ClientSession session)
		{
			ClientSession info = session;
			
			if(info == null)
			{
				info = ResolveCurrentContext();
			}
			
			if(info == null)
			{
				return false;
			}
			
			return info.IsFreeOrOwned(selector);
		}

		/// <summary>
		/// Lets the holder of a sensor's plain lock send raw data or a mode change. The checks and
		/// decoding run on the caller's thread, and the device work runs later on the thread pool,
		/// so the method returns before the device is written.
		/// </summary>
		public void WriteControlData(String sensorId, Guid lockKey, byte[] buffer)
		{
		    if(!ConfirmRegistration())
		    {
		        return;
		    }
		    
		    SemOperatingModeType servicedType = default(SemOperatingModeType);
		    
		    int reportRate = 0;
		    
			Boolean servicedMode = false;
			ClientSession session = ResolveCurrentContext();
			
			if (session == null)
			{
				return;
			}
			
			if(! IsSensorAllowed(sensorId, session))
			{
				return;
			}
			
			lock(sensorLocks)
			{
				// The call is refused unless the sensor holds a plain lock whose key matches; the
				// lock's owner is not compared.
				if(! sensorLocks.ContainsKey(sensorId) || sensorLocks[sensorId].LockKey != lockKey)
				{
					Console.WriteLine("Rejected change of state due to failed lockKey.");
					return;
				}
			}

			session.GetLogger().LogRawData(sensorId, buffer, 0, buffer.Length);

			try
			{
				// A leading 'm' marks an operating mode request: the mode is decoded and its batch
				// length looked up, with 0 when the table has no entry. A leading 't' is only
				// decoded and logged. Any decode error, including an empty buffer, is only logged.
				if (buffer[0] == 'm')
				{
					servicedMode = true;
					servicedType = SemOperatingModeTypeUtility.SemDataToEnumurationMember(buffer);
					reportRate = reportTable.ContainsKey(servicedType) ? reportTable[servicedType] : 0;
				}
				else if (buffer[0] == 't')
				{
					SemCalibrationParameterType calibration = SemCalibrationTypeUtility.SemDataToEnumerationMember(buffer);
					Console.WriteLine("Proxy Mode : " + calibration);
				}
			}
			catch
			{
				Console.WriteLine("Proxy Mode : " + Encoding.ASCII.GetString(buffer));
			}

                ThreadPool.QueueUserWorkItem(delegate(Object stateObj)
                {
                    SemDevice device = deviceManager.GetDeviceBySensorId(sensorId, false);

                    EDNLibrary.SensorInfo info = EdnGateway.GetInstance().CreateSensorInfo(device);

                    if (device != null)
                    {
                        if (info.SensorId != null)
                        {
                            byte[] response = null;

                            // An echo reply tagged 'M' is built only for mode requests on devices
                            // with the echo protocol enabled.
                            if (servicedMode)
                            {
                                if (device.IsEchoRequestProtocolEnabled)
                                {
                                    response = SemUtility.EncodeExtendedMessageData('M', (UInt32)servicedType);
                                }
                            }

                            // Direct path: other data is written to the device unchanged, while a
                            // mode request is applied with SetOperatingMode and the echo, if any,
                            // is returned to the caller.
                            if (reportRate < 1)
                            {
                                if (!servicedMode)
                                {
                                    device.Write(buffer);
                                }
                                else
                                {
                                    Console.Write("Proxy Mode : " + servicedType);
                                    device.SetOperatingMode(servicedType);
                                    if (response != null)
                                    {
                                        try
                                        {
                                            session.GetLogger().LogSensorData(info, response, 0, response.Length);
                                            session.GetCallback().ControlDataReceived(info, response, 0, response.Length);
                                        }
                                        catch
                                        {
                                            RemoveClient(session);
                                        }
                                    }

                                    Console.WriteLine(" OK ");

                                    if (servicedType == SemOperatingModeType.GeneralPurpose2)
                                    {
                                        device.InvalidateRTC();
                                    }
                                }
                            }
                            else
                            {
                                // Batch path: the device is neither written nor switched; the
                                // caller gets one control frame holding the device's mode array,
                                // each entry tagged 'z', followed by the echo.
                                Console.Write("Batch Mode : " + servicedType);

                                int[] modeArray = device.GetOperatingModeArray(servicedType);

                                Boolean wasSent = false;

                                // The array is used only if its length equals the batch length
                                // from the table. Example: a batch length of 4 needs exactly four
                                // entries, giving four encoded 'z' items. Otherwise only the echo
                                // is sent, or nothing.
                                if (modeArray != null && modeArray.Length == reportRate)
                                {
                                    List<Byte> dataList = new List<Byte>();

                                    for (int x = 0; x < modeArray.Length; ++x)
                                    {
                                        dataList.AddRange(SemUtility.EncodeMessageData('z', (UInt32)modeArray[x]));
                                    }

                                    try
                                    {
                                        if (response != null)
                                        {
                                            dataList.AddRange(response);
                                        }

                                        Byte[] batchData = dataList.ToArray();

                                        session.GetLogger().LogSensorData(info, batchData, 0, batchData.Length);
                                        session.GetCallback().ControlDataReceived(info, batchData, 0, batchData.Length);

                                        wasSent = true;
                                    }
                                    catch
                                    {
                                        RemoveClient(session);
                                    }

                                    Console.WriteLine(" OK ");
                                }

                                if (!wasSent)
                                {
                                    if (response != null)
                                    {
                                        try
                                        {
                                            session.GetLogger().LogSensorData(info, response, 0, response.Length);
                                            session.GetCallback().ControlDataReceived(info, response, 0, response.Length);
                                        }
                                        catch
                                        {
                                            RemoveClient(session);
                                        }

                                        Console.WriteLine("Batch Mode Rolling back : OK ");
                                    }
                                    else
                                        Console.WriteLine("Bad Batch Setting : NONE");
                                }
                            }
                        }
                    }
                });
		}

		/// <summary>
		/// Grants a plain lock only when the sensor has none, even if the caller already holds one,
		/// and returns the new key, which must then be passed to WriteControlData and Unlock.
		/// </summary>
		public Guid? Lock(String sensorId)
		{
		    if(!ConfirmRegistration())
		    {
		        return null;
		    }
		    
		    ClientSession session = ResolveCurrentContext();
		
		    if(! IsSensorAllowed(sensorId, session))
		    {
		        return null;
		    }
		    
            lock(sensorLocks)
            {
                if(sensorLocks.ContainsKey(sensorId))
                {
                    return null;
                }

                LockEntry newLock = new LockEntry();
                newLock.LockKey = Guid.NewGuid();
                newLock.Owner = session.GetCallback();

                sensorLocks[sensorId] = newLock;
                
			    return newLock.LockKey;
            }
		}
		
		public Boolean IsLocked(String sensorId)
		{
		    if(!ConfirmRegistration())
		    {
		        return false;
		    }
		    
		    lock (sensorLocks)
		        return sensorLocks.ContainsKey(sensorId);
		}

		/// <summary>
		/// Releases the lock only when the key matches; the key alone decides, whoever presents it.
		/// </summary>
		public bool Unlock(string sensorId, Guid lockKey)
		{
			if (!ConfirmRegistration())
			{
				return false;
			}

			lock (sensorLocks)
			{
				if (sensorLocks.ContainsKey(sensorId) && sensorLocks[sensorId].LockKey == lockKey)
				{
					sensorLocks.Remove(sensorId);
					return true;
				}
			}

			return false;
		}
		
		/// <summary>
		/// Takes exclusive ownership through the caller's session. An existing plain lock blocks it
		/// unless force is set. On success the plain lock is removed and, from the thread pool,
		/// sessions that do not own the sensor are told it disconnected.
		/// </summary>
		public bool ExclusiveLock(String sensorId, Boolean force)
		{
		    if(!ConfirmRegistration())
		    {
		        return false;
		    }
		    
		    ClientSession session = ResolveCurrentContext();
		    
		    if(session == null)
		    {
		        return false;
		    }
		    
		    if(IsLocked(sensorId) && !force)
		    {
		        return false;
		    }
		    
		    // Once registered, any plain lock on the sensor is dropped, and the other clients are
		    // told the sensor is taken.
		    if (session.Register(sensorId))
		    {
				// force remove of lock on the server...

				lock (sensorLocks)
				{
					if (sensorLocks.ContainsKey(sensorId))
					{
						sensorLocks.Remove(sensorId);
					}
				}
			
		        ThreadPool.QueueUserWorkItem(delegate(Object stateObj)
            	{
				    SemDevice device = deviceManager.GetDeviceBySensorId(sensorId, false);
		
				    if(device != null)
				    {
					    EDNLibrary.SensorInfo sensor = EdnGateway.GetInstance().CreateSensorInfo(device);

					    if (sensor.SensorId != null)
					    {
						    Send(BroadcastScope.Application, sensor.SensorId, delegate(ClientSession info)
						    {
							    info.GetCallback().SensorDisconnected(sensor);
						    }
						    );
					    }
				    }
			    });
			    
			    return true;
		    }
		    return false;
		}
		
		/// <summary>
		/// Undoes ExclusiveLock; on success, sessions for which the sensor is now free or owned are
		/// told it connected again.
		/// </summary>
		public bool ExclusiveUnlock(String sensorId)
		{
		    if(! ConfirmRegistration())
		    {
		        return false;
		    }
		    
		    ClientSession session = ResolveCurrentContext();
		    
		    if(session == null)
		    {
		        return false;
		    }
		    
		    if(session.Unregister(sensorId))
		    {
			    ThreadPool.QueueUserWorkItem(delegate(Object stateObj)
			    {
				    SemDevice device = deviceManager.GetDeviceBySensorId(sensorId, false);
		
				    if(device != null)
				    {
					    EDNLibrary.SensorInfo sensor = EdnGateway.GetInstance().CreateSensorInfo(device);

					    if (sensor.SensorId != null)
					    {
						    Send(BroadcastScope.ModelBeingID, sensor.SensorId, delegate(ClientSession info)
						    {
							    info.GetCallback().SensorConnected(sensor);
						    }
						    );
					    }
				    }
			    });

			    return true;
		    }
		    
		    return false;
		}
		
		/// <summary>
		/// Asks the static session registry, so it reports exclusive ownership by any client, not
		/// only the caller.
		/// </summary>
		public bool IsExclusiveLocked(String sensorId)
		{
		    if(!ConfirmRegistration())
		    {
		        return false;
		    }
		    
		    return ClientSession.GetSession(sensorId) != null;
		}

		/// <summary>
		/// Returns the device's summary data serialized with BinaryFormatter and wrapped in a
		/// CompressedPacket. Returns null when the caller is unregistered or not allowed, when the
		/// device is not connected, or when it has no summary data.
		/// </summary>
		public byte[] GetSummaryInformation(string sensorId)
		{
			if (!ConfirmRegistration())
			{
				return null;
			}

			if (!IsSensorAllowed(sensorId))
			{
				return null;
			}

			SemDevice device = deviceManager.GetDeviceBySensorId(sensorId, false);

			if (device != null && device.ConnectionState == SemDeviceConnectionState.Connected)
			{
				SemParserLibrary.SemSummaryInfo info = device.SummaryData;

				if (info != null)
				{
					MemoryStream stream = new MemoryStream();
					BinaryFormatter formatter = new BinaryFormatter();

					formatter.Serialize(stream, info);

					byte[] buf = stream.ToArray();

					CompressedPacket packet = new CompressedPacket(buf, buf.Length);

					return packet.GetData();
				}
			}
		
			return null;
		}
		
		/// <summary>
		/// Adds the caller to the sensor's telemetry list once; repeated calls add no duplicates.
		/// </summary>
		public void TelemetrySubscribe(string sensorId)
		{
		    if(! ConfirmRegistration())
		    {
		        return;
		    }
		    
		    ClientSession session = ResolveCurrentContext();
		    
		    if(session == null)
		    {
		        return;
		    }
		    
		    if(! IsSensorAllowed(sensorId, session))
		    {
		        return;
		    }
		    
			lock (telemetrySubscriptions)
			{
				if (telemetrySubscriptions.ContainsKey(sensorId))
				{
					List<ISemEDNConnectionServiceCallback> list = telemetrySubscriptions[sensorId];
					if (!list.Contains(session.GetCallback()))
					{
						list.Add(session.GetCallback());
					}
				}
				else
				{
					List<ISemEDNConnectionServiceCallback> list = new List<ISemEDNConnectionServiceCallback>();
					list.Add(session.GetCallback());
					telemetrySubscriptions[sensorId] = list;
				}
			}
		}
		
		/// <summary>
		/// Removes the caller's callback from the sensor's list without an access check; the
		/// emptied list stays in the dictionary.
		/// </summary>
		public void TelemetryUnsubscribe(String sensorId)
		{
		    if(! ConfirmRegistration())
		    {
		        return;
		    }
		    
			OperationContext ctx = OperationContext.Current;

			if (ctx == null)
			{
				return;
			}

			ISemEDNConnectionServiceCallback cb = ctx.GetCallbackChannel<ISemEDNConnectionServiceCallback>();
		
			lock (telemetrySubscriptions)
			{
				if (telemetrySubscriptions.ContainsKey(sensorId))
				{
					List<ISemEDNConnectionServiceCallback> list = telemetrySubscriptions[sensorId];
					if (list.Contains(cb))
					{
						list.Remove(cb);
					}
				}
			}
		}

		/// <summary>
		/// Registers the caller as waiting, replays cached sensors to it and starts discovery only
		/// if no inquiry is running. A caller that joins a running inquiry still gets its later
		/// finds and its InquiryCompleted.
		/// </summary>
		public void BeginInquiry(Object userdata, Boolean probeUSB)
		{
			if(!ConfirmRegistration())
			{
				return;
			}
		
			ClientSession info = ResolveCurrentContext();

			EdnGateway.WriteLog("Begin inquiry");
			
			lock (pendingInquiries)
				pendingInquiries.Add(new KeyValuePair<ClientSession, object>(info, userdata));

			EDNLibrary.SensorInfo[] devices;
			lock (discoveredSensorsLock)
				devices = discoveredSensors.ToArray();

			Int32 devicesCount = devices.Length;
		
			if(devices.Length!=0)
			{
					EdnGateway.WriteLog("Relaying " + devicesCount + " cached devices.");
					ThreadPool.QueueUserWorkItem(delegate(object a)
					{
						try
						{
							for(int i = 0; i < devices.Length; ++i)
							{
								EDNLibrary.SensorInfo device = devices[i];

								info.GetCallback().InquiryResponse(device, userdata);
							}
						}
						catch
						{
							RemoveClient(info);
						}
					}
				);
			}
			
			// inquiryCount counts the discovery paths that will each call EndInquiry once. Trace:
			// at 0 the increment gives 1 and discovery starts. With SemIWrapConnectionManager
			// devices and probeUSB false it becomes 2, because both the manager's completion and
			// ActivateEDN end it. With devices and probeUSB true, only the manager's discovery
			// runs; without devices, only ActivateEDN runs. A result above 1 means an inquiry is
			// already running, so the increment is undone.
			if((Interlocked.Increment(ref inquiryCount)) <= 1)
			{
				SemIWrapConnectionManager iwrapManager = SemIWrapConnectionManager.Instance;
				
				Boolean wasSensorFound = iwrapManager.ConnectedIWrapDeviceCount > 0;
					
				if(wasSensorFound && !probeUSB)
				{
					Interlocked.Increment(ref inquiryCount);
				}
				
				if(wasSensorFound)
				{
					// The handlers are attached for each inquiry and detached in the
					// discovery-complete handler, so they are never attached twice.
					iwrapManager.LanratiaSensorFound += new EventHandler<LanratiaBluetoothInfoEventArgs>(OnSemIWrapLanratiaSensorFound);
					iwrapManager.SensorDiscoveryComplete += new EventHandler(OnSemIWrapLanratiaDiscoveryComplete);
					iwrapManager.DiscoverDevicesAsync();
				}

				if(!wasSensorFound || !probeUSB) 
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(
						delegate(Object stateObj)
						{
							ActivateEDN();
						}
					));
				}
			}
			else
			{
				Interlocked.Decrement(ref inquiryCount);
			}
		}

		/// <summary>
		/// Queries each access server. Devices arrive both through the per-device callback and in
		/// the returned list, and BeginInquiry drops names already cached, so each is reported
		/// once. EndInquiry runs after the try block, so this path ends even when discovery throws.
		/// </summary>
		private void ActivateEDN()
		{
			EdnGateway.WriteLog("Looking for EDN sensors");
			
			try
			{
				List<WrapServerUtilities.IAccessServerInfo> serverList = EdnGateway.GetInstance().GetAccessServers();

				if(serverList != null)
				{
					foreach(WrapServerUtilities.IAccessServerInfo server in serverList)
					{
						if(server != null)
						{
							IList<WrapServerUtilities.WrapBluetoothDeviceInfo> list = server.DiscoverDevices(delegate(WrapServerUtilities.WrapBluetoothDeviceInfo dev)
							{
								BeginInquiry(dev);
							});

							if(list != null)
							{
								foreach (WrapServerUtilities.WrapBluetoothDeviceInfo info in list)
								{
									BeginInquiry(info);
								}
							}
							else
							{
								EdnGateway.WriteLog("IW " + server.SerialNumber + " returned no sensors");
							}
						}
						else
						{
							EdnGateway.WriteLog("Bad Access Server Info");
						}
					}
				}
				else
				{
					EdnGateway.WriteLog("No IWs attached to server");
				}
			}
			catch (Exception e)
			{
				EdnGateway.WriteLog(e, "Inquiry failed");
			}
			EndInquiry();
			EdnGateway.WriteLog("Activation finished");
		}

		/// <summary>
		/// Keeps only device names containing the marker text, checked after upper-casing. A new
		/// name is cached with its address as HubId and sent to every pending inquiry, using a
		/// snapshot taken under the lock.
		/// </summary>
		private void BeginInquiry(WrapServerUtilities.WrapBluetoothDeviceInfo info)
		{
			if (info.Name.ToUpper().Contains("EQ0"))
			{
				EDNLibrary.SensorInfo sensor = null;
				
				lock(discoveredSensorsLock)
				{
					if (!discoveredSensors.Exists(sinfo=>sinfo.SensorId == info.Name))
					{
						sensor = new EDNLibrary.SensorInfo { SensorId = info.Name, HubId = info.Address };
						discoveredSensors.Add(sensor);
					}
				}
				
				if (sensor != null)
				{
					KeyValuePair<ClientSession, object>[] pending;
					lock (pendingInquiries)
						pending = pendingInquiries.ToArray();
					foreach (KeyValuePair<ClientSession, object> kvp in pending)
					{
						try
						{
							kvp.Key.GetCallback().InquiryResponse(sensor, kvp.Value);
						}
						catch
						{
							RemoveClient(kvp.Key);
						}
					}
				}
			}
		}

		/// <summary>
		/// When the last path ends, every pending inquiry in the snapshot is completed and removed,
		/// and inquiries added after the snapshot stay pending. The count is reset to 0 so an extra
		/// call cannot leave it negative.
		/// </summary>
		private void EndInquiry()
		{
			if ((Interlocked.Decrement(ref inquiryCount)) <= 0)
			{
				EdnGateway.WriteLog("End Inquiry");
				inquiryCount = 0;

				KeyValuePair<ClientSession, object>[] pending;
				lock (pendingInquiries)
					pending = pendingInquiries.ToArray();
				foreach (KeyValuePair<ClientSession, object> kvp in pending)
				{
					try
					{
						kvp.Key.GetCallback().InquiryCompleted(kvp.Value);
					}
					catch
					{
						RemoveClient(kvp.Key);
					}
					lock (pendingInquiries)
						pendingInquiries.Remove(kvp);
				}
			}
			else
			{
				EdnGateway.WriteLog("Another Inquiry is still in progress");
			}
		}

		/// <summary>
		/// Removing with new delegate instances works because delegates compare equal by target and
		/// method.
		/// </summary>
		private void OnSemIWrapLanratiaDiscoveryComplete(Object sender, EventArgs e)
		{
			SemIWrapConnectionManager iwrapManager = SemIWrapConnectionManager.Instance;

			if(iwrapManager != null)
			{
				iwrapManager.LanratiaSensorFound -= new EventHandler<LanratiaBluetoothInfoEventArgs>(OnSemIWrapLanratiaSensorFound);
				iwrapManager.SensorDiscoveryComplete -= new EventHandler(OnSemIWrapLanratiaDiscoveryComplete);
			}
			
			EndInquiry();
        }

		/// <summary>
		/// Uses the same de-duplication as BeginInquiry for devices reported by
		/// SemIWrapConnectionManager. Clients whose callback throws are removed, and their pending
		/// entries dropped, after the loop.
		/// </summary>
		private void OnSemIWrapLanratiaSensorFound(Object sender, LanratiaBluetoothInfoEventArgs e)
		{
			List<KeyValuePair<ClientSession, object>> failed = null;

			EDNLibrary.SensorInfo sensor = null;

			lock (discoveredSensorsLock)
			{
				if (!discoveredSensors.Exists(info => info.SensorId == e.Info.Name))
				{
					sensor = new EDNLibrary.SensorInfo { SensorId = e.Info.Name, HubId = e.Info.Address };
					discoveredSensors.Add(sensor);
				}
			}

			if (sensor != null)
			{
				KeyValuePair<ClientSession, object>[] list;
				lock (pendingInquiries)
					list = pendingInquiries.ToArray();
				failed = null;
				foreach (KeyValuePair<ClientSession, object> kvp in list)
				{
					try
					{
						kvp.Key.GetCallback().InquiryResponse(sensor, kvp.Value);
					}
					catch
					{
						if (failed == null)
						{
							failed = new List<KeyValuePair<ClientSession, object>>();
						}
						failed.Add(kvp);
					}
				}

				if (failed != null)
				{
					foreach (KeyValuePair<ClientSession, object> kvp in failed)
					{
						RemoveClient(kvp.Key);
						lock (pendingInquiries)
							pendingInquiries.Remove(kvp);
					}
				}
			}
		}

		/// <summary>
		/// Runs on the thread pool from ExitIdleMode and copies the handler to a local before
		/// testing it for null.
		/// </summary>
		private void SendActiveMessage(Object stateObj)
		{
		    EventHandler h = idleEnded;
			if(h != null)
			{
				h(this, new EventArgs());
			}
		}
        
        /// <summary>
        /// Audience rule used by Send and SendToSubscribers; the filter in Send shows which
        /// sessions each value admits.
        /// </summary>
        private enum BroadcastScope
        {
            Globals, Sensor, Application, ModelBeingID
        }
    }
}
