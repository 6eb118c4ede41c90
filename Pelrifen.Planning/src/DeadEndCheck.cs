using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Exploration;

namespace Pelrifen.Planning
{
    /// <summary>
    /// Unbounded dead-end detection: an iterative depth-first search tracks the current path and
    /// states suspected to be in a goal-free cycle, and memoises results in a static dictionary
    /// shared across calls.
    /// </summary>
    public sealed class DeadEndCheck<T> where T: struct, IState<T>
    {
        // we need dynamically allocated dictionary for maximal performance
        public static Dictionary<T, bool> isDeadEnd = new Dictionary<T, bool>();

        // checks for dead end states; only inserts dead end non goal states into the isDeadEnd dictionary
        public static bool CheckDE(FRET<T>.Parameters parameters, T state)
        {
            List<T> path = new List<T>();

            // use hashtable for O(1) contains instead of O(n) for a regular list
            HashSet<T> pathSet = new HashSet<T>();

            Stack<IEnumerator<T>> todo = new Stack<IEnumerator<T>>();

            HashSet<T> suspiciousStates = new HashSet<T>();


            T? current = state;
            while (true)
            {
                // A null from GetNext means the search stack is empty, so the whole reachable part
                // was searched without meeting a goal.
                if (!current.HasValue)
                {
                    // Full component explored without finding a goal state => mark all states as dead ends
                    // Since we have an exact computation, we can memoize those states
                    MarkDeadEnds(ref suspiciousStates, parameters);
                    return true;
                }

                T succ = current.Value;

                // Maybe state was used previously and its de status is still stored => check that 
                bool eval;
                if (isDeadEnd.TryGetValue(succ, out eval))
                {
                    // A known dead end adds nothing, so its subtree is skipped without being
                    // expanded.
                    if (eval)
                    {
                        // its a state from which we cant reach a goal state move on
                        current = GetNext(ref suspiciousStates, ref path, ref pathSet, ref todo, parameters);
                        continue;
                    }
                    else
                    {
                        // its a state from which we can reach a goal state => this state is not a DE
                        MarkNonDeadEnds(ref path, ref succ, parameters);
                        return false;
                    }
                }

                // the current state is a goal state => it is not a DE state
                if (parameters.IsGoal(ref succ))
                {
                    MarkNonDeadEnds(ref path, ref succ, parameters);
                    return false;
                }

                // Check if we encountered a cycle
                if (pathSet.Contains(succ))
                {
                    // If an SCC consisting of just the current state is found, push the old suspicious states
                    List<T> orderedPath = new List<T>(path);
                    orderedPath.Reverse();
                    IEnumerator<T> enumerator = orderedPath.GetEnumerator();

                    // The path is walked newest first and stops at the repeated state, so only the
                    // cycle members are collected.
                    while (enumerator.MoveNext() && !Object.Equals(enumerator.Current, succ))
                    {
                        suspiciousStates.Add(enumerator.Current);
                    }
                    suspiciousStates.Add(succ);
                    current = GetNext(ref suspiciousStates, ref path, ref pathSet, ref todo, parameters);
                }
                else if (suspiciousStates.Contains(succ))
                {
                    // Larger SCC found
                    List<T> orderedPath = new List<T>(path);
                    orderedPath.Reverse();
                    IEnumerator<T> enumerator = orderedPath.GetEnumerator();

                    while (enumerator.MoveNext() && !suspiciousStates.Contains(enumerator.Current))
                    {
                        suspiciousStates.Add(enumerator.Current);   //the ancestors must be added to the hashset too
                    }
                    suspiciousStates.Add(succ);

                    current = GetNext(ref suspiciousStates, ref path, ref pathSet, ref todo, parameters);
                }
                else
                {
                    // Unknown state found
                    path.Add(succ);
                    pathSet.Add(succ);

                    // Compute successor relation
                    var successors = new List<T>();
                    foreach (var synchronisation in parameters.network.GetTransitions(ref succ, true) )
                    {
                        foreach (var targetCombination in parameters.network.GetTargetCombinations(ref succ, synchronisation))
                        {
                            T succSucc;
                            parameters.network.Jump(ref succ, synchronisation, targetCombination, null, null, null, out succSucc);
                            if (!parameters.IsAvoidState(ref succSucc) || parameters.IsGoal(ref succSucc)) // goal states do not need to be searched
                            {
                                successors.Add(succSucc); // all that leads to one destination state
                            }
                        }
                    }
                    todo.Push(successors.GetEnumerator());
                    current = GetNext(ref suspiciousStates, ref path, ref pathSet, ref todo, parameters);
                }
            }

        }

