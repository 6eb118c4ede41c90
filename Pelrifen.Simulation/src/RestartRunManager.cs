using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Pelrifen.Simulation {
	/// <summary>
	/// Implements the RESTART method for getting unbiased weighted estimators.
	/// </summary>
	/// <typeparam name="T">The underlying state type.</typeparam>
	internal sealed class RestartRunManager<T> : RunManager<T> where T : struct, Exploration.IState<T> {

		/// <summary>
		/// The number of splitting factors to precompute.
		/// </summary>
		private const int MaxPrecomputedWeights = 32;

		/// <summary>
		/// Computes the importance level of states during runs.
		/// </summary>
		private readonly ImportanceFunction<T> importanceFunction;

		/// <summary>
		/// The strategies for evaluating runs, one per property that shares the runs.
		/// </summary>
		private readonly PropertyRunEvaluator<T>[] propertyEvaluators;

		/// <summary>
		/// The length of a tail that is considered in restarts as well.
		/// </summary>
		private readonly int prolongation;

		/// <summary>
		/// The strategy for properties at the long run, or <c>null</c>.
		/// </summary>
		private readonly LongRunAverageValueProperty.LongRunAverageValueRunEvaluator<T> lraPropertyEvaluator;

		/// <summary>
		/// The weights of the different levels in ascending order.
		/// </summary>
		private readonly long[] levelFactors;

		/// <summary>
		/// Intermediate storage of results computed during the current run, one per evaluator.
		/// </summary>
		private double[] result;

		/// <summary>
		/// Initializes a new instance of the <see cref="RestartRunManager{T}"/> class.
		/// </summary>
		/// <param name="run">The simulation run to convert into a simulation trajectory.</param>
		/// <param name="importanceFunction">The function used to compute the current importance.</param>
		/// <param name="prolongation">The length of a tail that is considered in restarts as well.</param>
		/// <param name="propertyEvaluators">The strategies for evaluating runs.</param>
		/// <param name="collectDiagnostics">Whether to compute and store diagnostics.</param>
		public RestartRunManager(SimulationRun<T> run, ImportanceFunction<T> importanceFunction, PropertyRunEvaluator<T>[] propertyEvaluators, int prolongation, bool collectDiagnostics) : base(run, collectDiagnostics) {
			if (importanceFunction is null)
				throw new ArgumentNullException(nameof(importanceFunction));
			if (propertyEvaluators is null)
				throw new ArgumentNullException(nameof(propertyEvaluators));
			if (prolongation < 0)
				throw new ArgumentOutOfRangeException(nameof(prolongation));
			this.importanceFunction = importanceFunction;
			this.propertyEvaluators = propertyEvaluators;
			this.prolongation = prolongation;
			lraPropertyEvaluator = propertyEvaluators[0] as LongRunAverageValueProperty.LongRunAverageValueRunEvaluator<T>;
			// Products are precomputed only for the first 32 levels. GetWeight derives deeper
			// levels on demand.
			levelFactors = new long[Math.Min(MaxPrecomputedWeights, importanceFunction.TargetLevel + 1)];
			// levelFactors[i] is the product of the splitting factors of levels 0 through i. For
			// example, factors 2, 3, 4 give 2, 6, 24.
			levelFactors[0] = importanceFunction.Splits[0];
			for (int i = 1; i < Math.Min(MaxPrecomputedWeights, levelFactors.Length); i++)
				levelFactors[i] = levelFactors[i - 1] * importanceFunction.GetSplittingFactor(i);
		}

		/// <summary>
		/// Parses and evaluates a run to completion, performing internal bookkeeping.
		/// </summary>
		/// <returns>The association value-weight pairs encountered.</returns>
		public override double[] PerformRun() {
			// initialize
			result = new double[propertyEvaluators.Length];
			Run.Start();
			// A run that ends during Start is returned unweighted, without any restarts.
			if (Run.IsDone)
				return Array.ConvertAll(propertyEvaluators, pe => pe.CurrentValue);
			// For long-run averages, the transient phase is stepped through first and its reward
			// is discarded by Reset, so only the steady part is counted.
			if (lraPropertyEvaluator is not null) {
				while (lraPropertyEvaluator.IsTransient && !Run.IsDone)
					Run.Step();
				if (Run.IsDone)
					return new double[] { this.lraPropertyEvaluator.CurrentValue };
				lraPropertyEvaluator.Reset();
			}
			// begin restarts
			Restart(0, importanceFunction.GetImportanceLevel(ref Run.CurrentState.State));
			// For long-run averages, the weighted reward is divided by the total evaluation time
			// to give an average.
			return Array.ConvertAll(result, r => r / (lraPropertyEvaluator is null ? 1d : lraPropertyEvaluator.TotalEvaluationTime));
		}

		/// <summary>
		/// Recursive. Each call runs splitCount branches from the current state, and nesting goes
		/// one level deeper per restart.
		/// </summary>
		private void Restart(int restartLevel, int actualLevel) {
			int splitCount = importanceFunction.GetSplittingFactor(restartLevel);
			int originalActualLevel = actualLevel;
			RunState<T> restartPoint = Run.CurrentState;

			while (splitCount-- > 0) {
				// new state chain
				actualLevel = originalActualLevel;
				// The last branch reuses the original state instead of a clone, which saves one
				// copy per restart.
				Run.CurrentState = splitCount == 0 ? restartPoint : restartPoint.Clone();
				// process this branch until leveling back down
				while (true) {
					// If a branch already starts above the restart level, it immediately opens a
					// nested restart at the next level.
					if (restartLevel < actualLevel) {
						// higher level reached - create a restart
						Restart(restartLevel + 1, actualLevel);
						if (Run.IsDone)
							break; // restart ended in a final state - we can throw away this path segment
						actualLevel = importanceFunction.GetImportanceLevel(ref Run.CurrentState.State);
					}
					else {
						// actually advance the state
						Run.Step();

						// check if we reached a termination point
						if (Run.IsDone) {
							// termination resolution depends on the property type - LRA properties need special treatment
							if (lraPropertyEvaluator is null) {
								// run is done and we got the final value of each evaluator
								for (int i = 0; i < propertyEvaluators.Length; i++) {
									double val = propertyEvaluators[i].CurrentValue;
									// A nonzero value is divided by the product of splitting
									// factors up to the restart level. With factors 2 and 3, a hit
									// at level 1 adds value/6.
									if (val != 0)
										result[i] += GetWeight(restartLevel, val);
								}
							}
							else {
								// take mean-value intermediate result (graph deadlocked)
								double val = lraPropertyEvaluator.CurrentReward;
								if (val != 0)
									result[0] += GetWeight(restartLevel, val);
								lraPropertyEvaluator.Reset();
							}
							break;
						}
						actualLevel = importanceFunction.GetImportanceLevel(ref Run.CurrentState.State);

						// special case: do we still have value in our estimator? take intermediate result
						if (lraPropertyEvaluator is not null && restartLevel != actualLevel) {
							double val = lraPropertyEvaluator.CurrentReward;
							if (val != 0)
								result[0] += GetWeight(restartLevel, val);
							lraPropertyEvaluator.Reset();
						}

						// check for leveling again
						if (restartLevel < actualLevel) {
							// higher level reached - create a restart
							Restart(restartLevel + 1, actualLevel);
							if (Run.IsDone)
								break; // restart ended in a final state - we can throw away this path segment
							actualLevel = importanceFunction.GetImportanceLevel(ref Run.CurrentState.State);
							continue;
						}

						// check for level 0 or reaching the "prolongation limit"
						if ((actualLevel == 0 && restartLevel != 0) || actualLevel < restartLevel - this.prolongation)
							break;
					}
				}
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private double GetWeight(int level, double value) {
			// Levels of 32 and above divide by their own factor one at a time, down to level 31.
			// From there the precomputed product is used.
			for (;level >= MaxPrecomputedWeights; level--)
				value /= importanceFunction.GetSplittingFactor(level);
			return value / this.levelFactors[level];
		}

		/// <summary>
		/// Gets the average run length achieved by this run manager, or <see cref="double.NaN"/> if not available.
		/// </summary>
		public override double AverageRunLength => double.NaN;

		/// <summary>
		/// Gets a string describing the run manager type.
		/// </summary>
		public override string RunType => Run.RunType + " / RESTART" + (this.prolongation == 0 ? string.Empty : ("-P" + this.prolongation.ToString(CultureInfo.InvariantCulture)));
	}
}
