/*
 * Registers optimistic value iteration settings on a property analysis task and runs an unbounded
 * iteration over a state space using those settings. IterateUnbounded creates the per-state
 * "Values" and "UpperValues" arrays and seeds them in a probability or expected-reward
 * preprocessing step. It then hands the task to PerformUnboundedOptimisticValueIteration, which
 * yields an interval and a status. A status callback reads the iteration counters while that call
 * runs. Afterwards, statistics go into an optional data set, and the interval is returned
 * according to the status and the ReturnPartialResults setting.
 */
using System.Diagnostics;
using System.Globalization;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking;

internal static partial class OptimisticValueIteration
{
    /// <summary>
    /// Builds a validated configuration and stores it under the key "Optimistic value iteration",
    /// which GetOptimisticValueIteration reads back, so both places must use the same key; the
    /// configuration is also returned to the caller.
    /// </summary>
    public static OptimisticValueIterationConfiguration AddOptimisticValueIteration(this PropertyAnalysisTask task,
        double halfWidth, bool isRelativeWidth, double convergenceEpsilon, bool isRelativeEpsilon,
        int maximumIterationCount, bool returnPartialResults, bool reportCancellation = true)
    {
        if (task is null)
            throw new ArgumentNullException(nameof(task));

        var configuration = new OptimisticValueIterationConfiguration(halfWidth, isRelativeWidth,
            convergenceEpsilon, isRelativeEpsilon, maximumIterationCount, returnPartialResults, reportCancellation);
        task.AddConfiguration("Optimistic value iteration", configuration);
        return configuration;
    }

    /// <summary>
    /// Yields null when no configuration is registered under the key; an object of another type
    /// stored there makes the explicit cast throw.
    /// </summary>
    public static OptimisticValueIterationConfiguration? GetOptimisticValueIteration(this PropertyAnalysisTask task)
    {
        return (OptimisticValueIterationConfiguration?)task.GetConfiguration("Optimistic value iteration");
    }

    /// <summary>
    /// Immutable settings object; once constructed, its values never change, because every field is
    /// readonly and exposed only through a getter.
    /// </summary>
    public sealed class OptimisticValueIterationConfiguration
    {
        public OptimisticValueIterationConfiguration(double halfWidth, bool isRelativeWidth, double convergenceEpsilon,
            bool isRelativeEpsilon, int maximumIterationCount, bool returnPartialResults, bool reportCancellation)
        {
            // Only halfWidth and maximumIterationCount are range-checked; zero passes both checks,
            // and the other arguments are stored as given.
            if (halfWidth < 0.0)
                throw new ArgumentOutOfRangeException(nameof(halfWidth));
            if (maximumIterationCount < 0.0)
                throw new ArgumentOutOfRangeException(nameof(maximumIterationCount));

            this.halfWidth = halfWidth;
            this.isRelativeWidth = isRelativeWidth;
            this.convergenceEpsilon = convergenceEpsilon;
            this.isRelativeEpsilon = isRelativeEpsilon;
            this.maximumIterationCount = maximumIterationCount;
            this.returnPartialResults = returnPartialResults;
            this.reportCancellation = reportCancellation;
        }

        private readonly double halfWidth;
        private readonly bool isRelativeWidth;
        private readonly double convergenceEpsilon;
        private readonly bool isRelativeEpsilon;
        private readonly int maximumIterationCount;
        private readonly bool reportCancellation;
        private readonly bool returnPartialResults;

        public double HalfWidth
        {
            get
            {
                return halfWidth;
            }
        }

        public bool IsRelativeWidth
        {
            get
            {
                return isRelativeWidth;
            }
        }

        public double ConvergenceEpsilon
        {
            get
            {
                return convergenceEpsilon;
            }
        }

        public bool IsRelativeEpsilon
        {
            get
            {
                return isRelativeEpsilon;
            }
        }

        public int MaximumIterationCount
        {
            get
            {
                return maximumIterationCount;
            }
        }

        public bool ReturnPartialResults
        {
            get
            {
                return returnPartialResults;
            }
        }

        public bool ReportCancellation
        {
            get
            {
                return reportCancellation;
            }
        }
    }

