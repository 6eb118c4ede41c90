/*
 * Reduces a state space to one holding originalStates[0] and the states reached from it through
 * branches whose target Index is negative. Convert builds a GraphState graph and calls
 * EliminateStates, which bypasses states one at a time in priority order through EliminateState.
 * Convert then walks the surviving graph twice from originalStates[0]: first to count states,
 * transitions and branches, then to write them into a preallocated StateSpace with per-state lower
 * and upper bounds. Branches to states with non-negative Index are merged into one branch to an
 * artificial true state for target states and one to a false state for all others.
 */
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.ModelChecking
{
    internal static partial class StateElimination
    {
        public static Result Convert(StateSpace.StateSpace stateSpace, string avoidStatesKey, string targetStatesKey, int boundReward, string statusFormatString, OperationState operationState)
        {
             // Sets up four sub-operations weighted 2, 15, 1 and 2. EliminateStates receives
             // states[1] and completes it itself.
             var states = operationState.Bind(new[] {
                 2f,    // Step 1
                15f,    // Step 2
                 1f,    // Step 3
                 2f     // Step 4
             });

            states[0].Status = string.Format(statusFormatString, "creating graph");
            states[1].Status = string.Format(statusFormatString, "enqueueing");
            states[2].Status = string.Format(statusFormatString, "reachability");
            states[3].Status = string.Format(statusFormatString, "compaction");
            try
            {
                // Step 1: Build a directed graph composed of a selection of states from
                // the original state space and a simpler structure for transitions, that
                // only marks for target states.

                var originalStateCount = GetConvertedGraph(stateSpace, avoidStatesKey, targetStatesKey, boundReward, out var originalStates, out var rootStates, 0, false, null);
                // Step 1: END

                var keepTransitions = new HashSet<GraphState>(
                    from s in rootStates
                    select originalStates[~s.Index]
                );
                // Root states carry a negative Index and map to originalStates[~Index], so -3 maps
                // to 2. originalStates[0] is kept as well because both traversals below start
                // there.
                keepTransitions.Add(originalStates[0]);

                operationState.CancellationToken.ThrowIfCancellationRequested();

                states[0].Progress = 1;
                states[0].MarkCompleted();


                // Step 2: Iterate over all states starting from the initial state and
                // convert the loops to a transition to that state.

                EliminateStates(originalStates, originalStateCount, keepAsRoot: tr => keepTransitions.Contains(tr), string.Format(statusFormatString, "{0} remaining"), operationState:states[1]);

                // Step 2: END


                // This step enumerates the possible converged automaton and counts
                // the resulting states and transitions such that the final automaton
                // can be preallocated.

                var newStateCount = 0L;
                var newTransitionCount = 0L;
                var newBranchCount = 0L;

                var queue = new Queue<GraphState>();
                queue.Enqueue(originalStates[0]);
                while (queue.Count != 0)
                {
                    var state = queue.Dequeue();
                    // A state may be enqueued many times, but this check handles each one once and
                    // numbers states in the order they are first dequeued.
                    if (state.NewIndex == -1)
                    {
                        state.NewIndex = newStateCount++;

                        // Target and avoid states become absorbing, with one self-loop transition
                        // holding one branch, and their successors are not explored.
                        if (state.IsAvoid || state.IsTarget)
                        {
                            newTransitionCount += 1;
                            newBranchCount += 1;
                            continue;
                        }

                        // Each transition maps to one new transition. It gets one branch per
                        // negative-index target, plus at most one merged branch to the false state
                        // and one to the true state. For example, 0.2 to root R, 0.5 to target T
                        // and 0.3 to other O give three branches.
                        foreach (var transition in state.Transitions)
                        {
                            newTransitionCount += 1;

                            var targetProbabilityTarget = 0.0;
                            var otherProbabilityTarget = 0.0;
                            var targetProbabilityLoop = 0.0;
                            foreach (var branch in transition.Branches)
                            {
                                if (branch.Target.Index >= 0)
                                {
                                    if (branch.Target.IsTarget)
                                    {
                                        targetProbabilityTarget += branch.Probability;
                                    }
                                    else
                                    {
                                        otherProbabilityTarget += branch.Probability;
                                    }
                                }
                                else
                                {
                                    targetProbabilityLoop += branch.Probability;
                                    queue.Enqueue(originalStates[~branch.Target.Index]);
                                    newBranchCount += 1;
                                }
                            }

                            if (otherProbabilityTarget > 0)
                            {
                                newBranchCount += 1;
                            }

                            if (targetProbabilityTarget > 0)
                            {
                                newBranchCount += 1;
                            }
                        }
                    }
                }

                // Two more due to the two artificial states indicating true and false.
                newStateCount += 2;
                newTransitionCount += 2;
                newBranchCount += 2;

                operationState.CancellationToken.ThrowIfCancellationRequested();
                states[2].Progress = 1;
                states[2].MarkCompleted();

                // Step 4: This creates a preallocated flat state space, given the amount
                // of states, transitions and branches.

                var newAtomicPropositionCount = stateSpace.AtomicPropositionCount;
                // The artificial false and true states take the last two indices, after every
                // state numbered by the traversal.
                var stateIndexFalse = newStateCount - 2;
                var stateIndexTrue = newStateCount - 1;
                var convertedStateSpace = new StateSpace.StateSpace(stateSpace.Folder, "eliminated", newStateCount, newAtomicPropositionCount, newTransitionCount, newBranchCount, 0);

                for (int atomicPropositionIndex = 0; atomicPropositionIndex < stateSpace.AtomicPropositionCount; atomicPropositionIndex++)
                {
                    convertedStateSpace.ZeroAtomicProposition(atomicPropositionIndex);
                }
                // Step 4: END

                // Step 5: This assigns all preallocated memory with values.

                convertedStateSpace.AllocateData("MinInitialValues", newStateCount * 8, false);
                // Allocates eight bytes per state in both blocks, one double each, read below
                // through double pointers.
                convertedStateSpace.AllocateData("MaxInitialValues", newStateCount * 8, false);
                unsafe
                {
                    using (convertedStateSpace.GetStates(out var nativeStates))
                    using (convertedStateSpace.GetTransitions(out var nativeTransitions))
                    using (convertedStateSpace.GetBranches(out var nativeBranches))
                    using (convertedStateSpace.GetData("MinInitialValues", out var minInitialData))
                    using (convertedStateSpace.GetData("MaxInitialValues", out var maxInitialData))
                    {
                        var minInitialValues = (double*)minInitialData;
                        var maxInitialValues = (double*)maxInitialData;

                        // These are running write positions into the flat arrays. The local counts
                        // hold how many entries the current state or transition has written past
                        // its start.
                        long newStateIndex = 0, newTransitionIndex = 0, newBranchIndex = 0;

                        int localTransitionCount = 0, localBranchCount = 0;
                        // Runs a second traversal in the same FIFO and set-enumeration order as
                        // the counting pass, using IsDone as the visited flag because NewIndex is
                        // already set. As a result, newStateIndex equals each state's NewIndex.
                        queue.Enqueue(originalStates[0]);
                        while (queue.Count != 0)
                        {
                            var state = queue.Dequeue();
                            if (!state.IsDone)
                            {
                                state.IsDone = true;
                                
                                if (state.IsTarget || state.IsAvoid)
                                {
                                    // For an absorbing state, both bounds are 1 for a target and 0
                                    // for an avoid state, with a single self-loop of probability
                                    // 1.
                                    minInitialValues[newStateIndex] = state.IsTarget ? 1 : 0;
                                    maxInitialValues[newStateIndex] = state.IsTarget ? 1 : 0;
                                    nativeBranches[newBranchIndex] = new Branch(1.0f, newStateIndex);
                                    nativeTransitions[newTransitionIndex + (localTransitionCount++)] = new Transition(1, newBranchIndex++);
                                }
                                else
                                {
                                    // Starting min at 1 and max at 0 lets the per-transition Min
                                    // and Max below yield the smallest and largest direct target
                                    // probability. For example, transitions with 0.3 and 0.7 give
                                    // min 0.3 and max 0.7. A state with no transitions keeps min 1
                                    // and max 0.
                                    minInitialValues[newStateIndex] = 1;
                                    maxInitialValues[newStateIndex] = 0;
                                
                                    foreach (var transition in state.Transitions)
                                    {
                                        var targetProbabilityTarget = 0.0;
                                        var otherProbabilityTarget = 0.0;
                                        var targetProbabilityLoop = 0.0;
                                        foreach (var branch in transition.Branches)
                                        {
                                            if (branch.Target.Index >= 0)
                                            {
                                                if (branch.Target.IsTarget)
                                                {
                                                    targetProbabilityTarget += branch.Probability;
                                                }
                                                else
                                                {
                                                    otherProbabilityTarget += branch.Probability;
                                                }
                                            }
                                            else
                                            {
                                                targetProbabilityLoop += branch.Probability;
                                                var targetState = originalStates[~branch.Target.Index];
                                                // A branch to a surviving state uses the NewIndex
                                                // from the counting pass, even when that state has
                                                // not been written yet.
                                                nativeBranches[newBranchIndex + (localBranchCount++)] = new Branch(branch.Probability, targetState.NewIndex);
                                                queue.Enqueue(targetState);
                                            }
                                        }

                                        minInitialValues[newStateIndex] = Math.Min(minInitialValues[newStateIndex], targetProbabilityTarget);
                                        maxInitialValues[newStateIndex] = Math.Max(maxInitialValues[newStateIndex], targetProbabilityTarget);

                                        // Within a transition, branches are written in this order:
                                        // root branches, then false, then true, matching the
                                        // earlier counts.
                                        if (otherProbabilityTarget > 0)
                                        {
                                            nativeBranches[newBranchIndex + (localBranchCount++)] = new Branch(otherProbabilityTarget, stateIndexFalse);
                                        }

                                        if (targetProbabilityTarget > 0)
                                        {
                                            nativeBranches[newBranchIndex + (localBranchCount++)] = new Branch(targetProbabilityTarget, stateIndexTrue);
                                        }

                                        // localBranchCount is this transition's branch count and
                                        // newBranchIndex its first branch. The cursor then
                                        // advances past them.
                                        nativeTransitions[newTransitionIndex + (localTransitionCount++)] = new Transition(localBranchCount, newBranchIndex);
                                        newBranchIndex += localBranchCount;
                                        localBranchCount = 0;
                                    }
                                }

                                // Outgoing transitions are dropped once written. IsDone keeps
                                // later duplicate dequeues of this state from reading them.
                                state.Kill();
                                nativeStates[newStateIndex++] = new State(localTransitionCount, newTransitionIndex, double.NaN);
                                newTransitionIndex += localTransitionCount;
                                localTransitionCount = 0;
                            }
                        }

                        // The false state is a probability-1 self-loop with bounds 0, and the true
                        // state below mirrors it with bounds 1. Together they account for the two
                        // extra states, transitions and branches added to the counts.
                        nativeBranches[newBranchIndex] = new Branch(1.0f, stateIndexFalse);
                        nativeTransitions[newTransitionIndex] = new Transition(1, newBranchIndex++);
                        nativeStates[stateIndexFalse] = new State(1, newTransitionIndex++, double.NaN);

                        minInitialValues[stateIndexFalse] = 0;
                        maxInitialValues[stateIndexFalse] = 0;
                    
                        nativeBranches[newBranchIndex] = new Branch(1.0, stateIndexTrue);
                        nativeTransitions[newTransitionIndex] = new Transition(1, newBranchIndex++);
                        nativeStates[stateIndexTrue] = new State(1, newTransitionIndex++, double.NaN);

                        minInitialValues[stateIndexTrue] = 1;
                        maxInitialValues[stateIndexTrue] = 1;
                    }
                }

                operationState.CancellationToken.ThrowIfCancellationRequested();

                states[3].Progress = 1;
                states[3].MarkCompleted();

                // Callers read the bounds through these keys, and disposing the Result disposes
                // the state space.
                return new Result(convertedStateSpace, "MinInitialValues", "MaxInitialValues");
                // Step 5: END
            }
            finally
            {
                // Runs on success, cancellation or error, so the bound operation is always marked
                // completed.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Processes every non-null state in originalStates in the order of a priority queue keyed
        /// by outgoing times incoming transition count. States accepted by keepAsRoot keep their
        /// outgoing transitions and their array entries. All others lose their outgoing
        /// transitions, except a possible self-loop, and are nulled in the array.
        /// </summary>
        public static void EliminateStates(GraphState[] originalStates, long originalStateCount, Predicate<GraphState> keepAsRoot, string statusFormatString, OperationState operationState)
        {
            try
            {
                var pQueue = new FastPriorityQueue<GraphState>(originalStateCount);
                for (long i = originalStates.Length - 1; i >= 0; i--)
                {
                    if (originalStates[i] != null)
                    {
                        // For example, 3 outgoing and 2 incoming transitions give priority 6.
                        // Entries are nulled only after enqueuing, so the queue still holds every
                        // state.
                        pQueue.Enqueue(originalStates[i], originalStates[i].Transitions.Count * originalStates[i].IncomingTransitions.Count);

                        if (!keepAsRoot(originalStates[i]))
                        {
                            originalStates[i] = null;
                        }
                    }
                }

                var total = pQueue.Count;
                // The status shows the queue count plus one, which includes the state being
                // eliminated. Progress is the fraction already dequeued.
                using (operationState?.SetStatusCallback(()=> string.Format(statusFormatString, Status.ShortenNumber(pQueue.Count + 1))))
                using (operationState?.SetProgressCallback(()=> (float)(total - pQueue.Count) / total))
                {
                    while (pQueue.Count != 0)
                    {
                        operationState?.CancellationToken.ThrowIfCancellationRequested();

                        var state = pQueue.Dequeue();

                        EliminateState(state, !keepAsRoot(state), s =>
                        {
                            // Predecessors of the eliminated state gain or lose transitions, so
                            // their priority is recomputed. States already trimmed, no longer
                            // queued, or whose priority is unchanged are skipped.
                            if (s.IncomingTransitions != null
                             && s.Transitions.Count * s.IncomingTransitions.Count != s.Priority
                             && pQueue.Contains(s))
                            {
                                pQueue.UpdatePriority(s, s.Transitions.Count * s.IncomingTransitions.Count);
                            }
                        });
                    }
                }

                if (operationState != null)
                {
                    operationState.Progress = 1;
                }
            }
            finally
            {
                // Completes the operation even when cancellation throws inside the loop.
                if (operationState != null)
                {
                    operationState.MarkCompleted();
                }
            }
        }

        /// <summary>
        /// Owns the reduced state space and the data keys of its per-state lower and upper bounds.
        /// </summary>
        public sealed class Result : IDisposable
        {
            public StateSpace.StateSpace StateSpace;
            public string MinInitialValuesKey;
            public string MaxInitialValuesKey;

            public Result(StateSpace.StateSpace stateSpace, string minInitialValuesKey, string maxInitialValuesKey)
            {
                if (stateSpace == null)
                    throw new ArgumentNullException(nameof(stateSpace));
                if (minInitialValuesKey == null)
                    throw new ArgumentNullException(nameof(minInitialValuesKey));
                if (maxInitialValuesKey == null)
                    throw new ArgumentNullException(nameof(maxInitialValuesKey));

                StateSpace = stateSpace;
                MinInitialValuesKey = minInitialValuesKey;
                MaxInitialValuesKey = maxInitialValuesKey;
            }

            /// <summary>
            /// Nulling the field makes a second Dispose call do nothing.
            /// </summary>
            public void Dispose()
            {
                StateSpace?.Dispose();
                StateSpace = null;
            }
        }


        /// <summary>
        /// Removes self-branches by rescaling. Each transition that leaves the state with total
        /// probability p keeps only its other branches, each divided by p, so 0.5 to self, 0.2 to A
        /// and 0.3 to B becomes 0.4 to A and 0.6 to B. Transitions with no other branch, whether
        /// pure self-loops or empty, are kept unchanged.
        /// </summary>
        static void RedistributeLoopProbabilities(GraphState self)
        {
            var newTransitions = new List<GraphTransition>();
            foreach (var transition in self.Transitions)
            {
                var otherProbability = 0.0;
                foreach (var branch in transition.Branches)
                {
                    if (branch.Target != self)
                    {
                        otherProbability += branch.Probability;
                    }
                }

                if (otherProbability == 0)
                {
                    // If this is just a self-loop, we can't eliminate it.
                    newTransitions.Add(transition);
                }
                else
                {
                    var newTransition = new GraphTransition(transition.Branches.Count);
                    newTransitions.Add(newTransition);

                    foreach (var branch in transition.Branches)
                    {
                        if (branch.Target != self)
                        {
                            var newProbability = branch.Probability / otherProbability;
                            newTransition.Add(new GraphBranch(newProbability, branch.Target));
                        }
                    }
                }
            }

            // Clearing and re-adding keeps every target's incoming set in step with the new
            // transitions, and branch-equal results collapse into one.
            self.ClearTransitions();
            foreach (var transition in newTransitions)
            {
                self.AddTransition(transition);
            }
        }
    
        /// <summary>
        /// Bypasses self by replacing each transition of another state that branches into self with
        /// one transition per outgoing transition of self. Predecessors therefore jump straight to
        /// self's successors. onStateChanged is called for the owner of each incoming transition.
        /// </summary>
        internal static void EliminateState(GraphState self, bool removeOutgoingTransitions, Action<GraphState> onStateChanged = null)
        {
            // After this step, the only transitions of self that still point to self are pure
            // self-loops.
            RedistributeLoopProbabilities(self);

            var hasSelfLoop = false; 

            var incomingTransitions = self.IncomingTransitions;

            // The captured set stays valid while the field is nulled. This way RemoveTransition
            // below cannot modify the set being enumerated, and later AddTransition calls register
            // nothing on self.
            self.Trim();

            // The first pass detaches incoming transitions from their predecessors but restores
            // State, which RemoveTransition clears, so the second pass knows the owner.
            // Transitions owned by self are pure self-loops.
            foreach (var incomingTransition in incomingTransitions)
            {
                if (incomingTransition.State == self)
                {
                    hasSelfLoop = true;
                    continue;
                }

                var pState = incomingTransition.State;
                pState.RemoveTransition(incomingTransition);
                incomingTransition.State = pState;
            }

            foreach (var incomingTransition in incomingTransitions)
            {
                if (incomingTransition.State == self)
                {
                    continue;
                }

                var pState = incomingTransition.State;

                // Uses the probability of the first branch into self. For example, incoming {0.4
                // self, 0.6 X} with outgoing {0.5 Y, 0.5 Z} yields {0.6 X, 0.2 Y, 0.2 Z}.
                var incomingProbability = incomingTransition.Branches.Find(br => br.Target == self).Probability;
                foreach (var outgoingTransition in self.Transitions)
                {
                    // The capacity leaves out the one branch to self. If self has no outgoing
                    // transitions, the predecessor simply loses this choice.
                    var newTransition = new GraphTransition(incomingTransition.Branches.Count + outgoingTransition.Branches.Count - 1);
                    foreach (var branch in incomingTransition.Branches)
                    {
                        if (branch.Target != self)
                        {
                            newTransition.Add(branch);
                        }
                    }

                    foreach (var branch in outgoingTransition.Branches)
                    {
                        newTransition.Add(new GraphBranch(incomingProbability * branch.Probability, branch.Target));
                    }

                    // Registers the new transition with its targets; a transition identical to one
                    // pState already has is ignored.
                    pState.AddTransition(newTransition);
                }
            }

            foreach (var incomingTransition in incomingTransitions)
            {
                // This includes self when it had a self-loop, and the callback in EliminateStates
                // skips it because self's incoming set is now null.
                onStateChanged?.Invoke(incomingTransition.State);
            }

            if (removeOutgoingTransitions)
            {
                self.ClearTransitions();

                // A pure self-loop is restored as a single probability-1 self-loop. Otherwise self
                // ends with no transitions.
                if (hasSelfLoop)
                {
                    self.AddTransition(new GraphTransition(1) { new GraphBranch(probability: 1, self) });
                }
            }
        }
    }
}
