/*
 * Estimates the probability of reaching a target by fixed-effort splitting over the importance
 * levels of an importance function, wrapping a SimulationRun. Each PerformRun call takes one
 * initial state from the wrapped run and files it under its importance level. It then simulates
 * the levels in ascending order, a fixed number of runs each, starting from the states collected
 * for that level. The jump handler records each level crossing and stores the crossing state for
 * the next level, while the end handler and result callbacks count ended and target runs.
 * ReportResults then chains the per-level fractions into one estimate.
 */
using System;
using System.Globalization;

namespace Pelrifen.Simulation
{
    internal sealed class FixedEffortRun<T> : ISimulationRun where T : struct, Exploration.IState<T>
    {
        /// <summary>
        /// Wrapped simulator; the constructor installs this object's jump and end handlers on it,
        /// and PerformRun temporarily replaces its initial-state creation.
        /// </summary>
        private readonly SimulationRun<T> run;
        private readonly ImportanceFunction<T> importanceFunction;
        private readonly PropertyRunEvaluator<T> propertyEvaluator;
        /// <summary>
        /// Always positive, so every level's starting capacity is at least 1 and the doubling in
        /// AddInitialState never stays at zero.
        /// </summary>
        private readonly int runsPerLevel;
        /// <summary>
        /// When set, each level's run count is multiplied by its splitting factor minus one, with a
        /// floor of 1.
        /// </summary>
        private readonly bool weighBySplittingFactor;


        /// <summary>
        /// Per-level counters for one PerformRun, plus the states that level's runs start from;
        /// TargetCount + LevelUpCount + EndedCount is the number of runs the level accounted for.
        /// </summary>
        private struct LevelData
        {
            public int TargetCount;
            public int LevelUpCount;
            public int EndedCount;
            public T[] InitialStates;
            public StatePredicates[] InitialStatePredicates;
            /// <summary>
            /// Importance level each stored state actually reached, which can exceed the level it
            /// is filed under when one jump crosses several levels.
            /// </summary>
            public int[] InitialStateActualLevel;
            public int InitialStateCount;

            public LevelData(int maxInitialStates)
            {
                if (maxInitialStates < 0) throw new ArgumentOutOfRangeException();

                TargetCount = 0;
                LevelUpCount = 0;
                EndedCount = 0;
                InitialStates = new T[maxInitialStates];
                InitialStatePredicates = new StatePredicates[maxInitialStates];
                InitialStateActualLevel = new int[maxInitialStates];
                InitialStateCount = 0;
            }

            /// <summary>
            /// Appends a copy of the state, doubling all three arrays together when full so their
            /// lengths and indices stay aligned.
            /// </summary>
            public void AddInitialState(ref T state, StatePredicates sp, int actualLevel)
            {
                if (InitialStateCount == InitialStates.Length)
                {
                    Array.Resize(ref InitialStates, InitialStates.Length * 2);
                    Array.Resize(ref InitialStatePredicates, InitialStatePredicates.Length * 2);
                    Array.Resize(ref InitialStateActualLevel, InitialStateActualLevel.Length * 2);
                }

                state.CopyTo(out InitialStates[InitialStateCount]);
                InitialStatePredicates[InitialStateCount] = sp;
                InitialStateActualLevel[InitialStateCount] = actualLevel;
                InitialStateCount++;
            }

            /// <summary>
            /// Only resets counts; array contents and capacities are kept for reuse in the next
            /// PerformRun.
            /// </summary>
            public void Clear()
            {
                TargetCount = 0;
                LevelUpCount = 0;
                EndedCount = 0;
                InitialStateCount = 0;
            }

            /// <summary>
            /// Example: 2 targets, 3 up and 5 ended give "10 started: 3 up, 5 ended, 2 successes".
            /// </summary>
            public override string ToString()
            {
                return (TargetCount + LevelUpCount + EndedCount).ToString(CultureInfo.InvariantCulture) + " started: "
                    + LevelUpCount.ToString(CultureInfo.InvariantCulture) + " up, "
                    + EndedCount.ToString(CultureInfo.InvariantCulture) + " ended, "
                    + TargetCount.ToString(CultureInfo.InvariantCulture) + " successes";
            }
        }

