/*
 * Computes a long-run average reward for a Markov automaton state space. A configuration
 * (precision half-width, rate-reward flag, technique, cancellation reporting) is attached to a
 * PropertyAnalysisTask under the key "LongRunAverage", and Calculate builds a LongRunAverageRun
 * that reads it back. The run has three phases. First, end components are computed and loaded into
 * SubMA objects. Next, a long-run value is computed for each component by linear programming or by
 * the other configured routine. Finally, the components are collapsed so that an expected total
 * reward on the collapsed model gives the result. Native state arrays are held from construction
 * until Dispose, and the strategy delegates are fixed in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using Google.OrTools.LinearSolver;
using MathNet.Numerics;

namespace Pelrifen.ModelChecking
{
    internal static partial class LongRunAverage
    {
        /// <summary>
        /// time scaling factor
        /// </summary>
        private const double scaleRateTime = 1;

        #region Configuration

        /// <summary>
        /// Immutable settings for one long-run average analysis; every value is fixed in the
        /// constructor and exposed read-only.
        /// </summary>
        public sealed class LongRunAverageConfiguration
        {
            private readonly double halfWidth;
            private readonly bool isRateReward;
            private readonly LongRunTechnique technique;
            private readonly bool reportCancellation;

            public LongRunAverageConfiguration(double halfWidth, bool isRateReward, LongRunTechnique lt, bool reportCancellation)
            {
                // Zero or negative half-widths are rejected, since Run splits the half-width into
                // positive precision budgets for its two computation phases.
                if (halfWidth <= 0)
                {
                    throw new ArgumentOutOfRangeException("halfWidth");
                }
                this.halfWidth = halfWidth;
                this.isRateReward = isRateReward;
                technique = lt;
                this.reportCancellation = reportCancellation;
            }

            public double HalfWidth
            {
                get { return halfWidth; }
            }

            public bool IsRateReward
            {
                get { return isRateReward; }
            }

            public LongRunTechnique Technique
            {
                get { return technique; }
            }

            public bool ReportCancellation
            {
                get { return reportCancellation; }
            }
        }
        #endregion
        /// <summary>
        /// Creates the configuration and registers it on the task under the "LongRunAverage" key,
        /// which GetLongRunAverage and LongRunAverageRun read back; reportCancellation defaults to
        /// true. An invalid halfWidth throws before anything is registered.
        /// </summary>
        public static LongRunAverageConfiguration AddLongRunAverage(this PropertyAnalysisTask task,
            double halfWidth, bool isRateReward,
            LongRunTechnique lt, bool reportCancellation = true)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }
            LongRunAverageConfiguration configuration = new LongRunAverageConfiguration(halfWidth, isRateReward, lt, reportCancellation);
            task.AddConfiguration("LongRunAverage", configuration);
            return configuration;
        }

        /// <summary>
        /// Returns the object registered by AddLongRunAverage; the cast throws InvalidCastException
        /// if an object of another type is stored under that key.
        /// </summary>
        public static LongRunAverageConfiguration GetLongRunAverage(this PropertyAnalysisTask task)
        {
            return (LongRunAverageConfiguration)task.GetConfiguration("LongRunAverage");
        }

        public static double? Calculate(PropertyAnalysisTask task, Pelrifen.StateSpace.StateSpace stateSpace,
            AnalysisDataSet dataSet, string statusFormat, OperationState operationState,
            LocationErrorHandler leh)
        {
            // The using block releases the native state-space buffers through Dispose even when
            // Run throws; Run returns null when the analysis fails or is cancelled.
            using (LongRunAverageRun run = new LongRunAverageRun(task, stateSpace))
            {
                return run.Run(dataSet, statusFormat, operationState, leh);
            }
        }
        /// <summary>
        /// Holds one end component: its Markovian and probabilistic states by global index, plus a
        /// list of transition indices for each probabilistic state. Local indices are counted
        /// separately within each of the two lists, so a Markovian state and a probabilistic state
        /// can both have local index 0.
        /// </summary>
        public class SubMA
        {
            public List<long> markovianStates;
            public List<long> probabilisticStates;
            public List<List<long>> probabilisticTransitions;
            /// <summary>
            /// Maps a global state index to its position in whichever list it was added to; a state
            /// is recorded only once, so adding it again as either kind is ignored.
            /// </summary>
            private Dictionary<long, long> externalIndToLocalInd = new Dictionary<long, long>();
            public SubMA()
            {
                markovianStates = new List<long>();
                probabilisticStates = new List<long>();
                probabilisticTransitions = new List<List<long>>();
            }
            public void AddMarkovianState(long ms)
            {
                if (!externalIndToLocalInd.ContainsKey(ms))
                {
                    markovianStates.Add(ms);
                    checked
                    {
                        // The local index is the new element's position, e.g. the third Markovian
                        // state added gets 2.
                        int local_ms = markovianStates.Count - 1;
                        externalIndToLocalInd.Add(ms, local_ms);
                    }
                }
            }
            public void AddProbabilisticState(long ps)
            {
                if (!externalIndToLocalInd.ContainsKey(ps))
                {
                    probabilisticStates.Add(ps);
                    checked
                    {
                        int local_ps = probabilisticStates.Count - 1;
                        externalIndToLocalInd.Add(ps, local_ps);
                    }
                    // Each probabilistic state gets an empty transition list at the same position,
                    // which keeps probabilisticTransitions parallel to probabilisticStates.
                    List<Int64> stateTransitions = new List<Int64>();
                    probabilisticTransitions.Add(stateTransitions);
                }
            }
            /// <summary>
            /// Appends transition t to state i's list; i must already have been added with
            /// AddProbabilisticState, otherwise the dictionary lookup throws KeyNotFoundException.
            /// The checked cast throws OverflowException for a local index beyond int range.
            /// </summary>
            public void AddProbabilisticTransition(long i, long t)
            {
                checked
                {
                    int local_i = (int)externalIndToLocalInd[i];
                    probabilisticTransitions[local_i].Add(t);
                }
            }
            public List<long> GetProbabilisticTransitions(long i)
            {
                checked
                {
                    int local_i = (int)externalIndToLocalInd[i];
                    return probabilisticTransitions[local_i];
                }
            }
            /// <summary>
            /// Position of a global state within its own list; throws KeyNotFoundException for a
            /// state not in this component.
            /// </summary>
            public long localIndex(long externalInd)
            {
                long ind = externalIndToLocalInd[externalInd];
                return ind;
            }
            public bool Contains(long extStateind)
            {
                return externalIndToLocalInd.ContainsKey(extStateind);
            }
            /// <summary>
            /// Debug text: Markovian states comma-separated, then each probabilistic state followed
            /// by its transition indices in brackets.
            /// </summary>
            public override string ToString()
            {
                string s = "Markovian states:\n";
                for (int i = 0; i < markovianStates.Count; i++)
                {
                    if (i > 0)
                    {
                        s += ", ";
                    }
                    s += markovianStates[i].ToString();
                }
                s += "Probabilistic states:\n";
                for (int i = 0; i < probabilisticStates.Count; i++)
                {
                    s += probabilisticStates[i].ToString() + " [";
                    for (int j = 0; j < probabilisticTransitions[i].Count; j++)
                    {
                        s += probabilisticTransitions[i][j].ToString() + " ";
                    }
                    s += "]\n";
                }
                return s;
            }
        }
        private partial class LongRunAverageRun : IDisposable
        {
            /// <summary>
            /// Raw pointers into the state space's state, transition and branch arrays; they stay
            /// valid only until the matching disposers are released in Dispose.
            /// </summary>
            private readonly unsafe State* states;
            private readonly unsafe Transition* transitions;
            private readonly unsafe Branch* branches;
            private readonly UnsafeBitSet target;

            private readonly Disposer statesDisposer;
            private readonly Disposer transitionsDisposer;
            private readonly Disposer branchesDisposer;
            private readonly Disposer targetDisposer;

            /// <summary>
            /// Read by IsZeno, by PrintData and by the per-component loop in Run; its keys also key
            /// the LRAs dictionary that Run passes to the total-reward step.
            /// </summary>
            private readonly Dictionary<long, SubMA> endComponentsTable = new Dictionary<long, SubMA>();
            private readonly Dictionary<long, SubMA> outgoingSubMA = new Dictionary<long, SubMA>();
            private readonly StateSpace.StateSpace stateSpace;
            private readonly PropertyAnalysisTask task;

            /// <summary>
            /// Statistics gathered once in the constructor and reported by PrintData: exit rates
            /// over Markovian states, action counts over all other states.
            /// </summary>
            private readonly double maxExitRate;
            private readonly double minExitRate;
            private readonly double avgExitRate;

            private readonly long maxTransitions;
            private readonly long minTransitions;
            private readonly double avgTransitions;

            private bool isRateReward;

            private SubMA emptyMECSubMA;

            private readonly double toleranceLP = 1e-7;

            /// <summary>
            /// Strategy delegates chosen in the constructor from the configured technique; Optimum
            /// is Math.Max or Math.Min according to the task's nondeterminism resolution.
            /// </summary>
            private TotalRewardFunction ComputeTotalReward;
            private delegate double OptimumFunction(double val1, double val2);
            private OptimumFunction Optimum;
            private IntervalIterationFunction IntervalIterationAlgo;
            private LRAForMECFunction ComputeLRAForMEC;

            /// <summary>
            /// Reads the configuration already attached to the task, so AddLongRunAverage must be
            /// called first. For techniques other than linear programming, it also registers an
            /// interval-iteration configuration on the task with a NaN value.
            /// </summary>
            public unsafe LongRunAverageRun(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace)
            {
                this.task = task;
                this.stateSpace = stateSpace;
                if (task.GetLongRunAverage().Technique == LongRunTechnique.LinearProgramming)
                {
                    ComputeLRAForMEC = ComputeLRAForMECLP;
                    ComputeTotalReward = ComputeTotalRewardLP;
                }
                else
                {
                    ComputeLRAForMEC = ComputeLRAForMECRVI;
                    ComputeTotalReward = ComputeTotalRewardII;
                    IntervalIteration.AddIntervalIteration(task, /*val*/double.NaN, false, /*vec*/0,
                        false, false);
                }
                // Each Get call hands back a disposer; all four are released together in Dispose.
                statesDisposer = stateSpace.GetStates(out states);
                transitionsDisposer = stateSpace.GetTransitions(out transitions);
                branchesDisposer = stateSpace.GetBranches(out branches);
                targetDisposer = stateSpace.GetBitmap(task.TargetStatesKey, out target);

                double maxExitRate = 0.0;
                // The starting minima are sentinels: with no Markovian state minExitRate stays
                // double.MaxValue, and with no other states minTransitions stays Int32.MaxValue.
                double minExitRate = double.MaxValue;
                double sumExitRates = 0.0;
                double sumTransitions = 0.0;
                long maxTransitions = 0;
                long minTransitions = Int32.MaxValue;
                long numExitRates = 0;
                long numTransitions = 0;
                for (long i = 0; i < stateSpace.StateCount; i++)
                {
                    State currentState = states[i];
                    // Markovian states contribute exit rates; every other state, including one
                    // with no transitions, contributes its transition count.
                    if (IsMarkovian(i))
                    {
                        maxExitRate = Math.Max(maxExitRate, currentState.ExitRate);
                        minExitRate = Math.Min(minExitRate, currentState.ExitRate);
                        sumExitRates += currentState.ExitRate;
                        numExitRates++;
                    }
                    else
                    {
                        maxTransitions = Math.Max(maxTransitions, currentState.TransitionCount);
                        minTransitions = Math.Min(minTransitions, currentState.TransitionCount);
                        sumTransitions += currentState.TransitionCount;
                        numTransitions++;
                    }
                }
                this.maxExitRate = maxExitRate;
                this.minExitRate = minExitRate;
                // The average falls back to 0 when its class of states is empty, which avoids 0/0
                // = NaN.
                if (numExitRates > 0)
                {
                    this.avgExitRate = sumExitRates / numExitRates;
                }
                else
                {
                    this.avgExitRate = 0.0;
                }
                this.maxTransitions = maxTransitions;
                this.minTransitions = minTransitions;
                if (numTransitions > 0)
                {
                    this.avgTransitions = sumTransitions / numTransitions;
                }
                else
                {
                    this.avgTransitions = 0.0;
                }

                // Any other resolution leaves Optimum null, so NotOptimum and IsStrictlyBetter may
                // be used only under Max or Min; invoking the null delegate would throw
                // NullReferenceException.
                if (task.NondeterminismResolution == NondeterminismResolution.Max)
                {
                    Optimum = Math.Max;
                }
                else if (task.NondeterminismResolution == NondeterminismResolution.Min)
                {
                    Optimum = Math.Min;
                }
                else
                {
                    Optimum = null;
                }

                emptyMECSubMA = new SubMA();
            }

            public void Dispose()
            {
                statesDisposer.Dispose();
                transitionsDisposer.Dispose();
                branchesDisposer.Dispose();
                targetDisposer.Dispose();
            }

            /// <summary>
            /// Returns the argument Optimum did not pick. With Max, (3, 5) gives 3; with Min, (3,
            /// 5) gives 5; equal arguments return that shared value.
            /// </summary>
            private double NotOptimum(double val1, double val2)
            {
                return (Optimum(val1, val2) == val1) ? val2 : val1;
            }

            /// <summary>
            /// True only when val1 differs from val2 and is the one Optimum picks; e.g. under Min,
            /// (2, 4) is true and (4, 4) is false.
            /// </summary>
            private bool IsStrictlyBetter(double val1, double val2)
            {
                return (val1 != val2) && (Optimum(val1, val2) == val1);
            }



            /// <summary>
            /// A state counts as probabilistic when it has outgoing transitions and a NaN exit
            /// rate.
            /// </summary>
            private unsafe bool IsProbabilistic(long j)
            {
                State currentState = states[j];
                return (currentState.TransitionCount > 0) && double.IsNaN(currentState.ExitRate);
            }
            /// <summary>
            /// The start interval depends only on the acyclicity flag: [0, 0] when acyclic,
            /// otherwise [-1, -1].
            /// </summary>
            private Interval ComputeInitialValues(SubMA M, bool isPSAcyclic)
            {
                if (isPSAcyclic)
                {
                    return new Interval(0, 0);
                }
                return new Interval(-1, -1);
            }
            /// <summary>
            /// Signatures of the swappable algorithms. In LRAForMECFunction and
            /// TotalRewardFunction, currentWidth comes back through ref and allowedWidth is the
            /// precision budget the caller hands in.
            /// </summary>
            private delegate Interval IntervalIterationFunction(PropertyAnalysisTask task,
                StateSpace.StateSpace stateSpace, int boundValue,
                long[] stateOrderedFilter, bool[] transitionFilter,
                LocationErrorHandler leh, CancellationToken ct, bool reportCancellation,
                out long iterationCount, out double error);

            private delegate double? LRAForMECFunction(SubMA M,
                LocationErrorHandler leh, CancellationToken ct,
                bool reportCancellation, ref double currentWidth, double allowedWidth = 0);
            private delegate double? TotalRewardFunction(StateSpace.StateSpace stateSpace,
                long initialState, double minMECValue, double maxMECValue,
                Dictionary<long, double> mecValues,
                LocationErrorHandler leh, CancellationToken ct,
                ref double currentWidth,
                double allowedWidth = 0);
            /// <summary>
            /// Calls DistanceForState on every state, sharing one visited array and one result
            /// list. If none of those calls sets doAbort, the structure counts as acyclic and
            /// distance is filled; otherwise distance is left untouched.
            /// </summary>
            private void ComputeDistanceToMasked(bool[] smask, long[] distance, out bool isAcyclic)
            {
                var D = new List<KeyValuePair<int, int>?>((int)stateSpace.StateCount);
                for (int i = 0; i < stateSpace.StateCount; i++)
                {
                    D.Add(null);
                }
                bool[] visited = Enumerable.Repeat(false, (int)stateSpace.StateCount).ToArray();
                bool? doAbort = null;
                for (int i = 0; i < stateSpace.StateCount; i++)
                {
                    DistanceForState(i, visited, D, smask, ref doAbort);
                }
                if (!doAbort.HasValue)
                {
                    isAcyclic = true;
                }
                else
                {
                    isAcyclic = false;
                }
                // In the acyclic case every D entry must have been set, because .Value on a null
                // entry throws InvalidOperationException.
                if (isAcyclic)
                {
                    var E = new List<KeyValuePair<int, int>>((int)stateSpace.StateCount);
                    for (int i = 0; i < stateSpace.StateCount; i++)
                    {
                        var di = D[i];
                        var ed = di.Value;
                        E.Add(ed);
                    }
                    // select sequence without loops
                    E.Sort((pair1, pair2) => pair1.Value.CompareTo(pair2.Value));
                    // After sorting by the second component, keys paired with 0 are dropped and
                    // the rest are written from distance[0] upward; e.g. pairs (4,2), (7,0), (1,1)
                    // give distance 1, 4. List.Sort is not stable, so keys with equal values may
                    // come out in either order.
                    int counter = 0;
                    foreach (var pair in E)
                    {
                        if (pair.Value != 0)
                        {
                            distance[counter++] = pair.Key;
                        }
                    }
                }
            }
            /// <summary>
            /// True when some end component has no Markovian state, i.e. consists only of
            /// probabilistic states; false for an empty table.
            /// </summary>
            private bool IsZeno()
            {
                foreach (KeyValuePair<long, SubMA> kvp in endComponentsTable)
                {
                    if (kvp.Value.markovianStates.Count == 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            /// <summary>
            /// Reports run statistics in a child "LongRunAverage" data set. Bounds are written only
            /// when the run was cancelled or failed after every per-component value was computed,
            /// since resultBounds then holds their minimum and maximum. A null dataSet means
            /// nothing is attached.
            /// </summary>
            private void PrintData(AnalysisDataSet dataSet, bool gotError, bool isCancelled,
                bool ecCompleted, double result, Interval resultBounds, Stopwatch watch)
            {
                AnalysisDataSet mecDataSet = new AnalysisDataSet("LongRunAverage");
                if ((isCancelled || gotError) && ecCompleted)
                {
                    // result was aborted -> write bounds as result
                    DoubleInterval bounds = new DoubleInterval(
                        new DoubleLowerBound(resultBounds.Lower, true),
                        new DoubleUpperBound(resultBounds.Upper, true));
                    dataSet?.AddResult(new AnalysisResult("Long run average reward bounds",
                        bounds.ToString(CultureInfo.InvariantCulture)));
                }
                mecDataSet.AddResult(new AnalysisResult("Time", watch.Elapsed.TotalSeconds));
                mecDataSet.AddResult(new AnalysisResult("Max. end components", endComponentsTable.Count));
                mecDataSet.AddResult(new AnalysisResult("Max. exit rate", maxExitRate));
                mecDataSet.AddResult(new AnalysisResult("Min. exit rate", minExitRate));
                mecDataSet.AddResult(new AnalysisResult("Avg. exit rate", avgExitRate));
                mecDataSet.AddResult(new AnalysisResult("Max number of actions", maxTransitions));
                mecDataSet.AddResult(new AnalysisResult("Min number of actions", minTransitions));
                mecDataSet.AddResult(new AnalysisResult("Avg. number of actions", avgTransitions));
                dataSet?.AddDataSet(mecDataSet);
            }
            /// <summary>
            /// Drives the three phases in order and returns null on any failure or cancellation,
            /// after PrintData has recorded what is known; the outer finally marks the operation
            /// completed on every exit path.
            /// </summary>
            public unsafe double? Run(AnalysisDataSet dataSet, string statusFormat,
                OperationState operationState,
                LocationErrorHandler leh)
            {
                operationState.Status = string.Format(statusFormat, "computing long run average");
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    CancellationToken ct = operationState.CancellationToken;
                    var cfg = task.GetLongRunAverage();
                    isRateReward = cfg.IsRateReward;
                    var reportCancellation = cfg.ReportCancellation;

                    // One sub-operation per phase: end components, per-component values, and total
                    // reward on the collapsed model.
                    float[] spaces = new float[3] { 1, 5, 2 };
                    var subStates = operationState.Bind(spaces);
                    double rewardSum = 0.0;
                    bool gotError = false;
                    bool isCancelled = false;
                    bool ecCompleted = false;
                    // Stays [0, 0] until the per-component loop completes; after that it holds the
                    // minimum and maximum component values that are reported on a later failure.
                    Interval result = new Interval(0, 0);
                    try
                    {
                        // find maximal end component
                        var ecConfiguration = EndComponents.AddEndComponents(task, "End components",
                            -1, -1, false, false, false);
                        // The end-component configuration is registered just before this call, so
                        // its EndComponentsKey names the data read below.
                        if (!EndComponents.ComputeEndComponents(task, stateSpace, null,
                            statusFormat, leh, subStates[0]))
                        {
                            gotError = true;
                            PrintData(dataSet, gotError, isCancelled, ecCompleted,
                                Double.NaN, new Interval(Double.NaN, Double.NaN), sw);
                            return null;
                        }

                        // The component data is reachable through the raw int pointer only inside
                        // this using block, so ExtractMECInfo must consume it before the disposer
                        // releases it; IsZeno then inspects endComponentsTable.
                        using (Disposer disposer = stateSpace.GetData(ecConfiguration.EndComponentsKey, out byte* bytePtr))
                        {
                            int* data = (int*)bytePtr;
                            ExtractMECInfo(data);
                            if (IsZeno())
                            {
                                leh(string.Empty, "Zeno MA models are not supported.", Severity.Error);
                                gotError = true;
                                PrintData(dataSet, gotError, isCancelled, ecCompleted,
                                    Double.NaN, new Interval(Double.NaN, Double.NaN), sw);
                                return null;
                            }
                        }
                        // allocate per state storage
                        stateSpace.AllocateData("OldValues", stateSpace.StateCount * sizeof(double), true);
                        // Named per-state buffers of StateCount elements each, allocated once
                        // before the component loop.
                        stateSpace.AllocateData("Intervals", stateSpace.StateCount * sizeof(Interval), false);
                        stateSpace.AllocateData("Values", stateSpace.StateCount * sizeof(double), false);
                        stateSpace.AllocateData("RelativeValues", stateSpace.StateCount * sizeof(double), true);

                        long mecIndex = 0;
                        double currentWidth = double.PositiveInfinity;
                        Dictionary<long, double> LRAs = new Dictionary<long, double>();
                        double maxOfMEC = double.MinValue;
                        double minOfMEC = double.MaxValue;
                        // The precision budget is split: each component gets 2·HalfWidth/3 and the
                        // total-reward step gets twice that, so the two sum to 2·HalfWidth. For
                        // example, HalfWidth 0.03 gives 0.02 and 0.04.
                        double innerWidth = 2 * cfg.HalfWidth / 3; // allowedWidth
                        foreach (var kvp in endComponentsTable)
                        {
                            // The status names the index of the next component and, from the
                            // second one on, the width reached by the previous call, which is why
                            // currentWidth is reset only after formatting.
                            subStates[1].Status = string.Format(statusFormat, ("computing long-run rewards for MEC "
                            + mecIndex.ToString(CultureInfo.InvariantCulture) +
                            (Double.IsPositiveInfinity(currentWidth) ? "" :
                            ", width " + currentWidth.ToString("G2", CultureInfo.InvariantCulture))));
                            currentWidth = double.PositiveInfinity; // bottom element for min or max
                            double? LRA = ComputeLRAForMEC(kvp.Value, leh, ct, reportCancellation,
                                ref currentWidth, innerWidth);
                            if (LRA.HasValue)
                            {
                                // mecIndex advances only on success; a null value aborts the whole
                                // run.
                                LRAs.Add(kvp.Key, LRA.Value);
                                maxOfMEC = Math.Max(maxOfMEC, (double)LRA);
                                minOfMEC = Math.Min(minOfMEC, (double)LRA);
                                mecIndex++;
                            }
                            else
                            {
                                leh(string.Empty, "Linear programming solver could not find the solution for one of the subproblems.", Severity.Error);
                                gotError = true;
                                PrintData(dataSet, gotError, isCancelled, ecCompleted,
                                    Double.NaN, new Interval(Double.NaN, Double.NaN), sw);
                                return null;
                            }
                        }
                        subStates[1].Progress = 1f;
                        subStates[1].MarkCompleted();
                        // From here on, cancellation or failure makes PrintData report [minOfMEC,
                        // maxOfMEC] as bounds; with no components these stay double.MaxValue and
                        // double.MinValue.
                        ecCompleted = true;
                        result.Lower = minOfMEC;
                        result.Upper = maxOfMEC;
                        task.TargetStatesKey = "target";

                        double currentTotalRewardWidth = double.PositiveInfinity;
                        subStates[2].Status = string.Format(statusFormat, ("computing expected total reward on "
                            + "collapsed MDP" + (Double.IsPositiveInfinity(currentTotalRewardWidth) ? ""
                                : ", width " + (currentTotalRewardWidth * 0.5).ToString("G2", CultureInfo.InvariantCulture))));
                        long mecState;
                        // Collapses the end components into a new state space and returns its
                        // start state in mecState; the total reward on it, given the per-component
                        // values and their range, is the final result.
                        var tmp_space = this.CollapseEndComponents(out mecState);
                        double innerWidth2 = 2 * innerWidth;
                        double? rewardS = ComputeTotalReward(tmp_space,
                           mecState, minOfMEC, maxOfMEC, LRAs, leh, ct,
                            ref currentTotalRewardWidth, innerWidth2);
                        if (!rewardS.HasValue)
                        {
                            leh(string.Empty, "Linear programming solver could not find the solution for one of the subproblems.", Severity.Error);
                            gotError = true;
                            PrintData(dataSet, gotError, isCancelled, ecCompleted, Double.NaN, result, sw);
                            return null;
                        }
                        else
                        {
                            rewardSum = (double)rewardS;
                        }
                        subStates[2].Progress = 1f;
                        subStates[2].MarkCompleted();
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation raised anywhere in the inner phases lands here; the warning
                        // is optional, but isCancelled is always set so bounds are printed when
                        // ecCompleted is true.
                        if (reportCancellation)
                        {
                            leh(string.Empty, "Value iteration for property \"" + task.PropertyName
                                + "\" was aborted before convergence.", Severity.Warning);
                        }
                        isCancelled = true;
                        PrintData(dataSet, gotError, isCancelled, ecCompleted, Double.NaN, result, sw);
                        return null;
                    }
                    sw.Stop();
                    // On the success path neither flag is set, so PrintData writes no bounds.
                    PrintData(dataSet, gotError, isCancelled, ecCompleted,
                        rewardSum, new Interval(Double.NaN, Double.NaN), sw);
                    operationState.Progress = 1f;
                    return rewardSum;
                }
                finally
                {
                    operationState.MarkCompleted();
                }
            }
        }

    }
}
