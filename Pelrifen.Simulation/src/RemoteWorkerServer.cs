/*
 * Serves the remote end of the protocol that RemoteWorker speaks: it listens for connections,
 * serves one client at a time, and runs that client's simulations on a local single- or
 * multi-threaded worker. Run starts the socket server and blocks until the server stops. Each
 * accepted connection goes to a RemoteWorkerHost, which acts as the local worker's IWorkerHost.
 * Client messages must come in order: a handshake with a matching version and password creates the
 * worker, then exactly one model, then jobs and allowance increments. Results, diagnostics, errors
 * and the stopped notice return through the IWorkerHost methods, which all send under one lock and
 * stop sending once the client starts to disconnect.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.WebSocket;

namespace Pelrifen.Simulation
{
    public sealed class RemoteWorkerServer
    {
        /// <summary>
        /// Guards handler and ct, which Run and the server's connection events both read and write.
        /// </summary>
        private readonly object lockObj = new object();
        private readonly IPAddress ip;
        private readonly int port;
        private readonly int threadCount;
        private readonly string password;
        private readonly Action<string, Severity> printMessage;
        /// <summary>
        /// Reply template shared by every connection; its last byte stays zero except while a
        /// handshake reply is being sent.
        /// </summary>
        private static readonly byte[] handshakeMessage;

        private CancellationToken? ct;
        private RemoteWorkerHost handler;



        /// <summary>
        /// threadCount must fit the single byte that reports it to the client, and 0 selects
        /// Environment.ProcessorCount. A null ip uses the SlimSocketServer constructor that takes
        /// only the port.
        /// </summary>
        public RemoteWorkerServer(IPAddress ip, int port, int threadCount, string password, Action<string, Severity> printMessage)
        {
            if (threadCount < 0 || threadCount > 255)
            {
                throw new ArgumentOutOfRangeException("threadCount");
            }
            if (printMessage == null)
            {
                throw new ArgumentNullException("printMessage");
            }

            this.ip = ip;
            this.port = port;
            this.threadCount = threadCount == 0 ? Environment.ProcessorCount : threadCount;
            this.password = password;
            this.printMessage = printMessage;
        }

        /// <summary>
        /// Builds the 22-byte handshake reply once, in the layout that
        /// RemoteWorker.HandleHandshakeReply checks: type byte, magic number, the four version
        /// parts of this assembly, and a zero thread-count byte.
        /// </summary>
        static RemoteWorkerServer()
        {
            handshakeMessage = new byte[RemoteWorker.HandshakeRequestLength];
            using (var stream = new MemoryStream(handshakeMessage))
            using (var writer = new BinaryWriter(stream))
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                writer.Write((byte)RemoteCommunicationMessage.HandshakeReply);
                writer.Write(RemoteWorker.HandshakeMagicNumber);
                writer.Write(version.Major);
                writer.Write(version.Minor);
                writer.Write(version.Build);
                writer.Write(version.Revision);
                writer.Write((byte)0);
            }
        }

        /// <summary>
        /// Blocks until the server task finishes, and cancelling ct triggers that through the
        /// registration. ct is stored under the lock before Start, so Server_Connected can hand it
        /// to each new host, and it is cleared once the server has stopped.
        /// </summary>
        public void Run(CancellationToken ct)
        {
            var server = ip == null ? new SlimSocketServer(port, RemoteWorker.MaxMessageSize) : new SlimSocketServer(new IPEndPoint(ip, port), RemoteWorker.MaxMessageSize);
            server.Connected += Server_Connected;
            server.Stopped += Server_Stopped;
            printMessage("Listening for incoming connections on " + (ip == null ? "port " : ip.ToString() + ":") + port.ToString(CultureInfo.InvariantCulture) + ".", Severity.Info);

            ct.Register(() => server.Stop());

            lock (lockObj)
            {
                this.ct = ct;
            }
            server.Start().Wait();
            lock (lockObj)
            {
                this.ct = null;
            }
        }

        /// <summary>
        /// Accepts one client at a time. While another connection is active, it checks again every
        /// 250 ms; with triesRemaining starting at 12, that makes 13 checks and 12 sleeps, about 3
        /// seconds, before it rejects and closes the new connection.
        /// </summary>
        private void Server_Connected(object source, SocketClientEventArgs e)
        {
            var triesRemaining = 12;
            while (true)
            {
                lock (lockObj)
                {
                    if (handler == null)
                    {
                        // ct has a value here because Run sets it before starting the server. The
                        // Disconnected handler below frees the slot for a waiting or later
                        // connection.
                        handler = new RemoteWorkerHost(e.Client, threadCount, password, printMessage, ct.Value);
                        handler.Disconnected += (sender2, e2) =>
                        {
                            lock (lockObj)
                            {
                                handler = null;
                            }
                        };
                        printMessage("Connection from " + handler.RemoteEndPoint.ToString() + " accepted.", Severity.Info);
                        break;
                    }
                }

                if (triesRemaining-- == 0)
                {
                    printMessage("Connection from " + e.Client.RemoteEndPoint.ToString() + " rejected: already connected to " + handler.RemoteEndPoint.ToString() + ".", Severity.Info);
                    e.Client.Dispose();
                    break;
                }

                Thread.Sleep(250);
            }
        }

        private void Server_Stopped(object sender, EventArgs e)
        {
            printMessage("Stopped listening for incoming connections.", Severity.Info);
        }

        /// <summary>
        /// An ILocation whose members all throw InvalidOperationException.
        /// </summary>
        private sealed class DummyLocation : ILocation
        {
            public static readonly ILocation Instance = new DummyLocation();

            private DummyLocation()
            {
            }

            public IDocument Document
            {
                get { throw new InvalidOperationException(); }
            }

            public IDocumentPart DocumentPart
            {
                get { throw new InvalidOperationException(); }
            }

            public ILocation Merge(ILocation other)
            {
                throw new InvalidOperationException();
            }
        }



        /// <summary>
        /// Acts for the remote client as the local worker's IWorkerHost: it decodes client messages
        /// into calls on the worker and encodes the worker's callbacks back into messages.
        /// </summary>
        private sealed class RemoteWorkerHost : IWorkerHost
        {
            private enum WorkerStatus
            {
                Null,
                Created,
                Ready
            }

            /// <summary>
            /// Orders the sends to the client and guards canSend, handshakeReceived and the worker
            /// check made on cancellation.
            /// </summary>
            private readonly object lockObj = new object();
            private readonly ISocketClient client;
            /// <summary>
            /// Kept as a byte because it is written straight into the handshake reply; the checked
            /// cast in the constructor throws OverflowException for values above 255.
            /// </summary>
            private readonly byte threadCount;
            private readonly string password;
            private readonly Action<string, Severity> printMessage;

            private bool collectDiagnostics;
            private bool handshakeReceived;
            /// <summary>
            /// Turned off while the client disconnects, and every send checks it under lockObj.
            /// </summary>
            private bool canSend = true;
            /// <summary>
            /// Created only by a successful handshake and null before it.
            /// </summary>
            private Worker worker;
            private CompiledModelConfiguration modelConfig;



            public event EventHandler Disconnected;



            public RemoteWorkerHost(ISocketClient client, int threadCount, string password, Action<string, Severity> printMessage, CancellationToken ct)
            {
                this.client = client;
                this.threadCount = checked((byte)threadCount);
                this.password = password ?? string.Empty;
                this.printMessage = printMessage;

                client.BinaryMessageReceived += BinaryMessageReceived;
                client.TextMessageReceived += TextMessageReceived;
                client.Disconnecting += ClientDisconnecting;
                client.Disconnected += ClientDisconnected;

                // On cancellation, a connection that has no worker yet is closed at once, while
                // one that has a worker asks the worker to stop.
                ct.Register(() =>
                {
                    lock (lockObj)
                    {
                        if (worker == null)
                        {
                            client.Dispose();
                        }
                        else
                        {
                            worker.Stop();
                        }
                    }
                });
            }

            public void ProcessResult(Worker worker, int thread, BatchResult result)
            {
                // Leaves two header bytes for the type and the thread index, matching offset 2,
                // where RemoteWorker reads the payload. The checked cast throws for thread indices
                // above 255.
                var message = RemoteCommunication.WriteCompressedMessage(2, writer =>
                {
                    result.Serialize(writer);
                });
                message[0] = (byte)RemoteCommunicationMessage.ResultMessage;
                message[1] = checked((byte)thread);
                // The lock orders sends from worker threads that report at the same time, and it
                // keeps any send from starting after canSend has been turned off.
                lock (lockObj)
                {
                    if (canSend)
                    {
                        client.SendMessage(message);
                    }
                }
            }

            public void ProcessDiagnostics(Worker worker, int thread, ThreadJobDiagnostics diagnostics)
            {
                var message = RemoteCommunication.WriteCompressedMessage(2, writer =>
                {
                    diagnostics.Serialize(writer);
                });
                message[0] = (byte)RemoteCommunicationMessage.DiagnosticsMessage;
                message[1] = checked((byte)thread);
                lock (lockObj)
                {
                    if (canSend)
                    {
                        client.SendMessage(message);
                    }
                }
            }

            /// <summary>
            /// Writes identifier, message and the severity byte in the order RemoteWorker reads
            /// them.
            /// </summary>
            public void ProcessError(Worker worker, int thread, string identifier, string message, Severity severity)
            {
                var reply = RemoteCommunication.WriteCompressedMessage(2, writer =>
                {
                    writer.Write(identifier);
                    writer.Write(message);
                    writer.Write((byte)severity);
                });
                reply[0] = (byte)RemoteCommunicationMessage.ErrorMessage;
                reply[1] = checked((byte)thread);
                lock (lockObj)
                {
                    if (canSend)
                    {
                        client.SendMessage(reply);
                    }
                }
            }

            /// <summary>
            /// The stopped reply lets the client treat the following disconnection as expected
            /// rather than as an error.
            /// </summary>
            public void OnWorkerStopped(Worker worker)
            {
                var message = new[] { (byte)RemoteCommunicationMessage.StoppedReply };
                lock (lockObj)
                {
                    if (canSend)
                    {
                        client.SendMessage(message);
                    }
                }
            }

            /// <summary>
            /// Stops the worker first and leaves sending open for half a second, so messages sent
            /// in that time still go out; after that, canSend blocks every further send.
            /// </summary>
            private void ClientDisconnecting(object source, SocketClientEventArgs e)
            {
                if (worker != null)
                {
                    worker.Stop();
                }
                Thread.Sleep(500);
                lock (lockObj)
                {
                    canSend = false;
                }
            }

            /// <summary>
            /// Raising Disconnected clears the server's handler slot, which lets the next
            /// connection in.
            /// </summary>
            private void ClientDisconnected(object source, SocketClientEventArgs e)
            {
                printMessage(client.RemoteEndPoint.ToString() + " has disconnected.", Severity.Info);
                var handler = Disconnected;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Text messages are not part of the protocol, so they close the connection without a
            /// log entry.
            /// </summary>
            private void TextMessageReceived(object source, TextMessageEventArgs e)
            {
                client.Dispose();
            }

            private void BinaryMessageReceived(object source, BinaryMessageEventArgs e)
            {
                // An empty message has no type byte and is therefore invalid.
                if (e.Message.Length == 0)
                {
                    InvalidMessage();
                    return;
                }

                var messageType = (RemoteCommunicationMessage)e.Message[0];
                if (messageType == RemoteCommunicationMessage.HandshakeRequest)
                {
                    // A second handshake, or one that fails the version or password check, closes
                    // the connection.
                    if (handshakeReceived || !HandleHandshakeRequest(e.Message))
                    {
                        client.Dispose();
                    }
                    return;
                }

                // No worker exists before the handshake, so any other message is invalid here.
                if (!handshakeReceived)
                {
                    InvalidMessage();
                    return;
                }

                switch (messageType)
                {
                case RemoteCommunicationMessage.StopRequest:
                    // worker is not null here, because handshakeReceived is set only after the
                    // handshake has created the worker.
                    worker.Stop();
                    break;

                case RemoteCommunicationMessage.ModelMessage:
                    // Only one model is accepted per connection, so a second model message is
                    // invalid.
                    if (modelConfig != null)
                    {
                        InvalidMessage();
                        return;
                    }

                    // The payload starts at offset 1 and holds the seed and then the model
                    // configuration, in the order RemoteWorker.SetModel writes them.
                    var seed = 0;
                    try
                    {
                        RemoteCommunication.ReadCompressedMessage(e.Message, 1, reader =>
                        {
                            seed = reader.ReadInt32();
                            modelConfig = CompiledModelConfiguration.Deserialize(reader);
                        });
                    }
                    catch (InvalidDataException ex)
                    {
                        // A model this worker cannot compile ends the connection, not the worker.
                        printMessage(client.RemoteEndPoint.ToString() + ": " + ex.Message, Severity.Error);
                        client.Dispose();
                        return;
                    }

                    // The seed reaches the worker through SetHost before the worker gets the
                    // model.
                    worker.SetHost(this, seed);
                    if (!worker.SetModel(modelConfig))
                    {
                        InvalidMessage();
                    }

                    printMessage("Received model from " + client.RemoteEndPoint.ToString() + ".", Severity.Info);
                    break;

                case RemoteCommunicationMessage.JobMessage:
                    // A job needs a model because each job is deserialized against modelConfig.
                    if (modelConfig == null)
                    {
                        InvalidMessage();
                        return;
                    }

                    int[] threads = null;
                    var initialAllowance = -1;
                    WorkerJob job = null;
                    RemoteCommunication.ReadCompressedMessage(e.Message, 1, reader =>
                    {
                        threads = BinarySerializable.DeserializeInt32Array(reader);
                        initialAllowance = reader.ReadInt32();
                        if (reader.ReadBoolean())
                        {
                            job = new WorkerJob(reader, modelConfig);
                        }
                    });

                    // Rejects a negative allowance, an empty or oversized thread list, and any
                    // index outside 0 to threadCount - 1. With 4 threads, for example, {3, 1}
                    // passes, is sorted to {1, 3}, and is logged as "threads 2 and 4".
                    if (initialAllowance < 0 || threads.Length == 0 || threads.Length > threadCount || threads.Any(t => t < 0 || t >= threadCount))
                    {
                        InvalidMessage();
                        return;
                    }
                    Array.Sort(threads);

                    worker.SetJob(job, threads, initialAllowance);
                    // A null job is passed on to the worker and logged as finished jobs for these
                    // threads.
                    if (job == null)
                    {
                        printMessage("Finished jobs for " + client.RemoteEndPoint.ToString() + " on " + ThreadIndicesToString(threads) + ".", Severity.Info);
                    }
                    else
                    {
                        // The checks run in this order, so the first flag that matches names the
                        // job. A job that matches none of them and has none of the listed
                        // rare-event methods is described as a Monte Carlo simulation.
                        var message = job.CollectImportanceBounds
                            ? "target states search"
                            : job.GetLevelUpProbabilities
                                ? "expected success sweeps"
                                : job.SequentialMonteCarloN != 0
                                    ? "sequential Monte Carlo"
                                    : job.RareEventSimulationMethod == RareEventSimulationMethod.Restart
                                        ? "RESTART simulation"
                                        : job.RareEventSimulationMethod == RareEventSimulationMethod.FixedEffort
                                            ? "fixed effort simulation"
                                            : job.RareEventSimulationMethod == RareEventSimulationMethod.FixedSuccess
                                                ? "fixed success simulation"
                                                : job.RareEventSimulationMethod == RareEventSimulationMethod.WeightedFixedEffort
                                                    ? "weighted fixed effort simulation"
                                                    : "Monte Carlo simulation";
                        message += " job";
                        // Scheduler id 7 with batch size 100, for example, gives "Monte Carlo
                        // simulation job with scheduler id 7 and batch size 100".
                        if (job.SchedulerId != null)
                        {
                            message += " with scheduler id " + job.SchedulerId.Value.ToString(CultureInfo.InvariantCulture) + " and ";
                        }
                        else
                        {
                            message += " with ";
                        }
                        message += "batch size " + job.BatchSize.ToString(CultureInfo.InvariantCulture);
                        printMessage("Received new " + message + " from " + client.RemoteEndPoint.ToString() + " for " + ThreadIndicesToString(threads) + ".", Severity.Info);
                    }
                    break;

                case RemoteCommunicationMessage.AllowanceMessage:
                    // Exactly nine bytes: the type, then jobId and the thread index as four
                    // big-endian bytes each.
                    if (modelConfig == null || e.Message.Length != 9)
                    {
                        InvalidMessage();
                        return;
                    }

                    // Bytes 0, 0, 1, 2 decode to jobId 258, and a first byte of 128 or more gives
                    // a negative int.
                    var jobId = (e.Message[1] << 24) | (e.Message[2] << 16) | (e.Message[3] << 8) | e.Message[4];
                    var threadIndex = (e.Message[5] << 24) | (e.Message[6] << 16) | (e.Message[7] << 8) | e.Message[8];
                    // A thread index with its top bit set decodes as negative and is rejected.
                    if (threadIndex < 0)
                    {
                        InvalidMessage();
                        return;
                    }

                    worker.IncrementAllowance(jobId, threadIndex);
                    break;

                default:
                    InvalidMessage();
                    break;
                }
            }

            /// <summary>
            /// Logs the client's endpoint and closes the connection.
            /// </summary>
            private void InvalidMessage()
            {
                printMessage(client.RemoteEndPoint.ToString() + " sent an invalid message.", Severity.Error);
                client.Dispose();
            }

            /// <summary>
            /// Reads the magic number and the version parts from offset 1 and compares each with
            /// this assembly; only when all match are the diagnostics flag and the password read. A
            /// read failure or a mismatch gives null, which is reported as an incompatible version,
            /// and a false return makes the caller close the connection.
            /// </summary>
            private bool HandleHandshakeRequest(byte[] message)
            {
                string password = null;
                // A message shorter than five bytes is treated as incompatible without being read.
                if (message.Length >= 5)
                {
                    password = RemoteCommunication.ReadCompressedMessage(message, 1, reader =>
                    {
                        var version = Assembly.GetExecutingAssembly().GetName().Version;
                        try
                        {
                            if (reader.ReadInt32() == RemoteWorker.HandshakeMagicNumber && reader.ReadInt32() == version.Major && reader.ReadInt32() == version.Minor && reader.ReadInt32() == version.Build && reader.ReadInt32() == version.Revision)
                            {
                                collectDiagnostics = reader.ReadBoolean();
                                return reader.ReadString();
                            }
                        }
                        catch
                        {
                        }
                        return null;
                    });
                }

                if (password == null)
                {
                    printMessage(client.RemoteEndPoint.ToString() + " is running an incompatible version of the Pelrifen Toolset.", Severity.Error);
                    return false;
                }

                if (password != this.password)
                {
                    // The wording depends on which side is empty: "no" when the client sent none,
                    // "a" when the server expects none, and "a wrong" when both are set and
                    // differ.
                    printMessage(client.RemoteEndPoint.ToString() + " specified " + (password.Length == 0 ? "no" : this.password.Length == 0 ? "a" : "a wrong") + " password.", Severity.Error);
                    return false;
                }

                // The worker takes the diagnostics flag just read from the request, and a single
                // thread selects the single-threaded worker.
                if (threadCount == 1)
                {
                    worker = new SingleThreadedWorker(collectDiagnostics);
                }
                else
                {
                    worker = new MultiThreadedWorker(threadCount, collectDiagnostics);
                }

                // The template is shared across connections, so the lock keeps any other handshake
                // from changing its last byte while this one writes its thread count and sends;
                // afterwards the byte is reset to zero.
                lock (RemoteWorkerServer.handshakeMessage)
                {
                    RemoteWorkerServer.handshakeMessage[RemoteWorkerServer.handshakeMessage.Length - 1] = threadCount;
                    lock (lockObj)
                    {
                        if (canSend)
                        {
                            client.SendMessage(RemoteWorkerServer.handshakeMessage);
                        }
                    }
                    RemoteWorkerServer.handshakeMessage[RemoteWorkerServer.handshakeMessage.Length - 1] = 0;
                }

                lock (lockObj)
                {
                    // Only from this point on are messages other than the handshake accepted.
                    handshakeReceived = true;
                }

                printMessage("Ready to perform simulations for " + client.RemoteEndPoint.ToString() + " on " + threadCount.ToString(CultureInfo.InvariantCulture) + " threads.", Severity.Info);
                return true;
            }

            /// <summary>
            /// Lists one-based thread numbers: {0} gives "thread 1", and {0, 2, 3} gives "threads
            /// 1, 3 and 4".
            /// </summary>
            private string ThreadIndicesToString(int[] threadIndices)
            {
                var sb = new StringBuilder("thread");
                if (threadIndices.Length != 1)
                {
                    sb.Append('s');
                }
                sb.Append(' ');
                for (int i = 0; i < threadIndices.Length; i++)
                {
                    sb.Append((threadIndices[i] + 1).ToString(CultureInfo.InvariantCulture));
                    sb.Append(i == threadIndices.Length - 2 ? " and " : i == threadIndices.Length - 1 ? string.Empty : ", ");
                }
                return sb.ToString();
            }

            public EndPoint RemoteEndPoint
            {
                get { return client.RemoteEndPoint; }
            }
        }
    }
}
