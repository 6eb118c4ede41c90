/*
 * Wraps each TCP connection accepted by the base loop in a SlimSocketClient with the configured
 * maximum message length. Connected is raised before Listen starts reading, so handlers can
 * subscribe to message events first.
 */
using System.Net.Sockets;
using System.Net;

namespace Pelrifen.WebSocket
{
    public sealed class SlimSocketServer : SocketServer
    {
        private readonly int maxMessageLength;

        public event SocketClientEventHandler Connected = (c, e) => { };

        public SlimSocketServer(int port, int maxMessageLength = 134217728) : base(port)
        {
            this.maxMessageLength = maxMessageLength;
        }

        public SlimSocketServer(IPEndPoint ipEndPoint, int maxMessageLength = 134217728) : base(ipEndPoint)
        {
            this.maxMessageLength = maxMessageLength;
        }

        protected override void HandleTcpConnection(TcpClient tcpClient)
        {
            var socketClient = new SlimSocketClient(tcpClient, maxMessageLength);
            Connected(this, new SocketClientEventArgs(socketClient));
            socketClient.Listen();
        }
    }
}
