/*
 * Keeps per-connection client state (callback channel, remote endpoint, display name, enabled flag
 * and a logger) and a process-wide registry that maps string keys to the session that claimed
 * them. Register claims a key, IsOwnedBy and IsFreeOrOwned check claims, Unregister releases one
 * key, and RemoveSessionsOfThis releases every key a session holds. One session may hold many
 * keys, but each key has at most one owner. Every registry method locks the shared dictionary, so
 * claims from different connection threads are serialized.
 */
using EDNLibrary;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;

namespace AssemblyLoader
{
	public sealed class ClientSession
	{
		private ISemEDNConnectionServiceCallback callback;
		private RemoteEndpointMessageProperty remoteEndpoint;
		private string name;
		private bool enabled;
		private SensorLogger logger;
		/// <summary>
		/// Shared by all instances: key to owning session. Owners are compared by reference, and a
		/// null key makes the dictionary throw ArgumentNullException.
		/// </summary>
		private static Dictionary<string, ClientSession> sessions = new Dictionary<string, ClientSession>();
		public ClientSession()
		{
			// The logger is created with a reference to this session, and because SetLogger is
			// private it stays the same for the session's life.
			this.SetLogger(new SensorLogger(this));
		}
		public ISemEDNConnectionServiceCallback GetCallback()
		{
			return this.callback;
		}
		public void SetCallback(ISemEDNConnectionServiceCallback value)
		{
			this.callback = value;
		}
		public RemoteEndpointMessageProperty GetRemoteEndpoint()
		{
			return this.remoteEndpoint;
		}
		public void SetRemoteEndpoint(RemoteEndpointMessageProperty value)
		{
			this.remoteEndpoint = value;
		}
		public string GetName()
		{
			return this.name;
		}
		public void SetName(string value)
		{
			this.name = value;
		}
		public bool IsEnabled()
		{
			return this.enabled;
		}
		public void SetEnabled(bool value)
		{
			this.enabled = value;
		}
		public SensorLogger GetLogger()
		{
			return this.logger;
		}
		private void SetLogger(SensorLogger value)
		{
			this.logger = value;
		}
		/// <summary>
		/// Returns the owner of the key, or null when the key is unclaimed.
		/// </summary>
		public static ClientSession GetSession(string key)
		{
			lock (ClientSession.sessions)
			{
				if (ClientSession.sessions.ContainsKey(key))
				{
					return ClientSession.sessions[key];
				}
			}
			return null;
		}
		public void RemoveSessionsOfThis()
		{
			lock (ClientSession.sessions)
			{
				IEnumerable<KeyValuePair<string, ClientSession>> owned = ClientSession.sessions.Where(pair => pair.Value == this);
				// ToList snapshots the matching keys first, because removing entries while the
				// lazy Where query is still enumerating the dictionary would throw
				// InvalidOperationException.
				foreach (string key in owned.Select(pair => pair.Key).ToList())
				{
					ClientSession.sessions.Remove(key);
				}
			}
		}
		/// <summary>
		/// Differs from IsOwnedBy only for an unclaimed key, which gives true here and false there.
		/// </summary>
		public bool IsFreeOrOwned(string key)
		{
			lock (ClientSession.sessions)
			{
				if (ClientSession.sessions.ContainsKey(key))
				{
					return ClientSession.sessions[key] == this;
				}
			}
			return true;
		}
		public bool IsOwnedBy(string key)
		{
			lock (ClientSession.sessions)
			{
				if (ClientSession.sessions.ContainsKey(key))
				{
					return ClientSession.sessions[key] == this;
				}
			}
			return false;
		}
		/// <summary>
		/// Only the owner can release a key, so the call returns false when the key is absent or
		/// held by another session.
		/// </summary>
		public bool Unregister(string key)
		{
			lock (ClientSession.sessions)
			{
				if (ClientSession.sessions.ContainsKey(key) && ClientSession.sessions[key] == this)
				{
					ClientSession.sessions.Remove(key);
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Re-registering a key this session already owns returns true and changes nothing, so the
		/// call returns false only when another session holds the key.
		/// </summary>
		public bool Register(string key)
		{
			lock (ClientSession.sessions)
			{
				if (ClientSession.sessions.ContainsKey(key))
				{
					if (ClientSession.sessions[key] != this)
					{
						return false;
					}
				}
				else
				{
					ClientSession.sessions.Add(key, this);
				}
			}
			return true;
		}
		public override string ToString()
		{
			string displayName;
			// A blank or whitespace name falls back to StringTable text followed by the callback's
			// hash code, so a callback must be set before ToString is called.
			if (!string.IsNullOrWhiteSpace(this.GetName()))
			{
				displayName = this.GetName();
			}
			else
			{
				displayName = StringTable.GetString(-121642807) + this.GetCallback().GetHashCode().ToString();
			}
			// Disabled sessions also show the remote endpoint address, which must therefore be
			// set.
			if (!this.IsEnabled())
			{
				return StringTable.GetString(-121642798) + displayName + StringTable.GetString(-121642753) + this.GetRemoteEndpoint().Address + StringTable.GetString(-121642779);
			}
			return StringTable.GetString(-121642771) + displayName + StringTable.GetString(-121642779);
		}
	}
}