        /// <summary>
        /// Level being simulated; shared with OnJump, OnEnd and the result callback so their counts
        /// go to the right level.
        /// </summary>
        private int currentLevel;
        /// <summary>
        /// Chosen just before each run and read by GetInitialState.
        /// </summary>
        private int nextInitialStateIndex;
        private LevelData[] levels;

        internal int CurrentLevel => currentLevel;

        private int initialStateLevel;


        public FixedEffortRun(SimulationRun<T> run, ImportanceFunction<T> importanceFunction, PropertyRunEvaluator<T> propertyEvaluator, int runsPerLevel, bool weighBySplittingFactor, bool collectDiagnostics)
        {
            if (run == null) throw new ArgumentNullException("run");
            if (importanceFunction == null) throw new ArgumentNullException("importanceFunction");
            if (runsPerLevel <= 0) throw new ArgumentOutOfRangeException("runsPerLevel");

            this.run = run;
            this.importanceFunction = importanceFunction;
            this.propertyEvaluator = propertyEvaluator;
            this.runsPerLevel = runsPerLevel;
            this.weighBySplittingFactor = weighBySplittingFactor;

            // One entry per level, from 0 to TargetLevel inclusive.
            levels = new LevelData[importanceFunction.TargetLevel + 1];
            for (int i = 0; i < levels.Length; ++i)
            {
                // Example: runsPerLevel 100 with weighting and splitting factor 4 gives 100 * 3 =
                // 300; a splitting factor of 2 or less gives 100.
                var runs = this.runsPerLevel * (this.weighBySplittingFactor ? Math.Max(1, this.importanceFunction.GetSplittingFactor(i) - 1) : 1);
                levels[i] = new LevelData(runs);
            }

            run.SetJumpHandler(OnJump);
            run.SetEndHandler(OnEnd);
        }

        public string RunType => run.RunType + " / " + (weighBySplittingFactor ? "weighted " : String.Empty) + "fixed effort (" + runsPerLevel.ToString(CultureInfo.InvariantCulture) + ")";

        /// <summary>
        /// Installed as the wrapped run's initial-state creator; ignores the random source and
        /// hands out a copy of the state selected by currentLevel and nextInitialStateIndex.
        /// </summary>
        private void GetInitialState(Random rng, out T initialState, out StatePredicates sp)
        {
            levels[currentLevel].InitialStates[nextInitialStateIndex].CopyTo(out initialState);
            sp = levels[currentLevel].InitialStatePredicates[nextInitialStateIndex];
        }

        public void PerformRun(SimulationRunResultHandler resultHandler)
        {
            ClearLevels();

            //walk through initial states and perform simulation for each separately
            //(because of delay, the initial state of the terminated run is not returned usefully, so we can't deduce the number of initial states)
            bool initialTarget = false;
            // Draws one initial state; the callback records whether a result of 1 (target reached)
            // was reported while creating it.
            var endedDuringInitialState = run.GetInitialState(null, out var initialState, out var sp, (int propertyEvaluatorIndex, double result) => { initialTarget = result == 1; });

            initialStateLevel = importanceFunction.GetImportanceLevel(ref initialState);
            levels[initialStateLevel].AddInitialState(ref initialState, sp, initialStateLevel);
            // Levels below the start level are marked as passed once each, so in ReportResults
            // they have total 1 and level-up fraction 1 and leave the product unchanged.
            for (int i = 0; i < initialStateLevel; ++i) levels[i].LevelUpCount = 1;

            //if the initial state ended the simulation (which might or might not be target-reaching), we don't want our initial state generation hook to capture all future InitialStateCreate calls
            //so we can't just override the initial state generator and have run.PerformRun immediately terminate; we need to do something else
            if (endedDuringInitialState)
            {
                // A run that ended in its initial state counts as a single target or ended run at
                // its level, and no other level is simulated.
                if (initialTarget) levels[initialStateLevel].TargetCount = 1;
                else levels[initialStateLevel].EndedCount = 1;
            }
            else
            {
                try
                {
                    run.OverrideInitialStateCreation(GetInitialState);

                    for (currentLevel = 0; currentLevel <= importanceFunction.TargetLevel; ++currentLevel)
                    {
                        // Levels that no run reached, including those below the start level, have
                        // no states and are skipped.
                        if (levels[currentLevel].InitialStateCount == 0) continue;

                        var initialStateCount = weighBySplittingFactor ? Math.Max(1, importanceFunction.GetSplittingFactor(currentLevel) - 1) : 1;
                        for (int j = 0; j < runsPerLevel * initialStateCount; ++j)
                        {
                            // Cycles through this level's states; e.g. 300 runs over 2 states use
                            // indices 0, 1, 0, 1, and so on. The count is fixed during this loop
                            // because new states are added only to the next level.
                            nextInitialStateIndex = j % levels[currentLevel].InitialStateCount;
                            // A state already above this level counts as another level-up without
                            // being simulated and is passed on with its actual level until it
                            // reaches the level it belongs to.
                            if (levels[currentLevel].InitialStateActualLevel[nextInitialStateIndex] > currentLevel)
                            {
                                levels[currentLevel].LevelUpCount += 1;
                                levels[currentLevel + 1].AddInitialState(ref levels[currentLevel].InitialStates[nextInitialStateIndex], levels[currentLevel].InitialStatePredicates[nextInitialStateIndex],
                                    levels[currentLevel].InitialStateActualLevel[nextInitialStateIndex]);
                            }
                            else run.PerformRun((int propertyEvaluatorIndex, double result) =>
                            {
                                // Result 1 counts as reaching the target; any other value counts
                                // as an ended run.
                                if (result == 1) levels[currentLevel].TargetCount += 1;
                                else levels[currentLevel].EndedCount += 1;
                            });
                        }
                    }
                }
                finally
                {
                    // Restores the run's own initial-state creation even when a run throws.
                    run.OverrideInitialStateCreation(null);
                }
            }

            ReportResults(resultHandler);
        }

