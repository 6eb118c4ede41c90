/*
 * Runs one JANI session for a connected WebSocket client. Text frames are queued into
 * IncomingMessages as they arrive, a binary frame disposes the session, and the client's
 * disconnect is reported through OnDisconnected. Run starts a sender task that forwards
 * OutgoingMessages to the client; once cancelled and drained, that task detaches the handlers and
 * disposes the client. Dispose cancels the task and waits for it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelrifen.WebSocket;

namespace Pelrifen.Server
{
    internal sealed class WebSocketJaniInteraction : JaniInteraction
    {
        private WebSocketClient client;
        private readonly CancellationTokenSource sendTaskCancellation = new CancellationTokenSource();
        private readonly ManualResetEvent sendTaskTermination = new ManualResetEvent(false);

        public WebSocketJaniInteraction(JaniServer server, WebSocketClient client) : base(server)
        {
            this.client = client;
            client.TextMessageReceived += TextMessageReceived;
            client.BinaryMessageReceived += BinaryMessageReceived;
            client.Disconnected += ClientDisconnected;
        }

        private void TextMessageReceived(Object source, TextMessageEventArgs e)
        {
            IncomingMessages.Add(e.Message);
        }
		
		private void BinaryMessageReceived(Object source, BinaryMessageEventArgs e)
        {
            Dispose();
        }

        private void ClientDisconnected(Object source, SocketClientEventArgs e)
        {
            OnDisconnected();
        }

        public override void Run()
        {
            // The sender task sets client to null when it ends, so a finished session cannot be
            // run again.
            if (this.client == null)
            {
                throw new InvalidOperationException();
            }
            Task.Factory.StartNew(new Action(() =>
            {
                while (true)
                {
                    String message;
                    try
                    {
                        message = OutgoingMessages.Take(sendTaskCancellation.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // After cancellation each pass sends one leftover message until the queue
                        // is empty.
                        if (!OutgoingMessages.TryTake(out message))
                        {
                            break;
                        }
                    }
                    client.SendMessage(message, 0);
                }
                client.TextMessageReceived -= TextMessageReceived;
                client.BinaryMessageReceived -= BinaryMessageReceived;
                client.Dispose();
                // Disconnected is detached only after client.Dispose, so a Disconnected event
                // raised while disposing still reaches ClientDisconnected.
                client.Disconnected -= ClientDisconnected;
                client = null;
                sendTaskTermination.Set();
            }), TaskCreationOptions.LongRunning);
            base.Run();
        }

        protected override void Dispose(String reason)
        {
            base.Dispose(reason);
            sendTaskCancellation.Cancel();
            // Blocking here means that when Dispose returns, the client has been disposed and its
            // handlers removed.
            sendTaskTermination.WaitOne();
        }
    }
}
