/*
 * Handler signature shared by the Connected, Disconnecting and Disconnected events; sender may be
 * null.
 */
namespace Pelrifen.WebSocket;

public delegate void SocketClientEventHandler(object? source, SocketClientEventArgs e);
