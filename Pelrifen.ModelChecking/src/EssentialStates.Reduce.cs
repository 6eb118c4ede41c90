/*
 * Shrinks a state space for model checking in two calls that must run in this order. The first
 * marks in a bitmap the states that must stay, breaking every cycle so that the unmarked states
 * form an acyclic graph, each unmarked state having one transition. The second reads that bitmap,
 * keeps the marked states in their order and folds each chain of unmarked states into direct
 * branches with multiplied probabilities and accumulated expected rewards. Both read the task's
 * configuration, report counts to the optional data set and store counts in the configuration, and
 * both mark the operation completed however they end.
 */
using System.Globalization;

using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking;

public static partial class EssentialStates
{
    /// <summary>
    /// Marks the essential states in a bitmap stored under
    /// <see cref="EssentialStatesConfiguration.EssentialStatesKey" />: the initial state 0, target
    /// and avoid states, states without exactly one transition (nondeterministic or deadlocked),
    /// Markovian states (with an exit rate), states whose transition carries a bound reward, and
    /// one state of every cycle (each target of a back edge of a depth-first search), and for
    /// long-run averages in discrete time every state. All other
    /// states are passed through deterministically and can be eliminated. Returns false only
    /// when the state space is too large.
    /// </summary>
    public static unsafe bool ComputeEssentialStates(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
    {
        try
        {
            operationState.Status = string.Format(statusFormat, Action);
            var config = task.GetEssentialStates();
            long n = stateSpace.StateCount;
            // The limit keeps every state index below int.MaxValue. Larger spaces are reported
            // through the optional handler and rejected with false before any bitmap is allocated.
            if (n > int.MaxValue - 1)
            {
                leh?.Invoke(string.Empty, "Essential states reduction is not supported for state spaces with more than " + (int.MaxValue - 1).ToString(CultureInfo.InvariantCulture) + " states.", Severity.Error);
                return false;
            }

            // The bitmap has to exist under its key before GetBitmap below can open it; the first
            // loop then writes every one of its bits.
            stateSpace.AllocateBitmap(config.EssentialStatesKey, n, true);
            // Declared outside the using block so the count is still available after the bitmap is
            // released.
            long essentialCount = 0;
            // Stays null when no bound reward index is configured (-1), which switches off the
            // reward test below.
            double* boundRewards = null;
            using (stateSpace.GetStates(out State* states))
            using (stateSpace.GetExitRates(out double* exitRates))
            using (stateSpace.GetTransitions(out Transition* transitions))
            using (stateSpace.GetBranches(out Branch* branches))
            using (config.BoundRewardIndex != -1 ? stateSpace.GetRewardValues(config.BoundRewardIndex, out boundRewards) : default(Disposer))
            using (stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet target))
            using (stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet avoid))
            using (stateSpace.GetBitmap(config.EssentialStatesKey, out UnsafeBitSet essential))
            {
                // Long-run averages (the only tasks without target states) count steps in
                // discrete-time models, so no state may be passed through there.
                bool everyStepCounts = task.TargetStatesKey == null && !stateSpace.HasExitRates;
                for (long s = 0; s < n; s++)
                {
                    // Keeping state 0 keeps the initial state at new index 0 after reduction. A
                    // state with zero or several transitions cannot be replaced by a single
                    // distribution. A NaN exit rate means the state is not Markovian.
                    bool isEssential = s == 0 || everyStepCounts
                        || (target != null && target[s])
                        || (avoid != null && avoid[s])
                        || states[s].TransitionCount != 1
                        || (exitRates != null && !double.IsNaN(exitRates[s]));
                    // Only states with exactly one transition get here, because all others are
                    // already essential. One nonzero bound reward on any branch of that transition
                    // is enough: branch rewards 0 and 2 make the state essential.
                    if (!isEssential && boundRewards != null)
                    {
                        long t = states[s].TransitionIndex;
                        for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                            if (boundRewards[b] != 0) isEssential = true;
                    }
                    essential[s] = isEssential;
                }
                // Cancellation is checked once for the whole marking loop, then once per search
                // root below.
                operationState.CancellationToken.ThrowIfCancellationRequested();

                // Break every cycle: iterative depth-first search over all branches; the target of
                // each back edge (a state still on the search path) becomes essential.
                var visited = new bool[n];
                // onPath marks the states of the open frames. visited stays set, so each state is
                // expanded only once across all roots.
                var onPath = new bool[n];
                // A frame holds a state, the next branch to inspect and the end of its branches.
                // The branches of all transitions of one state are contiguous, so a single range
                // covers every transition.
                var path = new Stack<(long State, long Branch, long BranchEnd)>();
                // Every unvisited state starts a search, not just state 0, so cycles among states
                // unreachable from the initial state are broken too.
                for (long root = 0; root < n; root++)
                {
                    if (visited[root]) continue;
                    operationState.CancellationToken.ThrowIfCancellationRequested();
                    visited[root] = onPath[root] = true;
                    path.Push((root, BranchStart(root), BranchEnd(root)));
                    while (path.Count > 0)
                    {
                        // Popping a frame resumes its state at the branch where it left off.
                        var (v, b, bEnd) = path.Pop();
                        bool descended = false;
                        while (b < bEnd)
                        {
                            long w = branches[b].TargetStateIndex;
                            b++;
                            // A branch to a state on the path closes a cycle; a self-loop counts,
                            // since then w equals v. Every cycle of a directed graph contains a
                            // back edge of any depth-first search, so marking these targets leaves
                            // no cycle among the non-essential states, which Resolve relies on.
                            // Branches to finished states need nothing: every cycle through them
                            // already had its back edge found.
                            if (onPath[w])
                            {
                                essential[w] = true;
                            }
                            else if (!visited[w])
                            {
                                // The parent frame is saved with b already past this branch,
                                // beneath the child, so the child runs first and the parent later
                                // continues with its next branch.
                                path.Push((v, b, bEnd));
                                visited[w] = onPath[w] = true;
                                path.Push((w, BranchStart(w), BranchEnd(w)));
                                descended = true;
                                break;
                            }
                        }
                        // A state that descended stays on the path; it leaves only after its last
                        // branch has been inspected.
                        if (!descended) onPath[v] = false;
                    }
                }

                // These local functions capture the pointers of the enclosing using block.
                // BranchEnd reads the entry after the state's last transition, which relies on the
                // transition array ending with the total branch count, as both builders write it.
                // For a state without transitions, start equals end and the search loop does
                // nothing.
                long BranchStart(long s) => transitions[states[s].TransitionIndex].BranchIndex;
                long BranchEnd(long s) => transitions[states[s].TransitionIndex + states[s].TransitionCount].BranchIndex;

                // Counted over all n states while the bitmap is still open.
                essentialCount = essential.OnesCount(0, n);
            }

            // The count is stored on the task's configuration, next to the data set entry.
            config.EssentialStateCount = essentialCount;
            dataSet?.AddResult(new AnalysisResult("Essential states", essentialCount), AnalysisDataSet.Position.Append);
            operationState.Progress = 1;
            return true;
        }
        finally
        {
            // Runs on the early return and on cancellation or exceptions as well.
            operationState.MarkCompleted();
        }
    }

    /// <summary>
    /// Builds a new state space holding only the essential states, in their original order (so
    /// the initial state stays state 0). Each branch to a non-essential state is replaced by
    /// branches to the essential states reached through the chain of non-essential states, with
    /// the product probabilities; every reward of such a branch becomes its own reward plus the
    /// expected reward accumulated on the way. Target, avoid and precomputed bitmaps are carried over
    /// under the same keys. Returns the input unchanged for rational-valued state spaces.
    /// </summary>
    public static unsafe StateSpace.StateSpace ReduceToEssentialStates(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
    {
        try
        {
            operationState.Status = string.Format(statusFormat, Action + " (reducing)");
            var config = task.GetEssentialStates();
            // Only double probabilities are read below, so rational-valued spaces are returned as
            // they are, with an informational message rather than an error.
            if (stateSpace.UseRationalValues)
            {
                leh?.Invoke(string.Empty, "Essential states reduction is not available for rational-valued state spaces; the state space is not reduced.", Severity.Information);
                return stateSpace;
            }

            long n = stateSpace.StateCount;
            int rewardCount = stateSpace.RewardCount;
            // The same keys that end-component collapsing carries, so target, avoid and
            // precomputation bitmaps survive either reduction.
            var bitmapKeys = EndComponents.GetCarriedBitmapKeys(task);
            StateSpace.StateSpace result;

            // Precondition: ComputeEssentialStates must already have filled the essential bitmap
            // for this same state space.
            using (stateSpace.GetStates(out State* states))
            using (stateSpace.GetExitRates(out double* exitRates))
            using (stateSpace.GetTransitions(out Transition* transitions))
            using (stateSpace.GetBranches(out Branch* branches))
            using (stateSpace.GetDoubleProbabilities(out double* probabilities))
            using (stateSpace.GetRewardValues(out double*[] rewardValues))
            using (EndComponents.GetBitmaps(stateSpace, bitmapKeys, out UnsafeBitSet[] bitmaps))
            using (stateSpace.GetBitmap(config.EssentialStatesKey, out UnsafeBitSet essential))
            {
                // New index of each essential state.
                var newIndex = new long[n];
                long newStateCount = 0;
                // Example: with states 0, 2 and 5 essential out of 6, newIndex becomes 0, -1, 1,
                // -1, -1, 2. State 0 is always essential, so it keeps index 0.
                for (long s = 0; s < n; s++)
                    newIndex[s] = essential[s] ? newStateCount++ : -1;

                // For each non-essential state: the distribution over essential states reached
                // through non-essential states, and the expected reward per reward index on the
                // way. The non-essential states form an acyclic graph, each with one transition.
                var reach = new Dictionary<long, (Dictionary<long, double> Distribution, double[] Rewards)>();
                // Resolve uses this explicit stack instead of recursion. Each result goes into
                // reach once and is shared by both passes.
                var pending = new Stack<long>();
                (Dictionary<long, double> Distribution, double[] Rewards) Resolve(long u)
                {
                    // Already resolved, either earlier in this call or by a previous call.
                    if (reach.TryGetValue(u, out var known)) return known;
                    pending.Push(u);
                    while (pending.Count > 0)
                    {
                        // Peek, not Pop: x stays on the stack until all its non-essential
                        // successors are resolved.
                        long x = pending.Peek();
                        // A state can be pushed by several predecessors before it is resolved;
                        // later copies find it done and are dropped.
                        if (reach.ContainsKey(x)) { pending.Pop(); continue; }
                        // Non-essential states have exactly one transition, so the first one is
                        // the whole behaviour.
                        long t = states[x].TransitionIndex;
                        bool ready = true;
                        for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                        {
                            long v = branches[b].TargetStateIndex;
                            // This ends only because the non-essential states are acyclic; the
                            // cycle breaking above guarantees that.
                            if (!essential[v] && !reach.ContainsKey(v)) { pending.Push(v); ready = false; }
                        }
                        // x stays below its pushed successors and is revisited once they are done.
                        if (!ready) continue;
                        var distribution = new Dictionary<long, double>();
                        var rewards = new double[rewardCount];
                        for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                        {
                            long v = branches[b].TargetStateIndex;
                            double p = probabilities[b];
                            // Each branch's own reward is weighted by its probability, whether it
                            // leads to an essential state or not.
                            for (int r = 0; r < rewardCount; r++) rewards[r] += p * rewardValues[r][b];
                            if (essential[v])
                            {
                                // Several branches reaching the same essential state add up to one
                                // entry.
                                distribution[v] = distribution.GetValueOrDefault(v) + p;
                            }
                            else
                            {
                                // Example: x goes with 0.5 to essential A (reward 1) and with 0.5
                                // to y (reward 0), and y goes with 1.0 to A (reward 2). Then
                                // reach[y] is ({A: 1}, [2]), and x gets {A: 0.5 + 0.5·1 = 1} and
                                // reward 0.5·1 + 0.5·0 + 0.5·2 = 1.5.
                                var next = reach[v];
                                foreach (var entry in next.Distribution)
                                    distribution[entry.Key] = distribution.GetValueOrDefault(entry.Key) + p * entry.Value;
                                for (int r = 0; r < rewardCount; r++) rewards[r] += p * next.Rewards[r];
                            }
                        }
                        reach[x] = (distribution, rewards);
                        pending.Pop();
                    }
                    return reach[u];
                }

                // Pass 1: count transitions and branches.
                long newTransitionCount = 0, newBranchCount = 0;
                // Pass 1 only counts. Essential states keep all their transitions; only branches
                // to non-essential states can multiply.
                for (long s = 0; s < n; s++)
                {
                    if (!essential[s]) continue;
                    newTransitionCount += states[s].TransitionCount;
                    for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                    {
                        for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                        {
                            long v = branches[b].TargetStateIndex;
                            // Resolve fills the memo here, so pass 2 finds every result ready. A
                            // branch into a chain becomes one branch per essential state of its
                            // distribution: {A: 0.5, B: 0.5} gives two. Branches of one transition
                            // that reach the same state are not merged.
                            newBranchCount += essential[v] ? 1 : Resolve(v).Distribution.Count;
                        }
                    }
                    operationState.CancellationToken.ThrowIfCancellationRequested();
                }

                // The new space always uses double values, matching the early return for rational
                // ones; the reward count and exit-rate presence stay the same.
                result = new StateSpace.StateSpace(stateSpace.Folder, "essential states", newStateCount, stateSpace.HasExitRates, newTransitionCount, newBranchCount, rewardCount, false);
                // If anything fails, cancellation included, the partly built space is disposed
                // before rethrowing.
                try
                {
                    // The bitmaps must exist before GetBitmaps can open them on the new space.
                    foreach (var key in bitmapKeys) result.AllocateBitmap(key, newStateCount, true);

                    using (result.GetStates(out State* newStates))
                    using (result.GetExitRates(out double* newExitRates))
                    using (result.GetTransitions(out Transition* newTransitions))
                    using (result.GetBranches(out Branch* newBranches))
                    using (result.GetDoubleProbabilities(out double* newProbabilities))
                    using (result.GetRewardValues(out double*[] newRewardValues))
                    using (EndComponents.GetBitmaps(result, bitmapKeys, out UnsafeBitSet[] newBitmaps))
                    {
                        // Pass 2: copy.
                        long nt = 0, nb = 0;
                        // Walking states in their original order writes them in newIndex order, so
                        // ns equals the number of essential states copied so far. nt and nb are
                        // the write cursors.
                        for (long s = 0; s < n; s++)
                        {
                            if (!essential[s]) continue;
                            long ns = newIndex[s];
                            newStates[ns] = new State(states[s].TransitionCount, nt);
                            if (newExitRates != null) newExitRates[ns] = exitRates[s];
                            // Bits of non-essential states are dropped. Target and avoid states
                            // are always essential, so those two bitmaps lose nothing.
                            for (int k = 0; k < newBitmaps.Length; k++) newBitmaps[k][ns] = bitmaps[k][s];
                            for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                            {
                                // Every transition of an essential state is kept; only its
                                // branches can change.
                                newTransitions[nt++] = nb;
                                for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                                {
                                    long v = branches[b].TargetStateIndex;
                                    if (essential[v])
                                    {
                                        newBranches[nb] = new Branch(newIndex[v]);
                                        newProbabilities[nb] = probabilities[b];
                                        for (int r = 0; r < rewardCount; r++) newRewardValues[r][nb] = rewardValues[r][b];
                                        nb++;
                                    }
                                    else
                                    {
                                        var (distribution, rewards) = Resolve(v);
                                        foreach (var entry in distribution)
                                        {
                                            newBranches[nb] = new Branch(newIndex[entry.Key]);
                                            // Split probabilities multiply: a branch of 0.4 into a
                                            // chain reaching A with 0.25 gives 0.1.
                                            newProbabilities[nb] = probabilities[b] * entry.Value;
                                            // Every split branch gets the branch's own reward plus
                                            // the whole expected reward of the chain. An own
                                            // reward of 1 and a chain reward of 1.5 give 2.5 on
                                            // each split branch.
                                            for (int r = 0; r < rewardCount; r++) newRewardValues[r][nb] = rewardValues[r][b] + rewards[r];
                                            nb++;
                                        }
                                    }
                                }
                            }
                            operationState.CancellationToken.ThrowIfCancellationRequested();
                        }
                        // The closing entry holds the total branch count and ends the last
                        // transition's branch range.
                        newTransitions[nt] = nb;
                    }
                }
                catch
                {
                    result.Dispose();
                    throw;
                }
            }

            // The remaining counts are stored on the configuration as well as reported.
            config.RemainingTransitionCount = result.TransitionCount;
            config.RemainingBranchCount = result.BranchCount;
            if (dataSet != null)
            {
                dataSet.AddResult(new AnalysisResult("States after reduction", result.StateCount), AnalysisDataSet.Position.Append);
                dataSet.AddResult(new AnalysisResult("Transitions after reduction", result.TransitionCount), AnalysisDataSet.Position.Append);
                dataSet.AddResult(new AnalysisResult("Branches after reduction", result.BranchCount), AnalysisDataSet.Position.Append);
            }
            // Progress is set only on success; the finally block marks completion in every case.
            operationState.Progress = 1;
            return result;
        }
        finally
        {
            operationState.MarkCompleted();
        }
    }
}
