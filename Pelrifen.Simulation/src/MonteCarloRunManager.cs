using System;

namespace Pelrifen.Simulation {
	/// <summary>
	/// Evaluates discrete-event simulations using the Monte Carlo method.
	/// </summary>
	/// <typeparam name="T">The underlying state type to operate on.</typeparam>
	internal sealed class MonteCarloRunManager<T> : RunManager<T> where T : struct, Exploration.IState<T> {

		/// <summary>
		/// The different property evaluators to be evaluated by this instance.
		/// </summary>
		private readonly PropertyRunEvaluator<T>[] propertyEvaluators;

		/// <summary>
		/// The number of runs completed so far, or zero.
		/// </summary>
		private int completedRunCount;

		/// <summary>
		/// The average length of completed runs, or zero.
		/// </summary>
		private double diagnosticsAverageRunLength;

		/// <summary>
		/// Initializes a new instance of the <see cref="MonteCarloRunManager{T}"/> class.
		/// </summary>
		/// <param name="run">The simulation run to convert into a simulation trajectory.</param>
		/// <param name="propertyEvaluators">The different property evaluators to be evaluated by this instance.</param>
		/// <param name="collectDiagnostics">Whether to compute and store diagnostics.</param>
		public MonteCarloRunManager(SimulationRun<T> run, PropertyRunEvaluator<T>[] propertyEvaluators, bool collectDiagnostics) : base(run, collectDiagnostics) {
			if (propertyEvaluators is null)
				throw new ArgumentNullException(nameof(propertyEvaluators));
			this.propertyEvaluators = propertyEvaluators;
		}

		/// <summary>
		/// Parses and evaluates a run to completion, performing internal bookkeeping.
		/// </summary>
		/// <returns>The values of the property evaluators at the end of the run.</returns>
		public override double[] PerformRun() {
			// Each call simulates exactly one complete run.
			Run.Run();
			completedRunCount++;
			// Running mean: avg += (x − avg) / n. For example, lengths 10 then 20 give averages
			// 10, then 15.
			if (CollectDiagnostics)
				diagnosticsAverageRunLength += (Run.CurrentState.currentRunLength - diagnosticsAverageRunLength) / completedRunCount;
			// Returns one value per evaluator, in the same order as the constructor's array.
			return Array.ConvertAll(this.propertyEvaluators, pe => pe.CurrentValue);
		}

		/// <summary>
		/// Gets the average run length achieved by this run manager, or <see cref="double.NaN"/> if not available.
		/// </summary>
		public override double AverageRunLength => completedRunCount == 0 ? double.NaN : diagnosticsAverageRunLength;

		/// <summary>
		/// Gets a string describing the run manager type.
		/// </summary>
		public override string RunType => Run.RunType;
	}
}
