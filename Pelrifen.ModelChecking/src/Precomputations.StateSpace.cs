/*
 * Computes four bit sets over a partitioned state space, one bit per state, for the min. and max.
 * probability 0 and 1 cases. Each public method reads the task's configuration key, allocates a
 * bit set under it and opens the target and avoid bitmaps. It then hands three callbacks to
 * Helpers.IteratePartitions: preProcess seeds a partition's bits, fixpointStep runs the
 * per-partition overload of the same name, and an optional postProcess adjusts the result.
 * Per-partition counts are gathered in an array and, with the elapsed time, added to the data set
 * when one is passed.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using Pelrifen.Exploration;
using Pelrifen.StateSpace;
using Pelrifen.Modularity;
using System.Linq;

namespace Pelrifen.ModelChecking
{
    public static partial class Precomputations
    {
        /// <summary>
        /// Seeds each partition with the target states and lets the per-partition step run. It then
        /// inverts both the partition's bits and its count, so the stored bits are the complement
        /// of what the step left set.
        /// </summary>
        public static unsafe void ComputeSMin0(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, string statusFormat, AnalysisDataSet dataSet, OperationState operationState)
        {
            operationState.Status = string.Format(statusFormat, "computing min. probability 0 states");

            var configuration = task.GetS0Precomputation();

            // One slot per partition; each callback writes only its own slot, so Sum() afterwards
            // gives the total over all partitions.
            var stateCounts = new long[stateSpace.Partitions.Length];

            // Started before the allocation, so the reported time includes allocating the bit set
            // as well as every partition's iterations.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            stateSpace.AllocateData<byte>(configuration.S0Key, UnsafeBitSet.SizeOf(stateSpace.StateCount));

            using (stateSpace.OpenDataScope())
            using (stateSpace.GetBitmap(task.AvoidStatesKey, out var avoidStates))
            using (stateSpace.GetBitmap(task.TargetStatesKey, out var targetStates))
            using (stateSpace.GetData(configuration.S0Key, out var s0Pointer))
            {
                // Wraps the block sized by UnsafeBitSet.SizeOf for StateCount states. Every
                // callback below works on this one shared bit set, limited to its partition's
                // range through StateOffset and StateCount.
                var s0States = new UnsafeBitSet(s0Pointer, stateSpace.StateCount);

                Helpers.IteratePartitions(stateSpace, preProcess: (partitionIndex, stepOperationState) =>
                {
                    var partition = stateSpace.Partitions[partitionIndex];

                    // Overwrites only this partition's range with the target bits, leaving the
                    // ranges of other partitions untouched.
                    targetStates.CopyTo(s0States, partition.StateOffset, partition.StateCount);
                }, fixpointStep: (partitionIndex, iteration, stepOperationState) =>
                {
                    // Captured by the status closures below and filled through the step's out
                    // argument, so the status text reads whatever count the step has written so
                    // far; a value of 0 hides the number in parentheses.
                    long iterationCount = 0;

                    
                    Func<string> idFunc;
                    // With a single partition the text names neither partition nor outer
                    // iteration. Otherwise, for example, partitionIndex 1, iteration 3 and
                    // iterationCount 12 give "... states for partition 2, iteration 3 (12)"; an
                    // iteration of 1 or less is left out.
                    if (stateSpace.Partitions.Length <= 1)
                        idFunc = () => string.Format(statusFormat, "computing min. probability 0 states" + (iterationCount == 0 ? string.Empty : " (" + iterationCount.ToString(CultureInfo.InvariantCulture) + ")"));
                    else
                        idFunc = () => string.Format(statusFormat, "computing min. probability 0 states for partition " + (partitionIndex + 1).ToString(CultureInfo.InvariantCulture) + (iteration <= 1 ? string.Empty : ", iteration " + iteration.ToString(CultureInfo.InvariantCulture)) + (iterationCount == 0 ? string.Empty : " (" + iterationCount.ToString(CultureInfo.InvariantCulture) + ")"));
                       
                    // The using block ties the callback's registration to the step's duration, and
                    // the step's return value is passed straight back to IteratePartitions as the
                    // fixpointStep result.
                    using (stepOperationState.SetStatusCallback(idFunc))
                        return ComputeSMin0(stateSpace.Partitions[partitionIndex], s0States, avoidStates, stepOperationState.CancellationToken, out iterationCount, out stateCounts[partitionIndex]);
                }, postProcess: (partitionIndex, stepOperationState) =>
                {
                    var partition = stateSpace.Partitions[partitionIndex];

                    // The step's count is replaced by the partition size minus that count, to
                    // match the inversion below; for example, 100 states with 30 reported gives
                    // 70.
                    stateCounts[partitionIndex] = partition.StateCount - stateCounts[partitionIndex];

                    // invert bitset to obtain correct result
                    s0States.Not(partition.StateOffset, partition.StateCount);
                }, operationState: operationState);
            }

            stopwatch.Stop();

            // Results are recorded only when a data set is given; the bit set has been written
            // under S0Key either way.
            if (dataSet != null)
            {
                dataSet.AddResult(new AnalysisResult("Min. prob. 0 states", stateCounts.Sum()));
                dataSet.AddResult(new AnalysisResult("Time for min. prob. 0 states", stopwatch.Elapsed.TotalSeconds, "s"));
            }
        }

        /// <summary>
        /// Seeds each partition with the complement of the avoid states, then runs the
        /// per-partition step against the target bitmap. With no postProcess, the step's counts are
        /// reported as they are.
        /// </summary>
        public static unsafe void ComputeSMin1(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, string statusFormat, AnalysisDataSet dataSet, OperationState operationState)
        {
            operationState.Status = string.Format(statusFormat, "computing min. probability 1 states");

            var configuration = task.GetS1Precomputation();

            var stateCounts = new long[stateSpace.Partitions.Length];

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            stateSpace.AllocateData<byte>(configuration.S1Key, UnsafeBitSet.SizeOf(stateSpace.StateCount));

            using (stateSpace.OpenDataScope())
            using (stateSpace.GetBitmap(task.TargetStatesKey, out var targetStates))
            using (stateSpace.GetData(configuration.S1Key, out var s1Pointer))
            {
                var s1States = new UnsafeBitSet(s1Pointer, stateSpace.StateCount);

                Helpers.IteratePartitions(stateSpace, preProcess: (partitionIndex, stepOperationState) =>
                {
                    var partition = stateSpace.Partitions[partitionIndex];

                    // The avoid bitmap is fetched per partition here rather than in the outer
                    // scope. When it is null, the range is cleared to all zeros so that the
                    // inversion below sets every bit.
                    using (stateSpace.GetBitmap(task.AvoidStatesKey, out var avoidStates))
                        if (avoidStates == null)
                            s1States.Clear(false, partition.StateOffset, partition.StateCount);
                        else
                            avoidStates.CopyTo(s1States, partition.StateOffset, partition.StateCount);
                    
                    // Applies to both branches: for example, avoid bits 0110 become 1001, and with
                    // no avoid bitmap 0000 becomes 1111.
                    s1States.Not(partition.StateOffset, partition.StateCount);
                }, fixpointStep: (partitionIndex, iteration, stepOperationState) =>
                {
                    long iterationCount = 0;

                    Func<string> idFunc;
                    if (stateSpace.Partitions.Length <= 1)
                        idFunc = () => string.Format(statusFormat, "computing min. probability 1 states" + (iterationCount == 0 ? string.Empty : " (" + iterationCount.ToString(CultureInfo.InvariantCulture) + ")"));
                    else
                        idFunc = () => string.Format(statusFormat, "computing min. probability 1 states for partition " + (partitionIndex + 1).ToString(CultureInfo.InvariantCulture) + (iteration <= 1 ? string.Empty : ", iteration " + iteration.ToString(CultureInfo.InvariantCulture)) + (iterationCount == 0 ? string.Empty : " (" + iterationCount.ToString(CultureInfo.InvariantCulture) + ")"));

                    // Passes the outer targetStates bitmap, which is opened once for the whole
                    // run.
                    using (stepOperationState.SetStatusCallback(idFunc))
                        return ComputeSMin1(stateSpace.Partitions[partitionIndex], s1States, targetStates, stepOperationState.CancellationToken, out iterationCount, out stateCounts[partitionIndex]);
                }, postProcess: null, operationState: operationState);
            }

            stopwatch.Stop();

            if (dataSet != null) 
            {
                dataSet.AddResult(new AnalysisResult("Min. prob. 1 states", stateCounts.Sum()));
                dataSet.AddResult(new AnalysisResult("Time for min. prob. 1 states", stopwatch.Elapsed.TotalSeconds, "s"));
            }
        }

        /// <summary>
        /// Follows the same seed, step and invert sequence as ComputeSMin0 and writes under the
        /// same S0 configuration key. It differs only in the per-partition step it calls and in the
        /// labels it reports.
        /// </summary>
        public static unsafe void ComputeSMax0(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, string statusFormat, AnalysisDataSet dataSet, OperationState operationState)
        {
            operationState.Status = string.Format(statusFormat, "computing max. probability 0 states");

            var configuration = task.GetS0Precomputation();

            var stateCounts = new long[stateSpace.Partitions.Length];

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            stateSpace.AllocateData<byte>(configuration.S0Key, UnsafeBitSet.SizeOf(stateSpace.StateCount));

            using (stateSpace.OpenDataScope())
            using (stateSpace.GetBitmap(task.AvoidStatesKey, out var avoidStates))
            using (stateSpace.GetBitmap(task.TargetStatesKey, out var targetStates))
            using (stateSpace.GetData(configuration.S0Key, out var s0Pointer))
            {
                var s0States = new UnsafeBitSet(s0Pointer, stateSpace.StateCount);

                Helpers.IteratePartitions(stateSpace, preProcess: (partitionIndex, stepOperationState) =>
                {
                    var partition = stateSpace.Partitions[partitionIndex];

                    targetStates.CopyTo(s0States, partition.StateOffset, partition.StateCount);
                }, fixpointStep: (partitionIndex, iteration, stepOperationState) =>
                {
                    long iterationCount = 0;


                    Func<string> idFunc;
                    if (stateSpace.Partitions.Length <= 1)
                        idFunc = () => string.Format(statusFormat, "computing max. probability 0 states" + (iterationCount == 0 ? string.Empty : " (" + iterationCount.ToString(CultureInfo.InvariantCulture) + ")"));
                    else
                        idFunc = () => string.Format(statusFormat, "computing max. probability 0 states for partition " + (partitionIndex + 1).ToString(CultureInfo.InvariantCulture) + (iteration <= 1 ? string.Empty : ", iteration " + iteration.ToString(CultureInfo.InvariantCulture)) + (iterationCount == 0 ? string.Empty : " (" + iterationCount.ToString(CultureInfo.InvariantCulture) + ")"));

                    using (stepOperationState.SetStatusCallback(idFunc))
                        return ComputeSMax0(stateSpace.Partitions[partitionIndex], s0States, avoidStates, stepOperationState.CancellationToken, out iterationCount, out stateCounts[partitionIndex]);
                }, postProcess: (partitionIndex, stepOperationState) =>
                {
                    var partition = stateSpace.Partitions[partitionIndex];

                    stateCounts[partitionIndex] = partition.StateCount - stateCounts[partitionIndex];

                    // invert bitset to obtain correct result
                    s0States.Not(partition.StateOffset, partition.StateCount);
                }, operationState: operationState);
            }

            stopwatch.Stop();

            if (dataSet != null)
            {
                dataSet.AddResult(new AnalysisResult("Max. prob. 0 states", stateCounts.Sum()));
                dataSet.AddResult(new AnalysisResult("Time for max. prob. 0 states", stopwatch.Elapsed.TotalSeconds, "s"));
            }
        }

        /// <summary>
        /// Seeds each partition with the states outside the avoid set plus all target states. It
        /// then runs a step that also receives two scratch bit sets and both bitmaps, and reports
        /// the counts without adjustment.
        /// </summary>
        public static unsafe void ComputeSMax1(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, string statusFormat, AnalysisDataSet dataSet, OperationState operationState)
        {
            operationState.Status = string.Format(statusFormat, "computing max. probability 1 states");

            var configuration = task.GetS1Precomputation();

            var stateCounts = new long[stateSpace.Partitions.Length];

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            stateSpace.AllocateData<byte>(configuration.S1Key, UnsafeBitSet.SizeOf(stateSpace.StateCount));

            using (stateSpace.OpenDataScope())
            using (stateSpace.GetBitmap(task.AvoidStatesKey, out var avoidStates))
            using (stateSpace.GetBitmap(task.TargetStatesKey, out var targetStates))
            {
                // Two scratch bit sets the same size as the result, allocated under fixed keys
                // inside the open data scope and passed only to the per-partition step.
                stateSpace.AllocateData<byte>("SMax1-RP", UnsafeBitSet.SizeOf(stateSpace.StateCount));
                stateSpace.AllocateData<byte>("SMax1-RPP", UnsafeBitSet.SizeOf(stateSpace.StateCount));

                using (stateSpace.GetData(configuration.S1Key, out var s1Pointer))
                using (stateSpace.GetData("SMax1-RP", out var rpPointer))
                using (stateSpace.GetData("SMax1-RPP", out var rppPointer))
                {
                    var s1States = new UnsafeBitSet(s1Pointer, stateSpace.StateCount);

                    var rpStates = new UnsafeBitSet(rpPointer, stateSpace.StateCount);
                    var rppStates = new UnsafeBitSet(rppPointer, stateSpace.StateCount);

                    Helpers.IteratePartitions(stateSpace, preProcess: (partitionIndex, stepOperationState) =>
                    {
                        var partition = stateSpace.Partitions[partitionIndex];
                        
                        // Without an avoid bitmap, every bit in the range is set. Otherwise the
                        // avoid bits are copied and inverted, for example 0110 becomes 1001.
                        if (avoidStates == null)
                            s1States.Clear(true, partition.StateOffset, partition.StateCount);
                        else
                        {
                            avoidStates.CopyTo(s1States, partition.StateOffset, partition.StateCount);
                            s1States.Not(partition.StateOffset, partition.StateCount);
                        }

                        // Target states are added afterwards, so a state that is both avoided and
                        // a target ends up set; for example, 1001 OR 0100 gives 1101.
                        s1States.Or(targetStates, partition.StateOffset, partition.StateCount);
                    }, fixpointStep: (partitionIndex, iteration, stepOperationState) =>
                    {
                        long iterationCount = 0;

                        Func<string> idFunc;
                        if (stateSpace.Partitions.Length <= 1)
                            idFunc = () => string.Format(statusFormat, "computing max. probability 1 states" + (iterationCount == 0 ? string.Empty : " (" + iterationCount.ToString(CultureInfo.InvariantCulture) + ")"));
                        else
                            idFunc = () => string.Format(statusFormat, "computing max. probability 1 states for partition " + (partitionIndex + 1).ToString(CultureInfo.InvariantCulture) + (iteration <= 1 ? string.Empty : ", iteration " + iteration.ToString(CultureInfo.InvariantCulture)) + (iterationCount == 0 ? string.Empty : " (" + iterationCount.ToString(CultureInfo.InvariantCulture) + ")"));

                        // Takes targetStates before s1States, unlike ComputeSMin1's step, which
                        // takes the result set first.
                        using (stepOperationState.SetStatusCallback(idFunc))
                            return ComputeSMax1(stateSpace.Partitions[partitionIndex], targetStates, s1States, rpStates, rppStates, avoidStates, stepOperationState.CancellationToken, out iterationCount, out stateCounts[partitionIndex]);
                    }, postProcess: null, operationState: operationState);
                }
            }

            stopwatch.Stop();

            // Same reporting as the other three methods: the total count over all partitions and
            // the elapsed seconds.
            if (dataSet != null)
            {
                dataSet.AddResult(new AnalysisResult("Max. prob. 1 states", stateCounts.Sum()));
                dataSet.AddResult(new AnalysisResult("Time for max. prob. 1 states", stopwatch.Elapsed.TotalSeconds, "s"));
            }
        }
    }
}
