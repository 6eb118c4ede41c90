/*
 * Base event data naming the client an event concerns; a null client is rejected, so Client is
 * never null.
 */
using System;

namespace Pelrifen.WebSocket
{
    public class SocketClientEventArgs : EventArgs
    {
        private readonly ISocketClient client;

        public SocketClientEventArgs(ISocketClient client)
        {
            if (client == null) {
                throw new ArgumentNullException("client");
            }
            this.client = client;
        }

        public ISocketClient Client {
            get { return client; }
        }
    }
}
