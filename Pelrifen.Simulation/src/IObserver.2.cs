/*
 * Callbacks through which a simulation run is reported: an experiment start, then per run a start
 * state, delays and labelled jumps with their target states, and an end, plus cancellation and a
 * status query.
 */
using Pelrifen.Exploration;
using System;

namespace Pelrifen.Simulation
{
	interface IObserver<T> : IDisposable where T : struct, IState<T>
	{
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
