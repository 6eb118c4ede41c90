using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrifen.Serialization;

namespace Pelrifen.Server
{
    /// <summary>Represents an interaction with an client which uses the JANI interaction protocol.</summary>
    internal abstract class JaniInteraction : IDisposable
    {
        /// <summary>The server this interaction works on.</summary>
        private readonly JaniServer server;

        /// <summary>The current values of the server parameters, keyed by parameter identifier.</summary>
        private readonly Dictionary<string, object> serverParameterValues;

        /// <summary>The reason sent to the client when the interaction is closed by the server.</summary>
        private volatile string closeReason;

        /// <summary>Occurs when the client has been disconnected.</summary>
        public event JaniInteractionEventHandler Disconnected;

        /// <summary>A collection of messages which are received from the client and which need to be processed.</summary>
        protected readonly BlockingCollection<string> IncomingMessages = new BlockingCollection<string>();

        /// <summary>A collection of messages which need to be sent to the client.</summary>
        protected readonly BlockingCollection<string> OutgoingMessages = new BlockingCollection<string>();

        /// <summary>Dictionary with ongoing analysis processes. Maps a unique identifier to an <see cref="Analysis" /> instance.</summary>
        private readonly Dictionary<long, Analysis> analysisProcesses = new Dictionary<long, Analysis>();

        /// <summary>The cancellation source for the receive-queue task.</summary>
        private readonly CancellationTokenSource receiveTaskCancellation = new CancellationTokenSource();

        /// <summary>The event used to wait until the receive-queue task terminates.</summary>
        private readonly ManualResetEvent receiveTaskTermination = new ManualResetEvent(false);

        /// <summary>Initializes a new instance of the <see cref="JaniInteraction" /> class.</summary>
        /// <param name="server">The server this interaction works on.</param>
        /// <exception cref="ArgumentNullException"><paramref name="server" /> is <c>null</c>.</exception>
        public JaniInteraction(JaniServer server)
        {
            if (server == null)
                throw new ArgumentNullException("server");
            this.server = server;
            this.serverParameterValues = new Dictionary<string, object>();
            foreach (ParameterDefinition pd in server.Parameters)
                this.serverParameterValues.Add(pd.Id, pd.DefaultValue);
        }

