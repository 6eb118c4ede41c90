/*
 * The same Tarjan component search as for MergeGraph, applied to a StepCountGraph and its greedy
 * policy for FRET's bounded trap checks. Each node follows only the edge the policy chose for it;
 * a node with no edge becomes a singleton component. Working state is static and reset at the
 * start of each DetectCycle call. A component is recorded only after every component reachable
 * from it, and cancellation is polled both before the search and while components are collected.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Exploration;

namespace Pelrifen.Planning;

public sealed class TarjanBounded<T> where T : struct, IState<T>
{
    /// <summary>
    /// Output list, rebuilt on every DetectCycle call and returned to the caller.
    /// </summary>
    private static List<HashSet<StepCountGraph<T>.Node>> stronglyConnectedComponents;

    private static Stack<StepCountGraph<T>.Node> stack;

    /// <summary>
    /// Next depth-first number; it rises by one per visited node.
    /// </summary>
    private static int index;

    /// <summary>
    /// -1 marks an unvisited node; any other value is its visiting order.
    /// </summary>
    private static Dictionary<StepCountGraph<T>.Node,int> indexDict;

    /// <summary>
    /// Smallest visiting number reachable through the node's subtree plus one edge to a node still
    /// on the stack.
    /// </summary>
    private static Dictionary<StepCountGraph<T>.Node, int> lowlink;

    /// <summary>
    /// detects Cycles in stepCountGraph with a greedy policy
    /// </summary>
    public static List<HashSet<StepCountGraph<T>.Node>> DetectCycle(FRET<T>.Parameters parameters, StepCountGraph<T> stepCountGraph, Dictionary<StepCountGraph<T>.Node, StepCountGraph<T>.Edge> greedyPolicy)
    {
        // Successors reached later must be keys of greedyPolicy, since these dictionaries are
        // indexed directly and a missing key throws.
        indexDict= new Dictionary<StepCountGraph<T>.Node, int>();
        lowlink = new Dictionary<StepCountGraph<T>.Node, int>();

        foreach (StepCountGraph<T>.Node node in greedyPolicy.Keys)
        {
            indexDict.Add(node,-1);
            lowlink.Add(node, -1);
        }
        stronglyConnectedComponents = new List<HashSet<StepCountGraph<T>.Node>>();
        index = 0;
        stack = new Stack<StepCountGraph<T>.Node>();
        if (parameters.operationState.CancellationToken.IsCancellationRequested)
        {
            return stronglyConnectedComponents;
        }
        // Each unvisited key seeds a fresh search, so every key ends up in exactly one component
        // unless cancellation intervenes.
        foreach (StepCountGraph<T>.Node node in greedyPolicy.Keys)
        {
            if (indexDict[node] < 0)
            {
                Strongconnect(parameters, stepCountGraph, node, greedyPolicy);
            }
        }
        return stronglyConnectedComponents;
    }

    /// <summary>
    /// Recursive depth-first visit, so recursion depth follows the longest greedy path explored.
    /// </summary>
    private static void Strongconnect(FRET<T>.Parameters parameters, StepCountGraph<T> stepCountGraph, StepCountGraph<T>.Node node, Dictionary<StepCountGraph<T>.Node, StepCountGraph<T>.Edge> greedyPolicy)
    {
        indexDict[node] = index;
        lowlink[node] = index;
        index++;
        stack.Push(node);

        StepCountGraph<T>.Edge edge = greedyPolicy[node];
        if (edge is not null)
        {
            foreach (StepCountGraph<T>.Node successor in stepCountGraph.GetSuccessorNodes(node, edge))
            {
                if (indexDict[successor] < 0)
                {
                    Strongconnect(parameters, stepCountGraph, successor, greedyPolicy);
                    lowlink[node] = Math.Min(lowlink[node], lowlink[successor]);
                }
                else if (stack.Contains(successor))
                {
                    // Only successors still on the stack lower the lowlink, since nodes already
                    // popped sit in finished components. Stack.Contains costs a scan of the stack.
                    lowlink[node] = Math.Min(lowlink[node], indexDict[successor]);
                }
            }
            // Example: for X→Y, Y→X and no edge from Z reached from Y, Z pops alone first, then
            // lowlink(Y) becomes 0 from X, and X, as root, pops {X,Y}.
            if (lowlink[node] == indexDict[node])
            {
                HashSet<StepCountGraph<T>.Node> scc = new HashSet<StepCountGraph<T>.Node>();
                StepCountGraph<T>.Node curr;
                int iteration = 0;
                do
                {
                    // Checks cancellation once per 100 pops; an early return leaves the partial
                    // component out of the list.
                    if (iteration == 100)
                    {
                        iteration = 0;
                        if (parameters.operationState.CancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                    }

                    iteration++;
                    curr = stack.Pop();
                    scc.Add(curr);
                } while (!node.Equals(curr));
                stronglyConnectedComponents.Add(scc);
                return;
            }
        }
        else
        {
            // dangling node without greedy edge forms its own component
            StepCountGraph<T>.Node top = stack.Pop();
            // Pushed at the start of this call with no successors visited since, so it is the
            // stack's top element.
            stronglyConnectedComponents.Add(new HashSet<StepCountGraph<T>.Node> { top });
        }
    }

    public TarjanBounded()
    {
        
    }
}
