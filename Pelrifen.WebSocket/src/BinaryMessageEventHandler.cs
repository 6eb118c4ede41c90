/*
 * Handler signature for BinaryMessageReceived events; the sender argument may be null.
 */
namespace Pelrifen.WebSocket;

public delegate void BinaryMessageEventHandler(object? source, BinaryMessageEventArgs e);
