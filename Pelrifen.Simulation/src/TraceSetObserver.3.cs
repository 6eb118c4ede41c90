using System;
using System.Collections.Generic;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Simulation observer collecting a set of finite generated traces of the system.
    /// </summary>
    internal sealed class TraceSetObserver : IObserver
    {
        #region Fields
        /// <summary>
        /// Shared with the caller; completed traces are appended here and never removed.
        /// </summary>
        private readonly List<Trace> traces;
        private List<IState> states;
        private List<int[]> transitions;
        private List<TransitionLabel> labels;

        private readonly Func<string, bool> transitionFilter;
        #endregion

        #region Public interface
        /// <summary>
        /// Constructs an observer collecting finite traces as
        /// part of a simulation.
        /// The traces are added to the given list when the observer is notified
        /// that a trace has ended.
        /// </summary>
        /// <param name="traces">The list to which collected traces are added.</param>
        public TraceSetObserver(List<Trace> traces, Func<string, bool> transitionFilter)
        {
            if (traces == null)
                throw new ArgumentNullException("traces");

            this.traces = traces;
            this.transitionFilter = transitionFilter;

            // These three lists advance in step apart from states, which holds one more entry for
            // the initial state.
            states = new List<IState>();
            transitions = new List<int[]>();
            labels = new List<TransitionLabel>();
        }

        /// <see cref="Pelrifen.Exploration.Explorer.OnStart"/>
        public void OnStart(IState initialState)
        {
            // A new trace may start only after the previous one ended and the buffers were
            // cleared.
            if (states.Count != 0)
                throw new InvalidOperationException();

            states.Add(initialState);
        }

        /// <see cref="IObserver.OnDelay(IState)"/>
        public void OnDelay(IState targetState)
        {
            OnDelay(double.NaN, targetState);
        }

        /// <see cref="IObserver.OnDelay(double, IState)"/>
        public void OnDelay(double delay, IState targetState)
        {
            if (transitionFilter == null || transitionFilter("delay"))
            {
                states.Add(targetState);
                transitions.Add(null);
                // NaN passes through the implicit double conversion, so an unknown delay is stored
                // as a delay label.
                labels.Add(delay);
            }
        }

        /// <see cref="IObserver.OnJump(string, int[], IState)"/>
        public void OnJump(string label, int[] transitions, IState targetState)
        {
            if (transitionFilter == null || transitionFilter(label.ToString()))
            {
                states.Add(targetState);
                this.transitions.Add(transitions);
                labels.Add(label);
            }
        }

        /// <see cref="IObserver.OnEnd(bool, TraceEnd)"/>
        public void OnEnd(bool allPropertiesDecided, TraceEnd end)
        {
            // An end with no started trace adds nothing, so repeated OnEnd calls are harmless.
            if (states.Count != 0)
            {
                traces.Add(new Trace(states.ToArray(), labels.ToArray(), allPropertiesDecided, end));
                states.Clear();
                transitions.Clear();
                labels.Clear();
            }
        }

        /// <see cref="IObserver.Cancel"/>
        public void Cancel()
        {
            // After cancel the buffers are null, so any further notification other than OnEnd
            // throws a NullReferenceException; Status reports TraceEnded.
            states = null;
            transitions = null;
            labels = null;
        }

        /// <see cref="IObserver.Status"/>
        public ObserverStatus Status
        {
            get { return states == null ? ObserverStatus.TraceEnded : ObserverStatus.TraceInProgress; }
        }
        #endregion
    }
}
