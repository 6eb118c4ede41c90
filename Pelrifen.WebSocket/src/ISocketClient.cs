using System.Net;

namespace Pelrifen.WebSocket;

/// <summary>
/// The connection surface after a successful handshake. The two SendMessage overloads pick text or
/// binary by argument type, and incoming messages arrive only through the events. Because it is
/// IDisposable, the owner must dispose it.
/// </summary>
public interface ISocketClient: IDisposable
{
    /// <summary>
    /// Event called when a text message has been received.
    /// </summary>
    event TextMessageEventHandler TextMessageReceived;

    /// <summary>
    /// Event called when a binary message has been received.
    /// </summary>
    event BinaryMessageEventHandler BinaryMessageReceived;

    /// <summary>
    /// Event called when the connection is about to be disconnected.
    /// </summary>
    event SocketClientEventHandler Disconnecting;

    /// <summary>
    /// Event called when the connection has been disconnected.
    /// </summary>
    event SocketClientEventHandler Disconnected;
            
    /// <summary>
    /// Start listening for incoming frames
    /// </summary>
    void Listen();
        
    /// <summary>
    /// Send a text message
    /// </summary>
    /// <param name="data"></param>
    void SendMessage(string data);
        
    /// <summary>
    /// Send a binary message
    /// </summary>
    /// <param name="data"></param>
    void SendMessage(byte[] data);

    /// <summary>
    /// Gets the remote endpoint for this socket.
    /// </summary>
    EndPoint RemoteEndPoint { get; }
}
