/*
 * Runs a JANI session over the process's standard input and output, with one line of UTF-8 text
 * per message. Run starts a reader task that queues each input line into IncomingMessages and a
 * writer task that drains OutgoingMessages to standard output. It then runs the base session and
 * blocks until both tasks have signalled their termination events. Dispose cancels the shared
 * token source, which stops the reader and lets the writer flush what is still queued before it
 * exits.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrifen.Server
{
    internal sealed class StandardStreamsJaniInteraction : JaniInteraction
    {
        private readonly Object lockObj = new Object();
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly ManualResetEvent sendTaskTermination = new ManualResetEvent(false);
        private readonly ManualResetEvent receiveTaskTermination = new ManualResetEvent(false);

        public StandardStreamsJaniInteraction(JaniServer server) : base(server)
        { }

        public override void Run()
        {
            Task.Factory.StartNew(new Action(() =>
            {
                using (Stream inputStream = Console.OpenStandardInput())
                {
                    using (StreamReader reader = new StreamReader(inputStream, Encoding.UTF8))
                    {
                        while (true)
                        {
                            Task<String> readTask = reader.ReadLineAsync();
                            try
                            {
                                // Waiting with the token lets Dispose interrupt a read that is
                                // blocked on input. A faulted read surfaces as AggregateException
                                // and also ends the loop.
                                readTask.Wait(cts.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            catch (AggregateException)
                            {
                                break;
                            }
                            if (readTask.IsFaulted)
                            {
                                break;
                            }
                            if (cts.Token.IsCancellationRequested)
                            {
                                break;
                            }
                            // At end of input ReadLineAsync yields null, and that null is still
                            // queued before the loop stops.
                            IncomingMessages.Add(readTask.Result);
                            if (readTask.Result == null)
                            {
                                break;
                            }
                        }
                        receiveTaskTermination.Set();
                    }
                }
            }), TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(new Action(() =>
            {
                using (Stream outputStream = Console.OpenStandardOutput())
                {
                    UTF8Encoding utf8 = new UTF8Encoding(false);
                    while (true)
                    {
                        String msg;
                        try
                        {
                            msg = OutgoingMessages.Take(cts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // Once cancelled, Take throws on every call, so each later pass takes
                            // one remaining message with TryTake. The loop ends only when the
                            // queue is empty, so queued replies are still written.
                            if (!OutgoingMessages.TryTake(out msg))
                            {
                                break;
                            }
                        }
                        // Each message becomes one line, encoded without a byte order mark, and is
                        // flushed at once so the peer sees it without waiting for a buffer to
                        // fill.
                        Byte[] buffer = utf8.GetBytes(msg + Environment.NewLine);
                        outputStream.Write(buffer, 0, buffer.Length);
                        outputStream.Flush();
                    }
                }
                sendTaskTermination.Set();
            }), TaskCreationOptions.LongRunning);
            base.Run();
            // Run returns only after both the reader and the writer have finished.
            receiveTaskTermination.WaitOne();
            sendTaskTermination.WaitOne();
        }

        private void OnMessageRead(Task<String> task, Object state)
        {
            if (task.IsCanceled || task.IsFaulted)
            {
                System.Diagnostics.Debugger.Launch();
                return;
            }
            IncomingMessages.Add(task.Result);
            ((StreamReader)state).ReadLineAsync().ContinueWith(OnMessageRead, state, cts.Token);
        }

        protected override void Dispose(String reason)
        {
            base.Dispose(reason);
            cts.Cancel();
        }
    }
}
