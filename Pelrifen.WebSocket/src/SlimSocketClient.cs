/*
 * Exchanges length-prefixed messages over a TCP stream. Each frame is a 4-byte big-endian signed
 * length followed by the payload: a positive length marks binary data, a negative one UTF-8 text,
 * and zero a close request. Listen runs the receive loop and raises the message events.
 * SendMessage writes frames under lockObj, the lock Dispose also uses. Dispose sends a zero
 * length, waits up to a second for the peer's zero length (signalled by Listen through
 * closeReceived), then shuts the socket down.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Text;

namespace Pelrifen.WebSocket
{
    public sealed class SlimSocketClient : ISocketClient, IDisposable
    {
        private readonly TcpClient tcpClient;
        private readonly int maxMessageLength;

        #region IO

        private readonly Stream stream;

        private readonly EndPoint remoteEndPoint;

        private bool isListening;
        /// <summary>
        /// True while Dispose is sending its close frame, so a Dispose re-entered from a failing
        /// send, or started concurrently, returns at once.
        /// </summary>
        private bool isDisposeClosing;

        #endregion

        #region EventHandlers

        public event SocketClientEventHandler Disconnecting;
        public event SocketClientEventHandler Disconnected;
        public event TextMessageEventHandler TextMessageReceived = (c, e) => { };
        public event BinaryMessageEventHandler BinaryMessageReceived = (c, e) => { };

        #endregion

        #region Synchronization

        private readonly object lockObj = new object();

        /// <summary>
        /// Set when the peer's zero-length frame arrives, letting Dispose return from its
        /// one-second wait early.
        /// </summary>
        private readonly ManualResetEvent closeReceived = new ManualResetEvent(false);

        private bool canSend = true;

        #endregion

        internal SlimSocketClient(TcpClient tcpClient, int maxMessageLength)
        {
            if (tcpClient == null) {
                throw new ArgumentNullException("tcpClient");
            }

            this.tcpClient = tcpClient;
            this.maxMessageLength = maxMessageLength;
            this.stream = tcpClient.GetStream();
            this.remoteEndPoint = tcpClient.Client.RemoteEndPoint;
        }

        /// <summary>
        /// Returns null instead of throwing when the connect times out, is refused or is cancelled;
        /// timeout -1 waits without limit. Listen must be called on the result before anything is
        /// received.
        /// </summary>
        public static SlimSocketClient Connect(IPEndPoint endPoint, int timeout = -1,
            int maxMessageLength = 134217728)
        {
            return Connect(endPoint, CancellationToken.None, timeout, maxMessageLength);
        }

        public static SlimSocketClient Connect(IPEndPoint endPoint, CancellationToken ct,
            int timeout = -1, int maxMessageLength = 134217728)
        {
            TcpClient tcpClient = new TcpClient(endPoint.AddressFamily);

            try {
                if (!tcpClient.ConnectAsync(endPoint.Address, endPoint.Port).Wait(timeout, ct)) {
                    tcpClient.Close();
                    return null;
                }
            } catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException || ex is ObjectDisposedException || ex is AggregateException) {
                return null;
            }

            return new SlimSocketClient(tcpClient, maxMessageLength);
        }

        /// <summary>
        /// The call returns at the first read that does not complete at once; the loop then
        /// continues on completion threads until the stream ends or a frame is refused.
        /// </summary>
        public async void Listen()
        {
            lock (lockObj) {
                if (isListening) {
                    throw new InvalidOperationException();
                }
                isListening = true;
            }

            while (true) {
                var lenBytes = await ReadBytes(4);
                if (lenBytes == null) {
                    Dispose();
                    return;
                }

                // Rebuilds the signed prefix: bytes FF FF FF FD give -3, a 3-byte text message,
                // and 00 00 01 00 give 256, a 256-byte binary message.
                var len = (lenBytes[0] << 24) | (lenBytes[1] << 16) | (lenBytes[2] << 8) | lenBytes[3];

                // Setting closeReceived before Dispose lets Dispose send its own zero frame as the
                // reply and skip the one-second wait.
                if (len == 0) {
                    closeReceived.Set();
                    Dispose();
                    return;
                }

                // Lengths beyond plus or minus maxMessageLength drop the connection before
                // allocation, so the buffer read below never exceeds the limit.
                if (len > maxMessageLength || len < -maxMessageLength) {
                    Dispose();
                    return;
                }

                var msgBytes = await ReadBytes(Math.Abs(len));
                if (msgBytes == null) {
                    Dispose();
                    return;
                }

                // Handlers run on the loop's thread, and the next prefix is not read until they
                // return.
                if (len > 0) {
                    BinaryMessageReceived(this, new BinaryMessageEventArgs(this, msgBytes));
                } else {
                    string msg;
                    try {
                        msg = Encoding.UTF8.GetString(msgBytes);
                    } catch {
                        Dispose();
                        break;
                    }
                    TextMessageReceived(this, new TextMessageEventArgs(this, msg));
                }
            }
        }

        /// <summary>
        /// Loops because ReadAsync may deliver fewer bytes than asked: 4 bytes arriving as 1 and
        /// then 3 take two passes. Returns null at end of stream or on any read error.
        /// </summary>
        private async Task<byte[]> ReadBytes(int bytesToRead)
        {
            var buf = new byte[bytesToRead];
            var bytesRead = 0;

            try {
                while (bytesRead < bytesToRead) {
                    var res = await stream.ReadAsync(buf, bytesRead, bytesToRead - bytesRead);
                    if (res == 0) {
                        return null;
                    }
                    bytesRead += res;
                }
                return buf;
            } catch {
                return null;
            }
        }

        public void SendMessage(string data)
        {
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            SendMessage(Encoding.UTF8.GetBytes(data), true);
        }

        public void SendMessage(byte[] data)
        {
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            SendMessage(data, false);
        }

        private void SendMessage(byte[] data, bool isText)
        {
            lock (lockObj) {
                if (!canSend) {
                    throw new InvalidOperationException();
                }

                // Text is sent as the negated length; the uint cast keeps its two's-complement
                // bits, so 5 text bytes go out as FF FF FF FB.
                var len = (uint) (isText ? -data.Length : data.Length);

                var msg = new byte[4] { 
                    (byte)((len >> 24) & 255),
                    (byte)((len >> 16) & 255),
                    (byte)((len >> 8) & 255),
                    (byte)(len & 255),
                };

                try {
                    stream.Write(msg, 0, msg.Length);
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                } catch {
                    // When Dispose itself is the caller, this nested Dispose returns at its guard
                    // because isDisposeClosing is set.
                    Dispose();
                }
            }
        }

        public void Dispose()
        {
            lock (lockObj) {
                if (!canSend || isDisposeClosing) {
                    return;
                }

                isDisposeClosing = true;
            }

            Disconnecting?.Invoke(this, new SocketClientEventArgs(this));

            lock (lockObj) {
                // A zero-length frame is the close request. Monitor locks are re-entrant, so
                // SendMessage can take lockObj again on this thread.
                SendMessage(new byte[0], false);
                canSend = false;
                isDisposeClosing = false;
            }

            closeReceived.WaitOne(1000);

            try { tcpClient.Shutdown(); } catch { }
            try { stream.Dispose(); } catch { }

            Disconnected?.Invoke(this, new SocketClientEventArgs(this));
        }

        public EndPoint RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }
    }
}
