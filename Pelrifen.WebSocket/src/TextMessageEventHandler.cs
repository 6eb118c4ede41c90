/*
 * Handler signature for TextMessageReceived events; the sender argument may be null.
 */
namespace Pelrifen.WebSocket;

public delegate void TextMessageEventHandler(object? source, TextMessageEventArgs e);
