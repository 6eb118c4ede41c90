/*
 * Carries a received, already decoded text message with its client; the base constructor rejects a
 * null client, and this one rejects a null string.
 */
using System;

namespace Pelrifen.WebSocket
{
    public sealed class TextMessageEventArgs : SocketClientEventArgs
    {
        private readonly string message;

        public TextMessageEventArgs(ISocketClient client, string message) : base(client)
        {
            if (message == null) {
                throw new ArgumentNullException("message");
            }
            this.message = message;
        }

        public string Message {
            get { return message; }
        }
    }
}
