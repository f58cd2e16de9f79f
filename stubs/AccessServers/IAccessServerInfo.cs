// Part of the stand-in for the Bluetooth access servers on the network, which are not here: what
// the node and the configuration UI read of a server.
namespace WrapServerUtilities
{
    using System;
    using System.Collections.Generic;
    using System.Net;

    public interface IAccessServerInfo
    {
        IPAddress IPAddress { get; }

        string Description { get; }

        string SerialNumber { get; }

        IList<WrapBluetoothDeviceInfo> DiscoverDevices(Action<WrapBluetoothDeviceInfo> found);

        void ClearConnections();

        void AddConnection(WrapConnectionInfo connection);
    }
}
