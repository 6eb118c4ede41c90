using System;

namespace Pelrifen.Simulation {

	/// <summary>
	/// Handles starting queued split states and collecting data.
	/// </summary>
	/// <typeparam name="T">The state type on which to operate.</typeparam>
	internal abstract class RunManager<T> where T : struct, Exploration.IState<T> {

		/// <summary>
		/// The implementing simulation run.
		/// </summary>
		protected readonly SimulationRun<T> Run;

		/// <summary>
		/// Whether diagnostics should be collected.
		/// </summary>
		protected readonly bool CollectDiagnostics;

		/// <summary>
		/// Runs a complete simulation run.
		/// </summary>
		/// <returns>The association value-weight pairs encountered.</returns>
		public abstract double[] PerformRun();

		/// <summary>
		/// Gets the average run length achieved by this run manager, or <see cref="double.NaN"/> if not available.
		/// </summary>
		public abstract double AverageRunLength { get; }

		/// <summary>
		/// Gets a string describing the run manager type.
		/// </summary>
		public abstract string RunType { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="RunManager{T}"/> class.
		/// </summary>
		/// <param name="run">The simulation run to convert into a simulation trajectory.</param>
		/// <param name="collectDiagnostics">Whether to compute diagnostics on the run manager.</param>
		protected RunManager(SimulationRun<T> run, bool collectDiagnostics) {
			// The run is required and is shared with subclasses through Run. It is stored without
			// being copied.
			if (run is null)
				throw new ArgumentNullException(nameof(run));
			Run = run;
			CollectDiagnostics = collectDiagnostics;
		}
	}
}
