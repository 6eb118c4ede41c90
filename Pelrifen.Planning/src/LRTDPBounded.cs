/*
 * Runs labeled RTDP over a StepCountGraph, whose nodes are keyed by a state together with a step
 * counter, so that step-bounded queries are explored node by node. LrtdpBoundedMain runs trials
 * that share a solved set until the initial node is in it. Each trial walks greedy edges from the
 * initial node, backing up values and sampling a successor at random. It then pops the path,
 * labeling nodes through CheckSolved until one is not yet consistent. With expected rewards,
 * cycles in the greedy policy trigger the bounded FRET trap elimination, and cancellation labels
 * the initial node so that all loops return.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Planning;
using System.Diagnostics.Tracing;

namespace Pelrifen.Planning
{
    /// <summary>
    /// Implements LRTDPBounded (Labeled RTDP) as well as FRET, a modification of LRTDPBounded for rewards.
    /// </summary>
    public static class LRTDPBounded<T>
        where T : struct, IState<T>
    {
        /// <summary>
        /// Every trial shares this solved set; the loop ends only when the initial node is labeled,
        /// either by convergence or by cancellation.
        /// </summary>
        public static void LrtdpBoundedMain(FRET<T>.Parameters parameters, StepCountGraph<T> stepCountGraph)
        {
            StepCountGraph<T>.Node initialNode = stepCountGraph.GetInitialNode();
            var solved = new HashSet<StepCountGraph<T>.Node>();

            while (!solved.Contains(initialNode))
            {
                LrtdpTrial(parameters, stepCountGraph, solved);

            }

            return;
        }

        /// <summary>
        /// Unlike the MergeGraph trial, this one does not clear a greedy policy before walking.
        /// Otherwise the phases are the same: a random greedy walk forward, then labeling of the
        /// popped path.
        /// </summary>
        private static void LrtdpTrial(FRET<T>.Parameters parameters, StepCountGraph<T> stepCountGraph, HashSet<StepCountGraph<T>.Node> solved)
        {
            var visited = new Stack<StepCountGraph<T>.Node>();
            var visitedFlag = new HashSet<StepCountGraph<T>.Node>();
            var initialNode = stepCountGraph.GetInitialNode();
            visited.Push(initialNode);
            visitedFlag.Add(initialNode);

            // The walk stops as soon as it stands on a node that is already solved.
            while (!solved.Contains(visited.Peek()))
            {
                if (parameters.operationState.CancellationToken.IsCancellationRequested)
                {
                    // Putting the initial node into the solved set is what makes
                    // LrtdpBoundedMain's loop stop after cancellation.
                    solved.Add(stepCountGraph.GetInitialNode());
                    return;
                }

                var stateNode = visited.Peek();

                var oldValue = stateNode.GetValue();

                //Update value
                stepCountGraph.UpdateValue(stateNode, null);

                var newValue = stateNode.GetValue();

                // An epsilon-consistent backup ends the forward walk early; the nodes on the path
                // are still checked in the backward phase.
                if (parameters.IsEpsilonConsistent(oldValue, newValue))
                {
                    break;
                }

                var greedyEdge = stepCountGraph.GetGreedyEdge(stateNode);

                // Without a greedy edge there is no successor to sample, so the walk stops.
                if (greedyEdge == null)
                {
                    break;
                }

                stateNode = PickNextNode(stepCountGraph, stateNode, greedyEdge);

                visited.Push(stateNode);

                // Revisiting a node on the current path shows a cycle in the greedy policy; for
                // maximal expected reward, the bounded FRET variant tries to remove it.
                if (parameters.expReward && parameters.calcMax && visitedFlag.Contains(stateNode))
                {

                    bool infSet = FRET<T>.EliminateTrapsRewMaxBounded(parameters, stepCountGraph);

                    if (infSet == true)
                    {
                        // A true result from EliminateTrapsRewMaxBounded gives the current and
                        // initial nodes +infinity and labels them solved, so the search ends.
                        stateNode.UpdateValue(double.PositiveInfinity, true, true);
                        initialNode.UpdateValue(double.PositiveInfinity, true, true);
                        solved.Add(stateNode);
                        solved.Add(initialNode);

                        return;
                    }
                }
                else if (parameters.expReward && !parameters.calcMax && visitedFlag.Contains(stateNode))
                {
                    // The state and step counter are read before trap elimination because the node
                    // is looked up again by this (state, counter) key afterwards.
                    var state = stateNode.GetStates().First();
                    var counter = stateNode.GetStepCounter();
                    FRET<T>.EliminateTrapsRewMinBounded(parameters, stepCountGraph);

                    // The key must be built from the same state and counter, with the counter as
                    // double as the Tuple type requires, or the lookup misses.
                    stateNode = stepCountGraph.GetStateAndCountToNode()[new Tuple<T, double>(state, counter)];

                }
                visitedFlag.Add(stateNode);
            }


            // Cancellation is polled every 100 pops, not on each one.
            int n = 0;

            while (visited.Count != 0)
            {
                if (n == 100)
                {
                    n = 0;
                    if (parameters.operationState.CancellationToken.IsCancellationRequested)
                    {
                        solved.Add(stepCountGraph.GetInitialNode());
                        return;
                    }
                }

                n++;

                var stateNode = visited.Pop();
                // Labeling stops at the first failed check, because ancestors of an unsolved node
                // cannot be solved yet.
                bool solvedNodes = CheckSolved(parameters, stepCountGraph, stateNode, solved);

                if (!solvedNodes)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Searches depth-first over the greedy subgraph from stateNode, skipping solved nodes and
        /// nodes already seen. It returns true and labels every expanded node when all their
        /// backups are epsilon-consistent; otherwise it returns false and backs each expanded node
        /// up once more.
        /// </summary>
        private static bool CheckSolved(FRET<T>.Parameters parameters, StepCountGraph<T> stepCountGraph, StepCountGraph<T>.Node stateNode, HashSet<StepCountGraph<T>.Node> solved)
        {
            if (solved.Contains(stateNode))
            {
                return true;
            }

            bool rv = true;

            var open = new Stack<StepCountGraph<T>.Node>();
            var closed = new Stack<StepCountGraph<T>.Node>();
            var closedFlags = new HashSet<StepCountGraph<T>.Node>();

            open.Push(stateNode);
            closedFlags.Add(stateNode);

            while (open.Count != 0)
            {
                var token = parameters.operationState.CancellationToken;

                if (token.IsCancellationRequested)
                {
                    solved.Add(stepCountGraph.GetInitialNode());
                    return true;
                }

                stateNode = open.Pop();
                closed.Push(stateNode);

                // Goal and dead-end nodes end a branch: they get no backup and no expansion.
                if (stateNode.GetIsDeadEnd() || stateNode.GetIsGoal())
                {
                    continue;
                }

                var greedyEdge = stepCountGraph.GetGreedyEdge(stateNode);

                if (parameters.expReward)
                {
                    bool isTrap = false;

                    // Any greedy successor already on the closed stack means the search has come
                    // back to an expanded node, which marks a trap.
                    foreach (var succStateNode in stepCountGraph.GetSuccessorNodes(stateNode, greedyEdge))
                    {
                        if (closed.Contains(succStateNode))
                        {
                            isTrap = true;
                        }


                    }
                    if (parameters.calcMax && isTrap)
                    {
                        bool infSet = FRET<T>.EliminateTrapsRewMaxBounded(parameters, stepCountGraph);

                        if (infSet == true)
                        {
                            var initialNode = stepCountGraph.GetInitialNode();
                            initialNode.UpdateValue(double.PositiveInfinity, true, true);
                            solved.Add(initialNode);

                            return true;
                        }
                    }
                    else if (!(parameters.calcMax) && isTrap)
                    {
                        bool infSet = FRET<T>.EliminateTrapsRewMinBounded(parameters, stepCountGraph);

                        if (infSet == true)
                        {
                            // A true result from min-reward trap elimination fails the check
                            // immediately, leaving the closed nodes unlabeled and without a second
                            // backup.
                            return false;
                        }
                    }
                }
                var oldValue = stateNode.GetValue();

                stepCountGraph.UpdateValue(stateNode, greedyEdge);

                var newValue = stateNode.GetValue();

                // One inconsistent node is enough to fail the whole check; its successors are not
                // pushed.
                if (!parameters.IsEpsilonConsistent(oldValue, newValue))
                {
                    rv = false;
                    continue;
                }

                greedyEdge = stepCountGraph.GetGreedyEdge(stateNode);

                foreach (var succStateNode in stepCountGraph.GetSuccessorNodes(stateNode, greedyEdge))
                {
                    if (!solved.Contains(succStateNode) && !closedFlags.Contains(succStateNode))
                    {
                        open.Push(succStateNode);
                        closedFlags.Add(succStateNode);
                    }
                }
            } // end while

            // Nodes are labeled solved only if every node expanded in this search was consistent.
            if (rv == true)
            {
                foreach (var state in closed)
                {
                    solved.Add(state);
                }
            }
            else
            {
                foreach (var state in closed)
                {
                    stepCountGraph.UpdateValue(state, null);
                }
            }
            return rv;
        }
        //Picks the next node randomly from the edge
        public static StepCountGraph<T>.Node PickNextNode(StepCountGraph<T> stepCountGraph, StepCountGraph<T>.Node node, StepCountGraph<T>.Edge edge)
        {
            // Chooses among successors with equal chance, independent of transition probabilities,
            // using a fresh Random on each call; it needs at least one successor.
            Random rnd = new();

            var succ = stepCountGraph.GetSuccessorNodes(node, edge);

            int tr = rnd.Next(0, succ.Count);

            return succ[tr];
        }
    }

}
