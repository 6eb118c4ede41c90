/*
 * Base for observers that write simulation traces to a stream, with a two-state status so that
 * each OnStart is closed by OnEnd or Cancel. OnStart records the stream position where the trace
 * begins, and Cancel uses it to cut an unfinished trace off a seekable stream. Subclasses write
 * the experiment, delay and jump output, and Create returns the CSV subclass configured with a
 * culture.
 */
using System;
using System.IO;
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation {
    internal abstract class TraceStreamObserver<T> : IObserver<T> where T : struct, IState<T> {
        protected readonly Stream stream;
        protected readonly Func<string,bool> transitionFilter;
        protected readonly Func<string,bool> variableFilter;
        protected readonly bool includeInitialState;
        protected readonly bool includeTraceEnd;
        /// <summary>
        /// The base class never changes this value; TraceCount reports whatever subclasses store
        /// here.
        /// </summary>
        protected int traceCount = 0;
        /// <summary>
        /// Holds -1 until the first OnStart. Cancel reads it only while a trace is in progress, so
        /// the -1 is never used as a seek target.
        /// </summary>
        private long currentTraceStartPosition = -1;
        
        private ObserverStatus status = ObserverStatus.TraceEnded;
        
        public TraceStreamObserver(Stream stream, Func<string,bool> transitionFilter, Func<string,bool> variableFilter, bool includeInitialState, bool includeTraceEnd, bool observeIntermediateDelays) {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            this.stream = stream;
            this.transitionFilter = transitionFilter;
            this.variableFilter = variableFilter;
            this.includeInitialState = includeInitialState;
            this.includeTraceEnd = includeTraceEnd;
            this.ObserveIntermediateDelays = observeIntermediateDelays;
        }

        /// <summary>
        /// Overrides must call this base method, or the status check and the start position that
        /// Cancel relies on fall out of step.
        /// </summary>
        public virtual void OnStart(ref T initialState, double[] continuousInitialState = null) {
            if (status != ObserverStatus.TraceEnded) throw new InvalidOperationException();
            status = ObserverStatus.TraceInProgress;
            currentTraceStartPosition = stream.Position;
        }

        /// <summary>
        /// Throws unless a trace is in progress, so two OnEnd calls in a row, or OnEnd after
        /// Cancel, fail.
        /// </summary>
        public virtual void OnEnd(bool allPropertiesDecided, TraceEnd end) {
            if (status != ObserverStatus.TraceInProgress) throw new InvalidOperationException();
            status = ObserverStatus.TraceEnded;
        }
        
        public virtual void Cancel() {
            // When no trace is running, Cancel does nothing, so it may be called after OnEnd.
            if (status == ObserverStatus.TraceEnded) return;
            status = ObserverStatus.TraceEnded;
            // On a stream that cannot seek, the partial trace stays written and only the status is
            // reset.
            if (stream.CanSeek) {
                // Remove the trace from the stream.
                stream.Seek(currentTraceStartPosition, SeekOrigin.Begin);
                stream.SetLength(currentTraceStartPosition);
            }
        }

        public abstract void OnStartExperiment(string experiment);

        public abstract void OnDelay(ref T targetState, double[] continuousTargetState = null);

        public abstract void OnDelay(double delay, ref T targetState, double[] continuousTargetState = null);

        public abstract void OnJump(string label, int[] transitions, ref T targetState, double[] continuousTargetState = null);
        
        /// <summary>
        /// When closeStreamOnDispose was false, Create wrapped the stream, so it is the wrapper
        /// that gets disposed here.
        /// </summary>
        public virtual void Dispose() {
            stream.Dispose();
        }
        
        public static TraceStreamObserver<T> Create(Stream stream, TraceStreamFormat format, string[] componentNames, string[] continuousVariableNames, Func<string,bool> actionFilter, Func<string,bool> variableFilter, bool includeInitialState, bool includeTraceEnd, bool observeIntermediateDelays, bool closeStreamOnDispose = true) {
            if (!closeStreamOnDispose) stream = new NonClosingStream(stream);
            // Only CSVInvariant gets the invariant culture; CSV formats numbers with the current
            // culture.
            if (format == TraceStreamFormat.CSVInvariant) {
                return new TraceCsvObserver<T>(stream, componentNames, continuousVariableNames, actionFilter, variableFilter, includeInitialState, includeTraceEnd, observeIntermediateDelays, System.Globalization.CultureInfo.InvariantCulture);
            } else {
                return new TraceCsvObserver<T>(stream, componentNames, continuousVariableNames, actionFilter, variableFilter, includeInitialState, includeTraceEnd, observeIntermediateDelays, System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        public int TraceCount => traceCount;

        public bool ObserveIntermediateDelays { get; }

        public ObserverStatus Status => status;
    }
}
