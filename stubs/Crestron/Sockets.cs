// Stand-in for the Crestron SDK's Crestron.SimplSharp.CrestronSockets UDP server: a UDP socket from
// System.Net.Sockets that may share its port and send broadcasts.
using System.Net.Sockets;

namespace Crestron.SimplSharp.CrestronSockets
{
    public delegate void UDPServerReceiveCallback(UDPServer server, int numberOfBytesReceived);

    public enum SocketErrorCodes
    {
        SOCKET_OK,
        /// <summary>The stand-in's own failure code: the socket could not be bound.</summary>
        SOCKET_NOT_BOUND
    }

    public sealed class UDPServer
    {
        private Socket socket;

        public byte[] IncomingDataBuffer { get; private set; }

        public UDPServer()
        {
            IncomingDataBuffer = new byte[65536];
        }

        /// <summary>
        /// Binds the local port; a failure, such as a port that another program holds, comes back as
        /// a code.
        /// </summary>
        public SocketErrorCodes EnableUDPServer(IPAddress address, int localPort, int remotePort)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.EnableBroadcast = true;
            try
            {
                socket.Bind(new System.Net.IPEndPoint(address.Address, localPort));
            }
            catch (SocketException)
            {
                return SocketErrorCodes.SOCKET_NOT_BOUND;
            }
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>
        /// Waits for one datagram on a thread of its own, then hands its length to the callback.
        /// </summary>
        public void ReceiveDataAsync(UDPServerReceiveCallback callback)
        {
            CrestronInvoke.BeginInvoke(delegate (object unused)
            {
                callback(this, socket.Receive(IncomingDataBuffer));
            });
        }

        public void SendData(byte[] data, int length, IPEndPoint remote)
        {
            socket.SendTo(data, 0, length, SocketFlags.None, remote.EndPoint);
        }
    }
}
