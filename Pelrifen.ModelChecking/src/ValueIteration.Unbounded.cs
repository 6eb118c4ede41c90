using System;
using System.Collections.Generic;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// The loops of unbounded and reward-bounded (modified) value iteration.
    /// </summary>
    public static partial class ValueIteration
    {
        /// <summary>
        /// Key of the queues of the values of the previous bounds: layer j - 1 holds the values of
        /// bound (current - j), one layer per possible branch reward value.
        /// </summary>
        private const string OldValuesKey = "OldValueQueues";

        /// <summary>
        /// Iterates the values of one partition to a fixed point (Gauss-Seidel, in place in
        /// "Values"). States of other partitions are read as they are. With a bound of -1 the
        /// property is unbounded; otherwise branches with positive reward r lead to the values of
        /// bound - r in the old value queues. Returns the largest change of a value of the
        /// partition between entry and exit; error is the error of the last sweep.
        /// </summary>
        private static unsafe double PerformUnboundedValueIteration(PropertyAnalysisTask task, StateSpace.StateSpace.Partition partition, int bound, LocationErrorHandler leh,
            CancellationToken cancellationToken, bool reportCancellation, out long iterationCount, out double error, out bool cancelled)
        {
            var stateSpace = partition.StateSpace;
            var valueIteration = task.GetValueIteration();
            var computeScheduler = MAModelChecker.GetComputeScheduler(task);
            var rewardBound = bound >= 0 ? task.GetBranchRewardBound() : null;
            var rewardIndex = task.IsExpectedReward ? task.ExpectedRewardIndex : -1;
            var isMax = task.NondeterminismResolution == NondeterminismResolution.Maximum;
            iterationCount = 0;
            error = double.PositiveInfinity;
            cancelled = false;
            var first = partition.StateOffset;
            var end = partition.StateOffset + partition.StateCount;
            double totalChange = 0;

            using (stateSpace.GetStates(out var states))
            using (stateSpace.GetTransitions(out var transitions))
            using (stateSpace.GetBranches(out var branches))
            using (stateSpace.GetDoubleProbabilities(out var probabilities))
            using (stateSpace.GetBitmap(task.AvoidStatesKey, out var avoid))
            using (stateSpace.GetBitmap(task.TargetStatesKey, out var target))
            using (stateSpace.GetData("Values", out double* values))
            {
                double* rewards = null;
                IDisposable rewardsDisposer = rewardIndex >= 0 ? stateSpace.GetRewardValues(rewardIndex, out rewards) : null;
                double* boundRewards = null;
                IDisposable boundRewardsDisposer = rewardBound != null ? stateSpace.GetRewardValues(rewardBound.RewardIndex, out boundRewards) : null;
                double* oldValues = null;
                IDisposable oldValuesDisposer = rewardBound != null ? stateSpace.GetData(OldValuesKey, out oldValues) : null;
                int* schedulers = null;
                IDisposable schedulersDisposer = computeScheduler != null ? stateSpace.GetData(computeScheduler.SchedulerKey, out schedulers) : null;
                if (schedulers != null && bound >= 0)
                    schedulers += bound * stateSpace.StateCount;
                var entryValues = new double[partition.StateCount];
                for (var i = first; i < end; i++)
                    entryValues[i - first] = values[i];
                try
                {
                    while (true)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            cancelled = true;
                            break;
                        }
                        if (valueIteration.MaximumIterationCount > 0 && iterationCount >= valueIteration.MaximumIterationCount)
                        {
                            if (reportCancellation)
                                leh(string.Empty, "Value iteration for property \"" + task.PropertyName + "\" stopped after the maximum number of iterations.", Severity.Warning);
                            break;
                        }
                        iterationCount++;
                        double maxError = 0;
                        for (var s = first; s < end; s++)
                        {
                            if (task.IsProbability)
                            {
                                if (target != null && target[s]) continue;
                                if (avoid != null && avoid[s]) continue;
                            }
                            else
                            {
                                if (target != null && target[s]) continue;
                                if (double.IsPositiveInfinity(values[s])) continue;
                            }
                            var tFirst = states[s].TransitionIndex;
                            var tEnd = tFirst + states[s].TransitionCount;
                            if (tFirst == tEnd)
                                continue; // no transitions: the value stays as initialised
                            var best = double.NaN;
                            var bestTransition = -1;
                            for (var t = tFirst; t < tEnd; t++)
                            {
                                double u = 0;
                                for (long b = transitions[t].BranchIndex, bEnd = transitions[t + 1].BranchIndex; b < bEnd; b++)
                                {
                                    var targetState = branches[b].TargetStateIndex;
                                    double v;
                                    if (rewardBound != null)
                                    {
                                        var r = (int)Math.Round(boundRewards[b]);
                                        if (r <= 0) v = values[targetState];
                                        else if (bound - r < 0) v = 0;
                                        else v = oldValues[(r - 1) * stateSpace.StateCount + targetState];
                                    }
                                    else
                                        v = values[targetState];
                                    u += probabilities[b] * (rewards != null ? rewards[b] + v : v);
                                }
                                if (double.IsNaN(best) || IsBetter(task.NondeterminismResolution, u, best))
                                {
                                    best = u;
                                    bestTransition = (int)(t - tFirst);
                                }
                            }
                            if (task.IsProbability)
                                CheckProbabilityLessThanOne(task, ref best, leh);
                            var old = values[s];
                            var e = double.IsPositiveInfinity(old) && double.IsPositiveInfinity(best) ? 0 : Math.Abs(ComputeError(old, best, valueIteration.IsRelativeEpsilon));
                            if (!(e <= maxError)) maxError = e;
                            values[s] = best;
                            // For a maximum the choice changes only when the value strictly rises:
                            // a tie may stay in an end component and never reach the target. A
                            // bound starts from the values of the bound below, so from its choices.
                            if (schedulers != null && bound > 0 && schedulers[s] < 0)
                                schedulers[s] = schedulers[s - stateSpace.StateCount];
                            if (schedulers != null && (schedulers[s] < 0 || !isMax || best > old))
                                schedulers[s] = bestTransition;
                        }
                        error = maxError;
                        if (!(maxError >= valueIteration.ConvergenceEpsilon))
                            break;
                    }
                    for (var i = first; i < end; i++)
                    {
                        var change = double.IsPositiveInfinity(entryValues[i - first]) && double.IsPositiveInfinity(values[i]) ? 0 : Math.Abs(values[i] - entryValues[i - first]);
                        if (!(change <= totalChange)) totalChange = change;
                    }
                }
                finally
                {
                    schedulersDisposer?.Dispose();
                    oldValuesDisposer?.Dispose();
                    boundRewardsDisposer?.Dispose();
                    rewardsDisposer?.Dispose();
                }
            }
            // A single partition is solved in one call, so nothing remains to propagate.
            return stateSpace.Partitions.Length <= 1 ? 0 : totalChange;
        }

        /// <summary>
        /// Allocates one queue layer per possible positive reward value of the reward with the given
        /// index, all zero, that is, the values of the bounds below 0.
        /// </summary>
        private static unsafe void CreateOldValueQueues(StateSpace.StateSpace stateSpace, int rewardIndex)
        {
            stateSpace.AllocateData<double>(OldValuesKey, GetMaximumReward(stateSpace, rewardIndex) * stateSpace.StateCount, true);
        }

        private static unsafe int GetMaximumReward(StateSpace.StateSpace stateSpace, int rewardIndex)
        {
            var maxReward = 1;
            using (stateSpace.GetRewardValues(rewardIndex, out var rewards))
            {
                for (long b = 0; b < stateSpace.BranchCount; b++)
                {
                    var r = rewards[b];
                    if (r < 0 || r != Math.Floor(r))
                        throw new NotSupportedException("Reward-bounded properties require non-negative integer rewards.");
                    maxReward = Math.Max(maxReward, (int)r);
                }
            }
            return maxReward;
        }

        /// <summary>
        /// Shifts the queues of a partition by one bound and puts the current values in front.
        /// maxError becomes at least the largest difference from the values of the bounds in the
        /// queues, since the next bounds read all of them.
        /// </summary>
        private static unsafe void UpdateOldValueQueues(StateSpace.StateSpace.Partition partition, int rewardIndex, bool isRelativeEpsilon, ref double maxError)
        {
            var stateSpace = partition.StateSpace;
            var n = stateSpace.StateCount;
            using (stateSpace.GetData("Values", out double* values))
            using (stateSpace.GetData(OldValuesKey, out double* oldValues))
            {
                var layers = GetMaximumReward(stateSpace, rewardIndex);
                for (var s = partition.StateOffset; s < partition.StateOffset + partition.StateCount; s++)
                {
                    for (var j = 0; j < layers; j++)
                    {
                        var e = Math.Abs(ComputeError(oldValues[j * n + s], values[s], isRelativeEpsilon));
                        if (!(e <= maxError)) maxError = e;
                    }
                    for (var j = layers - 1; j > 0; j--)
                        oldValues[j * n + s] = oldValues[(j - 1) * n + s];
                    oldValues[s] = values[s];
                }
            }
        }

        /// <summary>
        /// Counts the relevant states (the initial state and the targets of branches with positive
        /// reward) and the sub-MDPs reachable from each of them through zero-reward branches.
        /// </summary>
        private static unsafe BoundedDiagnosticsData CollectRewardBoundedModelDiagnostics(StateSpace.StateSpace stateSpace, int rewardIndex)
        {
            using (stateSpace.GetStates(out var states))
            using (stateSpace.GetTransitions(out var transitions))
            using (stateSpace.GetBranches(out var branches))
            using (stateSpace.GetRewardValues(rewardIndex, out var rewards))
            {
                var relevant = new HashSet<long>();
                if (stateSpace.StateCount > 0) relevant.Add(0);
                for (long b = 0; b < stateSpace.BranchCount; b++)
                    if (rewards[b] > 0) relevant.Add(branches[b].TargetStateIndex);
                double sumS = 0, sumT = 0, sumB = 0, maxS = 0, maxT = 0, maxB = 0;
                var visited = new HashSet<long>();
                var stack = new Stack<long>();
                foreach (var r in relevant)
                {
                    visited.Clear();
                    stack.Push(r);
                    visited.Add(r);
                    long sc = 0, tc = 0, bc = 0;
                    while (stack.Count > 0)
                    {
                        var s = stack.Pop();
                        sc++;
                        for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                        {
                            tc++;
                            for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                            {
                                bc++;
                                if (rewards[b] == 0 && visited.Add(branches[b].TargetStateIndex))
                                    stack.Push(branches[b].TargetStateIndex);
                            }
                        }
                    }
                    sumS += sc; sumT += tc; sumB += bc;
                    maxS = Math.Max(maxS, sc); maxT = Math.Max(maxT, tc); maxB = Math.Max(maxB, bc);
                }
                var count = Math.Max(1, relevant.Count);
                return new BoundedDiagnosticsData(relevant.Count, sumS / count, sumT / count, sumB / count, maxS, maxT, maxB);
            }
        }
    }
}
