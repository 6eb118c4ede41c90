/*
 * Computes reachability probabilities and expected rewards on a partitioned state space by value
 * iteration, returning an interval or a value that bounds the result for the first state. Two
 * configuration objects are stored on the PropertyAnalysisTask under fixed keys, and the solvers
 * read them back from there. IterateUnbounded fills the shared "Values" array per partition and
 * then repeats partition passes until the error drops below epsilon. IterateRewardBoundedModified
 * repeats that loop once per reward bound. IterateRewardBoundedElimination instead converts the
 * model by state elimination, reuses that result across calls, and then runs one Jacobi-style
 * sweep per bound. Each solver writes diagnostics into the optional data set and marks its
 * operation state completed on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using Pelrifen.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrifen.ModelChecking
{
    public static partial class ValueIteration
    {
        /// <summary>
        /// Holds the convergence epsilon, whether the error is measured relative to the new value,
        /// an iteration cap and whether a cancelled run still yields a value. The epsilon is the
        /// only setting that can change after construction.
        /// </summary>
        public sealed class ValueIterationConfiguration
        {
            /// <summary>
            /// Rejects a negative epsilon or a negative iteration cap. Zero is accepted for both.
            /// </summary>
            public ValueIterationConfiguration(double convergenceEpsilon, bool isRelativeEpsilon, int maximumIterationCount, bool returnPartialResults)
            {
                if (convergenceEpsilon < 0)
                    throw new ArgumentOutOfRangeException("convergenceEpsilon");
                if (maximumIterationCount < 0)
                    throw new ArgumentOutOfRangeException("maximumIterationCount");

                this.convergenceEpsilon = convergenceEpsilon;
                this.isRelativeEpsilon = isRelativeEpsilon;
                this.maximumIterationCount = maximumIterationCount;
                this.returnPartialResults = returnPartialResults;
            }
            /// <summary>
            /// The setter exists so that IterateRewardBoundedModified can divide the epsilon per
            /// bound for a while and restore it in its finally block. Any other caller that sets it
            /// changes the value for every later read on the same task.
            /// </summary>
            public double ConvergenceEpsilon
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return convergenceEpsilon; }
                set { convergenceEpsilon = value; }
            }
            public bool IsRelativeEpsilon
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return isRelativeEpsilon; }
            }
            public int MaximumIterationCount
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return maximumIterationCount; }
            }
            public bool ReturnPartialResults
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return returnPartialResults; }
            }

            /// <summary>
            /// Not readonly, unlike the other fields, because ConvergenceEpsilon has a setter.
            /// </summary>
            private double convergenceEpsilon;
            private readonly bool isRelativeEpsilon;
            private readonly int maximumIterationCount;
            private readonly bool returnPartialResults;
        }
        /// <summary>
        /// Selects which reward index is counted, the bound B on how often it may be taken, the
        /// bounded technique, and whether early convergence in the modified method is reported
        /// through the error handler.
        /// </summary>
        public sealed class BranchRewardBoundConfiguration
        {
            /// <summary>
            /// Rejects a negative reward index or bound. A bound of 0 is valid: the elimination
            /// method then returns the bound-0 value without iterating, and the modified method
            /// runs a single bound.
            /// </summary>
            public BranchRewardBoundConfiguration(int rewardIndex, int boundValue, RewardBoundedTechnique boundedTechnique, bool reportEarlyConvergence)
            {
                if (rewardIndex < 0)
                    throw new ArgumentOutOfRangeException("rewardIndex");
                if (boundValue < 0)
                    throw new ArgumentOutOfRangeException("boundValue");

                this.rewardIndex = rewardIndex;
                this.boundValue = boundValue;
                this.boundedTechnique = boundedTechnique;
                this.reportEarlyConvergence = reportEarlyConvergence;
            }
            /// <summary>
            /// RewardIndex has a setter, but the constructor check against negative values does not
            /// run on it.
            /// </summary>
            public int RewardIndex
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return rewardIndex; }
                set { rewardIndex = value; }
            }
            public int BoundValue
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return boundValue; }
            }
            public RewardBoundedTechnique BoundedTechnique
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return boundedTechnique; }
            }
            public bool ReportEarlyConvergence
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return reportEarlyConvergence; }
            }

            private int rewardIndex;
            private readonly int boundValue;
            private readonly RewardBoundedTechnique boundedTechnique;
            private readonly bool reportEarlyConvergence;
        }

        /// <summary>
        /// Builds the configuration, which validates the arguments, and registers it on the task
        /// under "Value iteration", the key GetValueIteration reads.
        /// </summary>
        public static ValueIterationConfiguration AddValueIteration(this PropertyAnalysisTask task, double convergenceEpsilon, bool isRelativeEpsilon, int maximumIterationCount, bool returnPartialResults)
        {
            if (task == null)
                throw new ArgumentNullException("task");

            var result = new ValueIterationConfiguration(convergenceEpsilon, isRelativeEpsilon, maximumIterationCount, returnPartialResults);
            // The key string must match the one in GetValueIteration exactly, or the solvers
            // cannot find this object.
            task.AddConfiguration("Value iteration", result);
            return result;
        }
        /// <summary>
        /// Casts whatever is stored under "Value iteration", so a different object type stored
        /// under that key raises an InvalidCastException here.
        /// </summary>
        public static ValueIterationConfiguration GetValueIteration(this PropertyAnalysisTask task)
        {
            return (ValueIterationConfiguration)task.GetConfiguration("Value iteration");
        }
        /// <summary>
        /// Same pattern as AddValueIteration, under the key "Branch reward bound".
        /// Early-convergence reporting is off unless requested.
        /// </summary>
        public static BranchRewardBoundConfiguration AddBranchRewardBound(this PropertyAnalysisTask task, int rewardIndex, int boundValue, RewardBoundedTechnique boundedTechnique, bool reportEarlyConvergence = false)
        {
            if (task == null)
                throw new ArgumentNullException("task");

            var result = new BranchRewardBoundConfiguration(rewardIndex, boundValue, boundedTechnique, reportEarlyConvergence);
            task.AddConfiguration("Branch reward bound", result);
            return result;
        }
        public static BranchRewardBoundConfiguration GetBranchRewardBound(this PropertyAnalysisTask task)
        {
            return (BranchRewardBoundConfiguration)task.GetConfiguration("Branch reward bound");
        }

        /// <summary>
        /// Mutable progress record that all partition passes of one solver call share. It is
        /// written from the per-partition callbacks and read afterwards for diagnostics.
        /// </summary>
        private sealed class UnboundedValueIterationPartitionData
        {
            public UnboundedValueIterationPartitionData(int partitionCount)
            {
                this.valueIterationCount = new long[partitionCount];
            }

            /// <summary>
            /// Starts at -1 so that the first outer iteration number seen differs from it and
            /// resets the error.
            /// </summary>
            public long lastUnboundedValueIterationPartitionIteration = -1;
            /// <summary>
            /// The largest error reported by any partition within the current outer iteration. It
            /// is reset each time the iteration number changes.
            /// </summary>
            public double lastUnboundedValueIterationError;
            /// <summary>
            /// Inner iteration counts summed per partition, indexed by partition index. The
            /// diagnostics report the maximum over partitions.
            /// </summary>
            public long[] valueIterationCount;
            /// <summary>
            /// Stays -1 for unbounded iteration. IterateRewardBoundedModified uses it as its loop
            /// variable from 0 to B, so each pass and the status text see the current bound.
            /// </summary>
            public int bound = -1;
        }

        /// <summary>
        /// Preprocesses each partition with the initial values, then lets IteratePartitions call
        /// the per-partition iteration until the callback reports convergence. The result is read
        /// from the first slot of "Values" and turned into an interval. It returns null when that
        /// value is NaN.
        /// </summary>
        public static DoubleInterval? IterateUnbounded(
            PropertyAnalysisTask task, 
            StateSpace.StateSpace stateSpace,
            AnalysisDataSet dataSet,
            string statusFormat,
            LocationErrorHandler leh,
            OperationState operationState)
        {
            // The outer finally guarantees MarkCompleted even when allocation, preprocessing or
            // diagnostics throw.
            try
            {
                string partitionStatusFormat;
                // The nested format reserves four arguments: {0} is the partition number, {1} the
                // bound, {2} the outer iteration and {3} the inner iteration count, matching the
                // status callback in PerformPartitionUnboundedValueIteration. One partition omits
                // the partition number.
                if (stateSpace.Partitions.Length <= 1)
                    partitionStatusFormat = Utilities.NestFormatString(statusFormat, "value iteration ({3})", 4);
                else
                    partitionStatusFormat = Utilities.NestFormatString(statusFormat, "value iteration for partition {0} ({3})", 4);

                // Only the first slot is written here. It is the slot read back as finalValue, so
                // it stays NaN if the run fails before preprocessing overwrites it.
                stateSpace.AllocateData<double>("Values", stateSpace.StateCount, false);
                unsafe
                {
                    using (stateSpace.GetData("Values", out double* values))
                        *values = double.NaN;
                }

                // The scheduler array is allocated only when a scheduler is requested. It holds
                // one int per state because there is no bound dimension here.
                var computeScheduler = MAModelChecker.GetComputeScheduler(task);
                if (computeScheduler != null)
                    stateSpace.AllocateData<int>(computeScheduler.SchedulerKey, stateSpace.StateCount, false);

                // Read once. The convergence test below reads its ConvergenceEpsilon on every
                // call.
                var valueIteration = ValueIteration.GetValueIteration(task);

                // variables for diagnostics
                var data = new UnboundedValueIterationPartitionData(stateSpace.Partitions.Length);
                var totalTimer = Stopwatch.StartNew();
                double finalValue = double.NaN;
                var cancelled = false;

                try
                {
                    // The first callback initialises a partition, and the second runs it for one
                    // outer iteration and reports whether it must run again. Cancellation surfaces
                    // as an OperationCanceledException from inside these calls.
                    StateSpace.Helpers.IteratePartitions(
                        stateSpace,
                        (partitionIndex, stepOperationState) =>
                        {
                            var partition = stateSpace.Partitions[partitionIndex];
                            // Probabilities start at 1 on target states and 0 elsewhere. Expected
                            // rewards start at 0 on the S1 states and +∞ elsewhere. Any other task
                            // kind throws NotImplementedException.
                            if (task.IsProbability)
                                PreProcessPartitionProbabilities(partition, task.TargetStatesKey, stepOperationState);
                            else if (task.IsExpectedReward)
                            {
                                // This branch depends on an S1 precomputation being present on the
                                // task.
                                var s1Prec = task.GetS1Precomputation();
                                PreProcessPartitionExpectedRewards(partition, s1Prec.S1Key, stepOperationState);
                            }
                            else
                                throw new NotImplementedException();

                            // Passing -1 makes PreProcessSchedulers clear a single layer, because
                            // Math.Max(1, -1 + 1) is 1.
                            if (computeScheduler != null)
                                PreProcessSchedulers(partition, computeScheduler.SchedulerKey, -1);
                        },
                        (partitionIndex, iteration, stepOperationState) =>
                        {
                            var error = PerformPartitionUnboundedValueIteration(
                                task,
                                stateSpace.Partitions[partitionIndex],
                                iteration,
                                data,
                                partitionStatusFormat,
                                leh,
                                stepOperationState
                            );

                            // A returned value equal to epsilon still counts as not converged.
                            // With an epsilon of 0, only a returned 0 stops iteration.
                            return error >= valueIteration.ConvergenceEpsilon;
                        },
                        null,
                        operationState);
                    // Read only after IteratePartitions has returned normally.
                    unsafe
                    {
                        using (stateSpace.GetData("Values", out double* values))
                            finalValue = *values;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Without ReturnPartialResults, finalValue stays NaN, so the method returns
                    // null and the diagnostics record "Cancelled".
                    cancelled = true;
                    if (valueIteration.ReturnPartialResults)
                        unsafe
                        {
                            using (stateSpace.GetData("Values", out double* values))
                                finalValue = *values;
                        }
                }
                finally
                {
                    // Stopped in finally so that the reported time also covers cancelled runs.
                    totalTimer.Stop();
                }

                // Stays null when no usable value exists, for example after a cancellation without
                // partial results.
                DoubleInterval? resultInterval = null;
                if (!double.IsNaN(finalValue))
                {
                    // This flag accompanies the probability upper bound of 1. It is true only for
                    // probability tasks that carry no S1 precomputation.
                    bool upperBoundReportedProb = task.IsProbability && task.GetS1Precomputation() == null;
                    // An exact point interval requires a final error of 0, except for minimum
                    // expected rewards computed without end components. Otherwise the interval is
                    // [v, 1] for probabilities or [v, ∞) for rewards. For example, a probability
                    // ending with error 1e-9 yields [v, 1].
                    if (data.lastUnboundedValueIterationError == 0 && !(task.IsExpectedReward && task.NondeterminismResolution == NondeterminismResolution.Minimum && task.GetEndComponents() == null))    // comparison vs. NaN is false!
                        resultInterval = new DoubleInterval(finalValue);
                    else
                        resultInterval = new DoubleInterval(
                            new DoubleLowerBound(finalValue, true),
                            task.IsProbability ? new DoubleUpperBound(1, upperBoundReportedProb) : new DoubleUpperBound(double.PositiveInfinity, false));
                }

                // put diagnostics in data set
                if (dataSet != null)
                {
                    // The status entry is added only for a cancellation or a NaN result, so a
                    // successful run reports just the error, iterations and time.
                    var valueIterationDataSet = new AnalysisDataSet("Value iteration");
                    if (cancelled)
                        valueIterationDataSet.AddResult(new AnalysisResult("Status", "Cancelled"));
                    else if (double.IsNaN(finalValue))
                        valueIterationDataSet.AddResult(new AnalysisResult("Status", "Error"));

                    valueIterationDataSet.AddResult(new AnalysisResult("Final error", data.lastUnboundedValueIterationError));
                    // With one partition the label is "Iterations". Otherwise it is the largest
                    // per-partition count, not the sum.
                    valueIterationDataSet.AddResult(new AnalysisResult(stateSpace.Partitions.Length == 1 ? "Iterations" : "Max. iterations per partition", data.valueIterationCount.Max()));
                    valueIterationDataSet.AddResult(new AnalysisResult("Time", totalTimer.Elapsed.TotalSeconds, "s"));

                    dataSet.AddDataSet(valueIterationDataSet);
                }

                return resultInterval;
            }
            finally
            {
                // Runs on every exit path, including exceptions, so the caller's progress is
                // always closed.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Solves a B-bounded reward property by using the modified unbounded method (IM+OSB).
        /// </summary>
        /// <returns>Bounds on the state value for the initial state.</returns>
        public static DoubleInterval? IterateRewardBoundedModified(
            PropertyAnalysisTask task,
            StateSpace.StateSpace stateSpace,
            AnalysisDataSet dataSet,
            string statusFormat,
            LocationErrorHandler leh,
            OperationState operationState)
        {
            // The configuration object is shared through the task, so the epsilon change made
            // below is visible to PerformUnboundedValueIteration and must be undone in finally.
            ValueIterationConfiguration valueIteration = task.GetValueIteration();
            // Saved so that the final finally can restore it and so that early convergence and the
            // interval compare against the user's epsilon.
            double originalEpsilon = valueIteration.ConvergenceEpsilon;
            BranchRewardBoundConfiguration rewardBound = task.GetBranchRewardBound();

            try
            {
                // The same index drives the old-value queues that carry values between bounds.
                int rewardIndex = rewardBound.RewardIndex;

                var totalTimer = Stopwatch.StartNew();

                // Same four-argument layout as in IterateUnbounded. The single-partition form
                // shows the bound instead of the partition number.
                string partitionStatusFormat;
                if (stateSpace.Partitions.Length <= 1)
                    partitionStatusFormat = Utilities.NestFormatString(statusFormat, "value iteration for bound {1} ({3})", 4);
                else
                    partitionStatusFormat = Utilities.NestFormatString(statusFormat, "value iteration for partition {0}, bound {1}, iteration {2} ({3})", 4);

                // create value variables
                stateSpace.AllocateData<double>("Values", stateSpace.StateCount, false);
                // Schedulers get one layer of StateCount ints per bound. For B = 2 that is 3 ×
                // StateCount entries.
                var computeScheduler = MAModelChecker.GetComputeScheduler(task);
                if (computeScheduler != null)
                    stateSpace.AllocateData<int>(computeScheduler.SchedulerKey, (rewardBound.BoundValue + 1) * stateSpace.StateCount, false);

                // create old value variables for value iteration in bound 0
                CreateOldValueQueues(stateSpace, rewardIndex);

                // variables for diagnostics
                var data = new UnboundedValueIterationPartitionData(stateSpace.Partitions.Length);
                // The largest error seen for the current bound. UpdateOldValueQueues then updates
                // it by reference before the early-convergence test.
                double maxError = 0;
                double finalValue = double.NaN;
                // Pairs of (bound, value of the first state), one per completed bound, rendered as
                // "CDF" in the diagnostics.
                var cdf = new List<Pair<int, double>>();
                var cancelled = false;

                try
                {
                    // perform value iteration
                    Action <int, OperationState> applyPartitionScheduler = (partitionIndex, stepOperationState) =>
                        {
                            // Every partition starts from target = 1, others = 0. This holds even
                            // though the task could be an expected-reward one, because this method
                            // only handles probabilities.
                            var partition = stateSpace.Partitions[partitionIndex];
                            PreProcessPartitionProbabilities(partition, task.TargetStatesKey, stepOperationState);

                            if (computeScheduler != null)
                                PreProcessSchedulers(partition, computeScheduler.SchedulerKey, rewardBound.BoundValue);
                        };
                    // One child operation state per bound, indexed by data.bound, so progress and
                    // cancellation are tracked per bound.
                    var boundedOperationStates = operationState.Bind(rewardBound.BoundValue + 1);
                    // data.bound is both the loop counter and the value passed to
                    // PerformUnboundedValueIteration, which is why it lives on the shared data
                    // object.
                    for (data.bound = 0; data.bound <= rewardBound.BoundValue; data.bound++)
                    {
                        // Reset per bound so that the early-convergence test sees only this
                        // bound's errors.
                        maxError = 0;

                        try
                        {
                            // The error budget is spread across the B + 1 bounds. For an epsilon
                            // of 1e-6 and B = 9, each bound must converge to 1e-7.
                            valueIteration.ConvergenceEpsilon = originalEpsilon / (rewardBound.BoundValue + 1);

                            // The scheduler callback is passed only on the first bound. It is
                            // cleared after that, so later bounds start from the values left by
                            // the previous one instead of reinitialising them.
                            StateSpace.Helpers.IteratePartitions(
                                stateSpace,
                                applyPartitionScheduler,
                                (partitionIndex, iteration, stepOperationState) =>
                                {
                                    var error = PerformPartitionUnboundedValueIteration(
                                        task,
                                        stateSpace.Partitions[partitionIndex],
                                        iteration,
                                        data,
                                        partitionStatusFormat,
                                        leh,
                                        stepOperationState
                                    );

                                    // The closure writes the outer maxError, so it collects the
                                    // worst partition error for this bound.
                                    maxError = Math.Max(maxError, error);
                                    return error >= valueIteration.ConvergenceEpsilon;
                                },
                                null,
                                boundedOperationStates[data.bound]);

                            // From here on IteratePartitions receives null as its preprocessing
                            // step, so the initial values are written only once.
                            applyPartitionScheduler = null;
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancellation during the last bound still yields the partially
                            // iterated value. At earlier bounds finalValue stays NaN and the
                            // result is null.
                            if (data.bound == rewardBound.BoundValue)
                            {
                                unsafe
                                {
                                    using (stateSpace.GetData("Values", out double* values))
                                        finalValue = *values;
                                }
                            }
                            // Rethrown so that the outer catch records the cancellation and skips
                            // the remaining bounds.
                            throw;
                        }

                        // keep track of results
                        double currentValue;
                        unsafe
                        {
                            using (stateSpace.GetData("Values", out double* values))
                                currentValue = *values;
                        }
                        // Read after every bound, giving the CDF one point per bound.
                        cdf.Add(Pair.Create(data.bound, currentValue));
                        // At the last bound the value is final and no queue update is needed.
                        if (data.bound == rewardBound.BoundValue)
                            finalValue = currentValue;
                        else
                        {
                            // UpdateOldValueQueues runs on every partition and may raise maxError.
                            // It gets the relative-error flag so it measures the change the same
                            // way as the iteration.
                            for (int i = 0; i < stateSpace.Partitions.Length; i++)
                                UpdateOldValueQueues(stateSpace.Partitions[i], rewardIndex, valueIteration.IsRelativeEpsilon, ref maxError);
                            // Compares against the undivided epsilon. Once the values stop
                            // changing between bounds, further bounds are skipped and the current
                            // value is taken as the result.
                            if (maxError < originalEpsilon)
                            {
                                // The message is emitted only when ReportEarlyConvergence is set.
                                // The early stop happens either way.
                                if (rewardBound.ReportEarlyConvergence)
                                    leh(String.Empty, "Bounded value iteration for property \"" + task.PropertyName +
                                        "\" has converged at bound " + data.bound.ToString(CultureInfo.InvariantCulture) + ".",
                                        Severity.Info);
                                // The result of an early stop is the value at the bound where
                                // convergence was detected, not one computed at B.
                                finalValue = currentValue;
                                break;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                }
                finally
                {
                    totalTimer.Stop();
                }

                // A NaN value, as after a cancellation before the last bound, gives null.
                DoubleInterval? resultInterval = null;
                // The lower bound is the computed value. The upper bound collapses to that value
                // only when epsilon is exactly 0. Otherwise it is 1.
                if (!double.IsNaN(finalValue))
                    resultInterval = new DoubleInterval(
                        new DoubleLowerBound(finalValue, true),
                        originalEpsilon == 0 ? new DoubleUpperBound(finalValue, true) : new DoubleUpperBound(1, true));

                // put diagnostics in data set
                if (dataSet != null)
                {
                    // The CDF entry is added only when at least one bound completed.
                    if (cdf.Count > 0)
                        dataSet.AddResult(new AnalysisResult("CDF", FunctionToString(cdf)));

                    var valueIterationDataSet = new AnalysisDataSet("Value iteration");                    
                    if (cancelled)
                        valueIterationDataSet.AddResult(new AnalysisResult("Status", "Cancelled"));
                    else if (double.IsNaN(finalValue))
                        valueIterationDataSet.AddResult(new AnalysisResult("Status", "Error"));

                    valueIterationDataSet.AddResult(new AnalysisResult("Final error", data.lastUnboundedValueIterationError));
                    valueIterationDataSet.AddResult(new AnalysisResult(stateSpace.Partitions.Length == 1 ? "Iterations" : "Max. iterations per partition", data.valueIterationCount.Max()));
                    valueIterationDataSet.AddResult(new AnalysisResult("Time", totalTimer.Elapsed.TotalSeconds, "s"));

                    dataSet.AddDataSet(valueIterationDataSet);
                }

                return resultInterval;
            }
            finally
            {
                // Restores the epsilon even on exceptions, so a later solver call on the same task
                // does not inherit the divided value.
                valueIteration.ConvergenceEpsilon = originalEpsilon;
                operationState.MarkCompleted();
            }
        }


        public class BoundedDiagnosticsData
        {
            private readonly long relevantStateCount;
            private readonly double averageSubStates;
            private readonly double averageSubTransitions;
            private readonly double averageSubBranches;
            private readonly double maxSubStates;
            private readonly double maxSubTransitions;
            private readonly double maxSubBranches;

            public BoundedDiagnosticsData(long relevantStateCount,
                double averageSubStates, double averageSubTransitions, double averageSubBranches,
                double maxSubStates, double maxSubTransitions, double maxSubBranches)
            {
                this.relevantStateCount = relevantStateCount;
                this.averageSubStates = averageSubStates;
                this.averageSubTransitions = averageSubTransitions;
                this.averageSubBranches = averageSubBranches;
                this.maxSubStates = maxSubStates;
                this.maxSubTransitions = maxSubTransitions;
                this.maxSubBranches = maxSubBranches;
            }

            public void Apply(AnalysisDataSet dataSet)
            {
                dataSet.AddResult(new AnalysisResult("Relevant states", relevantStateCount));
                dataSet.AddResult(new AnalysisResult("Avg. sub-MDP states", averageSubStates));
                dataSet.AddResult(new AnalysisResult("Avg. sub-MDP transitions", averageSubTransitions));
                dataSet.AddResult(new AnalysisResult("Avg. sub-MDP branches", averageSubBranches));
                dataSet.AddResult(new AnalysisResult("Max. sub-MDP states", maxSubStates));
                dataSet.AddResult(new AnalysisResult("Max. sub-MDP transitions", maxSubTransitions));
                dataSet.AddResult(new AnalysisResult("Max. sub-MDP branches", maxSubBranches));
            }
        }

        private sealed class BoundedValueIterationInfo : IDisposable
        {
            public string AvoidStatesKey;
            public string TargetStatesKey;
            public int RewardIndex;
            public StateElimination.Result Transformed;

            public void Dispose()
            {
                if (this.Transformed != null)
                {
                    this.Transformed.Dispose();
                    this.Transformed = null;
                }
            }
        }

        /// <summary>
        /// Solves a B-bounded reward property by using the state elimination method (SE).
        /// </summary>
        /// <returns>Probability of the avoid and target states being reached before (resp.) a transition indexed with
        /// rewardIndex is taken B+1 times.</returns>
        public static double IterateRewardBoundedElimination(
            PropertyAnalysisTask task,
            StateSpace.StateSpace stateSpace,
            ref IDisposable previousBoundedIterationInfo,
            AnalysisDataSet dataSet,
            string statusFormat,
            LocationErrorHandler leh,
            OperationState operationState)
        {
            // ConvergenceEpsilon is used unchanged here, unlike in the modified method.
            ValueIterationConfiguration valueIteration = task.GetValueIteration();
            BranchRewardBoundConfiguration rewardBound = task.GetBranchRewardBound();

            try
            {
                // This status is shown while the elimination step is prepared.
                operationState.Status = String.Format(statusFormat, "state elimination");
                // Child 0 covers state elimination and child 1 covers the bounded iteration. The
                // array passes StateCount / 2000 and B as their two weights.
                var transformOperationState = operationState.Bind(new float[] { stateSpace.StateCount / 2000f, rewardBound.BoundValue });

                // value iteration results
                double finalValue = double.NaN;
                // Point 0 comes from the elimination result. Points 1..B come from the single-step
                // iterations.
                var cdf = new List<Pair<int, double>>();

                // state elimination results
                StateSpace.StateSpace transformedSS = null;
                // The data scope on the transformed state space must stay open while "OldValues"
                // and "Values" are used, and is closed on both the failure and success paths.
                IDisposable ssDataScope = null;
                // Stays null unless diagnostics are collected on a fresh elimination. A cached run
                // therefore reports no sub-MDP statistics.
                BoundedDiagnosticsData bdd = null;

                // timing
                var transformTimer = new Stopwatch();
                var totalTimer = new Stopwatch();

                // These flags decide which diagnostic data sets and status entries are written at
                // the end.
                bool eliminationCancelled = false, viStarted = false, cancelled = false;

                try
                {
                    // Assigned either from the cache or from StateElimination.Convert. It is
                    // stored into the new cache object on both the normal and the cancelled path.
                    StateElimination.Result r;
                    var cancellationToken = operationState.CancellationToken;
                    // Cancellation is checked before any work, so a cancelled call returns NaN
                    // without touching the cache.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // The cache is only valid for the same avoid key, target key and reward
                        // index. Any other combination forces a new elimination.
                        var cachedInfo = previousBoundedIterationInfo as BoundedValueIterationInfo;
                        if (cachedInfo != null &&
                            cachedInfo.AvoidStatesKey == task.AvoidStatesKey &&
                            cachedInfo.TargetStatesKey == task.TargetStatesKey &&
                            cachedInfo.RewardIndex == rewardBound.RewardIndex)
                        {
                            // Reusing the cached result skips Convert completely, and the
                            // elimination child is reported finished at once.
                            r = cachedInfo.Transformed;
                            transformOperationState[0].Progress = 1;
                            transformOperationState[0].MarkCompleted();
                        }
                        else
                        {
                            cachedInfo?.Dispose(); // may contain a different cached result
                            previousBoundedIterationInfo = null;

                            // perform diagnostics
                            if (task.CollectDiagnostics)
                            {
                                using (stateSpace.OpenDataScope())
                                    bdd = CollectRewardBoundedModelDiagnostics(stateSpace, rewardBound.RewardIndex);
                            }

                            // perform state elimination
                            cancellationToken = operationState.CancellationToken; // check cancellation token again
                            cancellationToken.ThrowIfCancellationRequested();
                            var elimStatusFormat = Utilities.NestFormatString(statusFormat, "state elimination: {0}", 1);
                            transformTimer.Start();
                            // Convert takes the avoid states, target states and reward index, and
                            // reports progress on child 0.
                            r = StateElimination.Convert(stateSpace, task.AvoidStatesKey,
                                task.TargetStatesKey, rewardBound.RewardIndex, elimStatusFormat, transformOperationState[0]);
                        }
                        // From here on the iteration works only on the transformed state space,
                        // not on the input.
                        transformedSS = r.StateSpace;

                        // get values array from converted state space
                        ssDataScope = transformedSS.OpenDataScope();
                        // Minimising tasks start from the minimum initial values and all others
                        // from the maximum ones.
                        string valsKey = (task.NondeterminismResolution == NondeterminismResolution.Minimum ?
                            r.MinInitialValuesKey : r.MaxInitialValuesKey);
                        unsafe
                        {
                            // The first element of the chosen array is the bound-0 value of the
                            // first state.
                            using (transformedSS.GetData(valsKey, out double* vi0))
                                cdf.Add(Pair.Create(0, *vi0));
                            // A bound of 0 takes no iteration step: the result is this value.
                            if (rewardBound.BoundValue == 0) finalValue = cdf[0].Item2;
                        }

                        // copy to old values array and to the values array
                        transformedSS.CloneData<double>(valsKey, "OldValues");
                        // Both arrays start as copies of the bound-0 values. States that the sweep
                        // skips are never written, so they keep these values in both arrays across
                        // swaps.
                        transformedSS.CloneData<double>(valsKey, "Values");

                        // check cancellation token again
                        cancellationToken = operationState.CancellationToken;
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    catch
                    {
                        // Any exception here, cancellation or not, closes the scope, marks
                        // elimination as cancelled for the diagnostics and is rethrown. Only
                        // cancellations are caught further out.
                        ssDataScope?.Dispose();
                        eliminationCancelled = true;
                        throw;
                    }
                    finally
                    {
                        // The elimination child is completed on every path, including a cache hit
                        // that already completed it.
                        transformTimer.Stop();
                        transformOperationState[0].MarkCompleted();
                    }

                    // perform value iteration
                    int bound = 1;
                    // Times only the bounded iteration, separately from the elimination timer.
                    totalTimer.Start();
                    try
                    {
                        // Set before the loop, so the "Value iteration" data set is written once
                        // this point is reached, even when B is 0 and no step runs.
                        viStarted = true;
                        // The callbacks read the captured loop variable, so status and progress
                        // follow the current bound. For B = 4 at bound 2, progress is 2 / 5 = 0.4.
                        using (transformOperationState[1].SetStatusCallback(() => String.Format(statusFormat, "value iteration for bound " + bound.ToString(CultureInfo.InvariantCulture))))
                        using (transformOperationState[1].SetProgressCallback(() => bound / ((float)rewardBound.BoundValue + 1)))
                        {
                            // Each pass advances the bound by one. With B = 0 the loop is skipped
                            // and the bound-0 value stands.
                            for (bound = 1; bound <= rewardBound.BoundValue; bound++)
                            {
                                // Reads "OldValues" and writes "Values". After the checks below,
                                // SwapData exchanges the two arrays so that the next step reads
                                // what this one wrote.
                                double error = PerformSingleValueIteration(task, transformedSS);
                                double currentValue;
                                unsafe
                                {
                                    using (transformedSS.GetData("Values", out double* values))
                                        currentValue = *values;
                                }
                                // The point is recorded before the convergence test, so the
                                // converged bound also appears in the CDF.
                                cdf.Add(Pair.Create(bound, currentValue));
                                if (bound == rewardBound.BoundValue)
                                    finalValue = currentValue;

                                // An error below epsilon ends the loop early, and the current
                                // value becomes the result without running up to B. Unlike the
                                // modified method, this message is always emitted.
                                if (error < valueIteration.ConvergenceEpsilon)
                                {
                                    leh(String.Empty, "Bounded value iteration for property \"" + task.PropertyName + "\" has converged at bound " + bound.ToString(CultureInfo.InvariantCulture) + ".", Severity.Info);
                                    finalValue = currentValue;
                                    break;
                                }

                                // copy values to old values
                                transformedSS.SwapData("Values", "OldValues");

                                // check cancellation token again
                                cancellationToken = operationState.CancellationToken;
                                cancellationToken.ThrowIfCancellationRequested();
                            }
                        }
                        // Reached only when the loop ends without cancellation.
                        transformOperationState[1].Progress = 1;
                    }
                    catch (OperationCanceledException)
                    {
                        // The elimination result is cached even on cancellation, so a retry skips
                        // Convert and starts from bound 1 again.
                        cancelled = true;
                        // The new cache object replaces the reference without disposing the
                        // previous one, which holds the same result when the keys matched.
                        previousBoundedIterationInfo = new BoundedValueIterationInfo()
                        {
                            AvoidStatesKey = task.AvoidStatesKey,
                            TargetStatesKey = task.TargetStatesKey,
                            RewardIndex = rewardBound.RewardIndex,
                            Transformed = r
                        };
                        throw;
                    }
                    finally
                    {
                        // Closes the scope opened after elimination and runs whether iteration
                        // finished, stopped early or was cancelled.
                        ssDataScope.Dispose();
                        totalTimer.Stop();
                        transformOperationState[1].MarkCompleted();
                    }

                    // The elimination result is cached after a completed or cancelled run, so that a later
                    // call with the same keys can skip Convert.
                    previousBoundedIterationInfo = new BoundedValueIterationInfo()
                    {
                        AvoidStatesKey = task.AvoidStatesKey,
                        TargetStatesKey = task.TargetStatesKey,
                        RewardIndex = rewardBound.RewardIndex,
                        Transformed = r
                    };
                }
                catch (OperationCanceledException) { }

                // put diagnostics in data set
                if (dataSet != null)
                {
                    // The CDF can have points even after a cancellation, since point 0 exists once
                    // elimination has finished.
                    if (cdf.Count > 0)
                        dataSet.AddResult(new AnalysisResult("CDF", FunctionToString(cdf)));

                    // Every entry of this data set is optional, so it may stay empty and is then
                    // not added.
                    var se = new AnalysisDataSet("State elimination");
                    // Also set for exceptions other than cancellation, although those propagate
                    // and skip this code.
                    if (eliminationCancelled)
                        se.AddResult(new AnalysisResult("Status", "Cancelled"));
                    bdd?.Apply(se);
                    if (transformedSS != null)
                    {
                        se.AddResult(new AnalysisResult("States", transformedSS.StateCount));
                        se.AddResult(new AnalysisResult("Transitions", transformedSS.TransitionCount));
                        se.AddResult(new AnalysisResult("Branches", transformedSS.BranchCount));
                    }
                    // An elimination served from the cache never started the timer, so no time is
                    // reported.
                    if (transformTimer.Elapsed != TimeSpan.Zero)
                        se.AddResult(new AnalysisResult("Time", transformTimer.Elapsed.TotalSeconds, "s"));
                    if (se.Results.Any())    // data sets cannot be empty
                        dataSet.AddDataSet(se);

                    // Omitted when elimination was cancelled, because iteration never started.
                    if (viStarted)
                    {
                        var vi = new AnalysisDataSet("Value iteration");
                        if (cancelled)
                            vi.AddResult(new AnalysisResult("Status", "Cancelled"));
                        else if (double.IsNaN(finalValue))
                            vi.AddResult(new AnalysisResult("Status", "Error"));
                        if (totalTimer.Elapsed != TimeSpan.Zero)
                            vi.AddResult(new AnalysisResult("Time", totalTimer.Elapsed.TotalSeconds, "s"));
                        if (vi.Results.Any()) // data sets cannot be empty
                            dataSet.AddDataSet(vi);
                    }
                }

                // NaN when the run was cancelled before the final bound or before the bound-0
                // value existed, unless B is 0 and that value was read.
                return finalValue;
            }
            finally
            {
                // Marked completed on every path, including exceptions from elimination.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Sets every scheduler entry of the partition's states to -1, once per bound layer.
        /// </summary>
        private static unsafe void PreProcessSchedulers(StateSpace.StateSpace.Partition partition, string schedulerKey, int rewardBoundValue)
        {
            int* schedulersAllData;
            using (partition.StateSpace.GetData(schedulerKey, out schedulersAllData))
            {
                // Handles at least one layer. An unbounded call with -1 gives 1 layer, and a bound
                // B gives B + 1 layers.
                for (int i = 0, max = Math.Max(1, rewardBoundValue + 1); i < max; i++)
                {
                    // Layer i starts i × StateCount entries in, so for bound 2 and 100 states the
                    // layers begin at 0, 100 and 200. The partition offset then selects its states
                    // within each layer.
                    int* schedulers = schedulersAllData + (i * partition.StateSpace.StateCount);
                    for (long n = partition.StateOffset; n < partition.StateOffset + partition.StateCount; n++)
                        schedulers[n] = -1;
                }
            }
        }
        /// <summary>
        /// Writes the initial probability for each state of the partition into the shared "Values"
        /// array, leaving other partitions' ranges untouched.
        /// </summary>
        private static unsafe void PreProcessPartitionProbabilities(StateSpace.StateSpace.Partition partition, string targetStatesKey, OperationState stepOperationState)
        {
            StateSpace.UnsafeBitSet targetStates;
            using (partition.StateSpace.GetBitmap(targetStatesKey, out targetStates))
            {
                double* newValues;
                using (partition.StateSpace.GetData("Values", out newValues))
                {
                    for (long i = partition.StateOffset; i < partition.StateOffset + partition.StateCount; i++)
                    {
                        // Target states get 1 and every other state gets 0, so only states that
                        // can reach a target grow above 0.
                        newValues[i] = (targetStates[i] ? 1 : 0);
                    }
                }
            }
        }
        /// <summary>
        /// Writes the initial expected reward for each state of the partition into "Values".
        /// </summary>
        private static unsafe void PreProcessPartitionExpectedRewards(StateSpace.StateSpace.Partition partition, string s1Key, OperationState stepOperationState)
        {
            StateSpace.UnsafeBitSet s1;
            using (partition.StateSpace.GetBitmap(s1Key, out s1))
            {
                double* newValues;
                using (partition.StateSpace.GetData("Values", out newValues))
                {
                    for (long i = partition.StateOffset; i < partition.StateOffset + partition.StateCount; i++)
                    {
                        // States in the S1 set start at 0 and all others at positive infinity.
                        newValues[i] = s1[i] ? 0 : double.PositiveInfinity;
                    }
                }
            }
        }

        /// <summary>
        /// Runs one partition's inner value iteration for one outer iteration and records its
        /// counts and error in the shared data. It returns the value from
        /// PerformUnboundedValueIteration, which the callers compare against epsilon.
        /// </summary>
        private static double PerformPartitionUnboundedValueIteration(
            PropertyAnalysisTask task,
            StateSpace.StateSpace.Partition partition,
            long iteration,
            UnboundedValueIterationPartitionData data,
            string statusFormat,
            LocationErrorHandler leh,
            OperationState stepOperationState)
        {
            // A new outer iteration number starts a fresh error maximum. Partitions within the
            // same outer iteration then accumulate into it.
            if (iteration != data.lastUnboundedValueIterationPartitionIteration)
            {
                data.lastUnboundedValueIterationError = 0;
                data.lastUnboundedValueIterationPartitionIteration = iteration;
            }
            // Captured by the status callback, so the status shows the inner count once the call
            // has set it.
            long iterationCount = 0;

            bool cancelled;
            var value = double.NaN;
            // Supplies the four status arguments: 1-based partition number, bound, outer iteration
            // and inner iteration count, all formatted with the invariant culture.
            using (stepOperationState.SetStatusCallback(() => String.Format(statusFormat, (partition.Index + 1).ToString(CultureInfo.InvariantCulture), data.bound.ToString(CultureInfo.InvariantCulture), iteration.ToString(CultureInfo.InvariantCulture), iterationCount.ToString(CultureInfo.InvariantCulture))))
            {
                var error = double.NaN;
                // data.bound is -1 for unbounded runs and the current bound in the modified
                // method. The true argument is passed through unchanged.
                value = PerformUnboundedValueIteration(task, partition, data.bound, leh, stepOperationState.CancellationToken, true, out iterationCount, out error, out cancelled);
                data.valueIterationCount[partition.Index] += iterationCount;
                data.lastUnboundedValueIterationError = Math.Max(data.lastUnboundedValueIterationError, error);
            }
            // Thrown only after the counts and error were recorded, so the diagnostics of a
            // cancelled run still include this partition's work.
            if (cancelled)
                throw new OperationCanceledException();

            // Callers return this value from the IteratePartitions callback as a test of at least
            // epsilon, so its magnitude drives convergence.
            return value;
        }

        /// <summary>
        /// One Jacobi step over all states of the state space: each new value is computed from
        /// "OldValues" only. It returns the largest per-state error of the step.
        /// </summary>
        private static unsafe double PerformSingleValueIteration(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace)
        {
            var valueIteration = task.GetValueIteration();

            // Guards the merge of the per-thread maxima into maxError.
            var lockObj = new object();
            double maxError = 0;

            unsafe
            {
                using (stateSpace.GetStates(out var states))
                using (stateSpace.GetTransitions(out var transitions))
                using (stateSpace.GetBranches(out var branches))
                using (stateSpace.GetDoubleProbabilities(out var probabilities))
                using (stateSpace.GetBitmap(task.AvoidStatesKey, out var avoid))
                using (stateSpace.GetBitmap(task.TargetStatesKey, out var target))
                using (stateSpace.GetData("OldValues", out double* oldValues))
                using (stateSpace.GetData("Values", out double* newValues))
                {
                    // Each worker keeps its own error maximum, starting at 0.0, and the final
                    // delegate merges it under the lock. States are independent within one step
                    // because only "OldValues" is read.
                    _ = Parallel.For(
                        0, stateSpace.StateCount,
                        new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                        () => 0.0,
                        (i, pls, error) =>
                        {
                            // The state record gives the state's contiguous run of transitions.
                            var s = states + i;

                            // For probability tasks, avoid and target states are skipped and keep
                            // their cloned values. A null bitmap means no state is in that set.
                            // Reward tasks update every state.
                            if (!task.IsProbability || ((avoid == null || !avoid[i]) && (target == null || !target[i])))
                            {
                                // Probability tasks start the choice at 0. For rewards, the start
                                // is the old value in relative-error mode and 0 otherwise.
                                var v = task.IsProbability ? 0 : (valueIteration.IsRelativeEpsilon ? oldValues[i] : 0);
                                long tEnd = s->TransitionIndex + s->TransitionCount;
                                for (long t = s->TransitionIndex; t < tEnd; t++)
                                {
                                    // A transition's branches run up to the next transition's
                                    // first branch, which requires an entry after the last
                                    // transition.
                                    long bEnd = transitions[t + 1].BranchIndex;
                                    var u = 0.0;
                                    for (long b = transitions[t].BranchIndex; b < bEnd; b++)
                                        u += probabilities[b]
                                            * oldValues[branches[b].TargetStateIndex];

                                    // For non-maximum resolutions, the first transition always
                                    // replaces the start value and later ones replace it only if
                                    // smaller. For Maximum, a transition must exceed the current
                                    // value, starting from the initial one. For example, under
                                    // Minimum, transition values 0.3 and 0.2 give 0.3, then 0.2.
                                    if (t == s->TransitionIndex && task.NondeterminismResolution != NondeterminismResolution.Maximum || IsBetter(task.NondeterminismResolution, u, v))
                                        v = u;
                                }

                                // The error is signed, new minus old, and is divided by the new
                                // value in relative mode. A state with no transitions keeps the
                                // initial value.
                                error = Math.Max(error, ComputeError(oldValues[i], v, valueIteration.IsRelativeEpsilon));
                                newValues[i] = v;
                            }

                            return error;
                        },
                        e => { lock (lockObj) maxError = Math.Max(maxError, e); }
                    );
                }
            }

            return maxError;
        }

        /// <summary>
        /// Strict comparison: equal values never count as better, so the earlier transition is
        /// kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsBetter(NondeterminismResolution nd, double a, double b)
        {
            return nd == NondeterminismResolution.Maximum ? a > b : a < b;
        }

        /// <summary>
        /// For tasks with no expected-reward index, meaning probabilities, a value above 1 is
        /// clamped to 1. The warning is given only once per task through
        /// FloatingPointErrorReported.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void CheckProbabilityLessThanOne(PropertyAnalysisTask task, ref double v, LocationErrorHandler leh)
        {
            if (task.ExpectedRewardIndex == -1 && v > 1.0)
            {
                if (!task.FloatingPointErrorReported)
                    leh(String.Empty, "Encountered a value greater than 1 during value iteration. The final result for property \"" + task.PropertyName + "\" is likely affected by floating-point errors.", Severity.Warning);
                v = 1;
                task.FloatingPointErrorReported = true;
            }
        }

        /// <summary>
        /// Returns vNew − vOld, which is negative when the value falls. Going from 0.5 to 0.6 gives
        /// 0.1 absolute, or 0.1 / 0.6 ≈ 0.167 relative.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double ComputeError(double vOld, double vNew, bool useRelativeError)
        {
            var error = vNew - vOld;
            // A new value of 0 cannot be divided by, so the absolute difference is kept in that
            // case.
            if (useRelativeError && vNew != 0)
                error /= vNew;
            return error;
        }

        /// <summary>
        /// Renders (bound, value) points in their given order as "{ (x, y), ... }", with a narrow
        /// no-break space after each comma. An empty list gives "{  }".
        /// </summary>
        private static string FunctionToString(List<Pair<int, double>> sortedPoints)
        {
            var sb = new StringBuilder();
            sb.Append("{ ");
            bool stringSkipped = false;
            for (int i = 0; i < sortedPoints.Count; i++)
            {
                // An interior point whose value equals both neighbours is replaced by a single
                // "..., " per run. For example, values 0.5, 0.5, 0.5, 0.7 at bounds 0–3 print (0,
                // 0.5), ..., (2, 0.5), (3, 0.7).
                if (i != 0 && i != sortedPoints.Count - 1 && sortedPoints[i].Item2 == sortedPoints[i - 1].Item2 && sortedPoints[i].Item2 == sortedPoints[i + 1].Item2)
                {
                    if (!stringSkipped)
                    {
                        sb.Append("..., ");
                        stringSkipped = true;
                    }
                }
                else
                {
                    stringSkipped = false;
                    sb.Append('(').Append(sortedPoints[i].Item1.ToString(CultureInfo.InvariantCulture)).Append(",\u202f").Append(sortedPoints[i].Item2.ToString(CultureInfo.InvariantCulture)).Append("), ");
                }

                // Output stops after the first point whose value is exactly 1.0, since later
                // points would repeat it.
                if (sortedPoints[i].Item2 == 1.0)
                    break;
            }
            // Removes the trailing ", " left by the last appended piece.
            if (sortedPoints.Any())
                sb.Remove(sb.Length - 2, 2);
            sb.Append(" }");

            return sb.ToString();
        }
    }
}
