// Stand-in for the search for Bluetooth access servers on the network, which are not here: a
// search finds no server.
namespace WrapServerUtilities
{
    using System;

    public class AccessServerFinder
    {
        private static readonly AccessServerFinder instance = new AccessServerFinder();

        public event EventHandler<AccessServerEventArgs> ServerDiscovered;

        public static AccessServerFinder Instance
        {
            get { return instance; }
        }

        public void SearchForServers()
        {
        }

        public class AccessServerEventArgs : EventArgs
        {
            public IAccessServerInfo ServerInfo { get; set; }
        }
    }
}
