/*
 * Drives a simulation worker that runs on another machine: each RemoteWorker turns the Worker
 * calls into binary messages over a SlimSocketClient and turns the replies back into calls on its
 * host. Connect starts one thread per host, and each thread resolves the address, connects, sends
 * the handshake and then calls Listen. A valid handshake reply sets the thread count and the
 * Connected status that the message handlers check. The callback stored by SendHandshake reports
 * that outcome back to Connect. SetModel sends whatever seed the last SetHost stored, so SetHost
 * comes first, and model, job, allowance and stop messages follow the handshake.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.WebSocket;

namespace Pelrifen.Simulation
{
    internal sealed class RemoteWorker : Worker
    {
        /// <summary>
        /// Handshake is the default value, so a new worker stays in it until a valid reply arrives;
        /// Stopped marks a close the remote side announced, which is then not reported as an error.
        /// </summary>
        private enum ConnectionStatus
        {
            Handshake,
            Connected,
            Stopped,
            Disconnected
        }

        internal const int HandshakeMagicNumber = 388223715;
        /// <summary>
        /// Length of the handshake reply: one type byte, five 32-bit integers (magic number and the
        /// four version parts) and one thread-count byte, 1 + 20 + 1 = 22.
        /// </summary>
        internal const int HandshakeRequestLength = 22;
        /// <summary>
        /// Message size limit in bytes (128 MiB), passed to both the client socket here and the
        /// server socket in RemoteWorkerServer.
        /// </summary>
        internal const int MaxMessageSize = 134217728;
        private const int DefaultPort = 15293;
        private const int ConnectTimeout = 2000;

        private readonly SlimSocketClient client;
        private readonly string hostName;
        private int seed;
        private ConnectionStatus status;
        private int threadCount;
        /// <summary>
        /// Set by SendHandshake and called with the outcome, either from HandleHandshakeReply or,
        /// when the connection closes during the handshake, from ClientDisconnected.
        /// </summary>
        private Action<bool> onHandshakeReply;

        private RemoteWorker(SlimSocketClient client, string hostName, bool collectDiagnostics) : base(collectDiagnostics)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (hostName == null)
            {
                throw new ArgumentNullException("hostName");
            }

            this.client = client;
            this.hostName = hostName;

            // The handlers are attached in the constructor, and ConnectAndListen only calls Listen
            // after the worker has been built.
            client.BinaryMessageReceived += ClientBinaryMessageReceived;
            client.TextMessageReceived += ClientTextMessageReceived;
            client.Disconnected += ClientDisconnected;
        }

        /// <summary>
        /// Returns one connected worker per host, in the same order as hosts, or null when any host
        /// fails, ct is cancelled or 5000 ms pass before every host has connected. With an empty
        /// hosts array the event is never set, so the call times out and returns null.
        /// </summary>
        public static RemoteWorker[] Connect(string[] hosts, string password, bool collectDiagnostics, CancellationToken ct, LocationErrorHandler leh)
        {
            var connectionsRemaining = hosts.Length;
            var workers = new RemoteWorker[hosts.Length];
            using (var allConnectedEvent = new ManualResetEvent(false))
            using (var cancelWorkers = new CancellationTokenSource())
            {
                for (int i = 0; i < hosts.Length; i++)
                {
                    // Copies the loop variable so that each thread's callback fills its own slot
                    // of workers.
                    var workerIndex = i;
                    new Thread(() => ConnectAndListen(hosts[workerIndex], password, collectDiagnostics, cancelWorkers.Token, leh, worker =>
                    {
                        if (worker == null)
                        {
                            // A single failed host cancels all the others, because the run needs
                            // every listed host. The source is already disposed once Connect has
                            // returned, and then there is nothing left to cancel.
                            try
                            {
                                cancelWorkers.Cancel();
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                        }
                        else
                        {
                            workers[workerIndex] = worker;
                            // Counts down from hosts.Length; only the thread that brings it to
                            // zero releases the wait below, so every slot is filled by then.
                            if (Interlocked.Decrement(ref connectionsRemaining) == 0)
                            {
                                allConnectedEvent.Set();
                            }
                        }
                    })).Start();
                }
                // WaitAny returns the index of a signalled handle (0 for the caller's ct, 1 for a
                // failed host, 2 when all have connected) or WaitTimeout; when several are
                // signalled it returns the lowest index.
                var retVal = WaitHandle.WaitAny(new[] { ct.WaitHandle, cancelWorkers.Token.WaitHandle, allConnectedEvent }, 5000);
                if (retVal == WaitHandle.WaitTimeout || retVal == 0 || retVal == 1)
                {
                    // Cancelling closes every connection already made, through the registration in
                    // ConnectAndListen. Only a timeout is reported here, because a failed host has
                    // already reported its own error.
                    cancelWorkers.Cancel();
                    if (retVal == WaitHandle.WaitTimeout)
                    {
                        leh(string.Empty, "Timeout connecting to hosts.", Severity.Error);
                    }
                    return null;
                }
            }

            // Every slot is filled at this point, so Sum sees no null worker; for example, hosts
            // with 4 and 8 threads log 12 threads in total.
            var threadCount = workers.Sum(w => w.ThreadCount);
            leh(string.Empty, "All connections established (" + threadCount.ToString(CultureInfo.InvariantCulture) + " total thread" + (threadCount == 1 ? string.Empty : "s") + ").", Severity.Info);
            return workers;
        }

        /// <summary>
        /// Splits host at its last colon: "sim1:16000" gives sim1 and port 16000, "sim1" keeps
        /// DefaultPort, and "sim1:" or a non-numeric port is rejected. Each failure calls
        /// onConnected with null. On success, the handshake reply calls the callback after Listen
        /// has been called.
        /// </summary>
        private static void ConnectAndListen(string host, string password, bool collectDiagnostics, CancellationToken ct, LocationErrorHandler leh, Action<RemoteWorker> onConnected)
        {
            var localHost = host;
            var port = DefaultPort;
            var lastColonIndex = localHost.LastIndexOf(':');
            if (lastColonIndex == localHost.Length - 1)
            {
                leh(string.Empty, "Invalid host \"" + localHost + "\".", Severity.Error);
                onConnected(null);
                return;
            }
            if (lastColonIndex != -1)
            {
                if (!int.TryParse(localHost.Substring(lastColonIndex + 1), out port))
                {
                    leh(string.Empty, "Invalid host \"" + localHost + "\".", Severity.Error);
                    onConnected(null);
                    return;
                }
                localHost = localHost.Substring(0, lastColonIndex);
            }

            // After cancellation the method returns without calling onConnected; Connect learns of
            // the cancellation through its own wait.
            if (ct.IsCancellationRequested) { return; }

            IPEndPoint remoteEndPoint;
            try
            {
                // Uses the first address DNS returns. Any exception, including the index error
                // from an empty address list, counts as an unresolvable host.
                remoteEndPoint = new IPEndPoint(Dns.GetHostAddresses(localHost)[0], port);
            }
            catch
            {
                leh(string.Empty, "Could not resolve host \"" + localHost + "\".", Severity.Error);
                onConnected(null);
                return;
            }

            if (ct.IsCancellationRequested) { return; }

            SlimSocketClient client;
            try
            {
                client = SlimSocketClient.Connect(remoteEndPoint, ConnectTimeout, MaxMessageSize);
            }
            catch
            {
                client = null;
            }

            if (client == null)
            {
                leh(string.Empty, "Could not connect to host " + host + ".", Severity.Error);
                onConnected(null);
                return;
            }

            // Cancellation closes this connection; this is how Connect tears down the other hosts
            // after a failure or a timeout.
            ct.Register(() => client.Dispose());

            var worker = new RemoteWorker(client, host, collectDiagnostics);

            // SendHandshake stores the callback before the request goes out, so a reply that
            // arrives once Listen starts finds it.
            worker.SendHandshake(password, success =>
            {
                if (success)
                {
                    leh(string.Empty, "Connection established to host " + host + " (" + worker.ThreadCount.ToString(CultureInfo.InvariantCulture) + " thread" + (worker.ThreadCount == 1 ? string.Empty : "s") + ").", Severity.Info);
                    onConnected(worker);
                }
                else
                {
                    leh(string.Empty, "Host " + host + " refused the connection: it expects another password or runs an incompatible version of the Pelrifen Toolset.", Severity.Error);
                    onConnected(null);
                }
            });

            if (ct.IsCancellationRequested) { return; }

            client.Listen();
        }

        /// <summary>
        /// Keeps the seed, which SetModel sends ahead of the model configuration.
        /// </summary>
        public override void SetHost(IWorkerHost host, int seed)
        {
            base.SetHost(host, seed);
            this.seed = seed;
        }

        public override bool SetModel(CompiledModelConfiguration modelConfig)
        {
            // The first byte is left free for the message type set below, and the server reads the
            // seed and then the configuration from offset 1. A failed send closes the connection
            // and returns false.
            var message = RemoteCommunication.WriteCompressedMessage(1, writer =>
            {
                writer.Write(seed);
                modelConfig.Serialize(writer);
            });
            message[0] = (byte)RemoteCommunicationMessage.ModelMessage;
            try
            {
                client.SendMessage(message);
                return true;
            }
            catch
            {
                client.Dispose();
                return false;
            }
        }

        /// <summary>
        /// A null job is sent as a false flag. The server checks the thread indices and the
        /// allowance, and it logs a null job as finished jobs for those threads.
        /// </summary>
        public override void SetJob(WorkerJob job, int[] threads, int initialAllowance)
        {
            if (threads == null)
            {
                throw new ArgumentNullException("threads");
            }

            var message = RemoteCommunication.WriteCompressedMessage(1, writer =>
            {
                BinarySerializable.Serialize(writer, threads);
                writer.Write(initialAllowance);
                writer.Write(job != null);
                if (job != null)
                {
                    job.Serialize(writer);
                }
            });
            message[0] = (byte)RemoteCommunicationMessage.JobMessage;
            try
            {
                client.SendMessage(message);
            }
            catch
            {
                client.Dispose();
            }
        }

        public override void IncrementAllowance(int jobId, int thread)
        {
            if (jobId < 0)
            {
                throw new ArgumentOutOfRangeException("jobId");
            }

            // Nine bytes: the type, then jobId and thread as four big-endian bytes each; jobId
            // 258, for example, becomes 0, 0, 1, 2. The server accepts only this exact length and
            // decodes the bytes the same way.
            var message = new[] { (byte)RemoteCommunicationMessage.AllowanceMessage, (byte)(jobId >> 24), (byte)((jobId >> 16) & 0xff), (byte)((jobId >> 8) & 0xff), (byte)(jobId & 0xff), (byte)(thread >> 24), (byte)((thread >> 16) & 0xff), (byte)((thread >> 8) & 0xff), (byte)(thread & 0xff) };
            try
            {
                client.SendMessage(message);
            }
            catch
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Sends nothing unless the handshake has succeeded. A later stopped reply from the server
        /// sets Stopped, which keeps the following disconnection from being reported as an error.
        /// </summary>
        public override void Stop()
        {
            if (status != ConnectionStatus.Connected) { return; }

            var message = new[] { (byte)RemoteCommunicationMessage.StopRequest };
            try
            {
                client.SendMessage(message);
            }
            catch
            {
                client.Dispose();
            }
        }

        private void SendHandshake(string password, Action<bool> onHandshakeReply)
        {
            this.onHandshakeReply = onHandshakeReply;

            // The server reads the magic number, the four version parts, the diagnostics flag and
            // the password in this order. It rejects the request unless the first five values
            // match its own.
            var message = RemoteCommunication.WriteCompressedMessage(1, writer =>
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                writer.Write(HandshakeMagicNumber);
                writer.Write(version.Major);
                writer.Write(version.Minor);
                writer.Write(version.Build);
                writer.Write(version.Revision);
                writer.Write(collectDiagnostics);
                writer.Write(password ?? string.Empty);
            });
            message[0] = (byte)RemoteCommunicationMessage.HandshakeRequest;
            client.SendMessage(message);
        }

        private void HandleHandshakeReply(byte[] message)
        {
            // Accepted only at exactly 22 bytes and with a non-zero last byte, which carries the
            // remote thread count.
            var success = message.Length == HandshakeRequestLength && message[HandshakeRequestLength - 1] != 0;
            if (success)
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // Reads the 20 bytes between the type byte and the thread-count byte as the magic
                // number and the four version parts, and all five must match this assembly.
                using (var stream = new MemoryStream(message, 1, HandshakeRequestLength - 2, false))
                using (var reader = new BinaryReader(stream))
                {
                    success &= reader.ReadInt32() == HandshakeMagicNumber;
                    success &= reader.ReadInt32() == version.Major;
                    success &= reader.ReadInt32() == version.Minor;
                    success &= reader.ReadInt32() == version.Build;
                    success &= reader.ReadInt32() == version.Revision;
                }
            }

            if (!success)
            {
                if (onHandshakeReply != null)
                {
                    onHandshakeReply(false);
                }
                return;
            }

            // The last byte, 1 to 255, becomes the thread count, which bounds the thread index
            // accepted in later messages.
            threadCount = message[HandshakeRequestLength - 1];
            status = ConnectionStatus.Connected;
            if (onHandshakeReply != null)
            {
                onHandshakeReply(true);
            }
        }

        private void ClientTextMessageReceived(object source, TextMessageEventArgs e)
        {
            InvalidMessage();
        }

        private void ClientBinaryMessageReceived(object source, BinaryMessageEventArgs e)
        {
            if (e.Message.Length < 1)
            {
                InvalidMessage();
                return;
            }

            var messageType = (RemoteCommunicationMessage)e.Message[0];
            // Handshake and stopped replies carry no thread index, so they are handled before the
            // length and status checks.
            if (messageType == RemoteCommunicationMessage.HandshakeReply)
            {
                HandleHandshakeReply(e.Message);
                return;
            }

            if (messageType == RemoteCommunicationMessage.StoppedReply)
            {
                // Setting Stopped before disposing keeps ClientDisconnected from reporting this
                // expected close as an error.
                status = ConnectionStatus.Stopped;
                client.Dispose();
                return;
            }

            // Every remaining message type needs a second byte with the thread index, and its
            // payload starts at offset 2.
            if (e.Message.Length < 2)
            {
                InvalidMessage();
                return;
            }

            int threadIndex = e.Message[1];
            // Rejects data that arrives before the handshake and any index beyond the remote
            // thread count; with 4 threads, for example, index 4 is invalid.
            if (status != ConnectionStatus.Connected || threadIndex >= ThreadCount)
            {
                InvalidMessage();
                return;
            }

            switch (messageType)
            {
            case RemoteCommunicationMessage.ResultMessage:
                RemoteCommunication.ReadCompressedMessage(e.Message, 2, reader => host.ProcessResult(this, threadIndex, BatchResult.Deserialize(reader)));
                break;

            case RemoteCommunicationMessage.DiagnosticsMessage:
                RemoteCommunication.ReadCompressedMessage(e.Message, 2, reader => host.ProcessDiagnostics(this, threadIndex, new ThreadJobDiagnostics(reader)));
                break;

            case RemoteCommunicationMessage.ErrorMessage:
                // The fields are read in the order the server writes them: identifier, message,
                // and then severity as one byte.
                RemoteCommunication.ReadCompressedMessage(e.Message, 2, reader => host.ProcessError(this, threadIndex, reader.ReadString(), reader.ReadString(), (Severity)reader.ReadByte()));
                break;

            default:
                InvalidMessage();
                break;
            }
        }

        /// <summary>
        /// Reports a connection-level error with thread -1 and then closes the connection.
        /// </summary>
        private void InvalidMessage()
        {
            // Host can still be null if the message arrives before SetHost has been called.
            if (host != null)
            {
                host.ProcessError(this, -1, string.Empty, "Invalid message from host \"" + hostName + "\".", Severity.Error);
            }
            client.Dispose();
        }

        /// <summary>
        /// Reports an error unless the remote side announced the stop, then marks the connection
        /// Disconnected and stops the base worker.
        /// </summary>
        private void ClientDisconnected(object source, SocketClientEventArgs e)
        {
            if (status != ConnectionStatus.Stopped && host != null)
            {
                host.ProcessError(this, -1, string.Empty, "Host \"" + hostName + "\" disconnected.", Severity.Error);
            }
            // A host closes the connection during the handshake when it refuses the password or version.
            if (status == ConnectionStatus.Handshake && onHandshakeReply != null)
            {
                onHandshakeReply(false);
            }
            status = ConnectionStatus.Disconnected;
            base.Stop();
        }

        /// <summary>
        /// Thread indices are zero-based internally, so thread 0 on host sim1 is described as
        /// "thread 1 on sim1".
        /// </summary>
        public override string GetThreadDescription(int thread)
        {
            return "thread " + (thread + 1).ToString(CultureInfo.InvariantCulture) + " on " + hostName;
        }

        public override int ThreadCount
        {
            // Zero until a valid handshake reply arrives.
            get { return threadCount; }
        }
    }
}
