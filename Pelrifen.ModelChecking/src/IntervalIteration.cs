/*
 * Keeps the interval-iteration settings on a PropertyAnalysisTask under the key "Interval
 * iteration" and drives interval iteration over a state space. IterateUnbounded and
 * IterateRewardBoundedModified allocate per-state "Intervals" data and optional scheduler slots.
 * They run probability or expected-reward preprocessing on the first sub-operation, then call
 * PerformUnboundedIntervalIteration on the second; in the bounded case this happens once per
 * reward bound. Each records status, iteration count and time in the data set. Each returns the
 * interval, or Interval.None when the run did not finish and partial results are not wanted. The
 * helpers reset scheduler slots, compare values by optimization direction, clamp probabilities and
 * format a cumulative distribution.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Pelrifen.ModelChecking;

internal static partial class IntervalIteration
{
    /// <summary>
    /// Settings for one interval-iteration run. HalfWidth alone is writable because
    /// IterateRewardBoundedModified narrows it per bound and restores it afterwards.
    /// </summary>
    public sealed class IntervalIterationConfiguration
    {
        public double HalfWidth { get; set; }
        public bool IsRelativeWidth { get; }
        public int MaximumIterationCount { get; }
        public bool ReturnPartialResults { get; }
        public bool ReportCancellation { get; }
        public Fpu Fpu { get; }
        public FpPrecision FpPrecision { get; }
        public FpRounding FpRounding { get; }
        public bool UseSequentialAlgorithm { get; }

        public IntervalIterationConfiguration(
            double halfWidth,
            bool isRelativeWidth,
            int maximumIterationCount,
            bool returnPartialResults,
            bool reportCancellation,
            Fpu fpu,
            FpPrecision fpPrecision,
            FpRounding fpRounding,
            bool useSequentialAlgorithm)
        {
            // Zero is accepted for both the half-width and the iteration limit; only negative
            // values throw.
            if (halfWidth < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(halfWidth));
            }
            if (maximumIterationCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumIterationCount));
            }
            this.HalfWidth = halfWidth;
            this.IsRelativeWidth = isRelativeWidth;
            this.MaximumIterationCount = maximumIterationCount;
            this.ReturnPartialResults = returnPartialResults;
            this.ReportCancellation = reportCancellation;
            this.Fpu = fpu;
            this.FpPrecision = fpPrecision;
            this.FpRounding = fpRounding;
            this.UseSequentialAlgorithm = useSequentialAlgorithm;
        }
    }

    /// <summary>
    /// Builds a validated configuration, stores it on the task and returns that same object, which
    /// GetIntervalIteration later reads back.
    /// </summary>
    public static IntervalIterationConfiguration AddIntervalIteration(
        this PropertyAnalysisTask task,
        double halfWidth,
        bool isRelativeWidth,
        int maximumIterationCount,
        bool returnPartialResults,
        bool reportCancellation = true,
        Fpu fpu = Fpu.Default,
        FpPrecision fpPrecision = FpPrecision.Double,
        FpRounding fpRounding = FpRounding.Default,
        bool useSequentialAlgorithm = false)
    {
        if (task == null)
        {
            throw new ArgumentNullException(nameof(task));
        }
        var configuration = new IntervalIterationConfiguration(
            halfWidth,
            isRelativeWidth,
            maximumIterationCount,
            returnPartialResults,
            reportCancellation,
            fpu,
            fpPrecision,
            fpRounding,
            useSequentialAlgorithm);
        task.AddConfiguration("Interval iteration", configuration);
        return configuration;
    }

    public static IntervalIterationConfiguration GetIntervalIteration(this PropertyAnalysisTask task)
    {
        return (IntervalIterationConfiguration)task.GetConfiguration("Interval iteration");
    }

    public static Interval IterateUnbounded(
        PropertyAnalysisTask task,
        StateSpace.StateSpace stateSpace,
        AnalysisDataSet dataSet,
        String statusFormat,
        LocationErrorHandler leh,
        OperationState operationState)
    {
        var configuration = task.GetIntervalIteration();

        try
        {
            var stopwatch = Stopwatch.StartNew();
            // Weights 1 and 99: states[0] carries the preprocessing and states[1] the iteration
            // itself.
            var states = operationState.Bind(1f, 99f);

            // One Interval per state under "Intervals"; the scheduler gets one int per state, as a
            // single unbounded slice suffices here.
            stateSpace.AllocateData<Interval>("Intervals", stateSpace.StateCount);
            var schedulerConfiguration = task.GetComputeScheduler();
            if (schedulerConfiguration != null)
            {
                stateSpace.AllocateData<int>(schedulerConfiguration.SchedulerKey, stateSpace.StateCount);
            }
            if (schedulerConfiguration != null)
            {
                // -1 makes PreProcessSchedulers reset exactly one slice of StateCount entries.
                PreProcessSchedulers(stateSpace, schedulerConfiguration.SchedulerKey, -1);
            }
            if (task.IsProbability)
            {
                PreProcessProbabilities(stateSpace, task.AvoidStatesKey, task.TargetStatesKey, states[0]);
            }
            else if (task.IsExpectedReward)
            {
                // The boolean argument is true for every resolution except Maximum.
                PreProcessExpectedRewards(stateSpace, "Intervals", task.AvoidStatesKey, task.TargetStatesKey, Precomputations.GetS1Precomputation(task).S1Key,
                    task.NondeterminismResolution != NondeterminismResolution.Maximum, task.ExpectedRewardIndex, 
                    Utilities.NestFormatString(statusFormat, "interval iteration ({0})", 1), states[0]);
            }
            else
            {
                // Only probability and expected-reward properties are handled; any other kind
                // throws.
                throw new NotImplementedException();
            }

            // The nested format takes three arguments: {0} stays empty in the unbounded case, {1}
            // is the iteration count and {2} the displayed width.
            statusFormat = Utilities.NestFormatString(statusFormat, "interval iteration ({1}, width {2})", 3);

            var iterationCount = 0L;
            var error = double.PositiveInfinity;
            IterationResult result;
            try
            {
                // iterationCount and error are captured by the lambda, so they live in a closure
                // object. Passing them as out makes the callee write into those same fields, and
                // the status text shows live values; the width shown is half the error, with two
                // significant digits.
                using var statusReg = states[1].SetStatusCallback(() => 
                    String.Format(statusFormat, String.Empty, iterationCount.ToString(CultureInfo.InvariantCulture), (error * 0.5).ToString("G2", CultureInfo.InvariantCulture)));
                result = PerformUnboundedIntervalIteration(task, stateSpace, -1, leh, states[1].CancellationToken, configuration.ReportCancellation,
                    out iterationCount, out error);
                // Progress is set to complete only for a finished run, while MarkCompleted runs in
                // every case.
                if (result.Status == IterationStatus.Finished)
                {
                    states[1].Progress = 1;
                }
            }
            finally
            {
                states[1].MarkCompleted();
            }

            stopwatch.Stop();

            if (dataSet != null)
            {
                var group = new AnalysisDataSet("Interval iteration", null, null);
                // A Status entry is added only for Cancelled or Error; a finished run records
                // none.
                if (result.Status == IterationStatus.Cancelled)
                {
                    group.AddResult(new AnalysisResult("Status", "Cancelled"));
                }
                else if (result.Status == IterationStatus.Error)
                {
                    group.AddResult(new AnalysisResult("Status", "Error"));
                }
                group.AddResult(new AnalysisResult("Iterations", iterationCount));
                group.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"));
                dataSet.AddDataSet(group);
            }

            // we may have a result even if the reference iteration failed with an error, so we check for that here
            return result.Status == IterationStatus.Finished || configuration.ReturnPartialResults ? result.Interval! : Interval.None;
        }
        finally
        {
            // Runs even when preprocessing or iteration throws, so the operation is marked
            // completed on every exit path.
            operationState.MarkCompleted();
        }
    }


    public static Interval IterateRewardBoundedModified(
        PropertyAnalysisTask task,
        StateSpace.StateSpace stateSpace,
        AnalysisDataSet dataSet,
        String statusFormat,
        LocationErrorHandler leh,
        OperationState operationState)
    {
        var configuration = task.GetIntervalIteration();
        // The configured half-width is the target for the last bound; the finally block below
        // restores it.
        var maximumSize = configuration.HalfWidth;
        var rewardBound = task.GetBranchRewardBound();

        try
        {
            var stopwatch = Stopwatch.StartNew();
            statusFormat = Utilities.NestFormatString(statusFormat, "interval iteration for bound {0} ({1}, width {2})", 3);
            var states = operationState.Bind(1f, 99f);

            stateSpace.AllocateData<Interval>("Intervals", stateSpace.StateCount);
            var schedulerConfiguration = task.GetComputeScheduler();
            if (schedulerConfiguration != null)
            {
                // One scheduler slice of StateCount ints per bound value from 0 to BoundValue; for
                // example, BoundValue 2 with 100 states needs 300 entries.
                stateSpace.AllocateData<int>(schedulerConfiguration.SchedulerKey, (rewardBound.BoundValue + 1) * stateSpace.StateCount);
            }
            // Set up for the reward index before any bound runs, and advanced by
            // UpdateOldIntervalQueues after each finished bound.
            CreateOldIntervalQueues(stateSpace, rewardBound.RewardIndex);
            if (schedulerConfiguration != null)
            {
                PreProcessSchedulers(stateSpace, schedulerConfiguration.SchedulerKey, rewardBound.BoundValue);
            }
            // Only probabilities are handled in the bounded case, and their preprocessing runs
            // once for all bounds.
            PreProcessProbabilities(stateSpace, task.AvoidStatesKey, task.TargetStatesKey, states[0]);

            var totalIterationCount = 0L;
            // Collects (bound, interval) pairs in increasing bound order for the CDF entry.
            List<Pair<int, Interval>>? cumulativeDistributionFunction = new();

            IterationResult result = default;
            try
            {
                // Splits the iteration sub-operation into BoundValue + 1 parts, one per bound.
                var boundStates = states[1].Bind(rewardBound.BoundValue + 1);
                for (int bound = 0; bound <= rewardBound.BoundValue; bound++)
                {
                    try
                    {
                        var iterationCount = 0L;
                        // error starts at 1 only for the status text. The half-width grows
                        // linearly with the bound: a maximum of 1e-6 with BoundValue 3 gives
                        // 0.25e-6, 0.5e-6, 0.75e-6 and 1e-6 for bounds 0 to 3.
                        var error = 1d;
                        // we want to make the final half-width equal to maximumSize
                        configuration.HalfWidth = maximumSize * ((double)(bound + 1) / (rewardBound.BoundValue + 1));
                        // The callback is disposed before bound advances, so the single loop
                        // variable it captures always shows the bound in progress.
                        using (boundStates[bound].SetStatusCallback(() => String.Format(statusFormat, bound.ToString(CultureInfo.InvariantCulture), iterationCount.ToString(CultureInfo.InvariantCulture), (error * 0.5).ToString("G2", CultureInfo.InvariantCulture))))
                        {
                            result = PerformUnboundedIntervalIteration(task, stateSpace, bound, leh, boundStates[bound].CancellationToken, configuration.ReportCancellation,
                                out iterationCount, out error);
                        }
                        totalIterationCount += iterationCount;
                        // Every bound that ran adds its interval to the CDF, including a bound
                        // whose run did not finish.
                        cumulativeDistributionFunction.Add(Pair.Create(bound, result.Interval!));
                        // The last bound ends the loop whatever its status, keeping its full
                        // result for the return value.
                        if (bound == rewardBound.BoundValue)
                        {
                            boundStates[bound].Progress = 1;
                            break;
                        }
                        if (result.Status != IterationStatus.Finished)
                        {
                            // For an earlier bound that did not finish, the result is rebuilt from
                            // its status alone and the remaining bounds are skipped.
                            result = new IterationResult(result.Status);
                            break;
                        }
                        // Before the next bound, the interval queues are advanced and the upper
                        // bounds are reset using the avoid states.
                        UpdateOldIntervalQueues(stateSpace, rewardBound.RewardIndex);
                        ResetUpperBounds(stateSpace, task.AvoidStatesKey);
                        boundStates[bound].Progress = 1;
                    }
                    finally
                    { 
                        boundStates[bound].MarkCompleted();
                    }
                }
            }
            finally
            { 
                states[1].MarkCompleted(); 
            }

            stopwatch.Stop();

            if (dataSet != null)
            {
                if (cumulativeDistributionFunction.Count != 0)
                {
                    // The CDF entry goes directly onto the outer data set, beside the
                    // interval-iteration group.
                    dataSet.AddResult(new AnalysisResult("CDF", FunctionToString(cumulativeDistributionFunction)));
                }

                var group = new AnalysisDataSet("Interval iteration", null, null);
                if (result.Status == IterationStatus.Cancelled)
                {
                    group.AddResult(new AnalysisResult("Status", "Cancelled"));
                }
                else if (result.Status == IterationStatus.Error)
                {
                    group.AddResult(new AnalysisResult("Status", "Error"));
                }
                // The iteration count is the sum over all bounds that ran.
                group.AddResult(new AnalysisResult("Iterations", totalIterationCount));
                group.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"));
                dataSet.AddDataSet(group);
            }
            
            // we may have a result even if the reference iteration failed with an error, so we check for that here
            return result.Status == IterationStatus.Finished || configuration.ReturnPartialResults ? result.Interval : Interval.None;
        }
        finally
        { 
            // Restores the original half-width, also when an exception escapes, so the shared
            // configuration never keeps a per-bound value.
            configuration.HalfWidth = maximumSize;
            operationState.MarkCompleted(); 
        }
    }

    /// <summary>
    /// Sets every scheduler slot to -1, slice by slice, where slice b starts at b·StateCount. A
    /// rewardBoundValue of -1 still yields one slice through Math.Max.
    /// </summary>
    private static unsafe void PreProcessSchedulers(StateSpace.StateSpace stateSpace, string schedulerKey, int rewardBoundValue)
    {
        using var schedulerDisposer = stateSpace.GetData<int>(schedulerKey, out int* schedulers);
        var stride = stateSpace.StateCount;
        for (int bound = 0, m = Math.Max(1, rewardBoundValue + 1); bound < m; bound++)
        {
            var bSchedulers = schedulers + bound * stride;
            for (long i = 0; i < stride; i++)
            {
                bSchedulers[i] = -1;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsBetter(NondeterminismResolution nd, double a, double b)
    {
        if (nd == NondeterminismResolution.Minimum)
        {
            return a < b;
        }
        else // Maximum
        {
            return a > b;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void CheckProbabilityLessThanOne(PropertyAnalysisTask task, ref double v, LocationErrorHandler leh)
    {
        if (task.ExpectedRewardIndex == -1 && v > 1)
        {
            if (!task.FloatingPointErrorReported)
            {
                leh.Invoke(String.Empty, "Encountered a value greater than 1 during interval iteration. The final result " +
                    $"for property \"{task.PropertyName}\" is likely affected by floating-point errors.", Severity.Warning);
            }
            v = 1;
            task.FloatingPointErrorReported = true;
        }
    }

    /// <summary>
    /// Renders (bound, interval) pairs as "{ (b, I), ... }", with a narrow no-break space after
    /// each comma.
    /// </summary>
    private static String FunctionToString(List<Pair<int, Interval>> sortedPoints)
    {
        var sb = new StringBuilder();
        sb.Append("{ ");
        bool skip = false;
        for (int i = 0; i < sortedPoints.Count; i++)
        {
            // The first and last points are always printed. An interior point is dropped when its
            // interval equals both neighbours, and a run of dropped points yields one "..., ". For
            // example, intervals A, A, A, B give "{ (0, A), ..., (2, A), (3, B) }".
            if (i != 0 && i != sortedPoints.Count - 1)
            {
                if (sortedPoints[i].Item2 == sortedPoints[i - 1].Item2 && sortedPoints[i].Item2 == sortedPoints[i + 1].Item2)
                {
                    // same interval on the previous and next bounds, so we can try skipping this bound

                    // but if we just now skipped a bound, write no further ellipsis
                    if (!skip)
                    {
                        sb.Append("..., ");
                        skip = true;
                    }
                    continue;
                }
            }
            skip = false;

            sb.Append('(').Append(sortedPoints[i].Item1.ToString(CultureInfo.InvariantCulture))
              .Append(',').Append('\u202F').Append(sortedPoints[i].Item2.ToString(CultureInfo.InvariantCulture))
              .Append("), ");
            // Output stops after the first printed point whose interval is [1, 1]; later points
            // are omitted.
            if (sortedPoints[i].Item2 == new Interval(1, 1))
            {
                break;
            }
        }
        if (sortedPoints.Count != 0)
        {
            // Removes the trailing ", "; an empty list gives "{  }".
            sb.Remove(sb.Length - 2, 2);
        }
        sb.Append(" }");
        return sb.ToString();
    }
}
