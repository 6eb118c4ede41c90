using System;
using System.Globalization;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Fixed-success splitting. Each level keeps running until successesPerLevel runs have reached
    /// the target or a higher level.
    /// </summary>
    internal sealed class FixedSuccessRun<T> : ISimulationRun where T : struct, Exploration.IState<T>
    {
        private readonly SimulationRun<T> run;
        private readonly ImportanceFunction<T> importanceFunction;
        private readonly PropertyRunEvaluator<T> propertyEvaluator;
        private readonly int successesPerLevel;


        private struct LevelData
        {
            public int TargetCount;
            public int LevelUpCount;
            public int EndedCount;
            public T[] InitialStates;
            public StatePredicates[] InitialStatePredicates;
            public int InitialStateCount;

            public LevelData(int maxRunCount)
            {
                TargetCount = 0;
                LevelUpCount = 0;
                EndedCount = 0;
                InitialStates = new T[maxRunCount];
                InitialStatePredicates = new StatePredicates[maxRunCount];
                InitialStateCount = 0;
            }

            public void AddInitialState(ref T state, StatePredicates sp)
            {
                state.CopyTo(out InitialStates[InitialStateCount]);
                InitialStatePredicates[InitialStateCount] = sp;
                InitialStateCount++;
            }

            public void Clear()
            {
                TargetCount = 0;
                LevelUpCount = 0;
                EndedCount = 0;
                InitialStateCount = 0;
            }

            public int TotalCount => TargetCount + LevelUpCount + EndedCount;

            public override string ToString()
            {
                return (TargetCount + LevelUpCount + EndedCount).ToString(CultureInfo.InvariantCulture) + " started: "
                    + LevelUpCount.ToString(CultureInfo.InvariantCulture) + " up, "
                    + EndedCount.ToString(CultureInfo.InvariantCulture) + " ended, "
                    + TargetCount.ToString(CultureInfo.InvariantCulture) + " successes";
            }
        }

        private int currentLevel;
        private int currentLevelState; //index of initial state still being simulated
        private LevelData[] levels;

        private int initialStateLevel;


        public FixedSuccessRun(SimulationRun<T> run, ImportanceFunction<T> importanceFunction, PropertyRunEvaluator<T> propertyEvaluator, int successesPerLevel, bool collectDiagnostics)
        {
            if (run == null) throw new ArgumentNullException("run");
            if (importanceFunction == null) throw new ArgumentNullException("importanceFunction");
            if (successesPerLevel <= 0) throw new ArgumentOutOfRangeException("successesPerLevel");

            this.run = run;
            this.importanceFunction = importanceFunction;
            this.propertyEvaluator = propertyEvaluator;
            this.successesPerLevel = successesPerLevel;

            levels = new LevelData[importanceFunction.TargetLevel + 1];
            for (int i = 0; i < levels.Length; ++i)
            {
                // Capacity is successesPerLevel × splitting factor of the level. Example: 10 with
                // factor 4 gives 40.
                levels[i] = new LevelData(successesPerLevel * this.importanceFunction.GetSplittingFactor(i));
            }

            run.SetJumpHandler(OnJump);
            run.SetEndHandler(OnEnd);
        }

        public string RunType => run.RunType + " / fixed success (" + successesPerLevel.ToString(CultureInfo.InvariantCulture) + ")";

        private void GetInitialState(Random rng, out T initialState, out StatePredicates sp)
        {
            // currentLevelState grows with every run, and the modulo cycles through the stored
            // states.
            var id = currentLevelState % levels[currentLevel].InitialStateCount;

            levels[currentLevel].InitialStates[id].CopyTo(out initialState);
            sp = levels[currentLevel].InitialStatePredicates[id];
        }

        public void PerformRun(SimulationRunResultHandler resultHandler)
        {
            ClearLevels();

            //NOTE: originally, the initial state of the terminated run was just taken to create the level; however, due to delay, this is not always the case, as e.g.
            //a deadline initial state will "start" the run in the state before deadline, which is of the previous level; the following run then independently re-determines it and processes the initial state again, which leads to a bias
            //so answer randomly instead; this requires e.g. an initial-state override for the simulation run; also means we need to re-simulate
            bool initialTarget = false;
            // The callback records whether the initial state already reached the target.
            var endedDuringInitialState = run.GetInitialState(null, out var initialState, out var sp, (int propertyEvaluatorIndex, double result) => { initialTarget = result == 1; });

            initialStateLevel = importanceFunction.GetImportanceLevel(ref initialState);
            levels[initialStateLevel].AddInitialState(ref initialState, sp);
            for (int i = 0; i < initialStateLevel; ++i) levels[i].LevelUpCount = 2; //must be two, so that TotalCount is not zero

            //if the initial state ended the simulation (which might or might not be target-reaching), we don't want our initial state generation hook to capture all future InitialStateCreate calls
            //so we can't just override the initial state generator and have run.PerformRun immediately terminate; we need to do something else
            //(just running it while removing the initial state generation hook produces extremely imprecise results)
            if (endedDuringInitialState)
            {
                //terminating during initial state does not provide a useful initial state, so just answer this once with the same results for each level
                if (initialTarget) levels[initialStateLevel].TargetCount = 2;
                else levels[initialStateLevel].EndedCount = 2;

                ReportResults(resultHandler);
            }
            else
            {
                // Every run on a level now starts from that level's stored states until finally
                // removes the hook.
                run.OverrideInitialStateCreation(GetInitialState);
                try
                {
                    //walk through initial states and perform simulation for each separately
                    for (currentLevel = 0; currentLevel <= importanceFunction.TargetLevel; ++currentLevel)
                    {
                        if (levels[currentLevel].InitialStateCount == 0) continue;

                        // Runs continue past the quota while either count is exactly 1.
                        // ReportResults uses count − 1, so a single hit would add nothing.
                        for (currentLevelState = 0; levels[currentLevel].TargetCount + levels[currentLevel].LevelUpCount < successesPerLevel || levels[currentLevel].TargetCount == 1 || levels[currentLevel].LevelUpCount == 1; ++currentLevelState)
                        {
                            run.PerformRun((int propertyEvaluatorIndex, double result) =>
                            {
                                if (result == 1) levels[currentLevel].TargetCount += 1;
                                else levels[currentLevel].EndedCount += 1;
                            });
                        }
                    }

                    ReportResults(resultHandler);
                }
                finally
                {
                    run.OverrideInitialStateCreation(null);
                }
            }
        }

        private void ClearLevels()
        {
            for (int i = 0; i < levels.Length; ++i) levels[i].Clear();
        }

        private bool OnJump(ref T previousState, ref T newState, StatePredicates newStatePredicates)
        {
            int newLevel = importanceFunction.GetImportanceLevel(ref newState);

            //if initial state exceeds associated level, re-start in higher level with same initial state, so that effort is used up to this point
            //(even if that particular state is not successful, because associated runs must start in that initial state regardless, and the other initial states in that level will be just as well-hit-rate-wise (and more successful))

            if (currentLevel < newLevel)
            {
                // The new state goes straight to its actual level, and every level crossed gets
                // one level-up. Example: jumping from 1 to 3 adds one up at levels 1 and 2.
                levels[newLevel].AddInitialState(ref newState, newStatePredicates);
                for (int i = currentLevel; i < newLevel; ++i) levels[i].LevelUpCount += 1;

                return true;
            }
            else return false;
        }

        private void OnEnd(ref T state)
        {
            if (importanceFunction.GetImportanceLevel(ref state) <= currentLevel && !propertyEvaluator.IsDone) levels[currentLevel].EndedCount += 1;
        }

        private void ReportResults(SimulationRunResultHandler resultHandler)
        {
            double result = 0;
            double acc = 1;
            for (int i = 0; i < levels.Length; ++i)
            {
                double total = (double)levels[i].TotalCount;
                if (total == 0) break;

                // Uses (k − 1)/(n − 1). Example: 3 targets in 10 runs gives 2/9. A level with
                // targets adds to the result; every level scales acc by its level-up fraction.
                if (levels[i].TargetCount != 0) result += ((double)(levels[i].TargetCount - 1) / (total - 1)) * acc;
                acc *= (double)(levels[i].LevelUpCount - 1) / (total - 1);
            }

            resultHandler(0, result);
        }

        public double[] GetLevelUpProbabilities()
        {
            double[] levelUp = new double[importanceFunction.TargetLevel + 1];
            // A level with no runs gives 0/0, which is NaN.
            for (int i = 0; i < levels.Length; ++i) levelUp[i] = (double)levels[i].LevelUpCount / (double)levels[i].TotalCount;
            return levelUp;
        }

        public double AverageRunLength => Double.NaN;
    }
}
