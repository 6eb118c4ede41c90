using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Pelrifen.Simulation {
	/// <summary>
	/// Implements multi-level splitting for simple probabilities (without weighting).
	/// </summary>
	/// <typeparam name="T">The underlying state type.</typeparam>
	internal sealed class FixedEffortRunManager<T> : RunManager<T> where T : struct, Exploration.IState<T> {

		/// <summary>
		/// Data associated with a given importance level.
		/// </summary>
		private struct LevelData {

			/// <summary>
			/// The number of runs independently satisfying the property from the initial states of this level.
			/// </summary>
			public int TargetCount;

			/// <summary>
			/// The number of runs leaving this level towards higher-valued levels (of all runs starting here).
			/// </summary>
			public int LevelUpCount;

			/// <summary>
			/// The number of runs in the simulation ending without level-up and not satisfying the property.
			/// </summary>
			public int EndedCount;

			/// <summary>
			/// The run states to use for split runs at this level.
			/// </summary>
			public RunState<T>[] InitialRunStates;

			/// <summary>
			/// Stores for each <see cref="InitialRunStates"/> at which level the state actually is.
			/// </summary>
			public int[] InitialStateActualLevel;

			/// <summary>
			/// The number of initial states (and run states) added to this level.
			/// </summary>
			public int InitialStateCount;

			/// <summary>
			/// Initializes a new instance of the <see cref="LevelData"/> struct.
			/// </summary>
			/// <param name="maxInitialStates">The maximal amount of run states to store.</param>
			/// <exception cref="ArgumentOutOfRangeException"><paramref name="maxInitialStates"/> is negative.</exception>
			public LevelData(int maxInitialStates) {
				if (maxInitialStates < 0)
					throw new ArgumentOutOfRangeException(nameof(maxInitialStates));
				TargetCount = 0;
				LevelUpCount = 0;
				EndedCount = 0;
				InitialRunStates = new RunState<T>[maxInitialStates];
				InitialStateActualLevel = new int[maxInitialStates];
				InitialStateCount = 0;
			}

			/// <summary>
			/// Adds an initial run state to this level.
			/// </summary>
			/// <param name="rs">The initial run state.</param>
			/// <param name="actualLevel">The actual level this initial state uses (often the current).</param>
			public void AddInitialState(RunState<T> rs, int actualLevel) {
				// When the buffer is full, capacity doubles, for example from 4 to 8. Both arrays
				// are resized together so that index i in one matches index i in the other.
				if (InitialStateCount == InitialRunStates.Length) {
					Array.Resize(ref InitialRunStates, InitialRunStates.Length * 2);
					Array.Resize(ref InitialStateActualLevel, InitialStateActualLevel.Length * 2);
				}
				InitialRunStates[InitialStateCount] = rs;
				InitialStateActualLevel[InitialStateCount] = actualLevel;
				InitialStateCount++;
			}

			/// <summary>
			/// Wipes all contents of this instance.
			/// </summary>
			public void Clear() {
				TargetCount = 0;
				LevelUpCount = 0;
				EndedCount = 0;
				// Only the used slots are cleared, and capacity is kept, so the arrays are reused
				// across runs without reallocating.
				for (int i = 0; i < InitialStateCount; i++)
					InitialRunStates[i] = null; // allow garbage collection of the run states
				InitialStateCount = 0;
			}

			/// <summary>
			/// Returns a <see cref="string"/> that represents this instance.
			/// </summary>
			/// <returns>A <see cref="string"/> that represents this instance.</returns>
			public override string ToString() {
				// Example output: 10 runs with 3 up, 5 ended and 2 successes gives "10 started: 3
				// up, 5 ended, 2 successes".
				return (TargetCount + LevelUpCount + EndedCount).ToString(CultureInfo.InvariantCulture) +
					" started: " + LevelUpCount.ToString(CultureInfo.InvariantCulture) + " up, " +
					EndedCount.ToString(CultureInfo.InvariantCulture) + " ended, " +
					TargetCount.ToString(CultureInfo.InvariantCulture) + " successes";
			}
		}

		/// <summary>
		/// Computes the importance level of states during runs.
		/// </summary>
		private readonly ImportanceFunction<T> importanceFunction;

		/// <summary>
		/// The strategy for evaluating runs.
		/// </summary>
		private readonly PropertyRunEvaluator<T> propertyEvaluator;

		/// <summary>
		/// The number of runs from each level level to aim for.
		/// </summary>
		private readonly int runsPerLevel;

		/// <summary>
		/// Whether results should be weighted by splitting factors.
		/// </summary>
		private readonly bool weighBySplittingFactor;

		/// <summary>
		/// The data collected for each level.
		/// </summary>
		private readonly LevelData[] levels;

		/// <summary>
		/// The level currently handled in <see cref="PerformRun"/>.
		/// </summary>
		private int currentLevel;

		/// <summary>
		/// The initial state index within the current level being handled in <see cref="PerformRun"/>.
		/// </summary>
		private int nextInitialStateIndex;

		/// <summary>
		/// The level of the very first simulation state in the current run.
		/// </summary>
		private int initialStateLevel;

		/// <summary>
		/// Initializes a new instance of the <see cref="FixedEffortRunManager{T}"/> class.
		/// </summary>
		/// <param name="run">The simulation run to convert into a simulation trajectory.</param>
		/// <param name="importanceFunction">The function used to compute the current importance.</param>
		/// <param name="propertyEvaluator">The strategy to use for evaluating runs.</param>
		/// <param name="runsPerLevel">The number of runs to consider from the initial states of each level.</param>
		/// <param name="weighBySplittingFactor">Whether results should be weighed by the splitting factor at each level.</param>
		/// <param name="collectDiagnostics">Whether to compute and store diagnostics.</param>
		public FixedEffortRunManager(SimulationRun<T> run, ImportanceFunction<T> importanceFunction, PropertyRunEvaluator<T> propertyEvaluator, int runsPerLevel, bool weighBySplittingFactor, bool collectDiagnostics) : base(run, collectDiagnostics) {
			if (importanceFunction is null)
				throw new ArgumentNullException(nameof(importanceFunction));
			// At least one run per level is required, otherwise no level would ever be simulated.
			if (runsPerLevel <= 0)
				throw new ArgumentOutOfRangeException(nameof(runsPerLevel));
			this.importanceFunction = importanceFunction;
			this.propertyEvaluator = propertyEvaluator;
			this.runsPerLevel = runsPerLevel;
			this.weighBySplittingFactor = weighBySplittingFactor;
			// There is one entry per level, from 0 up to and including the target level.
			this.levels = new LevelData[importanceFunction.TargetLevel + 1];
			for (int i = 0; i < this.levels.Length; i++) {
				// The initial capacity matches the expected number of runs. For example, 100 runs
				// per level with splitting factor 5 gives room for 400 states.
				int initialSize = this.runsPerLevel * (this.weighBySplittingFactor ? Math.Max(1, this.importanceFunction.GetSplittingFactor(i) - 1) : 1);
				this.levels[i] = new LevelData(initialSize);
			}
		}

		/// <summary>
		/// Performs a complete simulation run, splitting across multiple levels and performing internal bookkeeping.
		/// </summary>
		/// <returns>The association value-weight pairs encountered.</returns>
		public override double[] PerformRun() {
			// Counts from the previous call are wiped, because each call produces one independent
			// estimate.
			ClearLevels();
			bool trackProgress = false;
			Run.Start();
			// The first state may already lie above level 0, so it is filed under its actual
			// level.
			initialStateLevel = importanceFunction.GetImportanceLevel(ref Run.CurrentState.State);
			levels[initialStateLevel].AddInitialState(Run.CurrentState, initialStateLevel);
			// Each skipped lower level records one level-up. Without it, the product of level-up
			// fractions below the start level would be 0/0 and end the estimate early.
			for (int i = 0; i < initialStateLevel; i++)
				levels[i].LevelUpCount = 1; // we need to account for the number of "instantly leveling up" runs, including those not starting in level zero
			// A run that is done right after Start yields 1 if the property holds, otherwise
			// 0.
			if (Run.IsDone) {
				trackProgress = propertyEvaluator.CurrentValue > 0;
				if (trackProgress)
					return new double[] { 1 };
				else
					return new double[1];
			}
			currentLevel = 0;
			// Levels are handled in ascending order, and new states are only added to the next
			// level. Each level's state list is therefore complete before that level is processed.
			while (currentLevel <= importanceFunction.TargetLevel) {
				if (levels[currentLevel].InitialStateCount != 0) {
					// For example, with weighting, splitting factor 4 and 100 runs per level, 300
					// runs are started from this level.
					int levelRuns = weighBySplittingFactor ? Math.Max(1, importanceFunction.GetSplittingFactor(currentLevel) - 1) : 1; // subtract 1 because we attempt each state once anyway
					for (int i = 0; i < this.runsPerLevel * levelRuns; i++) {
						// simulate a run until a decision can be taken
						nextInitialStateIndex = i % levels[currentLevel].InitialStateCount;
						// Start states are used round-robin via i % count; with 3 states and 7
						// runs they are used as 0,1,2,0,1,2,0. A state whose recorded level is
						// above the current one is passed straight up and counted as a level-up
						// without simulating.
						if (levels[currentLevel].InitialStateActualLevel[nextInitialStateIndex] > currentLevel) { // level already shot past?
							levels[currentLevel].LevelUpCount++;
							levels[currentLevel + 1].AddInitialState(levels[currentLevel].InitialRunStates[nextInitialStateIndex], levels[currentLevel].InitialStateActualLevel[nextInitialStateIndex]);
							continue;
						}
						// The stored start state is cloned so that it stays unchanged for later
						// runs from the same index.
						Run.CurrentState = levels[currentLevel].InitialRunStates[nextInitialStateIndex].Clone();
						int newLevel;
						bool ended = false;
						// Steps continue while the level stays at or below the current one. Only a
						// rise above it, or the end of the run, stops the loop.
						do {
							Run.Step();
							newLevel = importanceFunction.GetImportanceLevel(ref Run.CurrentState.State);
							if (Run.IsDone) {
								// Any positive final value counts as reaching the target.
								if (propertyEvaluator.CurrentValue > 0)
									levels[currentLevel].TargetCount++;
								else
									levels[currentLevel].EndedCount++;
								ended = true;
								break;
							}
						}
						while (currentLevel >= newLevel);
						if (ended)
							continue;

						// note up/down progress
						levels[currentLevel].LevelUpCount++;
						// The actual new level is recorded, which may be more than one above the
						// current level. The next level then forwards the state without simulating
						// it.
						levels[currentLevel + 1].AddInitialState(Run.CurrentState, newLevel);
					}
				}
				currentLevel++;
			}
			// The estimate is the sum, over levels, of each level's success fraction times the
			// product of level-up fractions below it. For example, level 0 with 2 up out of 10
			// runs, and level 1 with 3 successes out of 10 runs, gives 0.3 × 0.2 = 0.06.
			double sum = 0, factor = 1;
			for (int i = 0; i < this.levels.Length; i++) {
				double q = levels[i].TargetCount + levels[i].LevelUpCount + levels[i].EndedCount;
				// The first level without any runs stops the sum, since no state ever reached it
				// or anything above.
				if (q == 0) break;
				sum += (levels[i].TargetCount / q) * factor;
				factor *= levels[i].LevelUpCount / q;
			}
			return new double[] { sum };
		}

		/// <summary>
		/// Gets the current "level up" probabilities for all initial states of each level.
		/// </summary>
		/// <returns>The level up probabilities.</returns>
		public double[] GetLevelUpProbabilities() {
			double[] result = new double[importanceFunction.TargetLevel + 1];
			for (int i = 0; i < levels.Length; i++) {
				double runs = levels[i].TargetCount + levels[i].LevelUpCount + levels[i].EndedCount;
				// A level without runs reports 1, not a division by zero.
				result[i] = runs == 0 ? 1 : levels[i].LevelUpCount / runs;
			}
			return result;
		}

		/// <summary>
		/// Erases all internal counting data on levels.
		/// </summary>
		private void ClearLevels() {
			for (int i = 0; i < levels.Length; i++)
				levels[i].Clear();
		}

		/// <summary>
		/// Gets the average run length achieved by this run manager, or <see cref="double.NaN"/> if not available.
		/// </summary>
		public override double AverageRunLength => double.NaN;

		/// <summary>
		/// Gets a string describing the run manager type.
		/// </summary>
		public override string RunType => Run.RunType + " / " + (weighBySplittingFactor ? "weighted " : string.Empty) + "fixed effort (" + runsPerLevel.ToString(CultureInfo.InvariantCulture) + ")";
	}
}