    /// <summary>
    /// Returns the interval together with a partial flag. For example, Finished gives (interval,
    /// false); Cancelled with ReturnPartialResults gives (interval, true); Cancelled without it
    /// gives (Interval.None, false).
    /// </summary>
    public static unsafe (Interval interval, bool isPartial)
        IterateUnbounded(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace,
            AnalysisDataSet? dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
    {
        // The null-forgiving operator assumes AddOptimisticValueIteration ran on this task;
        // otherwise the first property access below throws.
        var optimisticValueIteration = GetOptimisticValueIteration(task)!;
        try
        {
            var stopwatch = Stopwatch.StartNew();

            // The callback below fills {1} with the iteration count, {2} with the phase label, and
            // {3} with the epsilon or the attempt count plus a closing parenthesis; it passes an
            // empty string as {0}.
            statusFormat = Utilities.NestFormatString(statusFormat, "optimistic value iteration ({1}, {2}{3})", 4);
            // Splits the operation into two parts weighted 1 and 99: the first goes to
            // preprocessing and the second to the iteration itself.
            var operationStates = operationState.Bind([1.0f, 99.0f]);
            // Both arrays must exist before preprocessing, because the preprocessing methods fetch
            // them by these names.
            stateSpace.AllocateData<double>("Values", stateSpace.StateCount, false);
            stateSpace.AllocateData<double>("UpperValues", stateSpace.StateCount, false);

            MAModelChecker.GetComputeScheduler(task);
            if (task.IsProbability)
            {
                PreProcessProbabilities(stateSpace, task.TargetStatesKey, operationStates[0]);
            }
            else if (task.IsExpectedReward)
            {
                PreProcessExpectedRewards(stateSpace, Precomputations.GetS1Precomputation(task).S1Key,
                    operationStates[0]);
            }
            else
            {
                // Only probability and expected-reward properties are handled here; any other kind
                // stops before any iteration starts.
                throw new NotImplementedException();
            }

            // These locals are captured by the status callback and passed as out arguments, so the
            // callback sees the called method's writes as they happen; until then it shows these
            // initial values.
            var iterationPhase = true;
            long attemptCount = 0;
            long iterationCount = 0;
            long verificationCount = 0;
            var currentGuessValue = double.PositiveInfinity;
            var currentVerificationEpsilon = optimisticValueIteration.ConvergenceEpsilon;
            Interval interval;
            IterationStatus iterationResult;

            try
            {
                using (operationStates[1].SetStatusCallback(() => string.Format(statusFormat,
                    string.Empty,
                    iterationCount.ToString(CultureInfo.InvariantCulture),
                    iterationPhase ? "iterating (" : "verifying (",
                    iterationPhase
                        ? currentVerificationEpsilon.ToString("G2", CultureInfo.InvariantCulture) + ")"
                        : attemptCount.ToString(CultureInfo.InvariantCulture) + ")")))
                {
                    (interval, iterationResult) = PerformUnboundedOptimisticValueIteration(task, stateSpace,
                        leh, operationStates[1].CancellationToken, optimisticValueIteration.ReportCancellation,
                        out iterationPhase, out attemptCount, out iterationCount, out verificationCount,
                        out currentVerificationEpsilon, out currentGuessValue);
                    // Progress is forced to 1 only on Finished; cancelled or failed runs keep
                    // whatever progress was reached.
                    if (iterationResult == IterationStatus.Finished)
                        operationStates[1].Progress = 1.0f;
                }
            }
            finally
            {
                // Runs even if the iteration throws, so the sub-operation is always closed.
                operationStates[1].MarkCompleted();
            }

            stopwatch.Stop();

            // Statistics are recorded only when the caller supplies a data set; a Status row is
            // added only for Cancelled or Error, never for Finished.
            if (dataSet is not null)
            {
                var optimisticValueIterationDataSet = new AnalysisDataSet("Optimistic value iteration");
                if (iterationResult == IterationStatus.Cancelled)
                {
                    optimisticValueIterationDataSet.AddResult(new AnalysisResult("Status", "Cancelled"),
                        new AnalysisDataSet.Position(0));
                }
                else if (iterationResult == IterationStatus.Error)
                {
                    optimisticValueIterationDataSet.AddResult(new AnalysisResult("Status", "Error"),
                        new AnalysisDataSet.Position(0));
                }

                optimisticValueIterationDataSet.AddResult(new AnalysisResult("Total iterations", iterationCount),
                    new AnalysisDataSet.Position(0));
                optimisticValueIterationDataSet.AddResult(new AnalysisResult("Verif. attempts", attemptCount),
                    new AnalysisDataSet.Position(0));
                optimisticValueIterationDataSet.AddResult(new AnalysisResult("Verif. iterations", verificationCount),
                    new AnalysisDataSet.Position(0));
                optimisticValueIterationDataSet.AddResult(new AnalysisResult("Final epsilon", currentVerificationEpsilon),
                    new AnalysisDataSet.Position(0));
                optimisticValueIterationDataSet.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"),
                    new AnalysisDataSet.Position(0));
                dataSet.AddDataSet(optimisticValueIterationDataSet, new AnalysisDataSet.Position(0));
            }

            return (iterationResult == IterationStatus.Finished || optimisticValueIteration.ReturnPartialResults ? interval : Interval.None,
                iterationResult != IterationStatus.Finished && optimisticValueIteration.ReturnPartialResults);
        }
        finally
        {
            // Closes the outer operation on every path, including the exception thrown for an
            // unsupported property kind.
            operationState.MarkCompleted();
        }
    }

