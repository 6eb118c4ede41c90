using System;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking;

/// <summary>
/// The loops of interval iteration for reachability probabilities: a lower bound iterated up
/// from 0 and an upper bound iterated down from 1, until they are close enough.
/// </summary>
internal static partial class IntervalIteration
{
    private const string OldIntervalsKey = "OldIntervalQueues";

    /// <summary>
    /// Target states get [0, 0] and the states outside S1 (whose value is infinite) or that cannot
    /// reach the target [inf, inf]. All others get [0, U], with U an upper bound on the expected
    /// reward: after k steps over choices that stay in S1 (maximising both, or for a minimum
    /// taking the choice of least Y), X is the reward collected and Y the probability of not having
    /// reached the target, so every value is at most max X + max Y * U, that is
    /// U = max X / (1 - max Y) once max Y &lt; 1. Where Y stays 1, U is infinite.
    /// </summary>
    private static unsafe void PreProcessExpectedRewards(StateSpace.StateSpace stateSpace, string intervalsKey, string avoidStatesKey, string targetStatesKey, string s1Key,
        bool isMin, int rewardIndex, string statusFormat, OperationState operationState)
    {
        try
        {
            var n = stateSpace.StateCount;
            using (stateSpace.GetStates(out var states))
            using (stateSpace.GetTransitions(out var transitions))
            using (stateSpace.GetBranches(out var branches))
            using (stateSpace.GetDoubleProbabilities(out var probabilities))
            using (stateSpace.GetRewardValues(rewardIndex, out var rewards))
            using (stateSpace.GetBitmap(avoidStatesKey, out var avoid))
            using (stateSpace.GetBitmap(targetStatesKey, out var target))
            using (stateSpace.GetBitmap(s1Key, out var s1))
            using (stateSpace.GetData(intervalsKey, out Interval* intervals))
            {
                var canReach = new bool[n];
                for (long s = 0; s < n; s++)
                    canReach[s] = target != null && target[s];
                bool changed;
                do
                {
                    changed = false;
                    for (long s = 0; s < n; s++)
                    {
                        if (canReach[s] || avoid != null && avoid[s] || s1 != null && !s1[s]) continue;
                        for (long b = transitions[states[s].TransitionIndex].BranchIndex, bEnd = transitions[states[s].TransitionIndex + states[s].TransitionCount].BranchIndex; b < bEnd && !canReach[s]; b++)
                            canReach[s] = canReach[branches[b].TargetStateIndex];
                        changed |= canReach[s];
                    }
                } while (changed);

                var x = new double[n];
                var y = new double[n];
                var newX = new double[n];
                var newY = new double[n];
                for (long s = 0; s < n; s++)
                    y[s] = target != null && target[s] ? 0 : 1;
                double maxX = 0, maxY = 1;
                for (long k = 0; k <= n && maxY >= 1; k++)
                {
                    operationState.CancellationToken.ThrowIfCancellationRequested();
                    maxX = 0;
                    maxY = 0;
                    for (long s = 0; s < n; s++)
                    {
                        if (target != null && target[s] || !canReach[s] || avoid != null && avoid[s])
                            continue;
                        double bestX = 0, bestY = isMin ? double.PositiveInfinity : 0;
                        for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                        {
                            double tx = 0, ty = 0;
                            for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                            {
                                var ts = branches[b].TargetStateIndex;
                                tx += probabilities[b] * (rewards[b] + x[ts]);
                                ty += probabilities[b] * (canReach[ts] ? y[ts] : double.PositiveInfinity);
                            }
                            // A choice that leaves S1 has an infinite value, so a minimum never
                            // takes it (under a maximum, S1 is closed).
                            if (double.IsPositiveInfinity(ty)) continue;
                            if (isMin && ty < bestY) (bestX, bestY) = (tx, ty);
                            if (!isMin) (bestX, bestY) = (Math.Max(bestX, tx), Math.Max(bestY, ty));
                        }
                        newX[s] = bestX;
                        newY[s] = bestY;
                        maxX = Math.Max(maxX, bestX);
                        maxY = Math.Max(maxY, bestY);
                    }
                    (x, newX) = (newX, x);
                    (y, newY) = (newY, y);
                }
                var upper = maxY < 1 ? maxX / (1 - maxY) : double.PositiveInfinity;
                for (long s = 0; s < n; s++)
                {
                    if (target != null && target[s]) intervals[s] = new Interval(0);
                    else if (!canReach[s] || avoid != null && avoid[s]) intervals[s] = new Interval(double.PositiveInfinity);
                    else intervals[s] = new Interval(0, upper);
                }
            }
            operationState.Progress = 1;
        }
        finally
        {
            operationState.MarkCompleted();
        }
    }

