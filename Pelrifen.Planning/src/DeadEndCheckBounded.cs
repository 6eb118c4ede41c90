using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Exploration;

namespace Pelrifen.Planning
{
    /// <summary>
    /// Bounded variant: states are paired with the accumulated step count or reward, so the same
    /// state can have different status under different budgets.
    /// </summary>
    public sealed class DeadEndCheckBounded<T> where T: struct, IState<T>
    {
        // we need dynamically allocated dictionary for maximal performance
        public static Dictionary<Tuple<T,double>, bool> isDeadEnd = new Dictionary<Tuple<T,double>, bool>();
      
        // checks for dead end states; only inserts dead end non goal states into the isDeadEnd dictionary
        public static bool CheckDE(FRET<T>.Parameters parameters, T state, double stepCounter)
        {
            List<Tuple<T,double>> path = new List<Tuple<T,double>>();

            // use hashtable for O(1) contains instead of O(n) for a regular list
            HashSet<Tuple<T,double>> pathSet = new HashSet<Tuple<T,double>>();

            Stack<IEnumerator<Tuple<T,double>>> todo = new Stack<IEnumerator<Tuple<T,double>>>();

            HashSet<Tuple<T,double>> suspiciousStates = new HashSet<Tuple<T,double>>();

            Tuple<T,double> curr = new Tuple<T,double>(state, stepCounter);
            while (true)
            {
                // Null from GetNext means all budget-limited successors were explored without
                // reaching a goal.
                if (curr == null)
                {
                    // Full component explored without finding a goal state => mark all states as dead ends
                    // Since we have an exact computation, we can memoize those states
                    MarkDeadEnds(ref suspiciousStates);
                    return true;
                }

                // Copied into a fresh pair; tuples compare by value, so dictionary and set lookups
                // still match.
                Tuple<T, double> succ = new Tuple<T,double>(curr.Item1, curr.Item2);

                // Maybe state was used previously and its de status is still stored => check that 
                bool eval;
                if (isDeadEnd.TryGetValue(succ, out eval))
                {
                    if (eval)
                    {
                        // its a state from which we cant reach a goal state move on
                        curr = GetNext(ref suspiciousStates, ref path, ref pathSet, ref todo, parameters);
                        continue;
                    }
                    else
                    {
                        // its a state from which we can reach a goal state => this state is not a DE
                        MarkNonDeadEnds(ref path, ref succ);
                        return false;
                    }
                }

                // the current state is a goal state => it is not a DE state
                var goalCheckState = succ.Item1;
                // The goal test gets the accumulated value as well, so a state may only count as a
                // goal within the bound.
                if (parameters.IsGoalBounded(ref goalCheckState, succ.Item2))
                {
                    MarkNonDeadEnds(ref path, ref succ);
                    return false;
                }

                // Check if we encountered a cycle
                if (pathSet.Contains(succ))
                {
                    // If an SCC consisting of just the current state is found, push the old suspicious states
                    List<Tuple<T,double>> orderedPath = new List<Tuple<T,double>>(path);
                    orderedPath.Reverse();
                    IEnumerator<Tuple<T,double>> enumerator = orderedPath.GetEnumerator();

                    // Tuples are compared by value here, so the walk stops at the matching pair.
                    while (enumerator.MoveNext() && !Object.Equals(enumerator.Current, succ))
                    {
                        suspiciousStates.Add(enumerator.Current);
                    }
                    suspiciousStates.Add(succ);
                    curr = GetNext(ref suspiciousStates, ref path, ref pathSet, ref todo, parameters);
                }
                else if (suspiciousStates.Contains(succ))
                {
                    // Larger SCC found
                    List<Tuple<T,double>> orderedPath = new List<Tuple<T,double>>(path);
                    orderedPath.Reverse();
                    IEnumerator<Tuple<T,double>> enumerator = orderedPath.GetEnumerator();

                    while (enumerator.MoveNext() && !suspiciousStates.Contains(enumerator.Current))
                    {
                        suspiciousStates.Add(enumerator.Current);   //the ancestors must be added to the hashset too
                    }
                    suspiciousStates.Add(succ);

                    curr = GetNext(ref suspiciousStates, ref path, ref pathSet, ref todo, parameters);
                }
                else
                {
                    // Unknown state found
                    path.Add(succ);
                    pathSet.Add(succ);

                    // Compute successor relation
                    List<Tuple<T,double>> successors = new List<Tuple<T,double>>();
                    var succState = succ.Item1;
                    // An index of -1 means no reward bound; each transition then costs one step.
                    if (parameters.branchRewardBound.boundExpressionIndex != -1)
                    {
                        // Asks Jump to write the bound reward of the taken transition into
                        // rewards[0].
                        int[] sinkRewards = new int[] { parameters.branchRewardBound.boundExpressionIndex };
                        double[] rewards = new double[1];

                        foreach (var synchronisation in parameters.network.GetTransitions(ref succState, true) )
                        {
                            foreach (var targetCombination in parameters.network.GetTargetCombinations(ref succState, synchronisation))
                            {
                                T succSucc;
                                parameters.network.Jump(ref succState, synchronisation, targetCombination, null, sinkRewards, rewards, out succSucc);

                                // Example: 2.5 accumulated plus a 1.5 transition reward gives 4.0
                                // for the successor.
                                var newStepCounter = succ.Item2 + rewards[0];

                                // Successors over the bound are dropped, so from a state at the
                                // bound only goal-free exhaustion remains.
                                if (!parameters.OverBoundDeadEnd(newStepCounter))
                                {
                                    if (!parameters.IsAvoidState(ref succSucc) || parameters.IsGoalBounded(ref succSucc, newStepCounter) ) // goal states do not need to be searched
                                    {
                                        successors.Add(new Tuple<T,double>(succSucc, newStepCounter)); // all that leads to one destination state
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (var synchronisation in parameters.network.GetTransitions(ref succState, true))
                        {
                            foreach (var targetCombination in parameters.network.GetTargetCombinations(ref succState, synchronisation))
                            {
                                T succSucc;
                                parameters.network.Jump(ref succState, synchronisation, targetCombination, null, null, null, out succSucc);

                                // Step mode: each transition adds exactly 1, so 3 steps taken
                                // gives 4 for the successor.
                                var newStepCounter = succ.Item2 + 1;

                                if (!parameters.OverBoundDeadEnd(newStepCounter))
                                {
                                    if (!parameters.IsAvoidState(ref succSucc) || parameters.IsGoalBounded(ref succSucc, newStepCounter)) // goal states do not need to be searched
                                    {
                                        successors.Add(new Tuple<T,double>(succSucc, newStepCounter)); // all that leads to one destination state
                                    }
                                }
                            }
                        }
                    }
                    // Same frame discipline as the unbounded check: one enumerator for each path
                    // entry.
                    todo.Push(successors.GetEnumerator());
                    curr = GetNext(ref suspiciousStates, ref path, ref pathSet, ref todo, parameters);
                }
            }

        }

        // checks for dead end states; inserts all traversed states into the isDeadEnd dictionary
        public static bool IsDeadEnd(FRET<T>.Parameters parameters, ref T state, double stepCounter)
        {
            // check if status of state is known
            bool value;
            // The lookup key must pair the state with its value, so a result cached at another
            // budget is never reused.
            if (!isDeadEnd.TryGetValue(new Tuple<T,double>(state, stepCounter), out value))
            {
                // 1) state is unknown, check it
                value = CheckDE(parameters, state, stepCounter);
                return value;
            }
            // 2) state is known, return dictionary entry
            return value;
        }

        public static void MarkDeadEnds(ref HashSet<Tuple<T,double>> seen)
        {
            foreach (var s in seen)
            {
                // use mark true
                isDeadEnd[s] = true;
            }
        }

        public static void MarkNonDeadEnds(ref List<Tuple<T,double>> path, ref Tuple<T,double> additionalState)
        {
            foreach (var s in path)
            {
                // use mark false
                isDeadEnd[s] = false;
            }
            isDeadEnd[additionalState] = false;
        }

        /// <summary>
        /// Same unwinding as the unbounded version; returns null when the search stack is empty.
        /// </summary>
        public static Tuple<T,double> GetNext(ref HashSet<Tuple<T,double>> suspiciousStates, ref List<Tuple<T,double>> path, ref HashSet<Tuple<T,double>> pathSet, ref Stack<IEnumerator<Tuple<T,double>>> todo, FRET<T>.Parameters parameters)
        {
            while (true)
            {
                if (todo.Count() == 0)
                {
                    return null;
                }

                var next = todo.Peek();
                Tuple<T,double> succ = path.Last();
                if (next.MoveNext())
                {
                    return next.Current; 
                }

                if (!suspiciousStates.Contains(succ))
                {
                    // A pair outside any suspicious component, with all successors exhausted, has
                    // no goal within the bound.
                    isDeadEnd[succ] = true;
                    bool isSCC = false;
                    foreach (var pathState in pathSet)
                    {
                        if (suspiciousStates.Contains(pathState))
                        {
                            isSCC = true;
                            break;
                        }
                    }

                    // No pending component member left on the path, so the collected component is
                    // closed and marked.
                    if (!isSCC)
                    {
                        // maximal SCC
                        // all suspicious states can be marked to be deadends
                        MarkDeadEnds(ref suspiciousStates);
                        suspiciousStates.Clear();
                    }
                }
                
                todo.Pop();
                pathSet.Remove(succ);
                path.RemoveAt(path.Count - 1);
            }
        }
    }
}