    /// <summary>
    /// Seeds both arrays identically: 1.0 for each target state and 0.0 for every other state. When
    /// the bitmap comes back null, all states start at 0.0.
    /// </summary>
    private static unsafe void PreProcessProbabilities(StateSpace.StateSpace stateSpace,
        string targetStatesKey, OperationState operationState)
    {
        try
        {
            using var _1 = stateSpace.GetBitmap(targetStatesKey, out var targetStates);
            using var _2 = stateSpace.GetData<double>("Values", out var valuesBase);
            using var _3 = stateSpace.GetData<double>("UpperValues", out var upperValuesBase);
            using var _4 = stateSpace.GetStates(out var states);
            for (long i = 0; i < stateSpace.StateCount; ++i)
                upperValuesBase[i] = valuesBase[i] = targetStates is not null && targetStates[i] ? 1.0 : 0.0;
            operationState.Progress = 1.0f;
        }
        finally
        {
            operationState.MarkCompleted();
        }
    }

    /// <summary>
    /// Seeds both arrays with 0 for states in the S1 bitmap and positive infinity for all others.
    /// The null-forgiving operator assumes the S1 precomputation produced the bitmap.
    /// </summary>
    private static unsafe void PreProcessExpectedRewards(StateSpace.StateSpace stateSpace,
        string s1Key, OperationState operationState)
    {
        try
        {
            using var _1 = stateSpace.GetBitmap(s1Key, out var s1States);
            using var _2 = stateSpace.GetData<double>("Values", out var valuesBase);
            using var _3 = stateSpace.GetData<double>("UpperValues", out var upperValuesBase);
            using var _4 = stateSpace.GetStates(out var states);
            for (long i = 0; i < stateSpace.StateCount; ++i)
                upperValuesBase[i] = valuesBase[i] = s1States![i] ? 0 : double.PositiveInfinity;
            operationState.Progress = 1.0f;
        }
        finally
        {
            operationState.MarkCompleted();
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static bool IsBetter(NondeterminismResolution nd, double a, double b)
    {
        return nd == NondeterminismResolution.Minimum ? a < b : a > b;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void CheckProbabilityLessThanOne(PropertyAnalysisTask task, ref double v, LocationErrorHandler leh)
    {
        if (task.ExpectedRewardIndex == -1 && v > 1.0)
        {
            // The flag set below limits the warning to once per task, while clamping still happens
            // on every excess value.
            if (!task.FloatingPointErrorReported)
            {
                leh.Invoke(string.Empty,
                    "Encountered a value greater than 1 during optimistic value iteration. " +
                    "The final result for property \"" + task.PropertyName + "\" is likely affected by floating-point errors.", Severity.Warning);
            }

            v = 1.0;
            task.FloatingPointErrorReported = true;
        }
    }

    /// <summary>
    /// Returns a reference rather than a copy, so writes through the result change whichever of a
    /// or b the condition selected.
    /// </summary>
    private static ref T RefChoice<T>(bool condition, ref T a, ref T b)
    {
        return ref condition ? ref a : ref b;
    }
}
