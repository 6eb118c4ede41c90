using System.Threading;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// The graph-based fixed points of the precomputations, for the states of one partition.
    /// States of other partitions are read as they currently are. Each returns whether a bit of
    /// the partition changed.
    /// </summary>
    public static partial class Precomputations
    {
        /// <summary>
        /// Least fixed point: the seed (target states) plus every non-avoid state each of whose
        /// transitions has a branch into the set. Its complement is the min. probability 0 set.
        /// </summary>
        private static unsafe bool ComputeSMin0(StateSpace.StateSpace.Partition partition, UnsafeBitSet set, UnsafeBitSet avoid, CancellationToken ct, out long iterationCount, out long stateCount)
        {
            return LeastFixedPoint(partition, set, avoid, true, ct, out iterationCount, out stateCount);
        }

        /// <summary>
        /// Least fixed point: the seed (target states) plus every non-avoid state with a transition
        /// that has a branch into the set. Its complement is the max. probability 0 set.
        /// </summary>
        private static unsafe bool ComputeSMax0(StateSpace.StateSpace.Partition partition, UnsafeBitSet set, UnsafeBitSet avoid, CancellationToken ct, out long iterationCount, out long stateCount)
        {
            return LeastFixedPoint(partition, set, avoid, false, ct, out iterationCount, out stateCount);
        }

        private static unsafe bool LeastFixedPoint(StateSpace.StateSpace.Partition partition, UnsafeBitSet set, UnsafeBitSet avoid, bool forAllTransitions, CancellationToken ct, out long iterationCount, out long stateCount)
        {
            var stateSpace = partition.StateSpace;
            var first = partition.StateOffset;
            var end = first + partition.StateCount;
            var anyChange = false;
            iterationCount = 0;
            using (stateSpace.GetStates(out var states))
            using (stateSpace.GetTransitions(out var transitions))
            using (stateSpace.GetBranches(out var branches))
            {
                bool changed;
                do
                {
                    ct.ThrowIfCancellationRequested();
                    iterationCount++;
                    changed = false;
                    for (var s = first; s < end; s++)
                    {
                        if (set[s] || (avoid != null && avoid[s]) || states[s].TransitionCount == 0) continue;
                        var result = forAllTransitions;
                        for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                        {
                            var hit = false;
                            for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex && !hit; b++)
                                hit = set[branches[b].TargetStateIndex];
                            if (forAllTransitions && !hit) { result = false; break; }
                            if (!forAllTransitions && hit) { result = true; break; }
                        }
                        if (result)
                        {
                            set[s] = true;
                            changed = anyChange = true;
                        }
                    }
                } while (changed);
            }
            stateCount = set.OnesCount(first, partition.StateCount);
            return anyChange;
        }

        /// <summary>
        /// Min. probability 1: the states from which no path through non-target states leads to a
        /// state whose min. probability is 0 (or to an avoid state).
        /// </summary>
        private static unsafe bool ComputeSMin1(StateSpace.StateSpace.Partition partition, UnsafeBitSet s1, UnsafeBitSet target, CancellationToken ct, out long iterationCount, out long stateCount)
        {
            var stateSpace = partition.StateSpace;
            var n = stateSpace.StateCount;
            var first = partition.StateOffset;
            var end = first + partition.StateCount;
            iterationCount = 0;
            var anyChange = false;
            using (stateSpace.GetStates(out var states))
            using (stateSpace.GetTransitions(out var transitions))
            using (stateSpace.GetBranches(out var branches))
            {
                // Positive min. probability: target, or every transition has a branch into the set;
                // avoid states (not in the seed) are excluded.
                var positive = new bool[n];
                for (long s = 0; s < n; s++) positive[s] = target[s];
                bool changed;
                do
                {
                    ct.ThrowIfCancellationRequested();
                    iterationCount++;
                    changed = false;
                    for (long s = 0; s < n; s++)
                    {
                        if (positive[s] || !s1[s] || states[s].TransitionCount == 0) continue;
                        var all = true;
                        for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd && all; t++)
                        {
                            var hit = false;
                            for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex && !hit; b++)
                                hit = positive[branches[b].TargetStateIndex];
                            all = hit;
                        }
                        if (all) { positive[s] = true; changed = true; }
                    }
                } while (changed);
                // Greatest fixed point: drop non-target states with a branch leaving the set.
                var inSet = new bool[n];
                for (long s = 0; s < n; s++) inSet[s] = target[s] || (s1[s] && positive[s]);
                do
                {
                    ct.ThrowIfCancellationRequested();
                    iterationCount++;
                    changed = false;
                    for (long s = 0; s < n; s++)
                    {
                        if (!inSet[s] || target[s]) continue;
                        for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd && inSet[s]; t++)
                            for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                                if (!inSet[branches[b].TargetStateIndex]) { inSet[s] = false; changed = true; break; }
                    }
                } while (changed);
                for (var s = first; s < end; s++)
                {
                    if (s1[s] != inSet[s]) anyChange = true;
                    s1[s] = inSet[s];
                }
            }
            stateCount = s1.OnesCount(first, partition.StateCount);
            return anyChange;
        }

        /// <summary>
        /// Max. probability 1 (nested fixed point): starting from the seed, repeatedly keep the
        /// states that can reach the target with positive probability through transitions that
        /// stay within the current set.
        /// </summary>
        private static unsafe bool ComputeSMax1(StateSpace.StateSpace.Partition partition, UnsafeBitSet target, UnsafeBitSet s1, UnsafeBitSet rp, UnsafeBitSet rpp, UnsafeBitSet avoid,
            CancellationToken ct, out long iterationCount, out long stateCount)
        {
            var stateSpace = partition.StateSpace;
            var n = stateSpace.StateCount;
            var first = partition.StateOffset;
            var end = first + partition.StateCount;
            iterationCount = 0;
            var anyChange = false;
            using (stateSpace.GetStates(out var states))
            using (stateSpace.GetTransitions(out var transitions))
            using (stateSpace.GetBranches(out var branches))
            {
                bool outerChanged;
                do
                {
                    ct.ThrowIfCancellationRequested();
                    iterationCount++;
                    // rp := least set of target states and states in s1 with a transition that
                    // stays in s1 and has a branch into rp.
                    for (long s = 0; s < n; s++) rp[s] = target[s];
                    bool changed;
                    do
                    {
                        changed = false;
                        for (long s = 0; s < n; s++)
                        {
                            if (rp[s] || !s1[s] || (avoid != null && avoid[s])) continue;
                            for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                            {
                                bool stays = true, hit = false;
                                for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                                {
                                    stays &= s1[branches[b].TargetStateIndex];
                                    hit |= rp[branches[b].TargetStateIndex];
                                }
                                if (stays && hit) { rp[s] = true; changed = true; break; }
                            }
                        }
                    } while (changed);
                    outerChanged = false;
                    for (long s = 0; s < n; s++)
                    {
                        if (s1[s] && !rp[s])
                        {
                            s1[s] = false;
                            outerChanged = true;
                            if (s >= first && s < end) anyChange = true;
                        }
                    }
                } while (outerChanged);
            }
            stateCount = s1.OnesCount(first, partition.StateCount);
            return anyChange;
        }
    }
}