    /// <summary>
    /// Target states get [1, 1]. Avoid states and the states whose value is 0 for sure (no path to
    /// the target for maximum probabilities; a scheduler that avoids the target forever for
    /// minimum probabilities) get [0, 0]. All others start at [0, 1].
    /// </summary>
    private static unsafe void PreProcessProbabilities(StateSpace.StateSpace stateSpace, string avoidStatesKey, string targetStatesKey, OperationState operationState)
    {
        try
        {
            var n = stateSpace.StateCount;
            using (stateSpace.GetStates(out var states))
            using (stateSpace.GetTransitions(out var transitions))
            using (stateSpace.GetBranches(out var branches))
            using (stateSpace.GetBitmap(avoidStatesKey, out var avoid))
            using (stateSpace.GetBitmap(targetStatesKey, out var target))
            using (stateSpace.GetData("Intervals", out Interval* intervals))
            {
                // canReach: some path to the target avoiding avoid states; mustReach: every
                // scheduler reaches the least fixed point set with positive probability.
                var canReach = new bool[n];
                var mustReach = new bool[n];
                for (long s = 0; s < n; s++)
                    canReach[s] = mustReach[s] = target != null && target[s];
                bool changed;
                do
                {
                    changed = false;
                    for (long s = 0; s < n; s++)
                    {
                        if (avoid != null && avoid[s]) continue;
                        bool any = false, all = states[s].TransitionCount > 0;
                        for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                        {
                            bool anyMust = false;
                            for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                            {
                                any |= canReach[branches[b].TargetStateIndex];
                                anyMust |= mustReach[branches[b].TargetStateIndex];
                            }
                            all &= anyMust;
                        }
                        if (any && !canReach[s]) { canReach[s] = true; changed = true; }
                        if (all && !mustReach[s]) { mustReach[s] = true; changed = true; }
                    }
                } while (changed);
                stateSpace.AllocateData<bool>(ZeroStatesKey, n, true);
                stateSpace.AllocateData<bool>(UnreachableStatesKey, n, true);
                using (stateSpace.GetData(UnreachableStatesKey, out bool* unreachable))
                using (stateSpace.GetData(ZeroStatesKey, out bool* zeroMax))
                {
                    for (long s = 0; s < n; s++)
                    {
                        if (target != null && target[s]) intervals[s] = new Interval(1);
                        else if (avoid != null && avoid[s]) intervals[s] = new Interval(0);
                        else if (!canReach[s]) intervals[s] = new Interval(0);
                        else intervals[s] = new Interval(0, 1);
                        unreachable[s] = !canReach[s] && !(target != null && target[s]);
                        // For minimum probabilities, these states are fixed to 0 as well.
                        zeroMax[s] = !mustReach[s];
                    }
                }
            }
            operationState.Progress = 1;
        }
        finally
        {
            operationState.MarkCompleted();
        }
    }

    private const string ZeroStatesKey = "IntervalIteration-MinZero";
    private const string UnreachableStatesKey = "IntervalIteration-Unreachable";