        // checks for dead end states; inserts all traversed states into the isDeadEnd dictionary
        public static bool IsDeadEnd(FRET<T>.Parameters parameters, ref T state)
        {
            // check if status of state is known
            bool value;
            if (!isDeadEnd.TryGetValue(state, out value))
            {
                // 1) state is unknown, check it
                value = CheckDE(parameters, state);
                validator?.ValidateDeadEndStatus(state, value, parameters);
                return value;
            }
            // 2) state is known, return dictionary entry
            validator?.ValidateDeadEndStatus(state, value, parameters);
            return value;
        }

        public static void MarkDeadEnds(ref HashSet<T> seen, FRET<T>.Parameters parameters)
        {
            foreach (var s in seen)
            {
                // use mark true
                validator?.ValidateDeadEndStatus(s, true, parameters);
                isDeadEnd[s] = true;
            }
        }

        public static void MarkNonDeadEnds(ref List<T> path, ref T additionalState, FRET<T>.Parameters parameters)
        {
            foreach (var s in path)
            {
                // use mark false
                validator?.ValidateDeadEndStatus(s, false, parameters);
                isDeadEnd[s] = false;
            }
            validator?.ValidateDeadEndStatus(additionalState, false, parameters);
            isDeadEnd[additionalState] = false;
        }

        /// <summary>
        /// Returns the next successor to visit, or null when the search is done. Each exhausted
        /// frame is popped together with its path state, which is marked a dead end unless it
        /// belongs to a pending component.
        /// </summary>
        public static T? GetNext(ref HashSet<T> suspiciousStates, ref List<T> path, ref HashSet<T> pathSet, ref Stack<IEnumerator<T>> todo, FRET<T>.Parameters parameters)
        {
            while (true)
            {
                if (todo.Count() == 0)
                {
                    return null;
                }

                IEnumerator<T> next = todo.Peek();
                T succ = path.Last();

                if (next.MoveNext())
                {
                    return next.Current;
                }

                // A state outside any suspicious component whose successors are all done cannot
                // reach a goal.
                if (!suspiciousStates.Contains(succ))
                {
                    validator?.ValidateDeadEndStatus(succ, true, parameters);
                    isDeadEnd[succ] = true;

                    // A suspicious state still on the path means the component is not closed yet
                    // and may still reach a goal through it.
                    bool isSCC = false;
                    foreach (var pathState in pathSet)
                    {
                        if (suspiciousStates.Contains(pathState))
                        {
                            isSCC = true;
                            break;
                        }
                    }

                    if (!isSCC)
                    {
                        // maximal SCC
                        // all suspicious states can be marked to be deadends
                        MarkDeadEnds(ref suspiciousStates, parameters);
                        // Cleared so the next component starts empty.
                        suspiciousStates.Clear();
                    }
                }

                todo.Pop();
                pathSet.Remove(succ);
                path.RemoveAt(path.Count - 1);
            }
        }

        /// <summary>
        /// Null turns off cross-checking; when set, every dead-end decision is asserted against an
        /// independent search.
        /// </summary>
        public static DeadEndCheckValidator<T> validator = null;
    }
}
