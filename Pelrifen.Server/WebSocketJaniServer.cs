/*
 * Accepts WebSocket clients and gives each its own JANI session. The live sessions are kept in a
 * list guarded by a lock, because the connect, disconnect and stop handlers all touch it. Run
 * blocks until the underlying server's Start task completes, and when the server stops, every
 * session still listed is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelrifen.WebSocket;

namespace Pelrifen.Server
{
    internal sealed class WebSocketJaniServer : JaniServer
    {
        private readonly WebSocketServer webSocketServer;
        private readonly LinkedList<WebSocketJaniInteraction> clients = new LinkedList<WebSocketJaniInteraction>();

        public WebSocketJaniServer(Int32 port)
        {
            this.webSocketServer = new WebSocketServer(port, 128 * 1024 * 1024 /* 128 MiB */, 1024);
            this.webSocketServer.Connected += ClientConnected;
            this.webSocketServer.Stopped += ServerStopped;
        }
        public override void Run()
        {
            this.webSocketServer.Start().Wait();
        }

        public override void Stop()
        {
            this.webSocketServer.Stop();
        }

        private void ClientConnected(Object source, SocketClientEventArgs e)
        {
            WebSocketJaniInteraction interaction = new WebSocketJaniInteraction(this, (WebSocketClient)e.Client);
            lock (clients)
            {
                clients.AddLast(interaction);
            }
            interaction.Disconnected += ClientDisconnected;
            // The session runs on its own long-running task so this handler returns without
            // waiting for it.
            Task.Factory.StartNew(() =>interaction.Run(), TaskCreationOptions.LongRunning);
        }

        private void ClientDisconnected(Object source, JaniInteractionEventArgs e)
        {
            lock (clients)
            {
                clients.Remove((WebSocketJaniInteraction)e.Interaction);
            }
        }

        private void ServerStopped(Object sender, EventArgs e)
        {
            // Sessions are copied out under the lock and disposed outside it. The loop then does
            // not walk the list while ClientDisconnected may be removing entries, and Dispose,
            // which waits for each sender task, runs without holding the lock.
            List<WebSocketJaniInteraction> clientsList;
            lock (clients)
            {
                clientsList = new List<WebSocketJaniInteraction>(clients.Count);
                clientsList.AddRange(clients);
            }
            foreach (WebSocketJaniInteraction wsji in clientsList)
            {
                wsji.Dispose();
            }
        }
    }
}
