/*
 * Base for observers that write simulation traces to a stream. It tracks whether a run is in
 * progress and remembers where each run's output begins, so a cancelled run can be cut off the
 * stream. Subclasses write the actual rows for experiments, delays and jumps, while the base
 * OnStart, OnEnd and Cancel move the status between in progress and ended. Create optionally wraps
 * the stream before disposal and returns a CSV observer formatting with either the invariant or
 * the current culture.
 */
using System;
using System.Globalization;
using System.IO;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation
{
    internal abstract class TraceStreamObserver<T> : IObserver<T> where T : struct, IState<T>
    {
        protected readonly Stream stream;
        protected readonly Func<string, bool> transitionFilter;
        protected readonly Func<string, bool> variableFilter;
        protected readonly bool includeInitialState;
        protected readonly bool includeTraceEnd;
        /// <summary>
        /// Exposed through TraceCount; the base never updates it, so any counting is left to
        /// subclasses.
        /// </summary>
        protected int traceCount;
        private ObserverStatus status;
        /// <summary>
        /// Stays -1 until the first OnStart; Cancel only seeks while a run is in progress, which
        /// OnStart sets up together with a real position.
        /// </summary>
        private long currentTraceStartPosition = -1;

        public TraceStreamObserver(Stream stream, Func<string, bool> transitionFilter, Func<string, bool> variableFilter, bool includeInitialState, bool includeTraceEnd, bool observeIntermediateDelays)
        {
            // Only the stream is checked; both filters are stored exactly as given.
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            this.stream = stream;
            this.transitionFilter = transitionFilter;
            this.variableFilter = variableFilter;
            this.includeInitialState = includeInitialState;
            this.includeTraceEnd = includeTraceEnd;
            this.ObserveIntermediateDelays = observeIntermediateDelays;
        }

        public abstract void OnStartExperiment(string experiment);

        /// <summary>
        /// Valid on a fresh observer or once the previous run has ended or been cancelled; calling
        /// it while a run is in progress throws.
        /// </summary>
        public virtual void OnStart(ref T initialState, double[] continuousInitialState)
        {
            if (this.status == ObserverStatus.TraceInProgress) throw new InvalidOperationException();
            this.status = ObserverStatus.TraceInProgress;
            // Captured before a subclass writes this run's rows, so a subclass override that calls
            // this first marks the true start of its output.
            this.currentTraceStartPosition = this.stream.Position;
        }
        public abstract void OnDelay(ref T targetState, double[] continuousTargetState);
        public abstract void OnDelay(double delay, ref T targetState, double[] continuousTargetState);
        public abstract void OnJump(string label, int[] transitions, ref T targetState, double[] continuousTargetState);
        public virtual void OnEnd(bool allPropertiesDecided, TraceEnd end)
        {
            // Ending with no run in progress throws; once ended, OnStart may begin the next run.
            if (this.status != ObserverStatus.TraceInProgress) throw new InvalidOperationException();
            this.status = ObserverStatus.TraceEnded;
        }

        /// <summary>
        /// Drops the run in progress. With no run in progress it does nothing; otherwise the status
        /// becomes TraceEnded even if the stream cannot seek.
        /// </summary>
        public virtual void Cancel()
        {
            if (this.status != ObserverStatus.TraceInProgress) return;
            this.status = ObserverStatus.TraceEnded;
            if (this.stream.CanSeek)
            {
                // Seek then truncate removes the partial run: if it began at byte 120 and 80 bytes
                // followed, position and length both return to 120, leaving earlier complete runs
                // intact.
                this.stream.Seek(this.currentTraceStartPosition, SeekOrigin.Begin);
                this.stream.SetLength(this.currentTraceStartPosition);
            }
        }

        public virtual void Dispose()
        {
            // Disposes whatever stream was passed in, which for Create with closeStreamOnDispose
            // false is the NonClosingStream wrapper rather than the caller's stream.
            this.stream.Dispose();
        }

        public bool ObserveIntermediateDelays { get; }

        public static TraceStreamObserver<T> Create(Stream stream, TraceStreamFormat format, string[] componentNames, string[] continuousVariableNames, Func<string, bool> actionFilter, Func<string, bool> variableFilter, bool includeInitialState, bool includeTraceEnd, bool observeIntermediateDelays, bool closeStreamOnDispose = true)
        {
            if (!closeStreamOnDispose)
            {
                // The wrapping happens before the format is chosen, so either CSV observer
                // receives the wrapper.
                stream = new NonClosingStream(stream);
            }
            // Every format other than CSVInvariant falls to the current culture, so numbers follow
            // the machine's locale, for instance a comma as decimal separator, 1,5 instead of 1.5.
            if (format == TraceStreamFormat.CSVInvariant)
            {
                return new TraceCsvObserver<T>(stream, componentNames, continuousVariableNames, actionFilter, variableFilter, includeInitialState, includeTraceEnd, observeIntermediateDelays, CultureInfo.InvariantCulture);
            }
            else
            {
                return new TraceCsvObserver<T>(stream, componentNames, continuousVariableNames, actionFilter, variableFilter, includeInitialState, includeTraceEnd, observeIntermediateDelays, CultureInfo.CurrentCulture);
            }
        }

        public int TraceCount => this.traceCount;
        public ObserverStatus Status => this.status;
    }
}