        /// <summary>Processes the messages received from the client until the interaction is closed.</summary>
        public virtual void Run()
        {
            // closedByClient records whether the close came from the client; in that case no close
            // message is sent back.
            bool closedByClient = false;
            while (true)
            {
                string text;
                try
                {
                    // Take blocks until a message arrives or until Dispose cancels the token.
                    text = this.IncomingMessages.Take(this.receiveTaskCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    // After cancellation, messages still in the queue are handled before the loop
                    // exits; the loop ends once the queue is empty.
                    if (!this.IncomingMessages.TryTake(out text))
                        break;
                }

                // A null message marks the end of the input: the client has gone.
                if (text == null)
                {
                    Task.Factory.StartNew(() => this.Dispose());
                    continue;
                }

                JaniMessage message = null;
                try
                {
                    message = (JaniMessage) JsonDeserializer.Deserialize(text, typeof(JaniMessage), null);
                }
                catch (Exception exc) when (exc is SerializationException || exc is ArgumentOutOfRangeException)
                {
                    // Dispose is started on another task because it waits for this loop to end;
                    // calling it inline would deadlock. A message that fails to parse or carries a
                    // negative id is skipped.
                    Task.Factory.StartNew(() => this.Dispose("Received an invalid message."));
                }
                if (message == null)
                    continue;

                if (message is CloseMessage)
                {
                    closedByClient = true;
                    Task.Factory.StartNew(() => this.Dispose());
                }
                else
                {
                    try
                    {
                        this.HandleMessage(message);
                    }
                    catch (SerializationException)
                    {
                        Task.Factory.StartNew(() => this.Dispose("Received an invalid message."));
                    }
                }
            }
            // The server's close message goes out with the reason stored by Dispose, and it is
            // sent before the termination signal.
            if (!closedByClient)
                this.SendMessage(new CloseMessage(this.closeReason));
            // Setting this event releases the Dispose call that is waiting on it.
            this.receiveTaskTermination.Set();
        }

        /// <summary>Handles a received <paramref name="message" />.</summary>
        /// <param name="message">The received message to handle.</param>
        /// <exception cref="SerializationException">There is a missing or invalid value in <paramref name="message" />.</exception>
        private void HandleMessage(JaniMessage message)
        {
            AuthenticateMessage authMsg = message as AuthenticateMessage;
            if (authMsg != null)
            {
                // Try to determine a common version.
                if (!authMsg.JaniVersions.Contains(1))
                {
                    Task.Factory.StartNew(() => this.Dispose("No common supported jani-interaction version."));
                    return;
                }

                string[] analysisFeatures = new[] { "analyse" };
                string[] analysisInputFormalisms = new[] { "pelrifen" };
                CapabilitiesMessage capMsg = new CapabilitiesMessage(
                    1, 
                    null,
                    "Pelrifen Toolset",
                    this.server.Version,
                    this.server.Parameters,
                    analysisFeatures,
                    analysisInputFormalisms,
                    null);
                this.SendMessage(capMsg);
                return;
            }

            RequestUpdateServerParametersMessage reqUpdParam = message as RequestUpdateServerParametersMessage;
            if (reqUpdParam != null)
            {
                ReplyUpdateServerParametersMessage rep = null;
                // All values are validated before any is stored, so a rejected request changes
                // nothing. The first invalid entry decides the error text.
                foreach (ParameterValue pv in reqUpdParam.ParameterValues)
                {
                    ParameterDefinition pd = this.server.Parameters.FirstOrDefault(p => p.Id == pv.Identifier);
                    if (pd == null)
                    {
                        rep = new ReplyUpdateServerParametersMessage(reqUpdParam.Id, false, "Invalid parameter: " + pv.Identifier + ".");
                        break;
                    }
                    if (!pd.Type.IsValidValue(pv.Value))
                    {
                        rep = new ReplyUpdateServerParametersMessage(reqUpdParam.Id, false, "Invalid value for \"" + pd.Name + "\".");
                        break;
                    }
                }
                if (rep == null)
                {
                    rep = new ReplyUpdateServerParametersMessage(reqUpdParam.Id, true, null);
                    foreach (ParameterValue pv in reqUpdParam.ParameterValues)
                        this.serverParameterValues[pv.Identifier] = pv.Value;
                }
                this.SendMessage(rep);
                return;
            }

            QueryAnalysisEnginesMessage queryEngines = message as QueryAnalysisEnginesMessage;
            if (queryEngines != null)
            {
                this.SendMessage(new ReplyAnalysisEnginesMessage(queryEngines.Id, this.server.AnalysisEngines));
                return;
            }

            StartAnalysisMessage startAn = message as StartAnalysisMessage;
            if (startAn != null)
            {
                // A start message that reuses an id still present in the table closes the whole
                // interaction.
                if (this.analysisProcesses.ContainsKey(startAn.Id))
                {
                    Task.Factory.StartNew(() => this.Dispose("Received an invalid message."));
                    return;
                }
                Analysis analysis = new Analysis(this, startAn);
                this.analysisProcesses.Add(startAn.Id, analysis);
                // LongRunning gives each analysis its own thread, so a long analysis does not hold
                // up pool threads.
                Task.Factory.StartNew(analysis.Start, TaskCreationOptions.LongRunning);
                return;
            }

            StopAnalysisMessage stopAn = message as StopAnalysisMessage;
            if (stopAn != null)
            {
                if (!this.analysisProcesses.ContainsKey(stopAn.Id))
                    Task.Factory.StartNew(() => this.Dispose("Received an invalid message."));
                else
                {
                    Analysis analysis = this.analysisProcesses[stopAn.Id];
                    // The entry is removed before Stop is called, so a second stop with the same
                    // id closes the interaction. Analyses that finish on their own are never
                    // removed, so their ids cannot be used again.
                    this.analysisProcesses.Remove(stopAn.Id);
                    analysis.Stop();
                }
                return;
            }

            // Any message type not handled above closes the interaction.
            Task.Factory.StartNew(() => this.Dispose("Received an unexpected message."));
        }

        /// <summary>Raises the <see cref="Disconnected" /> event.</summary>
        protected void OnDisconnected()
        {
            if (this.Disconnected != null)
                this.Disconnected(this, new JaniInteractionEventArgs(this));
        }

        /// <summary>Serializes the given <paramref name="message" /> and queues it for sending to the client.</summary>
        /// <param name="message">The message to send.</param>
        public void SendMessage(JaniMessage message)
        {
            // Messages are only queued here; a derived class sends them. The analysis threads and
            // the receive loop both call this method.
            string text = JsonSerializer.Serialize(message, false, null);
            this.OutgoingMessages.Add(text);
        }

        /// <summary>Closes the interaction without giving a reason.</summary>
        public void Dispose()
        {
            this.Dispose(null);
        }

        /// <summary>Closes the interaction and waits until the processing of received messages has ended.</summary>
        /// <param name="reason">The reason sent to the client, or <c>null</c>.</param>
        protected virtual void Dispose(string reason)
        {
            // The reason is stored before cancelling, so the receive loop reads it when it sends
            // the close message.
            this.closeReason = reason;
            this.receiveTaskCancellation.Cancel();
            // This blocks until Run ends, so it must never be called on the thread that runs Run.
            this.receiveTaskTermination.WaitOne();
        }

        /// <summary>Gets the server this interaction works on.</summary>
        /// <value>The server.</value>
        internal JaniServer Server
        {
            get { return this.server; }
        }
    }
}
