/*
 * Sends diagnostic log lines and connection events to WCF duplex clients. Clients register the
 * callback channel of the current OperationContext through Connect and leave through Disconnect,
 * and one service instance holds the list for all clients. Each broadcast is queued to the thread
 * pool and runs under a lock on the list, and a callback that throws is dropped. A timer sends an
 * empty log line every minute, so dead channels are found and removed.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using EDNLibrary;
using SemParserLibrary;

namespace AssemblyLoader
{
    /// <summary>
    /// Single instance with multiple concurrency means one object serves all calls at once, which
    /// is why the callback list is guarded by locks.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class DiagnosticService : ISemEDNDiagnosticService
    {
        private List<ISemEDNDiagnosticServiceCallback> callbacks;
        private Timer keepAliveTimer;
        /// <summary>
        /// Cleared at the end of the constructor and set again by DisconnectAllCallbacks; while it
        /// is true, Connect refuses new clients.
        /// </summary>
        private bool isClosed = true;

        public DiagnosticService()
        {
            callbacks = new List<ISemEDNDiagnosticServiceCallback>();
            // First tick after 60000 ms, then every 60000 ms. The timer callback runs on a
            // thread-pool thread, outside any WCF operation.
            keepAliveTimer = new Timer(delegate(object state) { Broadcast(callback => callback.DiagnosticLogOutputReceived(DateTime.Now, string.Empty)); }, null, 60000, 60000);
            EdnGateway.WriteLog(StringTable.GetString(-121640797));
            isClosed = false;
        }

        public void DisconnectAllCallbacks()
        {
            lock (callbacks)
            {
                isClosed = true;
                // Removal works through a copy because removing from a list while enumerating it
                // throws. RemoveCallback's own lock re-enters, since Monitor locks are reentrant
                // on the same thread.
                var copy = new List<ISemEDNDiagnosticServiceCallback>();
                foreach (var item in callbacks)
                    copy.Add(item);
                foreach (var item in copy)
                    RemoveCallback(item);
            }
        }

        public void PublishLogOutput(string message)
        {
            Broadcast(callback => callback.DiagnosticLogOutputReceived(DateTime.Now, message));
        }

        public void PublishConnectionEvent(SemConnectionDiagnosticsEventArgs args)
        {
            Broadcast(callback => callback.ConnectionManagerEventReceived(args));
        }

        private void Broadcast(Action<ISemEDNDiagnosticServiceCallback> action)
        {
            // Returns at once when no client is registered. The caller never waits for the
            // callbacks or sees their failures.
            if (callbacks.Count > 0)
                ThreadPool.QueueUserWorkItem(state => ExecuteBroadcast(action));
        }

        private void ExecuteBroadcast(Action<ISemEDNDiagnosticServiceCallback> action)
        {
            lock (callbacks)
            {
                // Failed callbacks are collected during the loop and removed after it, so the list
                // is not changed while it is being enumerated.
                var failed = new List<ISemEDNDiagnosticServiceCallback>();
                foreach (var item in callbacks)
                    if (item != null)
                        try
                        {
                            action(item);
                        }
                        catch (Exception)
                        {
                            failed.Add(item);
                        }

                foreach (var item in failed)
                    RemoveCallback(item);
            }
        }

        /// <summary>
        /// Runs the action on one callback and removes that callback if the action throws.
        /// </summary>
        private void SafeInvoke(ISemEDNDiagnosticServiceCallback callback, Action<ISemEDNDiagnosticServiceCallback> action)
        {
            try
            {
                action(callback);
            }
            catch
            {
                RemoveCallback(callback);
            }
        }

        private void SafeInvoke(Action<ISemEDNDiagnosticServiceCallback> action)
        {
            var callback = GetCurrentCallback();
            if (callback != null)
                SafeInvoke(callback, action);
        }

        private void RemoveCallback(ISemEDNDiagnosticServiceCallback callback)
        {
            lock (callbacks)
            {
                callbacks.Remove(callback);
            }
        }

        /// <summary>
        /// Returns null outside a WCF operation, for example on timer or thread-pool threads.
        /// </summary>
        private ISemEDNDiagnosticServiceCallback GetCurrentCallback()
        {
            var context = OperationContext.Current;
            if (context == null)
                return null;
            return context.GetCallbackChannel<ISemEDNDiagnosticServiceCallback>();
        }

        public bool Connect()
        {
            if (isClosed)
                return false;
            var callback = GetCurrentCallback();
            if (callback != null)
                if (!callbacks.Contains(callback))
                {
                    lock (callbacks)
                    {
                        callbacks.Add(callback);
                    }

                    // The message goes out through Broadcast, so every connected client receives
                    // it, not only the new one.
                    PublishLogOutput(StringTable.GetString(-121640883));
                    EdnGateway.GetInstance().UpdateDiagnostics();
                    return true;
                }

            // Returns false when the service is closed, when there is no operation context, or
            // when the callback is already registered.
            return false;
        }

        public bool Disconnect()
        {
            var callback = GetCurrentCallback();
            if (callback != null)
            {
                RemoveCallback(callback);
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when the calling client's channel is in the list.
        /// </summary>
        private bool IsCurrentClientConnected()
        {
            var callback = GetCurrentCallback();
            if (callback != null)
                if (callbacks.Contains(callback))
                    return true;
            return false;
        }
    }
}
