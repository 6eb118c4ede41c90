using Pelrifen.Exploration;
using Pelrifen.Modularity;
using System;
using System.Globalization;
using System.IO;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Simulation observer that writes finite generated traces to a stream
    /// in CSV format.
    /// </summary>
    internal abstract class TraceStreamObserver : IObserver, IDisposable
    {
        #region Fields
        protected readonly Stream stream;
        /// <summary>
        /// Recorded at each trace start so Cancel can cut the stream back to drop a partial trace.
        /// </summary>
        private long currentTraceStartPosition = -1;

        protected readonly Func<string, bool> transitionFilter;
        protected readonly Func<string, bool> variableFilter;
        protected readonly bool includeInitialState;
        protected readonly bool includeTraceEnd;

        private ObserverStatus status;
        protected int traceCount;
        #endregion

        #region Public interface
        /// <summary>
        /// Constructs an observer collecting finite traces as
        /// part of a simulation.
        /// The traces are written to the given stream.
        /// </summary>
        /// <param name="stream">The stream to which collected traces are written.</param>
        /// <param name="transitionFilter">Filter to allow only certain actions to occur in traces.</param>
        /// <param name="variableFilter">Filter to allow only certain variables to occur in traces.</param>
        /// <param name="includeInitialState">Whether to include the initial state in the trace.</param>
        /// <param name="includeTraceEnd">Whether to include the trace termination situation at the end.</param>
        public TraceStreamObserver(
            Stream stream,
            Func<string, bool> transitionFilter,
            Func<string, bool> variableFilter,
            bool includeInitialState,
            bool includeTraceEnd)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            this.stream = stream;
            this.transitionFilter = transitionFilter;
            this.variableFilter = variableFilter;
            this.includeInitialState = includeInitialState;
            this.includeTraceEnd = includeTraceEnd;
        }


        /// <see cref="Pelrifen.Exploration.Explorer.OnStart"/>
        public virtual void OnStart(IState initialState)
        {
            // Traces must alternate strictly between start and end; a second start without an end
            // throws.
            if (status == ObserverStatus.TraceInProgress)
                throw new InvalidOperationException();

            status = ObserverStatus.TraceInProgress;
            currentTraceStartPosition = stream.Position;
        }

        /// <summary>
        /// Notifies the observer that a new experiment starts.
        /// </summary>
        public abstract void OnStartExperiment(string experiment);

        /// <see cref="IObserver.OnDelay(IState)"/>
        public abstract void OnDelay(IState targetState);

        /// <see cref="IObserver.OnDelay(double, IState)"/>
        public abstract void OnDelay(double delay, IState targetState);

        /// <see cref="IObserver.OnJump(string, int[], IState)"/>
        public abstract void OnJump(string label, int[] transitions, IState targetState);

        /// <see cref="IObserver.OnEnd(bool, TraceEnd)"/>
        public virtual void OnEnd(bool allPropertiesDecided, TraceEnd end)
        {
            if (status != ObserverStatus.TraceInProgress)
                throw new InvalidOperationException();

            status = ObserverStatus.TraceEnded;
        }

        /// <see cref="IObserver.Cancel()"/>
        public virtual void Cancel()
        {
            // Repeated cancels, or a cancel between traces, leave the stream untouched.
            if (status != ObserverStatus.TraceInProgress)
                return;
            status = ObserverStatus.TraceEnded;
            // On a stream that cannot seek, the partial trace stays in the output.
            if (stream.CanSeek)
            {
                // Reset to the start of the trace
                stream.Seek(currentTraceStartPosition, SeekOrigin.Begin);
                stream.SetLength(currentTraceStartPosition);
            }
        }

        /// <see cref="IDisposable.Dispose"/>
        public virtual void Dispose()
        {
            stream.Dispose();
        }
        #endregion

        #region Public static methods
        /// <summary>
        /// Creates an instance of a <see cref="Pelrifen.Simulation.TraceStreamObserver"/> with the specified settings.
        /// </summary>
        public static TraceStreamObserver Create(
            Stream stream,
            TraceStreamFormat format,
            string[] componentNames,
            Func<string, bool> actionFilter,
            Func<string, bool> variableFilter,
            bool includeInitialState,
            bool includeTraceEnd,
            bool closeStreamOnDispose = true)
        {
            // The wrapper lets Dispose leave the caller's stream open.
            if (!closeStreamOnDispose)
                stream = new NonClosingStream(stream);

            switch (format)
            {
                case TraceStreamFormat.CSVInvariant:
                    return new TraceCsvObserver(
                        stream, componentNames,
                        actionFilter, variableFilter,
                        includeInitialState, includeTraceEnd,
                        CultureInfo.InvariantCulture);
                case TraceStreamFormat.CSV:
                // Unknown formats fall back to the current culture like plain CSV.
                default:
                    return new TraceCsvObserver(
                        stream, componentNames,
                        actionFilter, variableFilter,
                        includeInitialState, includeTraceEnd,
                        CultureInfo.CurrentCulture);
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// The number of traces that have been written to the stream.
        /// </summary>
        public int TraceCount
        {
            get { return traceCount; }
        }

        /// <see cref="Pelrifen.Simulation.IObserver.Status"/>
        public ObserverStatus Status
        {
            get { return status; }
        }
        #endregion
    }
}
