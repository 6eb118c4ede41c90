/*
 * Computes probabilities and expected rewards by value iteration over a partitioned state space,
 * and offers two reward-bounded variants that record one result per bound. Two configuration
 * objects are stored on a PropertyAnalysisTask under fixed string keys, and the iteration routines
 * read them back. The unbounded and "modified" bounded routines fill a per-state "Values" array,
 * preprocess each partition, then let Helpers.IteratePartitions repeat per-partition iteration
 * until the error falls below epsilon. The elimination routine converts the state space once and
 * caches that conversion across calls through a ref IDisposable. It then runs parallel sweeps that
 * alternate "OldValues" and "Values" for each bound. Every routine reports the value stored at
 * state index 0 and can add bounds, a CDF string and timing results to an AnalysisDataSet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
    public static partial class ValueIteration
    {
        /// <summary>
        /// Settings for value iteration: the convergence threshold, whether the error is relative,
        /// an iteration limit and whether a cancelled run still yields a value. Only the epsilon
        /// can change after construction, and its setter skips the constructor's range check.
        /// IterateRewardBoundedModified relies on that setter to scale the epsilon temporarily.
        /// </summary>
        public sealed class ValueIterationConfiguration
        {
            /// <summary>
            /// Not readonly, because IterateRewardBoundedModified overwrites it for each bound and
            /// restores it in its finally block.
            /// </summary>
            private double convergenceEpsilon;
            private readonly bool isRelativeEpsilon;
            private readonly int maximumIterationCount;
            private readonly bool returnPartialResults;

            public ValueIterationConfiguration(double convergenceEpsilon, bool isRelativeEpsilon, int maximumIterationCount, bool returnPartialResults)
            {
                // Zero is accepted. With an epsilon of zero, the callers stop iterating only once
                // the error is exactly zero.
                if (convergenceEpsilon < 0.0)
                {
                    throw new ArgumentOutOfRangeException("convergenceEpsilon");
                }
                // The int is compared against a double literal. Only negative counts are rejected,
                // and zero passes.
                if (maximumIterationCount < 0.0)
                {
                    throw new ArgumentOutOfRangeException("maximumIterationCount");
                }

                this.convergenceEpsilon = convergenceEpsilon;
                this.isRelativeEpsilon = isRelativeEpsilon;
                this.maximumIterationCount = maximumIterationCount;
                this.returnPartialResults = returnPartialResults;
            }

            public double ConvergenceEpsilon
            {
                get { return convergenceEpsilon; }
                // Writes the value without validation, so a negative epsilon can enter here even
                // though the constructor rejects one.
                set { convergenceEpsilon = value; }
            }

            public bool IsRelativeEpsilon
            {
                get { return isRelativeEpsilon; }
            }

            public int MaximumIterationCount
            {
                get { return maximumIterationCount; }
            }

            public bool ReturnPartialResults
            {
                get { return returnPartialResults; }
            }
        }

        /// <summary>
        /// Builds a ValueIterationConfiguration and registers it on the task under the key "Value
        /// iteration", which GetValueIteration reads back. The returned object is the same instance
        /// the task holds, so later changes to ConvergenceEpsilon are visible to the iteration
        /// routines.
        /// </summary>
        public static ValueIterationConfiguration AddValueIteration(this PropertyAnalysisTask task, double convergenceEpsilon, bool isRelativeEpsilon, int maximumIterationCount, bool returnPartialResults)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            var configuration = new ValueIterationConfiguration(convergenceEpsilon, isRelativeEpsilon, maximumIterationCount, returnPartialResults);
            task.AddConfiguration("Value iteration", configuration);
            return configuration;
        }

        /// <summary>
        /// Casts whatever the task stores under "Value iteration". An object of another type under
        /// that key causes an InvalidCastException here.
        /// </summary>
        public static ValueIterationConfiguration GetValueIteration(this PropertyAnalysisTask task)
        {
            return (ValueIterationConfiguration)task.GetConfiguration("Value iteration");
        }


        /// <summary>
        /// Settings for reward-bounded iteration: which reward is bounded, the largest bound to
        /// reach, the technique, and whether early convergence is reported. BoundValue sets the
        /// number of bound layers, which is BoundValue + 1, counting bound 0.
        /// </summary>
        public sealed class BranchRewardBoundConfiguration
        {
            private int rewardIndex;
            private readonly int boundValue;
            private readonly RewardBoundedTechnique boundedTechnique;
            private readonly bool reportEarlyConvergence;

            public BranchRewardBoundConfiguration(int rewardIndex, int boundValue, RewardBoundedTechnique boundedTechnique, bool reportEarlyConvergence)
            {
                // Both checks compare ints against 0.0, so only negative values are rejected. A
                // bound of zero is allowed and means a single layer.
                if (rewardIndex < 0.0)
                {
                    throw new ArgumentOutOfRangeException("rewardIndex");
                }
                if (boundValue < 0.0)
                {
                    throw new ArgumentOutOfRangeException("boundValue");
                }

                this.rewardIndex = rewardIndex;
                this.boundValue = boundValue;
                this.boundedTechnique = boundedTechnique;
                this.reportEarlyConvergence = reportEarlyConvergence;
            }

            public int RewardIndex
            {
                get { return rewardIndex; }
                // This setter has no range check, unlike the constructor.
                set { rewardIndex = value; }
            }

            public int BoundValue
            {
                get { return boundValue; }
            }

            public RewardBoundedTechnique BoundedTechnique
            {
                get { return boundedTechnique; }
            }

            public bool ReportEarlyConvergence
            {
                get { return reportEarlyConvergence; }
            }
        }

        /// <summary>
        /// Registers the bound configuration under the key "Branch reward bound", which
        /// GetBranchRewardBound casts back. reportEarlyConvergence defaults to false, so
        /// IterateRewardBoundedModified stays silent on early convergence unless asked.
        /// </summary>
        public static BranchRewardBoundConfiguration AddBranchRewardBound(this PropertyAnalysisTask task, int rewardIndex, int boundValue, RewardBoundedTechnique boundedTechnique, bool reportEarlyConvergence = false)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            var configuration = new BranchRewardBoundConfiguration(rewardIndex, boundValue, boundedTechnique, reportEarlyConvergence);
            task.AddConfiguration("Branch reward bound", configuration);
            return configuration;
        }

        public static BranchRewardBoundConfiguration GetBranchRewardBound(this PropertyAnalysisTask task)
        {
            return (BranchRewardBoundConfiguration)task.GetConfiguration("Branch reward bound");
        }


        /// <summary>
        /// Mutable state shared by the partition callbacks of one run. valueIterationCount sums
        /// inner iterations per partition, and the error is the maximum over all partitions within
        /// one outer iteration. bound is -1 for unbounded runs; the bounded loop overwrites it with
        /// the current bound so the status text can show it.
        /// </summary>
        private sealed class UnboundedValueIterationPartitionData
        {
            /// <summary>
            /// Starts at -1, so the first outer iteration (numbered from 0 or higher) always counts
            /// as new and resets the error.
            /// </summary>
            public long lastUnboundedValueIterationPartitionIteration = -1;
            public double lastUnboundedValueIterationError;
            public long[] valueIterationCount;
            public int bound = -1;

            public UnboundedValueIterationPartitionData(int partitionCount)
            {
                valueIterationCount = new long[partitionCount];
            }
        }

        /// <summary>
        /// Runs unbounded value iteration on every partition and returns the value at state index
        /// 0, or NaN on failure. It allocates "Values" (8 bytes per state) and an optional
        /// scheduler array (4 bytes per state). It seeds each partition with 1/0 target values for
        /// probabilities, or 0/+infinity S1 values for expected rewards. Helpers.IteratePartitions
        /// then repeats the partition step until the step's error drops below epsilon. Cancellation
        /// is absorbed rather than rethrown. If ReturnPartialResults is set, the current value is
        /// still returned.
        /// </summary>
        public static unsafe double IterateUnbounded(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
        {
            try
            {
                string partitionStatusFormat;
                // Placeholder {0} is filled with the 1-based partition number. It only appears in
                // the text when there is more than one partition, while {3} is the inner iteration
                // count supplied by the status callback.
                if (stateSpace.Partitions.Length <= 1)
                {
                    partitionStatusFormat = Utilities.NestFormatString(statusFormat, "value iteration ({3})", 4);
                }
                else
                {
                    partitionStatusFormat = Utilities.NestFormatString(statusFormat, "value iteration for partition {0} ({3})", 4);
                }

                stateSpace.AllocateData("Values", 8 * stateSpace.StateCount, false);
                // State 0's slot is set to NaN before any partition is preprocessed. The result is
                // read from this same slot, and NaN there leads to the "Error" status below.
                using (stateSpace.GetData("Values", out byte* values))
                {
                    ((double*)values)[0] = double.NaN;
                }

                var computeScheduler = MAModelChecker.GetComputeScheduler(task);
                if (computeScheduler != null)
                {
                    // One int per state, which PreProcessSchedulers fills with -1 for a single
                    // layer because it is called with a bound of -1.
                    stateSpace.AllocateData(computeScheduler.SchedulerKey, 4 * stateSpace.StateCount, false);
                }

                var valueIteration = GetValueIteration(task);
                // Created once and captured by the step lambda, so iteration counts and the
                // maximum error accumulate across all partitions and outer iterations.
                var data = new UnboundedValueIterationPartitionData(stateSpace.Partitions.Length);

                var timer = Stopwatch.StartNew();
                double result = double.NaN;
                bool wasCancelled = false;
                try
                {
                    Helpers.IteratePartitions(stateSpace, (partitionIndex, stepOperationState) =>
                    {
                        var partition = stateSpace.Partitions[partitionIndex];

                        // The property must be either a probability or an expected reward. Any
                        // other kind throws NotSupportedException during preprocessing of the
                        // first partition.
                        if (task.IsProbability)
                        {
                            PreProcessPartitionProbabilities(partition, task.TargetStatesKey, stepOperationState);
                        }
                        else if (task.IsExpectedReward)
                        {
                            // States in the S1 set start at reward 0 and all others at +infinity.
                            // This relies on the S1 precomputation being registered on the task.
                            PreProcessPartitionExpectedRewards(partition, Precomputations.GetS1Precomputation(task).S1Key, stepOperationState);
                        }
                        else
                        {
                            throw new NotSupportedException();
                        }

                        if (computeScheduler != null)
                        {
                            PreProcessSchedulers(partition, computeScheduler.SchedulerKey, -1);
                        }
                    },
                    (partitionIndex, iteration, stepOperationState) =>
                    {
                        // Returns true while this partition's error is at or above the configured
                        // epsilon, which signals that the partition still needs work. The
                        // comparison is inclusive, so with epsilon 0 an error of exactly 0 ends
                        // it.
                        return PerformPartitionUnboundedValueIteration(task, stateSpace.Partitions[partitionIndex], iteration, data, partitionStatusFormat, leh, stepOperationState) >= valueIteration.ConvergenceEpsilon;
                    },
                    null,
                    operationState);

                    using (stateSpace.GetData("Values", out byte* values))
                    {
                        result = ((double*)values)[0];
                    }
                }
                catch (OperationCanceledException)
                {
                    wasCancelled = true;
                    if (valueIteration.ReturnPartialResults)
                    {
                        using (stateSpace.GetData("Values", out byte* values))
                        {
                            result = ((double*)values)[0];
                        }
                    }
                }
                finally
                {
                    timer.Stop();
                }

                if (dataSet != null)
                {
                    if (!double.IsNaN(result))
                    {
                        DoubleInterval resultInterval;
                        // True for probability properties computed without an S1 precomputation.
                        // It decides whether the upper bound of 1 is reported as inclusive.
                        bool errorIncludesS1 = task.IsProbability && Precomputations.GetS1Precomputation(task) == null;
                        // The result is given as an exact point only when the last error was 0. It
                        // is not exact for a minimised expected reward without end-component
                        // information, even at zero error. Otherwise the interval is [result, 1]
                        // for probabilities, or [result, +infinity) for rewards. For example, a
                        // probability result of 0.42 with error 1e-7 and no S1 precomputation
                        // becomes [0.42, 1].
                        if (data.lastUnboundedValueIterationError == 0.0 && !(task.IsExpectedReward && task.NondeterminismResolution == NondeterminismResolution.Minimize && EndComponents.GetEndComponents(task) == null))
                        {
                            resultInterval = new DoubleInterval(result);
                        }
                        else
                        {
                            resultInterval = new DoubleInterval(
                                new DoubleLowerBound(result, true),
                                task.IsProbability ? new DoubleUpperBound(1.0, errorIncludesS1) : new DoubleUpperBound(double.PositiveInfinity, false));
                        }

                        dataSet.AddResult(new AnalysisResult("Bounds", resultInterval.ToString(CultureInfo.InvariantCulture)));
                    }

                    var modelCheckingDataSet = new AnalysisDataSet("Value iteration");
                    if (wasCancelled)
                    {
                        modelCheckingDataSet.AddResult(new AnalysisResult("Status", "Cancelled"));
                    }
                    else if (double.IsNaN(result))
                    {
                        modelCheckingDataSet.AddResult(new AnalysisResult("Status", "Error"));
                    }
                    modelCheckingDataSet.AddResult(new AnalysisResult("Final error", data.lastUnboundedValueIterationError));
                    // The label depends on the partition count. With several partitions, the
                    // largest per-partition total is reported, not the sum.
                    modelCheckingDataSet.AddResult(new AnalysisResult(stateSpace.Partitions.Length == 1
                        ? "Iterations" : "Max. iterations per partition", data.valueIterationCount.Max()));
                    modelCheckingDataSet.AddResult(new AnalysisResult("Time", timer.Elapsed.TotalSeconds, "s"));

                    dataSet.AddDataSet(modelCheckingDataSet);
                }

                return result;
            }
            finally
            {
                // Runs on every exit path, including exceptions, so the caller's operation is
                // always closed.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Writes -1 into the partition's slice of every scheduler layer. The number of layers is
        /// max(1, rewardBoundValue + 1): a bound of -1 gives one layer, and a bound of 3 gives
        /// four. Layers are StateCount ints apart, matching the allocation sizes used by both
        /// callers.
        /// </summary>
        private static unsafe void PreProcessSchedulers(StateSpace.StateSpace.Partition partition, string schedulerKey, int rewardBoundValue)
        {
            using (partition.StateSpace.GetData(schedulerKey, out byte* allocation))
            {
                int schedulerCount = Math.Max(1, rewardBoundValue + 1);
                for (int i = 0; i < schedulerCount; ++i)
                {
                    // Layer i starts i * StateCount * 4 bytes into the allocation. Indexing with
                    // the global state index then touches only this partition's range.
                    int* schedulers = (int*)(allocation + i * partition.StateSpace.StateCount * sizeof(int));
                    for (long schedulerIndex = partition.StateOffset; schedulerIndex < partition.StateOffset + partition.StateCount; ++schedulerIndex)
                    {
                        schedulers[schedulerIndex] = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Sets each state in the partition to 1.0 if it is in the target bitmap and 0.0 otherwise.
        /// This gives the starting values for probability iteration. stepOperationState is accepted
        /// but not used.
        /// </summary>
        private static unsafe void PreProcessPartitionProbabilities(StateSpace.StateSpace.Partition partition, string targetStatesKey, OperationState stepOperationState)
        {
            using (partition.StateSpace.GetBitmap(targetStatesKey, out UnsafeBitSet targetStates))
            using (partition.StateSpace.GetData("Values", out byte* valuesAllocation))
            {
                double* values = (double*)valuesAllocation;
                for (long stateIndex = partition.StateOffset; stateIndex < partition.StateOffset + partition.StateCount; ++stateIndex)
                {
                    *(values + stateIndex) = targetStates[stateIndex] ? 1.0 : 0.0;
                }
            }
        }

        /// <summary>
        /// Seeds expected-reward iteration: states in S1 get 0.0 and every other state gets
        /// +infinity. Iteration then lowers these values from above.
        /// </summary>
        private static unsafe void PreProcessPartitionExpectedRewards(StateSpace.StateSpace.Partition partition, string s1Key, OperationState stepOperationState)
        {
            using (partition.StateSpace.GetBitmap(s1Key, out UnsafeBitSet s1))
            using (partition.StateSpace.GetData("Values", out byte* valuesAllocation))
            {
                double* values = (double*)valuesAllocation;
                for (long stateIndex = partition.StateOffset; stateIndex < partition.StateOffset + partition.StateCount; ++stateIndex)
                {
                    *(values + stateIndex) = s1[stateIndex] ? 0.0 : double.PositiveInfinity;
                }
            }
        }

        /// <summary>
        /// Runs the inner value iteration for one partition at the current bound and returns that
        /// partition's error. Per-run bookkeeping goes into data. When the outer iteration number
        /// changes, the shared error resets to 0; within one outer iteration, it keeps the maximum
        /// over partitions. Cancellation inside the inner routine is turned into
        /// OperationCanceledException only after the counts and error have been recorded.
        /// </summary>
        private static double PerformPartitionUnboundedValueIteration(PropertyAnalysisTask task, StateSpace.StateSpace.Partition partition, long iteration, UnboundedValueIterationPartitionData data, string statusFormat, LocationErrorHandler leh, OperationState stepOperationState)
        {
            if (iteration != data.lastUnboundedValueIterationPartitionIteration)
            {
                data.lastUnboundedValueIterationError = 0.0;
                data.lastUnboundedValueIterationPartitionIteration = iteration;
            }

            long iterationCount = 0;
            bool wasCancelled;
            double result;

            // Status placeholders are {0} the 1-based partition number, {1} the bound, {2} the
            // outer iteration and {3} the inner iteration count. These match the nested formats
            // built by the callers.
            using (stepOperationState.SetStatusCallback(() => string.Format(statusFormat, (partition.Index + 1).ToString(CultureInfo.InvariantCulture), data.bound.ToString(CultureInfo.InvariantCulture), iteration.ToString(CultureInfo.InvariantCulture), iterationCount.ToString(CultureInfo.InvariantCulture))))
            {
                double error;

                result = PerformUnboundedValueIteration(task, partition, data.bound, leh, stepOperationState.CancellationToken, true, out iterationCount, out error, out wasCancelled);

                // Added even when the inner run was cancelled, so reported iteration totals
                // include partial work.
                data.valueIterationCount[partition.Index] += iterationCount;
                data.lastUnboundedValueIterationError = Math.Max(data.lastUnboundedValueIterationError, error);
            }

            if (wasCancelled)
            {
                throw new OperationCanceledException();
            }
            return result;
        }


        /// <summary>
        /// Holds statistics about the sub-MDPs of the reward-bounded model. Apply copies them into
        /// a data set as seven labelled results.
        /// </summary>
        public class BoundedDiagnosticsData
        {
            private readonly long relevantStateCount;
            private readonly double averageSubStates;
            private readonly double averageSubTransitions;
            private readonly double averageSubBranches;
            private readonly double maxSubStates;
            private readonly double maxSubTransitions;
            private readonly double maxSubBranches;

            public BoundedDiagnosticsData(long relevantStateCount, double averageSubStates, double averageSubTransitions, double averageSubBranches, double maxSubStates, double maxSubTransitions, double maxSubBranches)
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

        /// <summary>
        /// Cache entry kept by IterateRewardBoundedElimination between calls. The avoid key, target
        /// key and reward index identify which conversion Transformed holds. Disposing releases the
        /// converted result once and nulls it, so a second Dispose does nothing.
        /// </summary>
        private sealed class BoundedValueIterationInfo : IDisposable
        {
            // state elimination stuff
            public string AvoidStatesKey, TargetStatesKey;
            public int RewardIndex;
            public StateElimination.Result Transformed;

            public void Dispose()
            {
                if (Transformed != null) Transformed.Dispose();
                Transformed = null;
            }
        }

        /// <summary>
        /// Reward-bounded iteration that reruns partitioned value iteration once per bound from 0
        /// to BoundValue. It records each bound's state-0 value for the CDF. Each bound gets
        /// epsilon / (BoundValue + 1), so with epsilon 1e-6 and bound 9 each pass uses 1e-7. After
        /// each bound below the last, the old-value queues are updated. If the combined error is
        /// then below the original epsilon, the loop stops early and the value at that bound is
        /// returned.
        /// </summary>
        public static unsafe double IterateRewardBoundedModified(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
        { 
            var valueIteration = GetValueIteration(task);
            // Saved before any change because the shared configuration's epsilon is scaled below.
            // The finally block writes it back, even after an exception.
            double originalConvergenceEpsilon = valueIteration.ConvergenceEpsilon;
            var rewardBound = GetBranchRewardBound(task);

            try
            {
                var timer = Stopwatch.StartNew();

                string partitionStatusFormat;
                if (stateSpace.Partitions.Length <= 1)
                {
                    partitionStatusFormat = Utilities.NestFormatString(statusFormat, "value iteration for bound {1} ({3})", 4);
                }
                else
                {
                    partitionStatusFormat = Utilities.NestFormatString(statusFormat, "value iteration for partition {0}, bound {1}, iteration {2} ({3})", 4);
                }

                stateSpace.AllocateData("Values", 8 * stateSpace.StateCount, false);

                var computeScheduler = MAModelChecker.GetComputeScheduler(task);
                if (computeScheduler != null)
                {
                    // One int layer per bound, 0 to BoundValue, matching the layer count
                    // PreProcessSchedulers uses.
                    stateSpace.AllocateData(computeScheduler.SchedulerKey, (rewardBound.BoundValue + 1) * 4 * stateSpace.StateCount, false);
                }

                CreateOldValueQueues(stateSpace, rewardBound.RewardIndex);
                
                var data = new UnboundedValueIterationPartitionData(stateSpace.Partitions.Length);

                double result = double.NaN;
                double maxError = 0;
                List<Pair<int, double>> iterationBoundsToResult = new List<Pair<int, double>>();
                bool wasCancelled = false;

                try
                {
                    // Only probability seeding is done here, with no expected-reward branch.
                    // Schedulers get BoundValue + 1 layers.
                    Action<int, OperationState> preProcessor = (partitionIndex, stepOperationState) =>
                    {
                        var partition = stateSpace.Partitions[partitionIndex];

                        PreProcessPartitionProbabilities(partition, task.TargetStatesKey, stepOperationState);

                        if (computeScheduler != null)
                        {
                            PreProcessSchedulers(partition, computeScheduler.SchedulerKey, rewardBound.BoundValue);
                        }
                    };

                    // Splits the operation into one sub-step per bound, so each bound's
                    // IteratePartitions call reports its own progress.
                    OperationState[] iterationSteps = operationState.Bind(rewardBound.BoundValue + 1);
                    // data.bound is the loop variable itself. The status callback and the inner
                    // iteration therefore see the bound currently being processed.
                    for (data.bound = 0; data.bound <= rewardBound.BoundValue; ++data.bound)
                    {
                        // Reset per bound, so the early-stop test only considers this bound's
                        // partition errors and the queue updates.
                        maxError = 0.0;

                        try
                        {
                            valueIteration.ConvergenceEpsilon = originalConvergenceEpsilon / (rewardBound.BoundValue + 1);
                            Helpers.IteratePartitions(stateSpace, preProcessor, (partitionIndex, iteration, stepOperationState) =>
                            {
                                double error = PerformPartitionUnboundedValueIteration(task, stateSpace.Partitions[partitionIndex], iteration, data, partitionStatusFormat, leh, stepOperationState);
                                maxError = Math.Max(maxError, error);
                                return error >= valueIteration.ConvergenceEpsilon;
                            },
                            null,
                            iterationSteps[data.bound]);

                            // After the first bound has run, later bounds pass null. They do not
                            // hand a preprocessor to IteratePartitions, so the values seeded for
                            // bound 0 are not reseeded.
                            preProcessor = null;
                        }
                        catch (OperationCanceledException)
                        {
                            // A partial value is kept only if cancellation hits the final bound.
                            // Earlier cancellations leave the result NaN.
                            if (data.bound == rewardBound.BoundValue)
                            {
                                using (stateSpace.GetData("Values", out byte* values))
                                {
                                    result = ((double*)values)[0];
                                }
                            }
                            throw;
                        }

                        double intermediateResult;
                        using (stateSpace.GetData("Values", out byte* values))
                        {
                            intermediateResult = ((double*)values)[0];
                        }
                        iterationBoundsToResult.Add(Pair.Create(data.bound, intermediateResult));

                        if (data.bound == rewardBound.BoundValue)
                        {
                            result = intermediateResult;
                        }
                        else
                        {
                            for (int i = 0; i < stateSpace.Partitions.Length; i++)
                            {
                                // maxError is passed by reference, so updating the queues can
                                // raise it before the early-convergence test.
                                UpdateOldValueQueues(stateSpace.Partitions[i], rewardBound.RewardIndex, valueIteration.IsRelativeEpsilon, ref maxError);
                            }

                            // Compared against the unscaled epsilon. For example, with epsilon
                            // 1e-6, a combined error of 5e-7 at bound 3 of 9 ends the loop and
                            // returns bound 3's value.
                            if (maxError < originalConvergenceEpsilon)
                            {
                                if (rewardBound.ReportEarlyConvergence)
                                {
                                    leh(string.Empty, "Bounded value iteration for property \"" + task.PropertyName + "\" has converged at bound " + data.bound.ToString(CultureInfo.InvariantCulture) + ".", Severity.Info);
                                }

                                result = intermediateResult;
                                break;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    wasCancelled = true;
                }
                finally
                {
                    timer.Stop();
                }

                if (dataSet != null)
                {
                    if (!double.IsNaN(result))
                    {
                        // The upper bound equals the result only when the original epsilon is 0.
                        // Otherwise the interval extends to 1, for example [0.8, 1].
                        DoubleInterval resultInterval = new DoubleInterval(new DoubleLowerBound(result, true), originalConvergenceEpsilon == 0.0 ? new DoubleUpperBound(result, true) : new DoubleUpperBound(1.0, true));

                        dataSet.AddResult(new AnalysisResult("Bounds", resultInterval.ToString(CultureInfo.InvariantCulture)));
                    }

                    if (iterationBoundsToResult.Count != 0)
                    {
                        dataSet.AddResult(new AnalysisResult("CDF", FunctionToString(iterationBoundsToResult)));
                    }

                    var modelCheckingDataSet = new AnalysisDataSet("Value iteration");
                    if (wasCancelled)
                    {
                        modelCheckingDataSet.AddResult(new AnalysisResult("Status", "Cancelled"));
                    }
                    else if (double.IsNaN(result))
                    {
                        modelCheckingDataSet.AddResult(new AnalysisResult("Status", "Error"));
                    }
                    // With several bounds, this is the error stored by the last partition step,
                    // not a maximum over all bounds.
                    modelCheckingDataSet.AddResult(new AnalysisResult("Final error", data.lastUnboundedValueIterationError));
                    modelCheckingDataSet.AddResult(new AnalysisResult(stateSpace.Partitions.Length == 1
                        ? "Iterations" : "Max. iterations per partition", data.valueIterationCount.Max()));
                    modelCheckingDataSet.AddResult(new AnalysisResult("Time", timer.Elapsed.TotalSeconds, "s"));
                    dataSet.AddDataSet(modelCheckingDataSet);
                }

                return result;
            }
            finally
            {
                // Restores the shared configuration, so later runs on the same task see the
                // epsilon the caller set.
                valueIteration.ConvergenceEpsilon = originalConvergenceEpsilon;
                operationState.MarkCompleted();
            }
        }
        
        /// <summary>
        /// Reward-bounded iteration over a state space converted by StateElimination. The
        /// conversion is reused from previousBoundedIterationInfo when the avoid key, target key
        /// and reward index match. Bound 0 is read from the converted initial values. Each further
        /// bound runs one parallel sweep from "OldValues" into "Values", then swaps the two. The
        /// loop ends at BoundValue, or earlier when a sweep's error is below epsilon. A new cache
        /// entry is stored on completion and on cancellation inside the bound loop.
        /// </summary>
        public static unsafe double IterateRewardBoundedElimination(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, ref IDisposable previousBoundedIterationInfo, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
        {
            var valueIteration = GetValueIteration(task);
            var rewardBound = GetBranchRewardBound(task);

            try
            {
                operationState.Status = string.Format(statusFormat, new object[] { "state elimination" });
                // Binds two weighted sub-steps: elimination, weighted by StateCount / 2000, and
                // iteration, weighted by BoundValue. iterationSteps[0] and iterationSteps[1] are
                // used for those phases.
                var iterationSteps = operationState.Bind(stateSpace.StateCount / 2000.0f, rewardBound.BoundValue);

                {
                    double result = double.NaN;
                    var iterationBoundsToResult = new List<Pair<int, double>>();

                    StateSpace.StateSpace convertedStateSpace = null;
                    var convertedStateSpaceOpenScope = default(Disposer);
                    BoundedDiagnosticsData diagnostics = null;
                    var eliminationTimer = new Stopwatch();
                    var iterationTimer = new Stopwatch();
                    bool wasEliminationStarted = false;
                    bool wasIterationStarted = false;
                    bool wasIterationCancelled = false;

                    try
                    {
                        {
                            var cancellationToken = operationState.CancellationToken;
                            cancellationToken.ThrowIfCancellationRequested();

                            StateElimination.Result convertedResult;
                            try
                            {
                                var previousIterationInfo = previousBoundedIterationInfo as BoundedValueIterationInfo;
                                // Reuse requires all three keys to match. The old wrapper is not
                                // disposed in this branch, because its Transformed object
                                // continues into the new cache entry.
                                if (previousIterationInfo != null && previousIterationInfo.AvoidStatesKey == task.AvoidStatesKey && previousIterationInfo.TargetStatesKey == task.TargetStatesKey && previousIterationInfo.RewardIndex == rewardBound.RewardIndex)
                                {
                                    convertedResult = previousIterationInfo.Transformed;

                                    // Marks the elimination sub-step as fully done, since no
                                    // conversion work is needed.
                                    iterationSteps[0].Progress = 1;
                                    iterationSteps[0].MarkCompleted();
                                }
                                else
                                {
                                    if (previousIterationInfo != null)
                                    {
                                        // The cached conversion belongs to different keys, so it
                                        // is released and the ref is cleared before a new one is
                                        // built.
                                        previousIterationInfo.Dispose();
                                        previousBoundedIterationInfo = null;
                                    }

                                    if (task.CollectDiagnostics)
                                    {
                                        // Diagnostics are gathered inside their own data scope,
                                        // before conversion starts.
                                        using (stateSpace.OpenDataScope())
                                        {
                                            diagnostics = CollectRewardBoundedModelDiagnostics(stateSpace, rewardBound.RewardIndex);
                                        }
                                    }

                                    cancellationToken = operationState.CancellationToken;
                                    cancellationToken.ThrowIfCancellationRequested();

                                    string convertStatusFormat = Utilities.NestFormatString(statusFormat, "state elimination: {0}", 1);
                                    eliminationTimer.Start();
                                    convertedResult = StateElimination.Convert(stateSpace, task.AvoidStatesKey, task.TargetStatesKey, rewardBound.RewardIndex, convertStatusFormat, iterationSteps[0]);
                                }

                                convertedStateSpace = convertedResult.StateSpace;
                                convertedStateSpaceOpenScope = convertedStateSpace.OpenDataScope();

                                // Minimisation and maximisation have separate initial-value
                                // arrays. The one chosen here seeds both the bound-0 CDF point and
                                // the first sweep.
                                string initialValuesKey = task.NondeterminismResolution == NondeterminismResolution.Minimize ? convertedResult.MinInitialValuesKey : convertedResult.MaxInitialValuesKey;
                                using (convertedStateSpace.GetData(initialValuesKey, out byte* values))
                                {
                                    iterationBoundsToResult.Add(Pair.Create(0, ((double*)values)[0]));
                                }

                                // The initial values become "OldValues", the input of the first
                                // sweep. "Values" is a separate array of one double per state that
                                // the sweep writes into.
                                convertedStateSpace.CloneData(initialValuesKey, "OldValues");
                                convertedStateSpace.AllocateData("Values", 8 * convertedStateSpace.StateCount, true);

                                cancellationToken = operationState.CancellationToken;
                                cancellationToken.ThrowIfCancellationRequested();
                            }
                            catch
                            {
                                // Any failure during elimination or setup closes the scope and
                                // sets the flag that produces the "Cancelled" status. The
                                // exception is then rethrown; only cancellation is absorbed
                                // further out.
                                convertedStateSpaceOpenScope.Dispose();
                                wasEliminationStarted = true;
                                throw;
                            }
                            finally
                            {
                                eliminationTimer.Stop();
                                // Completed on both success and failure, so the first sub-step
                                // never stays open.
                                iterationSteps[0].MarkCompleted();
                            }

                            // Declared outside the loop so the status and progress callbacks read
                            // the bound currently being swept.
                            int bound = 1;
                            iterationTimer.Start();

                            try
                            {
                                wasIterationStarted = true;

                                using (iterationSteps[1].SetStatusCallback(() => string.Format(statusFormat, new object[] { "value iteration for bound " + bound.ToString(CultureInfo.InvariantCulture) })))
                                using (iterationSteps[1].SetProgressCallback(() => (float)bound / (rewardBound.BoundValue + 1)))
                                {
                                    // With a bound of 0 the loop below does not run, so the result
                                    // is the bound-0 value already read from the initial values.
                                    if (rewardBound.BoundValue == 0)
                                    {
                                        result = iterationBoundsToResult[0].Item2;
                                    }
                                    for (bound = 1; bound <= rewardBound.BoundValue; ++bound)
                                    {
                                        // Returns the largest absolute change across states and
                                        // leaves the new values in "Values".
                                        double error = PerformSingleValueIteration(task, convertedStateSpace);

                                        double intermediateResult;
                                        using (convertedStateSpace.GetData("Values", out byte* values))
                                        {
                                            intermediateResult = ((double*)values)[0];
                                        }
                                        iterationBoundsToResult.Add(Pair.Create(bound, intermediateResult));

                                        if (bound == rewardBound.BoundValue)
                                        {
                                            result = intermediateResult;
                                        }

                                        // Unlike IterateRewardBoundedModified, this always reports
                                        // convergence at the current bound, whatever
                                        // ReportEarlyConvergence says. The value at that bound is
                                        // returned.
                                        if (error < valueIteration.ConvergenceEpsilon)
                                        {
                                            leh(string.Empty, "Bounded value iteration for property \"" + task.PropertyName + "\" has converged at bound " + bound.ToString(CultureInfo.InvariantCulture) + ".", Severity.Info);

                                            result = intermediateResult;
                                            break;
                                        }

                                        // The new values become the next sweep's input. The break
                                        // above skips this swap, so "Values" still holds the
                                        // result.
                                        convertedStateSpace.SwapData("Values", "OldValues");

                                        cancellationToken = operationState.CancellationToken;
                                        cancellationToken.ThrowIfCancellationRequested();
                                    }
                                }

                                iterationSteps[1].Progress = 1;
                            }
                            catch (OperationCanceledException)
                            {
                                wasIterationCancelled = true;
                                // The conversion is cached even when the sweep is cancelled, so a
                                // rerun with the same keys can skip elimination.
                                previousBoundedIterationInfo = new BoundedValueIterationInfo
                                {
                                    AvoidStatesKey = task.AvoidStatesKey,
                                    TargetStatesKey = task.TargetStatesKey,
                                    RewardIndex = rewardBound.RewardIndex,
                                    Transformed = convertedResult
                                };
                                throw;
                            }
                            finally
                            {
                                // The data scope opened on the converted space is closed on every
                                // exit from the bound loop.
                                convertedStateSpaceOpenScope.Dispose();
                                iterationTimer.Stop();
                                iterationSteps[1].MarkCompleted();
                            }

                            // The cache is replaced after the bound loop finishes, or when the
                            // bound loop is cancelled.
                            previousBoundedIterationInfo = new BoundedValueIterationInfo
                            {
                                AvoidStatesKey = task.AvoidStatesKey,
                                TargetStatesKey = task.TargetStatesKey,
                                RewardIndex = rewardBound.RewardIndex,
                                Transformed = convertedResult
                            };
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }

                    if (dataSet != null)
                    {
                        if (!double.IsNaN(result))
                        {
                            var resultInterval = new DoubleInterval(result);
                            dataSet.AddResult(new AnalysisResult("Bounds", resultInterval.ToString(CultureInfo.InvariantCulture)));
                        }

                        if (iterationBoundsToResult.Count != 0)
                        {
                            dataSet.AddResult(new AnalysisResult("CDF", FunctionToString(iterationBoundsToResult)));
                        }

                        var modelCheckingDataSet = new AnalysisDataSet("State elimination");
                        // This flag is only set when the elimination phase threw, and that reaches
                        // this point only as cancellation.
                        if (wasEliminationStarted)
                        {
                            modelCheckingDataSet.AddResult(new AnalysisResult("Status", "Cancelled"));
                        }

                        if (diagnostics != null)
                        {
                            diagnostics.Apply(modelCheckingDataSet);
                        }

                        if (convertedStateSpace != null)
                        {
                            modelCheckingDataSet.AddResult(new AnalysisResult("States", convertedStateSpace.StateCount));
                            modelCheckingDataSet.AddResult(new AnalysisResult("Transitions", convertedStateSpace.TransitionCount));
                            modelCheckingDataSet.AddResult(new AnalysisResult("Branches", convertedStateSpace.BranchCount));
                        }

                        if (eliminationTimer.Elapsed != TimeSpan.Zero)
                        {
                            modelCheckingDataSet.AddResult(new AnalysisResult("Time", eliminationTimer.Elapsed.TotalSeconds, "s"));
                        }

                        // The elimination data set is added only if something was recorded. A
                        // reused conversion with no diagnostics and no elapsed time adds nothing.
                        if (modelCheckingDataSet.Results.Any())
                        {
                            dataSet.AddDataSet(modelCheckingDataSet);
                        }

                        if (wasIterationStarted)
                        {
                            var modelCheckingDataSetIteration = new AnalysisDataSet("Value iteration");
                            if (wasIterationCancelled)
                            {
                                modelCheckingDataSetIteration.AddResult(new AnalysisResult("Status", "Cancelled"));
                            }
                            else if(double.IsNaN(result))
                            {
                                modelCheckingDataSetIteration.AddResult(new AnalysisResult("Status", "Error"));
                            }

                            if (iterationTimer.Elapsed != TimeSpan.Zero)
                            {
                                modelCheckingDataSetIteration.AddResult(new AnalysisResult("Time", iterationTimer.Elapsed.TotalSeconds, "s"));
                            }

                            if (modelCheckingDataSetIteration.Results.Any())
                            {
                                dataSet.AddDataSet(modelCheckingDataSetIteration);
                            }
                        }
                    }

                    // NaN when cancelled before any bound produced a value. Otherwise it is the
                    // value at the bound where the loop stopped.
                    return result;
                }
            }
            finally
            {
                // Completes the whole operation on every path, including exceptions other than
                // cancellation.
                operationState.MarkCompleted();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool IsBetter(NondeterminismResolution nd, double a, double b)
        {
            if (nd == NondeterminismResolution.Maximize)
            {
                return a > b;
            }
            else
            {
                return a < b;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static void CheckProbabilityLessThanOne(PropertyAnalysisTask task, ref double v, LocationErrorHandler leh)
        {
            if (task.ExpectedRewardIndex == -1 && v > 1)
            {
                if (!task.FloatingPointErrorReported)
                {
                    leh(string.Empty, "Encountered a value greater than 1 during value iteration. The final result for property \"" + task.PropertyName + "\" is likely affected by floating-point errors.", Severity.Warning);
                }

                v = 1;
                task.FloatingPointErrorReported = true;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static double ComputeError(double vOld, double vNew, bool useRelativeError)
        {
            double result;

            result = vNew - vOld;
            if (useRelativeError && vNew != 0.0)
            {
                result /= vNew;
            }
            return result;
        }

        /// <summary>
        /// Performs one sweep over all states in parallel. It reads "OldValues", writes "Values"
        /// and returns the largest absolute error. Target states become 1 and avoid states become
        /// 0, and neither counts toward the error. Every other state takes the best transition
        /// value under the task's min/max resolution. For example, when maximising with a
        /// single-branch transition to a state at 0.3 and a 50/50 transition to states at 0.8 and
        /// 0.2, the result is 0.5.
        /// </summary>
        private static unsafe double PerformSingleValueIteration(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace)
        {
            var valueIteration = GetValueIteration(task);

            // shared state
            object lockObj = new object();
            // Shared across threads and guarded by lockObj. Each thread folds its own maximum in
            // once, through ProcessMaximum.
            double maxError = 0.0;

            using (stateSpace.GetStates(out State* pStates))
            using (stateSpace.GetTransitions(out Transition* pTransitions))
            using (stateSpace.GetBranches(out Branch* pBranches))
            using (stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet avoid))
            using (stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet target))
            using (stateSpace.GetData("OldValues", out byte* previousValuesBin))
            using (stateSpace.GetData("Values", out byte* currentValuesBin))
            {
                void ProcessMaximum(double maximum)
                {
                    lock (lockObj)
                    {
                        maxError = Math.Max(maxError, maximum);
                    }
                }

                double* previousValues = (double*)previousValuesBin;
                double* currentValues = (double*)currentValuesBin;

                // local function
                double ProcessState(long stateIndex, ParallelLoopState ignored, double maxError)
                {
                    double result = maxError;

                    if (target[stateIndex])
                    {
                        currentValues[stateIndex] = 1.0;
                    }
                    else if (avoid[stateIndex])
                    {
                        currentValues[stateIndex] = 0.0;
                    }
                    else
                    {
                        var nd = task.NondeterminismResolution;
                        // The starting value is 0 for maximisation and 1 for minimisation. A state
                        // whose transitions all have zero weight keeps this value.
                        double minmaxValue = nd == NondeterminismResolution.Maximize ? 0.0 : 1.0;
                        State* state = pStates + stateIndex;
                        var transitionIndex = state->FirstTransitionIndex;
                        var transitionEndIndex = transitionIndex + (int)state->TransitionCount;

                        for (; transitionIndex < transitionEndIndex; ++transitionIndex)
                        {
                            double weigth = 0.0;
                            double value = 0.0;
                            Transition* transition = pTransitions + transitionIndex;
                            var branchIndex = transition->FirstBranchIndex;
                            var branchEndIndex = branchIndex + (int)transition->BranchCount;

                            // A single-branch transition takes its target's old value with weight
                            // 1, and its probability field is not read.
                            if (transition->BranchCount == 1)
                            {
                                var branch = pBranches + branchIndex;
                                weigth = 1.0f;
                                // The byte-offset arithmetic reads
                                // previousValues[TargetStateIndex].
                                value = ((double*)((long)previousValues + branch->TargetStateIndex * sizeof(double)))[0];
                            }
                            else if (transition->IsProbabilistic)
                            {
                                while (true)
                                {
                                    var branch = pBranches + branchIndex;
                                    double branchProbability = branch->Probability;
                                    weigth += branchProbability;
                                    value += ((double*)((long)previousValues + branch->TargetStateIndex * sizeof(double)))[0] * branchProbability;

                                    ++branchIndex;
                                    if (branchIndex >= branchEndIndex)
                                    {
                                        break;
                                    }
                                }

                                // In relative mode, the probability-weighted sum is divided by the
                                // total branch probability. For example, branches 0.25 and 0.25 to
                                // states valued 1 and 0 give 0.25 / 0.5 = 0.5 instead of 0.25.
                                if (valueIteration.IsRelativeEpsilon)
                                {
                                    value /= weigth;
                                    weigth = 1.0f;
                                }
                            }

                            // A transition with total weight 0 is skipped. This covers
                            // multi-branch transitions that are not probabilistic, whose weight is
                            // never set.
                            if (weigth != 0.0 && IsBetter(nd, value, minmaxValue))
                            {
                                minmaxValue = value;
                            }
                        }

                        currentValues[stateIndex] = minmaxValue;
                        result = Math.Max(result, Math.Abs(ComputeError(previousValues[stateIndex], minmaxValue, valueIteration.IsRelativeEpsilon)));
                    }
                    return result;
                }

                var stateOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                // The state range runs from 0 to StateCount. Each worker starts with a local
                // maximum of 0.0, and ProcessMaximum combines the workers' results under the lock.
                Parallel.For(0, stateSpace.StateCount, stateOptions, () => 0.0, ProcessState, ProcessMaximum);
            }

            return maxError;
        }

        /// <summary>
        /// Formats (bound, value) points as "{ (b, v), ... }". The separator is a comma followed by
        /// a narrow no-break space. An interior point equal to both neighbours is replaced, once
        /// per run, by "...". Output stops after the first point equal to 1. For example,
        /// [(0,0),(1,0),(2,0),(3,0.5),(4,1),(5,1)] becomes "{ (0, 0), ..., (2, 0), (3, 0.5), (4, 1)
        /// }". An empty list gives "{  }".
        /// </summary>
        private static string FunctionToString(List<Pair<int, double>> sortedPoints)
        {
            var result = new System.Text.StringBuilder();
            result.Append("{ ");
            bool wroteDots = false;
            for (int i = 0; i < sortedPoints.Count; ++i)
            {
                if (i != 0 && i != sortedPoints.Count - 1 && sortedPoints[i].Item2 == sortedPoints[i - 1].Item2 && sortedPoints[i].Item2 == sortedPoints[i + 1].Item2)
                {
                    if (!wroteDots)
                    {
                        result.Append("..., ");
                        wroteDots = true;
                    }
                    continue;
                }

                // Any point that is written ends the current run, so a later run of equal values
                // gets its own "...".
                wroteDots = false;
                result.Append('(').Append(sortedPoints[i].Item1.ToString(CultureInfo.InvariantCulture)).Append(",\u202F").Append(sortedPoints[i].Item2.ToString(CultureInfo.InvariantCulture)).Append("), ");

                if (sortedPoints[i].Item2 == 1) break;
            }
            if (sortedPoints.Any())
            {
                // Removes the trailing ", " left by the last point written. For an empty list
                // nothing was appended, so this is skipped.
                result.Remove(result.Length - 2, 2);
            }
            result.Append(" }");

            return result.ToString();
        }
    }
}
