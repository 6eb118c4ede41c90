/*
 * Receives the events of each simulated trace: experiment start, trace start, delays, jumps with a
 * label and transition indices, and the end with its TraceEnd reason. Cancel abandons a running
 * trace, and Status reports whether one is in progress.
 */
using System;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation {
    internal interface IObserver<T> : IDisposable where T : struct, IState<T> {
        void OnStartExperiment(string experiment);

        void OnStart(ref T initialState, double[] continuousInitialState = null);

        void OnDelay(ref T targetState, double[] continuousTargetState = null);

        void OnDelay(double delay, ref T targetState, double[] continuousTargetState = null);

        void OnJump(string label, int[] transitions, ref T targetState, double[] continuousTargetState = null);

        void OnEnd(bool allPropertiesDecided, TraceEnd end);

        void Cancel();
        
        ObserverStatus Status { get; }

        bool ObserveIntermediateDelays { get; }
    }
}
