using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;

namespace Pelrifen.ModelChecking
{
    internal static partial class StateElimination
    {
        /// <summary>
        /// Builds the elimination graph of a state space. Every state that is neither target,
        /// avoid nor deadlocked becomes a graph state in <paramref name="originalStates" /> at its
        /// own index, which is also its Index (~0 for the initial state, which is kept); target,
        /// avoid and deadlocked states become sink states with their own index as Index too
        /// (value 1 for targets, 0 otherwise) and leave their slot null
        /// (except for the initial state, which always has a graph state). A branch whose reward
        /// <paramref name="boundReward" /> is r &gt; 0 crosses r reward steps: it leads to a copy
        /// of a kept graph state, a delay state appended after the original states with a single
        /// transition onwards, so elimination, which only reroutes the transitions into graph
        /// states, never removes it. The copies are returned in <paramref name="keepAsRoot" />; the
        /// kept state of a copy sits in <paramref name="originalStates" /> at the bitwise
        /// complement of the copy's Index. No branch leads to a kept state itself, so kept states
        /// get an Index of their own and never compare equal to their copies. A state eliminated
        /// on a cycle of zero-reward steps keeps its self-loop, and branches into it, with a
        /// non-negative Index, go to the return sink with value 0, as a state that keeps taking
        /// the cycle never reaches the target.
        /// Returns the length of <paramref name="originalStates" />.
        /// </summary>
        private static unsafe int GetConvertedGraph(StateSpace.StateSpace stateSpace, string avoidStatesKey, string targetStatesKey, int boundReward, out GraphState[] originalStates, out List<GraphState> keepAsRoot)
        {
            if (stateSpace.StateCount > int.MaxValue / 2)
                throw new NotSupportedException("State elimination is not supported for state spaces with more than " + (int.MaxValue / 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + " states.");
            int n = (int)stateSpace.StateCount;
            var nodes = new List<GraphState>(n);
            var sinks = new Dictionary<long, GraphState>();
            var copies = new Dictionary<int, GraphState>();
            var delays = new Dictionary<(long State, int Steps), int>();
            var roots = new List<GraphState>();
            long uniqueIndex = int.MaxValue + 1L;
            double* rewards = null;

            using (stateSpace.GetStates(out State* states))
            using (stateSpace.GetTransitions(out Transition* transitions))
            using (stateSpace.GetBranches(out Branch* branches))
            using (stateSpace.GetDoubleProbabilities(out double* probabilities))
            using (boundReward != -1 ? stateSpace.GetRewardValues(boundReward, out rewards) : default(Disposer))
            using (stateSpace.GetBitmap(avoidStatesKey, out UnsafeBitSet avoid))
            using (stateSpace.GetBitmap(targetStatesKey, out UnsafeBitSet target))
            {
                bool IsTarget(long s) => target != null && target[s];
                bool IsAvoid(long s) => !IsTarget(s) && avoid != null && avoid[s];
                bool IsSink(long s) => IsTarget(s) || IsAvoid(s) || states[s].TransitionCount == 0;

                int Steps(long b)
                {
                    if (rewards == null) return 0;
                    double r = rewards[b];
                    if (r < 0 || r != Math.Floor(r))
                        throw new NotSupportedException("Reward-bounded properties require non-negative integer rewards.");
                    return (int)r;
                }

                for (long s = 0; s < n; s++)
                {
                    if (IsSink(s) && s != 0)
                        nodes.Add(null);
                    else
                        nodes.Add(new GraphState(s == 0 ? ~s : s, IsAvoid(s), IsTarget(s)));
                }

                GraphState Node(long s)
                {
                    if (!IsSink(s)) return nodes[(int)s];
                    if (!sinks.TryGetValue(s, out var sink)) sinks[s] = sink = new GraphState(s, IsAvoid(s), IsTarget(s));
                    return sink;
                }

                GraphState Copy(int position)
                {
                    if (!copies.TryGetValue(position, out var copy))
                    {
                        copies[position] = copy = new GraphState(~position, false, false);
                        roots.Add(copy);
                    }
                    return copy;
                }

                // The kept graph state from which q further reward steps lead to s.
                int Before(long s, int q)
                {
                    if (!delays.TryGetValue((s, q), out int position))
                    {
                        position = nodes.Count;
                        delays[(s, q)] = position;
                        var delay = new GraphState(~uniqueIndex++, false, false);
                        nodes.Add(delay);
                        var next = Entry(s, q);
                        delay.AddTransition(new GraphTransition { new GraphBranch(1.0, next) });
                    }
                    return position;
                }

                // The target of a branch that crosses r reward steps before arriving at s.
                GraphState Entry(long s, int r) => r == 0 ? Node(s) : Copy(Before(s, r - 1));

                for (long s = 0; s < n; s++)
                {
                    var node = nodes[(int)s];
                    if (node == null || node.IsTarget || node.IsAvoid) continue;
                    for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                    {
                        long bFirst = transitions[t].BranchIndex, bEnd = transitions[t + 1].BranchIndex;
                        var transition = new GraphTransition((int)(bEnd - bFirst));
                        for (long b = bFirst; b < bEnd; b++)
                            transition.Add(new GraphBranch(probabilities[b], Entry(branches[b].TargetStateIndex, Steps(b))));
                        node.AddTransition(transition);
                    }
                }
            }

            originalStates = nodes.ToArray();
            keepAsRoot = roots;
            return originalStates.Length;
        }
    }
}
