using System;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Interface implemented by trace observers for simulation.
    /// </summary>
    internal interface IObserver
    {
        /// <see cref="Pelrifen.Exploration.Explorer.OnStart"/>
        void OnStart(IState initialState);

        /// <summary>
        /// Instructs a trace observer that a delay transition has been taken.
        /// This version of OnDelay does not provide the delay time.
        /// </summary>
        void OnDelay(IState targetState);

        /// <summary>
        /// Instructs a trace observer that a delay transition has been taken.
        /// </summary>
        /// <param name="delay">The delay time taken.</param>
        void OnDelay(double delay, IState targetState);

        /// <summary>
        /// Instructs a trace observer that a transition, possibly involving multiple components, has been taken.
        /// </summary>
        /// <param name="label">Label of the transition.</param>
        /// <param name="transitions">
        /// Contains the local edge numbers of the components that take part in the transition.
        /// A negative number indicates that the corresponding component does not take part in the transition.
        /// Can be null if the network does not support reporting individual edge numbers.
        /// </param>
        void OnJump(string label, int[] transitions, IState targetState);

        /// <summary>
        /// Instructs an observer that the last trace has ended.
        /// </summary>
        /// <param name="allPropertiesDecided">Indicate whether all properties for which the observer is evaluated have been decided. This can be used, e.g., to decide if a rare event was visited at all.</param>
        /// <param name="end">Why the trace ended.</param>
        void OnEnd(bool allPropertiesDecided, TraceEnd end);
        
        /// <summary>
        /// Cancels broadcasting notifications to this observer, e.g., when
        /// an evaluation terminates. Additional calls to this method
        /// are ignored.
        /// </summary>
        void Cancel();

        /// <summary>
        /// Return the current observer status.
        /// </summary>
        ObserverStatus Status { get; }
    }

    /// <summary>
    /// TraceEnded is the default value, so a new observer is ready to start a trace.
    /// </summary>
    internal enum ObserverStatus
    {
        TraceEnded,
        TraceInProgress
    }
}
