/*
 * Carries a received binary payload together with the client that received it. Message returns the
 * stored array itself, and construction rejects a null payload.
 */
using System;

namespace Pelrifen.WebSocket
{
    public sealed class BinaryMessageEventArgs : SocketClientEventArgs
    {
        private readonly byte[] message;

        public BinaryMessageEventArgs(ISocketClient client, byte[] message) : base(client)
        {
            if (message == null) {
                throw new ArgumentNullException("message");
            }
            this.message = message;
        }

        public byte[] Message {
            get { return message; }
        }
    }
}
