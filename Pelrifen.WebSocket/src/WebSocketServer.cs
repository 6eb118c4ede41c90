using System.Net;
using System.Net.Sockets;

namespace Pelrifen.WebSocket;

/// <summary>
/// Represents a WebSocket server on a given IPEndPoint.
/// </summary>
public sealed class WebSocketServer : SocketServer
{
    /// <summary>
    /// Starts with an empty handler so raising it never needs a null check.
    /// </summary>
    public event SocketClientEventHandler Connected = (_, _) => { };

    private readonly int maxMessageLength;

    private readonly int maxMessageFragments;

    /// <summary>
    /// 134217728 is 128 × 1024 × 1024. Both limits are passed unchanged to every WebSocketClient
    /// this server creates.
    /// </summary>
    public WebSocketServer(int port, int maxMessageLength = 134217728, int maxMessageFragments = 1024) : base(port)
    {
        this.maxMessageLength = maxMessageLength;
        this.maxMessageFragments = maxMessageFragments;
    }

    public WebSocketServer(IPEndPoint ipEndPoint, int maxMessageLength = 134217728, int maxMessageFragments = 1024) : base(ipEndPoint)
    {
        this.maxMessageLength = maxMessageLength;
        this.maxMessageFragments = maxMessageFragments;
    }

    /// <summary>
    /// Runs once per accepted connection. Connected fires before Listen, so subscribers can attach
    /// message handlers before any frame is read.
    /// </summary>
    protected override void HandleTcpConnection(TcpClient tcpClient)
    {
        // Retrieve the connection's NetworkStream.
        var stream = tcpClient.GetStream();

        // Perform the WebSocket handshake.
        if (!WebSocketHandshake.PerformServerHandshake(stream, out string? requestUri))
        {
            // If PerformHandshake returned false the handshake failed and we need to shut down the tcp connection.
            tcpClient.Shutdown();

            // Dispose the NetworkStream.
            stream.Dispose();

            // Bring life support offline..
            return;
        }

        // Create our client side socket representation.
        var client = new WebSocketClient(tcpClient, false, maxMessageLength, maxMessageFragments);

        // Emit the Connected event to notify that a client has connected.
        Connected(this, new SocketClientEventArgs(client));

        // Start listening to client data.
        client.Listen();
    }
}
