using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EDNLibrary;
using WrapServerUtilities;

namespace EdnConfigurationUI
{
	/// <summary>
	/// The sensor TCP listener's settings and the access servers found on the network, searched
	/// for at an interval.
	/// </summary>
	public sealed class AccessServerSettingsInfo
	{
		private readonly Timer searchTimer;

		public AccessServerSettingsInfo(AccessServerListenerInfo listenerInfo, int searchInterval)
		{
			Enabled = listenerInfo.Enabled;
			TcpBinding = listenerInfo.TcpAddress;
			TcpPort = listenerInfo.TcpPort;
			TcpBindingOptions = Dns.GetHostAddresses(Dns.GetHostName()).Where(address => address.AddressFamily == AddressFamily.InterNetwork).Select(address => address.ToString()).ToList();
			DetectedAccessServers = new List<AccessServerInstanceInfo>();
			AccessServerFinder.Instance.ServerDiscovered += (sender, e) =>
			{
				lock (DetectedAccessServers)
				{
					if (!DetectedAccessServers.Any(server => server.ServerInfo.SerialNumber == e.ServerInfo.SerialNumber))
					{
						DetectedAccessServers.Add(new AccessServerInstanceInfo { ServerInfo = e.ServerInfo });
					}
				}
			};
			searchTimer = new Timer(state => AccessServerFinder.Instance.SearchForServers(), null, 0, searchInterval);
		}

		public bool Enabled { get; set; }

		/// <summary>
		/// Gets or sets the address the node's sensor TCP listener binds to
		/// </summary>
		public string TcpBinding { get; set; }

		/// <summary>
		/// Gets this machine's IPv4 addresses
		/// </summary>
		public List<string> TcpBindingOptions { get; private set; }

		public int TcpPort { get; set; }

		public List<AccessServerInstanceInfo> DetectedAccessServers { get; private set; }

		/// <summary>
		/// An access server found on the network.
		/// </summary>
		public sealed class AccessServerInstanceInfo
		{
			public IAccessServerInfo ServerInfo { get; set; }
		}
	}
}