    /// <summary>
    /// Gauss-Seidel iteration of both bounds until the initial state's interval (under a reward
    /// bound, every state's) is at most twice the half-width wide (relative to its centre if so
    /// configured). With a bound of -1 the property is unbounded; otherwise branches with positive
    /// reward r read the intervals of bound - r from the old interval queues.
    /// </summary>
    private static unsafe IterationResult PerformUnboundedIntervalIteration(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, int bound, LocationErrorHandler leh,
        CancellationToken cancellationToken, bool reportCancellation, out long iterationCount, out double error)
    {
        var configuration = task.GetIntervalIteration();
        var rewardBound = bound >= 0 ? task.GetBranchRewardBound() : null;
        var isMin = task.NondeterminismResolution != NondeterminismResolution.Maximum;
        var schedulerConfiguration = task.GetComputeScheduler();
        var n = stateSpace.StateCount;
        iterationCount = 0;
        error = double.PositiveInfinity;

        using (stateSpace.GetStates(out var states))
        using (stateSpace.GetTransitions(out var transitions))
        using (stateSpace.GetBranches(out var branches))
        using (stateSpace.GetDoubleProbabilities(out var probabilities))
        using (stateSpace.GetBitmap(task.AvoidStatesKey, out var avoid))
        using (stateSpace.GetBitmap(task.TargetStatesKey, out var target))
        using (stateSpace.GetData("Intervals", out Interval* intervals))
        {
            bool* zeroMin = null;
            double* rewards = null;
            double* boundRewards = null;
            Interval* oldIntervals = null;
            int* schedulers = null;
            using (task.IsProbability ? (IDisposable)stateSpace.GetData(ZeroStatesKey, out zeroMin) : null)
            using (task.IsExpectedReward ? (IDisposable)stateSpace.GetRewardValues(task.ExpectedRewardIndex, out rewards) : null)
            using (rewardBound != null ? (IDisposable)stateSpace.GetRewardValues(rewardBound.RewardIndex, out boundRewards) : null)
            using (rewardBound != null ? (IDisposable)stateSpace.GetData(OldIntervalsKey, out oldIntervals) : null)
            using (schedulerConfiguration != null ? (IDisposable)stateSpace.GetData(schedulerConfiguration.SchedulerKey, out schedulers) : null)
            {
                if (schedulers != null && bound >= 0) schedulers += bound * n;
                if (isMin && rewardBound == null && zeroMin != null)
                    for (long s = 0; s < n; s++)
                        if (zeroMin[s] && !(target != null && target[s])) intervals[s] = new Interval(0);
                while (true)
                {
                    var i0 = intervals[0];
                    error = 0;
                    // Later bounds read the intervals of every state, so under a reward bound all
                    // of them must be narrow, not only the initial state's.
                    for (long s = 0; s < (rewardBound != null ? n : 1); s++)
                    {
                        var width = intervals[s].Upper - intervals[s].Lower;
                        // Relative to the centre, but to no less than the smallest normal double:
                        // below it doubles are only absolutely precise, and the upper bound of a
                        // value 0 stops at a few double.Epsilon, where x * p rounds back to x.
                        if (configuration.IsRelativeWidth)
                            width /= Math.Max((intervals[s].Upper + intervals[s].Lower) * 0.5, 2.2250738585072014E-308);
                        error = Math.Max(error, width);
                    }
                    if (error <= 2 * configuration.HalfWidth)
                    {
                        // The centre is within the half-width of every value in the interval.
                        return new IterationResult(i0, IterationStatus.Finished);
                    }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        if (reportCancellation)
                            leh(string.Empty, "Interval iteration for property \"" + task.PropertyName + "\" was cancelled.", Severity.Warning);
                        return new IterationResult(i0, IterationStatus.Cancelled);
                    }
                    if (configuration.MaximumIterationCount > 0 && iterationCount >= configuration.MaximumIterationCount)
                        return new IterationResult(i0, IterationStatus.Stuck);
                    iterationCount++;
                    var changed = false;
                    for (long s = 0; s < n; s++)
                    {
                        if (target != null && target[s]) continue;
                        if (avoid != null && avoid[s]) continue;
                        var cur = intervals[s];
                        if (cur.Lower == cur.Upper && (cur.Lower == 0 || cur.Lower == 1 || double.IsPositiveInfinity(cur.Lower))) continue;
                        var tFirst = states[s].TransitionIndex;
                        var tEnd = tFirst + states[s].TransitionCount;
                        if (tFirst == tEnd) continue;
                        double bestLower = double.NaN, bestUpper = double.NaN;
                        var bestTransition = -1;
                        for (var t = tFirst; t < tEnd; t++)
                        {
                            double lo = 0, up = 0;
                            for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                            {
                                var ts = branches[b].TargetStateIndex;
                                Interval v;
                                if (rewardBound != null)
                                {
                                    var r = (int)Math.Round(boundRewards[b]);
                                    v = r <= 0 ? intervals[ts] : bound - r < 0 ? new Interval(0) : oldIntervals[(r - 1) * n + ts];
                                }
                                else
                                    v = intervals[ts];
                                var reward = rewards != null ? rewards[b] : 0;
                                lo += probabilities[b] * (reward + v.Lower);
                                up += probabilities[b] * (reward + v.Upper);
                            }
                            if (double.IsNaN(bestLower) || IsBetter(task.NondeterminismResolution, lo, bestLower))
                            {
                                bestLower = lo;
                                bestTransition = (int)(t - tFirst);
                            }
                            if (double.IsNaN(bestUpper) || IsBetter(task.NondeterminismResolution, up, bestUpper))
                                bestUpper = up;
                        }
                        if (task.IsProbability)
                            CheckProbabilityLessThanOne(task, ref bestLower, leh);
                        // Bounds only ever move towards each other.
                        bestLower = Math.Max(bestLower, cur.Lower);
                        bestUpper = Math.Min(bestUpper, cur.Upper);
                        if (bestLower != cur.Lower || bestUpper != cur.Upper)
                            changed = true;
                        intervals[s] = new Interval(bestLower, bestUpper);
                        if (schedulers != null)
                            schedulers[s] = bestTransition;
                    }
                    if (!changed)
                    {
                        // The bounds are stuck, for example in an end component that keeps the
                        // upper bound of a maximum probability above the true value.
                        return new IterationResult(intervals[0], IterationStatus.Stuck);
                    }
                }
            }
        }
    }

    /// <summary>
    /// One queue layer of intervals per possible positive reward value, all [0, 0], that is, the
    /// intervals of the bounds below 0.
    /// </summary>
    private static unsafe void CreateOldIntervalQueues(StateSpace.StateSpace stateSpace, int rewardIndex)
    {
        var layers = GetMaximumReward(stateSpace, rewardIndex);
        stateSpace.AllocateData<Interval>(OldIntervalsKey, layers * stateSpace.StateCount, true);
    }

    private static unsafe int GetMaximumReward(StateSpace.StateSpace stateSpace, int rewardIndex)
    {
        var maxReward = 1;
        using (stateSpace.GetRewardValues(rewardIndex, out var rewards))
        {
            for (long b = 0; b < stateSpace.BranchCount; b++)
            {
                if (rewards[b] < 0 || rewards[b] != Math.Floor(rewards[b]))
                    throw new NotSupportedException("Reward-bounded properties require non-negative integer rewards.");
                maxReward = Math.Max(maxReward, (int)rewards[b]);
            }
        }
        return maxReward;
    }

    /// <summary>
    /// Shifts the queues by one bound and puts the current intervals in front.
    /// </summary>
    private static unsafe void UpdateOldIntervalQueues(StateSpace.StateSpace stateSpace, int rewardIndex)
    {
        var n = stateSpace.StateCount;
        var layers = GetMaximumReward(stateSpace, rewardIndex);
        using (stateSpace.GetData("Intervals", out Interval* intervals))
        using (stateSpace.GetData(OldIntervalsKey, out Interval* oldIntervals))
        {
            for (long s = 0; s < n; s++)
            {
                for (var j = layers - 1; j > 0; j--)
                    oldIntervals[j * n + s] = oldIntervals[(j - 1) * n + s];
                oldIntervals[s] = intervals[s];
            }
        }
    }

    /// <summary>
    /// Before the next bound, every undecided state's upper bound goes back to 1 (the lower bound
    /// of the previous bound stays valid, since probabilities grow with the bound).
    /// </summary>
    private static unsafe void ResetUpperBounds(StateSpace.StateSpace stateSpace, string avoidStatesKey)
    {
        using (stateSpace.GetBitmap(avoidStatesKey, out var avoid))
        using (stateSpace.GetData("Intervals", out Interval* intervals))
        using (stateSpace.GetData(UnreachableStatesKey, out bool* unreachable))
        {
            for (long s = 0; s < stateSpace.StateCount; s++)
            {
                if (avoid != null && avoid[s] || unreachable[s]) continue;
                if (intervals[s].Lower == 1) continue;
                intervals[s] = new Interval(intervals[s].Lower, 1);
            }
        }
    }
}
