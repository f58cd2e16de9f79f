/*
 * Wraps one UDP socket that is bound to a local port. It receives datagrams continuously and hands
 * their ASCII text and sender to a callback. Outgoing ASCII messages are wrapped in a
 * CompressedPacket and sent to the broadcast address or to a given endpoint, either synchronously
 * or asynchronously. Every operation locks the socket object it read from the shared field, then
 * rechecks the field for null. As a result, once CloseSocket clears it, pending sends complete
 * without action and the receive loop stops re-arming. The same callback also receives the
 * announcements made by RaiseLocalEndpoints.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AssemblyLoader {
    public sealed class UdpBroadcaster : IDisposable {
        private byte[] receiveBuffer = new byte[1024];

        private Socket socket;

        private Action<UdpBroadcaster, string, IPEndPoint> messageHandler;

        private bool useBroadcast;

        /// <summary>
        /// These defaults are always replaced by the constructor arguments.
        /// </summary>
        private int remotePort = 9061;

        private int localPort = 9060;

        private bool disposed;

        /// <summary>
        /// Failures here are logged rather than thrown, so the object can exist with a socket that
        /// never bound. ReuseAddress lets other sockets bind the same port. Receiving starts before
        /// any endpoints are raised.
        /// </summary>
        public UdpBroadcaster(int port, int targetPort, Action<UdpBroadcaster, string, IPEndPoint> handler, bool broadcast, bool raiseEndpoints) {
            try {
                useBroadcast = broadcast;
                localPort = port;
                remotePort = targetPort;
                messageHandler = handler;
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.EnableBroadcast = useBroadcast;
                IPEndPoint localEndpoint = new IPEndPoint(IPAddress.Any, port);
                EdnGateway.WriteLog("Unicast intitiated for " + localEndpoint.ToString() + " on " + targetPort + ", daary");
                socket.Bind(localEndpoint);
                BeginReceive();
                if (messageHandler != null && raiseEndpoints) {
                    RaiseLocalEndpoints();
                }
            } catch (Exception ex) {
                EdnGateway.WriteLog(ex, "Unicast initiation fail");
            }
        }

        /// <summary>
        /// In broadcast mode the handler is called once, with an empty message and a null endpoint.
        /// Otherwise it is called once for each IPv4 address of this host, paired with remotePort.
        /// For example, a host with two IPv4 addresses and remotePort 9061 produces two calls.
        /// </summary>
        public void RaiseLocalEndpoints() {
            if (messageHandler != null) {
                if (useBroadcast) {
                    messageHandler(this, "", null);
                    return;
                }
                foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList) {
                    if (address.AddressFamily == AddressFamily.InterNetwork) {
                        IPEndPoint endpoint = new IPEndPoint(address, remotePort);
                        messageHandler(this, "", endpoint);
                    }
                }
            }
        }

        public void CloseSocket() {
            // The lock is taken on the socket seen at entry, so a concurrent sender holding that
            // object finishes before the field is cleared; a null socket has nothing to close.
            Socket current = socket;
            if (current == null)
                return;
            lock (current) {
                if (socket != null) {
                    socket.Close();
                }
                socket = null;
            }
        }

        public void SendBroadcast(string message, IPEndPoint endpoint, bool synchronous) {
            // The destination address is chosen as follows. Broadcast mode always uses
            // IPAddress.Broadcast. Otherwise the endpoint's address is used. Without broadcast
            // mode and with a null endpoint, the address stays null and nothing is sent.
            IPAddress address = null;
            try {
                address = (useBroadcast ? IPAddress.Broadcast : null);
                if (!useBroadcast) {
                    if (endpoint != null) {
                        address = endpoint.Address;
                    }
                }
                if (address != null) {
                    Socket current = socket;
                    lock (current) {
                        if (socket == null) {
                            return;
                        }
                        // The port is the endpoint's own port, or remotePort when no endpoint is
                        // given.
                        IPEndPoint target = new IPEndPoint(address, (endpoint == null) ? remotePort : endpoint.Port);
                        byte[] data = Encoding.ASCII.GetBytes(message);
                        CompressedPacket packet = new CompressedPacket(data, data.Length);
                        // The log shows the packet size as a percentage of the raw size. For
                        // example, 200 raw bytes compressed to 50 bytes logs "Sending 50 bytes
                        // (25%)".
                        EdnGateway.WriteLog("Sending " + packet.GetLength() + " bytes (" + Math.Round((double)packet.GetLength() / data.Length * 100.0, 0, MidpointRounding.AwayFromZero) + "%)");
                        if (!synchronous) {
                            // An asynchronous send is completed in EndSend.
                            socket.BeginSendTo(packet.GetData(), 0, packet.GetLength(), SocketFlags.None, target, new AsyncCallback(EndSend), null);
                        } else {
                            socket.SendTo(packet.GetData(), 0, packet.GetLength(), SocketFlags.None, target);
                        }
                    }
                }
            } catch (Exception ex) {
                EdnGateway.WriteLog(ex, "Unicasting send fail");
            }
        }

        /// <summary>
        /// Unlike SendBroadcast, this ignores broadcast mode and remotePort, and sends to exactly
        /// the given endpoint. A null endpoint sends nothing.
        /// </summary>
        public void SendToEndpoint(string message, IPEndPoint endpoint, bool synchronous) {
            try {
                if (endpoint != null) {
                    Socket current = socket;
                    lock (current) {
                        if (socket == null) {
                            return;
                        }
                        byte[] data = Encoding.ASCII.GetBytes(message);
                        CompressedPacket packet = new CompressedPacket(data, data.Length);
                        EdnGateway.WriteLog("Sending " + packet.GetLength() + " bytes (" + Math.Round((double)packet.GetLength() / data.Length * 100.0, 0, MidpointRounding.AwayFromZero) + "%)");
                        if (!synchronous) {
                            socket.BeginSendTo(packet.GetData(), 0, packet.GetLength(), SocketFlags.None, endpoint, new AsyncCallback(EndSend), null);
                        } else {
                            socket.SendTo(packet.GetData(), 0, packet.GetLength(), SocketFlags.None, endpoint);
                        }
                    }
                }
            } catch (Exception ex) {
                EdnGateway.WriteLog(ex, "Unicast Send fail");
            }
        }

        /// <summary>
        /// This completes an asynchronous send. It skips EndSendTo if the socket was closed in the
        /// meantime.
        /// </summary>
        private void EndSend(IAsyncResult result) {
            try {
                Socket current = socket;
                lock (current) {
                    if (socket == null) {
                        return;
                    }
                    socket.EndSendTo(result);
                }
            } catch (Exception ex) {
                EdnGateway.WriteLog(ex, "Unicasting EndSendTo fail");
            }
        }

        /// <summary>
        /// Only one receive is outstanding at a time. Each completion handles its datagram and then
        /// calls BeginReceive again. Even when handling throws, the exception is logged and the
        /// loop re-arms. The loop ends only when the callback finds the socket null and returns
        /// before re-arming.
        /// </summary>
        private void BeginReceive() {
            try {
                Socket current = socket;
                lock (current) {
                    if (socket == null) {
                        return;
                    }
                    EndPoint remote = new IPEndPoint(IPAddress.Any, 9060);
                    socket.BeginReceiveFrom(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref remote, new AsyncCallback(delegate (IAsyncResult result) {
                        try {
                            int received = 0;
                            EndPoint sender = new IPEndPoint(IPAddress.Any, 9060);
                            Socket receiving = socket;
                            lock (receiving) {
                                if (socket == null) {
                                    return;
                                }
                                received = socket.EndReceiveFrom(result, ref sender);
                            }
                            // Zero-length datagrams are dropped. Outside broadcast mode, a sender
                            // is delivered only if EDNController.IsLocalFacingAddress accepts its
                            // address.
                            if (messageHandler != null && received > 0 && (useBroadcast || EDNLibrary.EDNController.IsLocalFacingAddress(((IPEndPoint)sender).Address.ToString()))) {
                                // The text is decoded from the shared receiveBuffer before the
                                // next receive is armed, so the handler gets its own string.
                                messageHandler(this, Encoding.ASCII.GetString(receiveBuffer, 0, received), ((IPEndPoint)sender));
                            }
                        } catch (Exception ex) {
                            EdnGateway.WriteLog(ex, "Multicast Receive fail");
                        }
                        BeginReceive();
                    }), null);
                }
            } catch (Exception ex) {
                EdnGateway.WriteLog(ex, "Multicast Recieving fail");
            }
        }

        /// <summary>
        /// This closes the socket only on the first call, and later calls have no effect.
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }

        private void Dispose(bool disposing) {
            if (!disposed && disposing) {
                CloseSocket();
                disposed = true;
            }
        }
    }
}
