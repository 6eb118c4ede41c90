/*
 * Collects complete simulation traces in memory and appends them to the caller's list. Between
 * OnStart and OnEnd it buffers the states, continuous states, transitions and labels of the trace
 * that passes the transition filter. OnEnd turns those buffers into one Trace and clears them for
 * the next trace. Cancel drops all buffers, after which Status reports TraceEnded.
 */
using Pelrifen.Exploration;
using System;
using System.Collections.Generic;

namespace Pelrifen.Simulation
{
    internal sealed class TraceSetObserver<T> : IObserver<T> where T : struct, IState<T>
    {
        /// <summary>
        /// Owned by the caller and only ever appended to.
        /// </summary>
        private readonly List<Trace> traces;

        private List<IState> states = new List<IState>();
        /// <summary>
        /// Null for traces that have no continuous state. Which applies is decided in OnStart from
        /// the initial state.
        /// </summary>
        private List<double[]> continuousStates;
        private List<int[]> transitions = new List<int[]>();
        private List<TransitionLabel> labels = new List<TransitionLabel>();

        private readonly string[] continuousVariableNames;
        private readonly Func<string, bool> transitionFilter;

        public bool ObserveIntermediateDelays { get; }

        public TraceSetObserver(List<Trace> traces, string[] continuousVariableNames, Func<string, bool> transitionFilter, bool observeIntermediateDelays)
        {
            if (traces == null) throw new ArgumentNullException(nameof(traces));

            this.traces = traces;

            this.continuousVariableNames = continuousVariableNames;
            this.transitionFilter = transitionFilter;
            this.ObserveIntermediateDelays = observeIntermediateDelays;
        }

        public void OnStartExperiment(string experiment)
        {
            // Do nothing.
        }

        /// <summary>
        /// A trace must be ended by OnEnd before the next one starts; otherwise this throws
        /// InvalidOperationException.
        /// </summary>
        public void OnStart(ref T initialState, double[] continuousInitialState = null)
        {
            if (this.states.Count != 0) throw new InvalidOperationException();

            this.states.Add((IState)initialState);

            // Reset per trace, so a trace without continuous values does not carry a list over
            // from an earlier trace.
            if (continuousInitialState == null)
            {
                this.continuousStates = null;
            }
            else
            {
                if (this.continuousStates == null)
                    this.continuousStates = new List<double[]>(states.Capacity);

                // The array is cloned so later changes the caller makes to it do not alter the
                // recorded state.
                this.continuousStates.Add((double[])continuousInitialState.Clone());
            }
        }

        public void OnDelay(ref T targetState, double[] continuousTargetState = null)
        {
            OnDelay(double.NaN, ref targetState, continuousTargetState);
        }

        public void OnDelay(double delay, ref T targetState, double[] continuousTargetState = null)
        {
            if (this.transitionFilter == null || this.transitionFilter("delay"))
            {
                this.states.Add((IState)targetState);
                // When the trace tracks continuous values, every delay and jump must supply a
                // non-null continuous array.
                this.continuousStates?.Add((double[])continuousTargetState.Clone());
                // A null transitions entry marks a delay, as opposed to a jump.
                this.transitions.Add(null);
                // The delay, NaN when unknown, is stored as the step's label.
                this.labels.Add((TransitionLabel)delay);
            }
        }

        public void OnJump(string label, int[] transitions, ref T targetState, double[] continuousTargetState = null)
        {
            if (this.transitionFilter == null || this.transitionFilter(label.ToString()))
            {
                this.states.Add((IState)targetState);
                this.continuousStates?.Add((double[])continuousTargetState.Clone());
                this.transitions.Add(transitions);
                this.labels.Add((TransitionLabel)label);
            }
        }

        public void OnEnd(bool allPropertiesDecided, TraceEnd end)
        {
            // If no trace has started, OnEnd adds nothing. The lists are copied to arrays before
            // being cleared, so the added Trace keeps its data.
            if (this.states.Count != 0)
            {
                traces.Add(new Trace(this.states.ToArray(), this.continuousStates?.ToArray(), continuousVariableNames, this.labels.ToArray(), allPropertiesDecided, end));
            
                this.states.Clear();
                this.continuousStates?.Clear();
                this.transitions.Clear();
                this.labels.Clear();
            }
        }

        public void Cancel()
        {
            this.states = null;
            this.continuousStates = null;
            this.transitions = null;
            this.labels = null;
        }

        public void Dispose()
        {
            // Do nothing.
        }

        /// <summary>
        /// Reports TraceInProgress whenever the buffers exist, including between traces, and
        /// TraceEnded only after Cancel.
        /// </summary>
        public ObserverStatus Status
        {
            get
            {
                if (this.states != null)
                    return ObserverStatus.TraceInProgress;
                else
                    return ObserverStatus.TraceEnded;
            }
        }
    }
}