        private void ClearLevels()
        {
            for (int i = 0; i < levels.Length; ++i) levels[i].Clear();
        }

        /// <summary>
        /// On a rise in importance level, counts a level-up and stores the state with its actual
        /// level for the next level only, then returns true; otherwise returns false.
        /// </summary>
        private bool OnJump(ref T previousState, ref T newState, StatePredicates newStatePredicates)
        {
            int newLevel = importanceFunction.GetImportanceLevel(ref newState);

            if (currentLevel < newLevel)
            {
                levels[currentLevel].LevelUpCount += 1;
                levels[currentLevel + 1].AddInitialState(ref newState, newStatePredicates, newLevel);
                return true;
            }
            else return false;
        }

        private void OnEnd(ref T state)
        {
            // Counts an ended run only if the final state is not above the current level and the
            // property evaluator has not finished.
            if (importanceFunction.GetImportanceLevel(ref state) <= currentLevel && !propertyEvaluator.IsDone) levels[currentLevel].EndedCount += 1;
        }

        /// <summary>
        /// Sums, over levels, the product of all earlier level-up fractions times that level's
        /// target fraction, stopping at the first level with no runs. Example: level 0 with 10
        /// runs, 2 up and 8 ended, then level 1 with 10 runs and 3 targets gives 0 + 0.2 × 0.3 =
        /// 0.06.
        /// </summary>
        private void ReportResults(SimulationRunResultHandler resultHandler)
        {
            double result = 0;
            double acc = 1;
            for (int i = 0; i < levels.Length; ++i)
            {
                var total = (double)(levels[i].TargetCount + levels[i].LevelUpCount + levels[i].EndedCount);
                if (total == 0) break;

                result += acc * ((double)levels[i].TargetCount / total);
                acc *= (double)levels[i].LevelUpCount / total;
            }

            // The estimate is reported under property evaluator index 0.
            resultHandler(0, result);
        }

        public double[] GetLevelUpProbabilities()
        {
            double[] levelUp = new double[importanceFunction.TargetLevel + 1];
            for (int i = 0; i < levels.Length; ++i)
            {
                double total = (double)(levels[i].TargetCount + levels[i].LevelUpCount + levels[i].EndedCount);
                // Levels with no runs report 1 instead of dividing by zero.
                levelUp[i] = total == 0 ? 1 : (double)levels[i].LevelUpCount / total;
            }
            return levelUp;
        }

        /// <summary>
        /// Run lengths are not tracked, so NaN is reported.
        /// </summary>
        public double AverageRunLength => Double.NaN;
    }
}
