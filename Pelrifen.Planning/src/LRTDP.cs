/*
 * Runs labeled RTDP over a MergeGraph until its initial node is labeled solved, with FRET trap
 * handling when expected rewards are computed. LrtdpMain repeats trials that share one solved set.
 * Each trial backs up values along greedy edges from the initial node and then tries to label the
 * nodes on its path through CheckSolved. CheckSolved searches the greedy subgraph below a node and
 * either labels all of it solved or backs all of it up again. On cancellation, the initial node is
 * added to the solved set so that every loop stops.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Planning;

namespace Pelrifen.Planning
{
    /// <summary>
    /// Implements LRTDP (Labeled RTDP) as well as FRET, a modification of LRTDP for rewards.
    /// </summary>
    public static class LRTDP<T>
        where T : struct, IState<T>
    {
        /// <summary>
        /// Trials run until the initial node is labeled solved; the solved set persists across
        /// trials, so labels from earlier trials let later ones stop sooner.
        /// </summary>
        public static void LrtdpMain(FRET<T>.Parameters parameters, MergeGraph<T> mergeGraph)
        {
            MergeGraph<T>.Node initialNode = mergeGraph.GetInitialNode();
            var solved = new HashSet<MergeGraph<T>.Node>();

            while (!solved.Contains(initialNode))
            {
                LrtdpTrial(parameters, mergeGraph, solved);

            }
            return;
        }

        /// <summary>
        /// The forward phase walks from the initial node, backing up each node and moving to a
        /// random greedy successor. The backward phase pops that path and labels nodes until the
        /// first one fails.
        /// </summary>
        private static void LrtdpTrial(FRET<T>.Parameters parameters, MergeGraph<T> mergeGraph, HashSet<MergeGraph<T>.Node> solved)
        {
            // The stack keeps the path so the backward phase pops it deepest node first;
            // visitedFlag marks nodes already on the path so that a revisit can be detected.
            var visited = new Stack<MergeGraph<T>.Node>();
            var visitedFlag = new HashSet<MergeGraph<T>.Node>();
            var initialNode = mergeGraph.GetInitialNode();
            visited.Push(initialNode);
            visitedFlag.Add(initialNode);

            //Clear the greedy policy for all nodes
            mergeGraph.ClearGreedyPolicy();

            while (!solved.Contains(visited.Peek()))
            {
                if (parameters.operationState.CancellationToken.IsCancellationRequested)
                {
                    // Adding the initial node makes LrtdpMain's loop condition false, so
                    // cancellation ends the whole search.
                    solved.Add(mergeGraph.GetInitialNode());
                    return;
                }

                var stateNode = visited.Peek();

                var oldValue = stateNode.GetValue();

                //Update value
                mergeGraph.UpdateValue(stateNode, null);

                var newValue = stateNode.GetValue();

                // A backup that left the value epsilon-consistent ends the forward walk; the path
                // up to here still goes through labeling below.
                if (parameters.IsEpsilonConsistent(oldValue, newValue))
                {
                    break;
                }

                var bestEdge = mergeGraph.GetGreedyEdge(stateNode);

                // A node with no greedy edge has nowhere to go, so the walk stops at it.
                if (bestEdge == null)
                {
                    break;
                }

                stateNode = PickNextNode(mergeGraph, stateNode, bestEdge);

                visited.Push(stateNode);

                // Reaching a node already on the path means the greedy policy has a cycle; for
                // maximal expected reward, FRET is asked to remove traps.
                if (parameters.expReward && parameters.calcMax && visitedFlag.Contains(stateNode))
                {
                    bool infSet = FRET<T>.EliminateTrapsRewMax(parameters, mergeGraph);

                    if (infSet == true)
                    {
                        // When EliminateTrapsRewMax reports true, both the current node and the
                        // initial node get value +infinity and are labeled solved, which ends the
                        // search.
                        stateNode.UpdateValue(double.PositiveInfinity, true, true);
                        initialNode.UpdateValue(double.PositiveInfinity, true, true);
                        solved.Add(stateNode);
                        solved.Add(initialNode);

                        return;
                    }
                }
                else if (parameters.expReward && !parameters.calcMax && visitedFlag.Contains(stateNode))
                {
                    // The state is taken before trap elimination so its node can be looked up
                    // again afterwards, because the node object mapped to that state may change.
                    var state = stateNode.GetStates().First();

                    FRET<T>.EliminateTrapsRewMin(parameters, mergeGraph);

                    stateNode = mergeGraph.GetStatesToNode()[state];

                }
                visitedFlag.Add(stateNode);
            }

            // Cancellation is checked only once every 100 popped nodes: n counts up to 100 and is
            // then reset.
            int n = 0;

            while (visited.Count != 0)
            {
                if (n == 100)
                {
                    n = 0;
                    if (parameters.operationState.CancellationToken.IsCancellationRequested)
                    {
                        solved.Add(mergeGraph.GetInitialNode());
                        return;
                    }
                }

                n++;

                var node = visited.Pop();
                // The first node that fails ends labeling, so nodes nearer the initial node stay
                // unlabeled for the next trial.
                bool solvedNodes = CheckSolved(parameters, mergeGraph, node, solved);

                if (!solvedNodes)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Runs a depth-first search over greedy successors, starting at node, and skips nodes
        /// already solved or already queued. It returns true and labels every expanded node when
        /// all backups are epsilon-consistent. Otherwise it returns false and backs those nodes up
        /// once more.
        /// </summary>
        private static bool CheckSolved(FRET<T>.Parameters parameters, MergeGraph<T> mergeGraph, MergeGraph<T>.Node node, HashSet<MergeGraph<T>.Node> solved)
        {
            if (solved.Contains(node))
            {
                return true;
            }

            bool rv = true;

            var open = new Stack<MergeGraph<T>.Node>();
            var closed = new Stack<MergeGraph<T>.Node>();
            var closedFlags = new HashSet<MergeGraph<T>.Node>();

            open.Push(node);
            closedFlags.Add(node);

            while (open.Count != 0)
            {
                var token = parameters.operationState.CancellationToken;

                if (token.IsCancellationRequested)
                {
                    solved.Add(mergeGraph.GetInitialNode());
                    return true;
                }

                node = open.Pop();
                closed.Push(node);

                // Goal and dead-end nodes count as leaves: they are neither backed up nor
                // expanded.
                if (node.GetIsDeadEnd() || node.GetIsGoal())
                {
                    continue;
                }

                var edge = mergeGraph.GetGreedyEdge(node);

                if (parameters.expReward)
                {
                    bool isTrap = false;

                    // A greedy successor that was already expanded in this search closes a cycle,
                    // which counts as a trap.
                    foreach (var succ in mergeGraph.GetSuccessorNodes(node, edge))
                    {
                        if (closed.Contains(succ))
                        {
                            isTrap = true;
                        }
                    }
                    if (parameters.calcMax && isTrap)
                    {
                        bool infSet = FRET<T>.EliminateTrapsRewMax(parameters, mergeGraph);

                        if (infSet == true)
                        {
                            var initNode = mergeGraph.GetInitialNode();
                            initNode.UpdateValue(double.PositiveInfinity, true, true);
                            solved.Add(initNode);

                            return true;
                        }
                    }
                    else if (!(parameters.calcMax) && isTrap)
                    {
                        bool infSet = FRET<T>.EliminateTrapsRewMin(parameters, mergeGraph);

                        if (infSet == true)
                        {
                            // If min-reward trap elimination returns true, the check fails at
                            // once, without labeling or re-backing up the nodes expanded so far.
                            return false;
                        }
                    }
                }

                var oldValue = node.GetValue();
                mergeGraph.UpdateValue(node, edge);
                var newValue = node.GetValue();

                // An inconsistent node makes the result false, and its successors are not
                // expanded, so the search stays smaller.
                if (!parameters.IsEpsilonConsistent(oldValue, newValue))
                {
                    rv = false;
                    continue;
                }

                edge = mergeGraph.GetGreedyEdge(node);

                foreach (var succ in mergeGraph.GetSuccessorNodes(node, edge))
                {
                    if (!solved.Contains(succ) && !closedFlags.Contains(succ))
                    {
                        open.Push(succ);
                        closedFlags.Add(succ);
                    }
                }
            } // end while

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
                    mergeGraph.UpdateValue(state, null);
                }
            }
            return rv;
        }
        //Picks the next node randomly from the edge
        public static MergeGraph<T>.Node PickNextNode(MergeGraph<T> mergeGraph, MergeGraph<T>.Node node, MergeGraph<T>.Edge edge)
        {
            // Picks a successor uniformly through a new Random on each call; the edge's transition
            // probabilities are not used. The successor list must not be empty.
            Random rnd = new();

            var succ = mergeGraph.GetSuccessorNodes(node, edge);

            int tr = rnd.Next(0, succ.Count);

            return succ[tr];
        }
    }
}
