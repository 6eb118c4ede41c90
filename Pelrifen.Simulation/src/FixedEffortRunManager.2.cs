namespace Pelrifen.Simulation
{
    using System;
    using System.Globalization;
    using Pelrifen.Exploration;

    /// <summary>
    /// Runs simulations for level importance sampling with fixed effort for each importance level.
    /// </summary>
    /// <typeparam name="T">The type of the state of the model to be simulated.</typeparam>
    /// <remarks>
    /// When running a property with this run manager, make sure that the result is extracted at the original
    /// time bound of the property.
    /// </remarks>
    internal sealed class FixedEffortRunManager<T> : RunManager<T>
        where T : struct, IState<T>
    {
        private readonly ImportanceFunction<T> importanceFunction;
        private readonly PropertyRunEvaluator<T> propertyEvaluator;
        private readonly int runsPerLevel;
        private readonly bool weighBySplittingFactor;
        private readonly LevelData[] levels;

        private int currentLevel;
        private int nextInitialStateIndex;
        private int initialStateLevel;

        /// <summary>
        /// Initializes a new <see cref="FixedEffortRunManager{T}"/> instance.
        /// </summary>
        /// <param name="run">The simulation run to use.</param>
        /// <param name="importanceFunction">The importance function to apply.</param>
        /// <param name="propertyEvaluator">A property evaluator to use for evaluating ended runs.</param>
        /// <param name="runsPerLevel">How many runs to perform per level. Must be at least 1.</param>
        /// <param name="weighBySplittingFactor">
        /// Whether to weigh the number of runs at each level based on the corresponding level splitting factor.
        /// </param>
        /// <param name="collectDiagnostics">
        /// Whether to collect diagnostics of the run manager.
        /// </param>
        public FixedEffortRunManager(SimulationRun<T> run, ImportanceFunction<T> importanceFunction, PropertyRunEvaluator<T> propertyEvaluator, int runsPerLevel, bool weighBySplittingFactor, bool collectDiagnostics)
            : base(run, collectDiagnostics)
        {
            if (importanceFunction is null)
            {
                throw new ArgumentNullException(nameof(importanceFunction));
            }

            if (runsPerLevel <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(runsPerLevel));
            }

            this.importanceFunction = importanceFunction;
            this.propertyEvaluator = propertyEvaluator;
            this.runsPerLevel = runsPerLevel;
            this.weighBySplittingFactor = weighBySplittingFactor;

            // One slot per importance level from 0 to the target level inclusive, so the target
            // level has its own counts.
            levels = new LevelData[importanceFunction.TargetLevel + 1];
            for (int i = 0; i < levels.Length; i++)
            {
                int size = this.runsPerLevel;
                if (this.weighBySplittingFactor)
                {
                    // The capacity matches the effort used at this level in PerformRun; a
                    // splitting factor of 1 or 2 still gives one batch of runs. The arrays grow by
                    // doubling if more states arrive.
                    size *= Math.Max(1, this.importanceFunction.GetSplittingFactor(i) - 1);
                }

                levels[i] = new LevelData(size);
            }
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">
        /// A simulation step failed during the run.
        /// </exception>
        public override double[] PerformRun()
        {
            // Counts and stored states from the previous run are dropped, so each call gives an
            // independent estimate.
            this.ClearLevels();

            this.Run.Start();
            this.initialStateLevel = this.importanceFunction.GetImportanceLevel(ref this.Run.CurrentState.State);
            // The initial state is stored at the level it actually has, which may lie above level
            // 0.
            this.levels[this.initialStateLevel].AddInitialState(this.Run.CurrentState, this.initialStateLevel);

            // Levels below the initial state's level count as passed with one level-up and nothing
            // else, so their ratio in the product below is 1.
            for (int level = 0; level < this.initialStateLevel; level++)
            {
                this.levels[level].LevelUpCount = 1;
            }

            if (this.Run.IsDone)
            {
                // A run that ends in its initial state reports 1 when the property value is
                // positive and 0 otherwise.
                return new double[] { this.propertyEvaluator.CurrentValue > 0.0 ? 1.0 : 0.0 };
            }

            double p, q;
            this.currentLevel = 0;
            while (this.currentLevel <= this.importanceFunction.TargetLevel)
            {
                if (this.levels[this.currentLevel].InitialStateCount != 0)
                {
                    // Same multiplier as in the constructor, so the effort equals the capacity the
                    // level was created with.
                    int totalMultiplier = this.weighBySplittingFactor ? Math.Max(1, this.importanceFunction.GetSplittingFactor(this.currentLevel) - 1) : 1;
                    for (int index = 0; index < (this.runsPerLevel * totalMultiplier); index++)
                    {
                        // Runs cycle over the stored start states, so each is reused about equally
                        // when the effort exceeds their number.
                        this.nextInitialStateIndex = index % this.levels[this.currentLevel].InitialStateCount;
                        // A state that already lies above this level is passed up unchanged,
                        // without simulating, and counts as a level-up.
                        if (this.levels[this.currentLevel].InitialStateActualLevel[this.nextInitialStateIndex] > this.currentLevel)
                        {
                            this.levels[this.currentLevel].LevelUpCount++;
                            this.levels[this.currentLevel + 1].AddInitialState(
                                this.levels[this.currentLevel].InitialRunStates[this.nextInitialStateIndex],
                                this.levels[this.currentLevel].InitialStateActualLevel[this.nextInitialStateIndex]);
                            continue;
                        }

                        // A clone is simulated so that the stored start state stays intact for
                        // later cycles.
                        this.Run.CurrentState = this.levels[this.currentLevel].InitialRunStates[this.nextInitialStateIndex].Clone();

                        int nextImportanceLevel;
                        do
                        {
                            this.Run.Step();
                            nextImportanceLevel = this.importanceFunction.GetImportanceLevel(ref this.Run.CurrentState.State);

                            if (this.Run.IsDone)
                            {
                                // An ended run counts as a success only when the property value is
                                // positive; any other ended run only adds to the total.
                                if (this.propertyEvaluator.CurrentValue > 0.0)
                                {
                                    this.levels[this.currentLevel].TargetCount++;
                                    break;
                                }

                                this.levels[this.currentLevel].EndedCount++;
                                break;
                            }
                        }
                        while (this.currentLevel >= nextImportanceLevel);

                        // Leaving the loop with the run not done means the importance rose above
                        // the current level, so the state seeds the next level together with its
                        // actual level.
                        if (!this.Run.IsDone)
                        {
                            this.levels[this.currentLevel].LevelUpCount++;
                            this.levels[this.currentLevel + 1].AddInitialState(this.Run.CurrentState, nextImportanceLevel);
                        }
                    }
                }

                this.currentLevel++;
            }

            p = 0.0;
            q = 1.0;
            for (int level = 0; level < this.levels.Length; level++)
            {
                // Every run started at a level ends in exactly one of the three counters.
                double count = this.levels[level].TargetCount + this.levels[level].LevelUpCount + this.levels[level].EndedCount;
                if (count == 0.0)
                {
                    // An empty level ends the product, since no run reached it; the higher levels
                    // add nothing.
                    break;
                }

                // Success at this level is weighted by the chance of reaching it. Example: counts
                // (target, up, ended) of (0, 2, 8) then (1, 0, 4) give p = 0 + 0.2 * 1/5 = 0.04.
                p += (this.levels[level].TargetCount / count) * q;
                q *= this.levels[level].LevelUpCount / count;
            }

            return new double[] { p };
        }

        /// <summary>
        /// Gets the level-up probability of each level.
        /// </summary>
        /// <returns>An array of level-up probabilities.</returns>
        public double[] GetLevelUpProbabilities()
        {
            double[] result = new double[this.importanceFunction.TargetLevel + 1];
            for (int level = 0; level < this.levels.Length; level++)
            {
                double count = this.levels[level].TargetCount + this.levels[level].LevelUpCount + this.levels[level].EndedCount;
                // A level without runs reports 1.0 so that it does not change a product of the
                // probabilities.
                result[level] = count == 0.0 ? 1.0 : this.levels[level].LevelUpCount / count;
            }

            return result;
        }

        private void ClearLevels()
        {
            for (int i = 0; i < this.levels.Length; i++)
            {
                this.levels[i].Clear();
            }
        }

        /// <inheritdoc />
        public override double AverageRunLength => double.NaN;

        /// <inheritdoc />
        public override string RunType => this.Run.RunType + (this.weighBySplittingFactor ? " / weighted " : " / ") + "fixed effort (" + this.runsPerLevel.ToString(CultureInfo.InvariantCulture) + ")";

        /// <summary>
        /// Holds data of a level.
        /// </summary>
        private struct LevelData
        {
            public int TargetCount;
            public int LevelUpCount;
            public int EndedCount;
            public RunState<T>[] InitialRunStates;
            public int[] InitialStateActualLevel;
            public int InitialStateCount;

            /// <summary>
            /// Initializes a new <see cref="LevelData"/> instance.
            /// </summary>
            /// <param name="maxInitialStates">The maximum number of initial states that are expected to be stored initially.</param>
            /// <exception cref="ArgumentOutOfRangeException">
            /// <paramref name="maxInitialStates"/> is less than 0.
            /// </exception>
            public LevelData(int maxInitialStates)
            {
                if (maxInitialStates < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(maxInitialStates));
                }

                this.TargetCount = 0;
                this.LevelUpCount = 0;
                this.EndedCount = 0;
                this.InitialRunStates = new RunState<T>[maxInitialStates];
                this.InitialStateActualLevel = new int[maxInitialStates];
                this.InitialStateCount = 0;
            }

            public void AddInitialState(RunState<T> rs, int actualLevel)
            {
                if (this.InitialStateCount == this.InitialRunStates.Length)
                {
                    Array.Resize(ref this.InitialRunStates, this.InitialRunStates.Length * 2);
                    Array.Resize(ref this.InitialStateActualLevel, this.InitialStateActualLevel.Length * 2);
                }

                this.InitialRunStates[this.InitialStateCount] = rs;
                this.InitialStateActualLevel[this.InitialStateCount] = actualLevel;
                this.InitialStateCount++;
            }

            public void Clear()
            {
                this.TargetCount = 0;
                this.LevelUpCount = 0;
                this.EndedCount = 0;

                // Explicitly clear references
                for (int i = 0; i < this.InitialStateCount; i++)
                {
                    // References are cleared only up to the count, which are the only slots in
                    // use; this frees the cloned states for collection.
                    this.InitialRunStates[i] = null;
                }

                // Clear initial state count
                this.InitialStateCount = 0;
            }

            public override string ToString()
            {
                return (this.TargetCount + this.LevelUpCount + this.EndedCount).ToString(CultureInfo.InvariantCulture) +
                            " started: " + this.LevelUpCount.ToString(CultureInfo.InvariantCulture) +
                            " up, " + this.EndedCount.ToString(CultureInfo.InvariantCulture) +
                            " ended, " + this.TargetCount.ToString(CultureInfo.InvariantCulture) + " successes";
            }
        }
    }
}
