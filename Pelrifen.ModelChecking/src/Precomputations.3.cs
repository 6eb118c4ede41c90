/*
 * Computes the sets the status text calls min. and max. probability 0 and 1 states, built from the
 * task's target and avoid bitmaps over a partitioned state space. Each public method takes its
 * bitmap key from the task's S0 or S1 configuration, allocates that bitmap and drives
 * Helpers.IteratePartitions with three steps: an initialization step, an iteration step that calls
 * the per-partition overload of the same name, and, for the two 0-sets, a final step. The 0-set
 * methods work on a complement, which the final step turns into the real set and count.
 * Per-partition counts and the elapsed time are added to the data set when one is given.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
  public static partial class Precomputations
  {
    /// <summary>
    /// Builds the progress text: activity "computing min. probability 0 states" with several
    /// partitions, partitionIndex 1, iteration 3 and iterationCount 15 gives "computing min.
    /// probability 0 states for partition 2, iteration 3 (15)", which then goes into statusFormat.
    /// </summary>
    private static String FormatPrecomputationStatus(String statusFormat, String activity, Boolean singlePartition, int partitionIndex, int iteration, long iterationCount)
    {
      var status = activity;
      // With a single partition the partition and iteration parts are left out; the partition
      // number is shown one-based, and the iteration is shown only from the second pass on.
      if (!singlePartition)
      {
        status += " for partition " + (partitionIndex + 1).ToString(CultureInfo.InvariantCulture);
        if (iteration > 1)
          status += ", iteration " + iteration.ToString(CultureInfo.InvariantCulture);
      }
      // A zero count adds nothing, so the parenthetical appears only for a nonzero count.
      if (iterationCount != 0)
        status += " (" + iterationCount.ToString(CultureInfo.InvariantCulture) + ")";
      // The composed text fills placeholder {0} of statusFormat; a format that uses a higher index
      // makes String.Format throw a FormatException.
      return String.Format(statusFormat, status);
    }

    public static void ComputeSMin0(PropertyAnalysisTask task, Pelrifen.StateSpace.StateSpace stateSpace, String statusFormat, AnalysisDataSet dataSet, OperationState operationState)
    {
      const String activity = "computing min. probability 0 states";
      // Shows the plain activity before any partition is processed; the per-step callback below
      // adds the partition and iteration details.
      operationState.Status = String.Format(statusFormat, activity);

      var configuration = GetS0Precomputation(task);
      // One slot per partition, written by the iteration step through its out parameter and then
      // rewritten by the final step.
      var stateCounts = new long[stateSpace.Partitions.Length];
      var stopwatch = Stopwatch.StartNew();

      // The bitmap is allocated before the data scope opens; the scope and the three bitmap
      // handles are disposed in reverse order when the block ends.
      stateSpace.AllocateBitmap(configuration.S0Key, -1L, true);
      using (stateSpace.OpenDataScope())
      using (stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet avoidStates))
      using (stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet targetStates))
      using (stateSpace.GetBitmap(configuration.S0Key, out UnsafeBitSet s0States))
      {
        Pelrifen.StateSpace.Helpers.IteratePartitions(stateSpace,
          (partitionIndex, stepOperationState) =>
          {
            var partition = stateSpace.Partitions[partitionIndex];
            // The working set starts as this partition's target states.
            targetStates.CopyTo(s0States, partition.StateOffset, partition.StateCount);
          },
          (partitionIndex, iteration, stepOperationState) =>
          {
            long iterationCount = 0;
            var singlePartition = stateSpace.Partitions.Length <= 1;
            // The callback reads the captured iterationCount each time it is invoked, so it shows
            // whatever the out parameter holds at that moment; its registration lasts only until
            // this step returns.
            using (stepOperationState.SetStatusCallback(() => FormatPrecomputationStatus(statusFormat, activity, singlePartition, partitionIndex, iteration, iterationCount)))
              return ComputeSMin0(stateSpace.Partitions[partitionIndex], s0States, avoidStates, stepOperationState.CancellationToken, out iterationCount, out stateCounts[partitionIndex]);
          },
          (partitionIndex, stepOperationState) =>
          {
            var partition = stateSpace.Partitions[partitionIndex];
            // The count returned for the working set is turned into its complement, e.g. 100
            // states with 70 returned gives 30. Not then flips the partition's range, so that the
            // bitmap holds the S0 set itself.
            stateCounts[partitionIndex] = partition.StateCount - stateCounts[partitionIndex];
            s0States.Not(partition.StateOffset, partition.StateCount);
          },
          operationState);
      }
      stopwatch.Stop();

      // Results are recorded only when a data set is given; the measured time covers allocation
      // and all partition steps.
      if (dataSet != null)
      {
        dataSet.AddResult(new AnalysisResult("Min. prob. 0 states", stateCounts.Sum(), null, null), AnalysisDataSet.Position.Default);
        dataSet.AddResult(new AnalysisResult("Time for min. prob. 0 states", stopwatch.Elapsed.TotalSeconds, "s", null), AnalysisDataSet.Position.Default);
      }
    }

    /// <summary>
    /// Unlike the S0 methods there is no final step, so the bitmap and the counts are used exactly
    /// as the per-partition overload leaves them.
    /// </summary>
    public static void ComputeSMin1(PropertyAnalysisTask task, Pelrifen.StateSpace.StateSpace stateSpace, String statusFormat, AnalysisDataSet dataSet, OperationState operationState)
    {
      const String activity = "computing min. probability 1 states";
      operationState.Status = String.Format(statusFormat, activity);

      var configuration = GetS1Precomputation(task);
      var stateCounts = new long[stateSpace.Partitions.Length];
      var stopwatch = Stopwatch.StartNew();

      stateSpace.AllocateBitmap(configuration.S1Key, -1L, true);
      using (stateSpace.OpenDataScope())
      using (stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet targetStates))
      using (stateSpace.GetBitmap(configuration.S1Key, out UnsafeBitSet s1States))
      {
        Pelrifen.StateSpace.Helpers.IteratePartitions(stateSpace,
          (partitionIndex, stepOperationState) =>
          {
            var partition = stateSpace.Partitions[partitionIndex];
            // The avoid bitmap is fetched per partition inside the initialization step.
            using (stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet avoidStates))
            {
              // When no avoid bitmap is obtained, the partition's S1 range is filled with
              // Clear(true) and the step returns before the Not below.
              if (avoidStates == null)
              {
                s1States.Clear(true, partition.StateOffset, partition.StateCount);
                return;
              }
              avoidStates.CopyTo(s1States, partition.StateOffset, partition.StateCount);
            }
            // Otherwise S1 starts as every state of the partition that is not an avoid state.
            s1States.Not(partition.StateOffset, partition.StateCount);
          },
          (partitionIndex, iteration, stepOperationState) =>
          {
            long iterationCount = 0;
            var singlePartition = stateSpace.Partitions.Length <= 1;
            // Only the target and S1 bitmaps are passed here, and the returned count is reported
            // unchanged.
            using (stepOperationState.SetStatusCallback(() => FormatPrecomputationStatus(statusFormat, activity, singlePartition, partitionIndex, iteration, iterationCount)))
              return ComputeSMin1(stateSpace.Partitions[partitionIndex], s1States, targetStates, stepOperationState.CancellationToken, out iterationCount, out stateCounts[partitionIndex]);
          },
          null,
          operationState);
      }
      stopwatch.Stop();

      if (dataSet != null)
      {
        dataSet.AddResult(new AnalysisResult("Min. prob. 1 states", stateCounts.Sum(), null, null), AnalysisDataSet.Position.Default);
        dataSet.AddResult(new AnalysisResult("Time for min. prob. 1 states", stopwatch.Elapsed.TotalSeconds, "s", null), AnalysisDataSet.Position.Default);
      }
    }

    /// <summary>
    /// Follows the same flow as ComputeSMin0 and differs only in the per-partition overload it
    /// calls and in its result labels.
    /// </summary>
    public static void ComputeSMax0(PropertyAnalysisTask task, Pelrifen.StateSpace.StateSpace stateSpace, String statusFormat, AnalysisDataSet dataSet, OperationState operationState)
    {
      const String activity = "computing max. probability 0 states";
      operationState.Status = String.Format(statusFormat, activity);

      var configuration = GetS0Precomputation(task);
      var stateCounts = new long[stateSpace.Partitions.Length];
      var stopwatch = Stopwatch.StartNew();

      stateSpace.AllocateBitmap(configuration.S0Key, -1L, true);
      using (stateSpace.OpenDataScope())
      using (stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet avoidStates))
      using (stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet targetStates))
      using (stateSpace.GetBitmap(configuration.S0Key, out UnsafeBitSet s0States))
      {
        Pelrifen.StateSpace.Helpers.IteratePartitions(stateSpace,
          (partitionIndex, stepOperationState) =>
          {
            var partition = stateSpace.Partitions[partitionIndex];
            targetStates.CopyTo(s0States, partition.StateOffset, partition.StateCount);
          },
          (partitionIndex, iteration, stepOperationState) =>
          {
            long iterationCount = 0;
            var singlePartition = stateSpace.Partitions.Length <= 1;
            using (stepOperationState.SetStatusCallback(() => FormatPrecomputationStatus(statusFormat, activity, singlePartition, partitionIndex, iteration, iterationCount)))
              return ComputeSMax0(stateSpace.Partitions[partitionIndex], s0States, avoidStates, stepOperationState.CancellationToken, out iterationCount, out stateCounts[partitionIndex]);
          },
          (partitionIndex, stepOperationState) =>
          {
            var partition = stateSpace.Partitions[partitionIndex];
            // The returned count is complemented against the partition size, and the bits are then
            // flipped to give the S0 set, as in ComputeSMin0.
            stateCounts[partitionIndex] = partition.StateCount - stateCounts[partitionIndex];
            s0States.Not(partition.StateOffset, partition.StateCount);
          },
          operationState);
      }
      stopwatch.Stop();

      if (dataSet != null)
      {
        dataSet.AddResult(new AnalysisResult("Max. prob. 0 states", stateCounts.Sum(), null, null), AnalysisDataSet.Position.Default);
        dataSet.AddResult(new AnalysisResult("Time for max. prob. 0 states", stopwatch.Elapsed.TotalSeconds, "s", null), AnalysisDataSet.Position.Default);
      }
    }

    public static void ComputeSMax1(PropertyAnalysisTask task, Pelrifen.StateSpace.StateSpace stateSpace, String statusFormat, AnalysisDataSet dataSet, OperationState operationState)
    {
      const String activity = "computing max. probability 1 states";
      operationState.Status = String.Format(statusFormat, activity);

      var configuration = GetS1Precomputation(task);
      var stateCounts = new long[stateSpace.Partitions.Length];
      var stopwatch = Stopwatch.StartNew();

      stateSpace.AllocateBitmap(configuration.S1Key, -1L, true);
      using (stateSpace.OpenDataScope())
      using (stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet avoidStates))
      using (stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet targetStates))
      {
        // A scratch bitmap under the fixed key "SMax1-RP" is allocated inside the data scope and
        // passed to the per-partition overload as previousStates.
        stateSpace.AllocateBitmap("SMax1-RP", -1L, true);
        using (stateSpace.GetBitmap(configuration.S1Key, out UnsafeBitSet s1States))
        using (stateSpace.GetBitmap("SMax1-RP", out UnsafeBitSet previousStates))
        {
          Pelrifen.StateSpace.Helpers.IteratePartitions(stateSpace,
            (partitionIndex, stepOperationState) =>
            {
              var partition = stateSpace.Partitions[partitionIndex];
              // Without an avoid bitmap the partition's S1 range is filled with Clear(true), and
              // the target union below is skipped.
              if (avoidStates == null)
              {
                s1States.Clear(true, partition.StateOffset, partition.StateCount);
                return;
              }
              avoidStates.CopyTo(s1States, partition.StateOffset, partition.StateCount);
              s1States.Not(partition.StateOffset, partition.StateCount);
              // S1 starts as the non-avoid states plus every target state, so a target that is
              // also an avoid state stays in. Example: states 0 to 3, avoid {1,2} and target {2}:
              // the copy gives {1,2}, Not gives {0,3}, and Or gives {0,2,3}.
              s1States.Or(targetStates, partition.StateOffset, partition.StateCount);
            },
            (partitionIndex, iteration, stepOperationState) =>
            {
              long iterationCount = 0;
              var singlePartition = stateSpace.Partitions.Length <= 1;
              // This overload also receives the scratch and avoid bitmaps, and its count is
              // reported unchanged.
              using (stepOperationState.SetStatusCallback(() => FormatPrecomputationStatus(statusFormat, activity, singlePartition, partitionIndex, iteration, iterationCount)))
                return ComputeSMax1(stateSpace.Partitions[partitionIndex], targetStates, s1States, previousStates, avoidStates, stepOperationState.CancellationToken, out iterationCount, out stateCounts[partitionIndex]);
            },
            null,
            operationState);
        }
      }
      stopwatch.Stop();

      if (dataSet != null)
      {
        dataSet.AddResult(new AnalysisResult("Max. prob. 1 states", stateCounts.Sum(), null, null), AnalysisDataSet.Position.Default);
        dataSet.AddResult(new AnalysisResult("Time for max. prob. 1 states", stopwatch.Elapsed.TotalSeconds, "s", null), AnalysisDataSet.Position.Default);
      }
    }
  }
}
