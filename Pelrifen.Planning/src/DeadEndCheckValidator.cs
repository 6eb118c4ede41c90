/*
 * Recomputes by plain depth-first search whether a goal state is reachable from a state, and
 * asserts with Trace.Assert that a status reported by another check agrees. Goal results and
 * successor lists are cached in instance dictionaries keyed only by state. Those cached entries
 * therefore stand for whichever network and goal test were in use when they were filled.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Pelrifen.Exploration;

namespace Pelrifen.Planning
{
    public sealed class DeadEndCheckValidator<T> where T: struct, IState<T>
    {
        private Network<T> network;
        private readonly int statePropertyIndex;
        private readonly Dictionary<T, List<T>> successorsCache = new Dictionary<T, List<T>>();
        private readonly Dictionary<T, bool> isDeadEndCache = new Dictionary<T, bool>();
        public DeadEndCheckValidator(ref Network<T> network, int statePropertyIndex)
        {
            this.network = network;
            this.statePropertyIndex = statePropertyIndex;
        }

        /// <summary>
        /// Fails the trace assertion when the reported status differs from the recomputed one.
        /// </summary>
        public void ValidateDeadEndStatus(T state, bool isDeadEnd, FRET<T>.Parameters parameters)
        {
            var myResult = IsDeadEnd(ref state, parameters);
            Trace.Assert(isDeadEnd == myResult, "isDeadEnd == myResult");
        }

        public bool IsDeadEnd(ref T state, FRET<T>.Parameters parameters)
        {
            bool isDeadEnd;
            if (isDeadEndCache.TryGetValue(state, out isDeadEnd))
            {
                return isDeadEnd;
            }
            // The search pushes one enumerator per expanded state. visited stops revisits, so
            // cycles end the search instead of looping forever.
            var visited = new HashSet<T>();
            var initialStates = new List<T> { state };
            var todo = new Stack<IEnumerator<T>>();
            todo.Push(initialStates.GetEnumerator());
            
            while (todo.Count > 0)
            {
                var stateIterator = todo.Peek();
                if (stateIterator.MoveNext())
                {
                    var currentState = stateIterator.Current;
                    if (visited.Add(currentState))
                    {
                        // If the current state is a goal, then the previous states are not dead ends.
                        if (parameters.IsGoal(ref currentState))
                        {
                            // Only the goal state itself is cached as false; the queried state is
                            // not cached on this path.
                            isDeadEndCache[currentState] = false;
                            return false;
                        }
                        // Otherwise, add the successors to the todo list.
                        var successors = GetSuccessors(ref currentState);
                        todo.Push(successors.GetEnumerator());
                    }
                }
                else
                {
                    todo.Pop();
                }
            }
            // Reaching here means every state reachable from the start was expanded without
            // meeting a goal, so the start is cached as a dead end.
            isDeadEndCache[state] = true;
            return true;
        }

        private List<T> GetSuccessors(ref T state)
        {
            List<T> result;
            if (successorsCache.TryGetValue(state, out result))
            {
                return result;
            }
            result = new List<T>();
            foreach (var s in network.GetTransitions(ref state, true) )
            {
                foreach (var targets in network.GetTargetCombinations(ref state, s))
                {
                    // Each target combination of each transition yields one successor, and
                    // duplicates are kept in the list.
                    network.Jump(ref state, s, targets, null, null, null, out var succ);
                    result.Add(succ);
                }
            }
            successorsCache[state] = result;
            return result;
        }
    }
}
