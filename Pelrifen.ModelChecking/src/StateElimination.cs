/*
 * Turns a state space into a reduced Markov model by state elimination, then writes that model out
 * as a new state space with a lower and an upper start value for each state. Convert builds the
 * graph and runs EliminateStates over it. It then walks the surviving states breadth-first from
 * the initial state twice: once to number them and count transitions and branches, and once to
 * write them into storage sized by those counts. EliminateStates handles states cheapest first,
 * ranked by outgoing times incoming transition count, each through EliminateState. EliminateState
 * first renormalizes self-loops in RedistributeLoopProbabilities, then splices the state's
 * outgoing choices into each predecessor transition.
 */
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// State-Elimination Graph Builder
    /// </summary>
    internal static partial class StateElimination
    {
        /// <summary>
        /// Creates a new graph of a Markov model extracted from a state space.
        /// </summary>
        public static Result Convert(StateSpace.StateSpace stateSpace, string avoidStatesKey, string targetStatesKey, int boundReward, string statusFormatString, OperationState operationState)
        {
            // Splits the operation into the four child steps whose statuses are set below; each is
            // completed in order.
            var childOperations = operationState.Bind(2, 15, 1, 2);
            childOperations[0].Status = String.Format(statusFormatString, "creating graph");
            childOperations[1].Status = String.Format(statusFormatString, "enqueueing");
            childOperations[2].Status = String.Format(statusFormatString, "reachability");
            childOperations[3].Status = String.Format(statusFormatString, "compaction");
            // Declared outside the try so the finally block can dispose a partly built output if
            // any step throws. It is set to null once handed to the Result.
            StateSpace.StateSpace zipStateSpace = null;
            try
            {
                int originalStateCount;
                GraphState[] originalStates;
                {
                    originalStateCount = GetConvertedGraph(stateSpace, avoidStatesKey, targetStatesKey, boundReward, out originalStates, out var keepAsRoot);
                    // Roots sit at slot ~Index in originalStates; for example, Index -3 maps to
                    // slot 2. Together with the initial state in slot 0, they keep their outgoing
                    // transitions during elimination.
                    var keepTransitions = new HashSet<GraphState>(keepAsRoot.Select(s => originalStates[~s.Index]));
                    keepTransitions.Add(originalStates[0]);
                    {
                        var cancellationToken = operationState.CancellationToken;
                        cancellationToken.ThrowIfCancellationRequested();
                        childOperations[0].Progress = 1f;
                        childOperations[0].MarkCompleted();
                    }


                    // After this call, originalStates holds entries only for kept states, because
                    // EliminateStates nulls out all the others.
                    EliminateStates(originalStates, originalStateCount, tr => keepTransitions.Contains(tr), String.Format(statusFormatString, "{0} remaining"), childOperations[1]);
                }

                long newStateCount = 0;
                long newTransitionCount = 0;
                long branchCount = 0;
                {
                    // Counting pass: breadth-first from the initial state, assigning NewIndex in
                    // visit order. Each branch to a state with negative Index leads to a kept
                    // state and needs its own output branch. Per transition, all branches to
                    // target states collapse into one branch, and all remaining branches collapse
                    // into one branch to the return sink.
                    var queue = new Queue<GraphState>();
                    queue.Enqueue(originalStates[0]);
                    while (queue.Count != 0)
                    {
                        var state = queue.Dequeue();
                        // A state can be enqueued several times; only its first dequeue numbers
                        // it.
                        if (state.NewIndex == -1)
                        {
                            state.NewIndex = newStateCount++;
                            // Target and avoid states become absorbing: one self-loop transition
                            // with one branch.
                            if (state.IsAvoid || state.IsTarget)
                            {
                                newTransitionCount++;
                                branchCount++;
                            }
                            else
                            {
                                foreach (var t in state.Transitions)
                                {
                                    newTransitionCount++;
                                    double toReturn = 0, toTarget = 0, toNew = 0;
                                    foreach (var b in t.Branches)
                                    {
                                        if (b.Target.Index < 0)
                                        {
                                            toNew += b.Probability;
                                            queue.Enqueue(originalStates[~b.Target.Index]);
                                            branchCount++;
                                        }
                                        else if (b.Target.IsTarget)
                                        {
                                            toTarget += b.Probability;
                                        }
                                        else
                                        {
                                            toReturn += b.Probability;
                                        }
                                    }
                                    if (toReturn > 0) branchCount++;
                                    if (toTarget > 0) branchCount++;
                                }
                            }
                        }
                    }
                }
                newStateCount += 2; // for return and target
                newTransitionCount += 2; // for return and target
                branchCount += 2; // for return and target

                {
                    var cancellationToken = operationState.CancellationToken;
                    cancellationToken.ThrowIfCancellationRequested();
                    childOperations[2].Progress = 1f;
                    childOperations[2].MarkCompleted();
                }

                // The two sinks take the last two indices; for example, with 5 reachable states
                // they are 5 and 6.
                long returnStateIndex = newStateCount - 2;
                long targetStateIndex = newStateCount - 1;

                var minInitialValuesKey = "MinInitialValues";
                var maxInitialValuesKey = "MaxInitialValues";

                // Allocates exactly the counted states, transitions and branches. The writing pass
                // below must produce the same numbers in the same order.
                zipStateSpace = new StateSpace.StateSpace(stateSpace.Folder, "eliminated", newStateCount, false, stateSpace.AtomicPropositionCount, newTransitionCount, branchCount);
                unsafe
                {
                    // The output keeps only the number of atomic propositions from the source, and
                    // each one is zeroed here.
                    for (int i = 0; i < stateSpace.AtomicPropositionCount; i++)
                    {
                        zipStateSpace.ZeroAtomicProposition(i);
                    }

                    zipStateSpace.AllocateData<double>(minInitialValuesKey, newStateCount);
                    zipStateSpace.AllocateData<double>(maxInitialValuesKey, newStateCount);
                    using (zipStateSpace.GetStates(out var zipStates))
                    using (zipStateSpace.GetTransitions(out var zipTransitions))
                    using (zipStateSpace.GetBranches(out var zipBranches))
                    using (zipStateSpace.GetDoubleProbabilities(out var zipDoubleProbabilities))
                    using (zipStateSpace.GetData<double>(minInitialValuesKey, out var minInitialValues))
                    using (zipStateSpace.GetData<double>(maxInitialValuesKey, out var maxInitialValues))
                    {
                        // count1 counts the transitions written for the current state, and count2
                        // the branches written for the current transition. They are offsets from
                        // outTransitionIndex and outBranchIndex.
                        long outStateIndex = 0;
                        long outTransitionIndex = 0;
                        long outBranchIndex = 0;
                        int count1 = 0;
                        int count2 = 0;
                        // Writing pass: repeats the counting pass's traversal over the same
                        // unchanged sets and lists. States therefore come out in the same order,
                        // and outStateIndex equals each state's NewIndex, which the branch targets
                        // written below rely on.
                        var queue = new Queue<GraphState>();
                        queue.Enqueue(originalStates[0]);
                        while (queue.Count != 0)
                        {
                            var state = queue.Dequeue();
                            if (!state.IsDone)
                            {
                                state.IsDone = true;
                                if (state.IsTarget || state.IsAvoid)
                                {
                                    // Absorbing states start at 1 for targets and 0 for avoid
                                    // states. Their self-loop points at the state's own output
                                    // index.
                                    minInitialValues[outStateIndex] = state.IsTarget ? 1 : 0;
                                    maxInitialValues[outStateIndex] = state.IsTarget ? 1 : 0;
                                    zipBranches[outBranchIndex] = new Branch(outStateIndex); /* self-loop with probability = 1 */
                                    zipDoubleProbabilities[outBranchIndex++] = 1;
                                    zipTransitions[outTransitionIndex + count1] = (Transition)(outBranchIndex - 1);
                                    count1++;
                                }
                                else
                                {
                                    // Starting min at 1 and max at 0 lets the first transition set
                                    // both bounds; a state without transitions keeps min 1 and max
                                    // 0.
                                    minInitialValues[outStateIndex] = 1;
                                    maxInitialValues[outStateIndex] = 0;
                                    foreach (var t in state.Transitions)
                                    {
                                        double toReturn = 0, toTarget = 0, toNew = 0;
                                        foreach (var b in t.Branches)
                                        {
                                            // Branches to kept states are written directly, in the
                                            // transition's sorted order, before the return and
                                            // target branches.
                                            if (b.Target.Index < 0)
                                            {
                                                toNew += b.Probability;
                                                var transition = originalStates[~b.Target.Index];
                                                zipBranches[outBranchIndex + count2] = new Branch(transition.NewIndex);
                                                zipDoubleProbabilities[outBranchIndex + count2] = b.Probability;
                                                count2++;
                                                queue.Enqueue(transition);
                                            }
                                            else if (b.Target.IsTarget)
                                            {
                                                toTarget += b.Probability;
                                            }
                                            else
                                            {
                                                toReturn += b.Probability;
                                            }
                                        }

                                        // The bounds are the smallest and largest direct
                                        // probability of reaching the target across the state's
                                        // choices. For example, transitions with 0.3 and 0.7 to
                                        // the target give 0.3 and 0.7.
                                        minInitialValues[outStateIndex] = Math.Min(minInitialValues[outStateIndex], toTarget);
                                        maxInitialValues[outStateIndex] = Math.Max(maxInitialValues[outStateIndex], toTarget);
                                        if (toReturn > 0)
                                        {
                                            zipBranches[outBranchIndex + count2] = new Branch(returnStateIndex);
                                            zipDoubleProbabilities[outBranchIndex + count2] = toReturn;
                                            count2++;
                                        }
                                        if (toTarget > 0)
                                        {
                                            zipBranches[outBranchIndex + count2] = new Branch(targetStateIndex);
                                            zipDoubleProbabilities[outBranchIndex + count2] = toTarget;
                                            count2++;
                                        }

                                        // Each transition entry stores the index of its first
                                        // branch, and the next entry's start marks its end. That
                                        // is why a sentinel follows the last transition.
                                        zipTransitions[outTransitionIndex + count1] = (Transition)outBranchIndex; // branch index
                                        count1++;

                                        outBranchIndex += count2;
                                        count2 = 0;
                                    }
                                }

                                // The outgoing set is no longer needed once written, and IsDone
                                // keeps later dequeues from touching it.
                                state.Kill();
                                // Records the state's transition count and first transition index,
                                // then moves the transition cursor past them.
                                zipStates[outStateIndex++] = new State(count1, outTransitionIndex);
                                outTransitionIndex += count1;
                                count1 = 0;
                            }
                        }

                        // add return state
                        zipBranches[outBranchIndex] = new Branch(returnStateIndex); /* self-loop with probability = 1 */
                        zipDoubleProbabilities[outBranchIndex++] = 1;
                        zipTransitions[outTransitionIndex] = (Transition)(outBranchIndex - 1);
                        // The sinks are written at their fixed indices after all reachable states,
                        // which the traversal filled contiguously from 0.
                        zipStates[returnStateIndex] = new State(1, outTransitionIndex);
                        ++outTransitionIndex;
                        // The return sink has 0 for both bounds and the target sink has 1.
                        minInitialValues[returnStateIndex] = 0;
                        maxInitialValues[returnStateIndex] = 0;

                        // add target state
                        zipBranches[outBranchIndex] = new Branch(targetStateIndex); /* self-loop with probability = 1 */
                        zipDoubleProbabilities[outBranchIndex++] = 1;
                        zipTransitions[outTransitionIndex] = (Transition)(outBranchIndex - 1);
                        zipStates[targetStateIndex] = new State(1, outTransitionIndex);
                        ++outTransitionIndex;
                        minInitialValues[targetStateIndex] = 1;
                        maxInitialValues[targetStateIndex] = 1;

                        // write branches sentinel
                        zipTransitions[outTransitionIndex] = (Transition)outBranchIndex;
                    }
                }
                {
                    var cancellationToken = operationState.CancellationToken;
                    cancellationToken.ThrowIfCancellationRequested();
                    childOperations[3].Progress = 1f;
                    childOperations[3].MarkCompleted();
                }

                // Clearing the local hands ownership to the Result, so the finally block does not
                // dispose the returned space.
                var result = new Result(zipStateSpace, minInitialValuesKey, maxInitialValuesKey);
                zipStateSpace = null;
                return result;
            }
            finally
            {
                // Runs on both success and failure: it disposes an unfinished output and completes
                // the parent operation.
                zipStateSpace?.Dispose();
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Owns the eliminated state space, together with the data keys under which the lower and
        /// upper start values are stored.
        /// </summary>
        public sealed class Result : IDisposable
        {
            public StateSpace.StateSpace StateSpace;
            public string MinInitialValuesKey;
            public string MaxInitialValuesKey;
            public Result(StateSpace.StateSpace stateSpace, string minInitialValuesKey, string maxInitialValuesKey)
            {
                if (stateSpace == null)
                {
                    throw new ArgumentNullException(nameof(stateSpace));
                }
                if (minInitialValuesKey == null)
                {
                    throw new ArgumentNullException(nameof(minInitialValuesKey));
                }
                if (maxInitialValuesKey == null)
                {
                    throw new ArgumentNullException(nameof(maxInitialValuesKey));
                }
                StateSpace = stateSpace;
                MinInitialValuesKey = minInitialValuesKey;
                MaxInitialValuesKey = maxInitialValuesKey;
            }

            /// <summary>
            /// Nulls the reference after disposal, so a second call does nothing.
            /// </summary>
            public void Dispose()
            {
                if (StateSpace != null)
                {
                    StateSpace.Dispose();
                }
                StateSpace = null;
            }
        }

        /// <summary>
        /// Processes every non-null state in originalStates, roots included. keepAsRoot only
        /// decides whether a state keeps its outgoing transitions afterwards.
        /// </summary>
        public static void EliminateStates(GraphState[] originalStates, long originalStateCount, Predicate<GraphState> keepAsRoot, string statusFormatString, OperationState operationState)
        {
            try
            {
                var pQueue = new FastPriorityQueue<GraphState>(originalStateCount);
                for (long i = originalStates.Length - 1; i >= 0; --i)
                {
                    if (originalStates[i] == null)
                    {
                        continue;
                    }
                    // The priority, outgoing times incoming count, estimates how many transitions
                    // eliminating the state produces. For example, 3 outgoing and 4 incoming give
                    // 12, so cheaper states go first.
                    pQueue.Enqueue(originalStates[i], originalStates[i].Transitions.Count * originalStates[i].IncomingTransitions.Count);
                    // mark as removed for more efficient check on adjacent states
                    if (!keepAsRoot(originalStates[i]))
                    {
                        originalStates[i] = null;
                    }
                }

                // total fixes the denominator for the progress callback. The status shows the
                // remaining count, including the state being processed.
                var total = pQueue.Count;

                using (operationState?.SetStatusCallback(() => String.Format(statusFormatString, Status.ShortenNumber(pQueue.Count + 1))))
                using (operationState?.SetProgressCallback(() => (total - pQueue.Count) / (float)total))
                {
                    while (pQueue.Count != 0)
                    {
                        if (operationState != null) operationState.CancellationToken.ThrowIfCancellationRequested();

                        var state = pQueue.Dequeue();
                        // Recomputes the priority of predecessors whose transitions changed.
                        // States already processed have a null incoming set after Trim and are
                        // skipped, as are states no longer queued or whose priority is unchanged.
                        EliminateState(state, !keepAsRoot(state), s =>
                        {
                            if (s.IncomingTransitions != null && s.Transitions.Count * s.IncomingTransitions.Count != s.Priority && pQueue.Contains(s))
                            {
                                pQueue.UpdatePriority(s, s.Transitions.Count * s.IncomingTransitions.Count);
                            }
                        });
                    }
                }
                if (operationState != null) operationState.Progress = 1f;
            }
            finally
            {
                operationState?.MarkCompleted();
            }
        }

        /// <summary>
        /// Rewrites each transition of the state so it no longer loops back, renormalizing the
        /// probability of leaving to 1 over the other targets. For example, {self 0.5, A 0.25, B
        /// 0.25} becomes {A 0.5, B 0.5}. A transition whose branches all point to the state (sum 0)
        /// is kept unchanged.
        /// </summary>
        private static void RedistributeLoopProbabilities(GraphState self)
        {
            // Redistribute self-loop probabilities

            var transitions = new List<GraphTransition>();
            foreach (var t in self.Transitions)
            {
                double sum = 0;
                foreach (var b in t.Branches)
                {
                    if (b.Target != self)
                    {
                        sum += b.Probability;
                    }
                }
                if (sum == 0)
                {
                    transitions.Add(t);
                }
                else
                {
                    var nt = new GraphTransition(t.Branches.Count);
                    transitions.Add(nt);
                    foreach (var b in t.Branches)
                    {
                        if (b.Target != self)
                        {
                            var p = b.Probability / sum;
                            nt.Add(new GraphBranch(p, b.Target));
                        }
                    }
                }
            }

            // Clearing and re-adding keeps the targets' incoming sets consistent, and the set
            // merges transitions that have become equal by branches.
            self.ClearTransitions();
            foreach (var t in transitions)
            {
                self.AddTransition(t);
            }
        }

        /// <summary>
        /// Removes self as an intermediate step. For each of self's transitions, every predecessor
        /// transition entering self is replaced by one that goes straight to self's successors,
        /// with the probabilities multiplied through.
        /// </summary>
        internal static void EliminateState(GraphState self, bool removeOutgoingTransitions, Action<GraphState> onStateChanged = null)
        {
            RedistributeLoopProbabilities(self);

            var hasLoop = false;
            // Keep the incoming set; trimming detaches it from the state
            var incomings = self.IncomingTransitions;
            // Trim must come before the loops below; otherwise RemoveTransition on a predecessor
            // would remove entries from the very set being enumerated.
            self.Trim();
            // Replace each transition (without branches to self) by a set of transitions
            foreach (var t in incomings)
            {
                if (t.State == self)
                {
                    // Keep self-loop
                    hasLoop = true;
                    continue;
                }
                var origin = t.State;
                // Detaches t from its origin and from every target's incoming set. The origin is
                // then restored on t because the next loop still needs it.
                origin.RemoveTransition(t);
                t.State = origin; // reset
            }
            foreach (var t in incomings)
            {
                if (t.State == self)
                {
                    continue;
                }
                var origin = t.State;
                // p is the probability of entering self through t: after an earlier substitution
                // t may hold several branches into self (GraphTransition.Add merges only equal
                // ones), so they are summed.
                var p = t.Branches.Where(br => br.Target == self).Sum(br => br.Probability);
                // Example: t = {self 0.6, A 0.4} with self's transitions {B 1.0} and {C 0.5, D
                // 0.5} gives the origin {A 0.4, B 0.6} and {A 0.4, C 0.3, D 0.3}. If self has no
                // transitions, t is dropped with no replacement.
                foreach (var t2 in self.Transitions)
                {
                    var t3 = new GraphTransition(t.Branches.Count + t2.Branches.Count - 1);
                    foreach (var br in t.Branches)
                    {
                        if (br.Target != self)
                        {
                            t3.Add(br);
                        }
                    }
                    foreach (var br in t2.Branches)
                    {
                        t3.Add(new GraphBranch(p * br.Probability, br.Target));
                    }
                    // AddTransition registers t3 on its targets, or drops it if the origin already
                    // has a transition with equal branches.
                    origin.AddTransition(t3);
                }
            }
            // Notifies each origin, possibly more than once. Self-loop transitions report self,
            // and its trimmed incoming set makes the callback in EliminateStates skip it.
            foreach (var t in incomings)
            {
                onStateChanged?.Invoke(t.State);
            }
            // Without a loop, a removed state keeps no transitions; with one, it becomes absorbing
            // with a single probability-1 self-loop.
            if (removeOutgoingTransitions)
            {
                self.ClearTransitions();
                if (hasLoop)
                {
                    self.AddTransition(new GraphTransition() { new GraphBranch(1.0d, self) });
                }
            }
        }
    }
}
