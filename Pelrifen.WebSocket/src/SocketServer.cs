/*
 * Accepts TCP connections in a loop and hands each to a derived class's HandleTcpConnection on a
 * thread-pool thread. Stop nulls the listener field before stopping the listener, so the failing
 * accept can tell a stop from an error; apart from that, 16 failures in a row end the loop. Start
 * refuses only while a listener is set, so a stopped server can start again.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Pelrifen.WebSocket
{
    public abstract class SocketServer
    {
        /// <summary>
        /// Limit on consecutive accept failures; any successful accept resets the count.
        /// </summary>
        private const int ErrorThreshold = 16;

        private readonly IPEndPoint ipEndPoint;
        private readonly bool useDualModeSocket;
        private TcpListener server;

        public event EventHandler Stopped = (c, e) => { };

        private readonly object lockObj = new object();

        public SocketServer(int port)
        {
            // TcpListener.Create listens on IPv6Any in dual mode, so IPv4 clients are accepted
            // too.
            ipEndPoint = new IPEndPoint(IPAddress.IPv6Any, port);
            useDualModeSocket = true;
        }

        public SocketServer(IPEndPoint ipEndPoint)
        {
            if (ipEndPoint == null) {
                throw new ArgumentNullException("ipEndPoint");
            }

            this.ipEndPoint = ipEndPoint;
            useDualModeSocket = false;
        }

        /// <summary>
        /// Returns at once when already started; otherwise the task completes only when the accept
        /// loop ends.
        /// </summary>
        public async Task Start()
        {
            TcpListener listener;

            lock (lockObj) {
                if (server != null) {
                    return;
                }

                listener = this.server = useDualModeSocket ? 
                    TcpListener.Create(ipEndPoint.Port) : 
                    new TcpListener(ipEndPoint);
            }

            listener.Start();
            
            var errorCount = 0;

            while (errorCount < ErrorThreshold) {
                TcpClient tcpClient;
                try {
                    tcpClient = await listener.AcceptTcpClientAsync();
                    errorCount = 0;
                } catch {
                    lock (lockObj) {
                        listener = server;
                    }
                    if (listener == null) {
                        // `Stop()` was called
                        break;
                    }
                    ++errorCount;
                    tcpClient = null;
                }

                if (tcpClient != null) {
                    // Handling is queued so a slow connection handler does not delay the next
                    // accept.
                    ThreadPool.QueueUserWorkItem((t) => { HandleTcpConnection((TcpClient) t); }, tcpClient);
                }
            }
        }

        /// <summary>
        /// When the server is not started, does nothing and raises no Stopped event.
        /// </summary>
        public void Stop()
        {
            TcpListener listener;

            lock (lockObj) {
                if (server == null) {
                    return;
                }

                listener = server;
                server = null;
            }

            try {
                listener.Stop();
            } catch { }

            Stopped(this, EventArgs.Empty);
        }

        public IPEndPoint LocalEndpoint => (IPEndPoint)server.LocalEndpoint;
        protected abstract void HandleTcpConnection(TcpClient client);
    }

    static class TcpClientExtensions
    {
        /// <summary>
        /// A SocketException from Shutdown is ignored so Close still runs.
        /// </summary>
        public static void Shutdown(this TcpClient client)
        {
            try {
                client.Client.Shutdown(SocketShutdown.Both);
            } catch (SocketException) { }
            client.Close();
        }
    }
}
