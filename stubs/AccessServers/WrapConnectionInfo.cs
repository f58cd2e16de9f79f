// Part of the stand-in for the Bluetooth access servers on the network, which are not here: a
// connection the configuration UI sets up on a server, from its sensors to the node.
namespace WrapServerUtilities
{
    using System.Collections.Generic;
    using System.Net;

    public class WrapConnectionInfo
    {
        public int TargetPort { get; set; }

        public int ServiceProfile { get; set; }

        public IPAddress TargetIPAddress { get; set; }

        public List<string> BTDeviceAddress { get; set; }
    }
}
