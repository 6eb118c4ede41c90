/*
 * Runs Tarjan's strongly-connected-component algorithm on the subgraph a greedy policy picks out,
 * where each MergeGraph node follows only its chosen edge; FRET's trap checks consume the result.
 * All working state sits in static fields that DetectCycle resets on every call, so results depend
 * only on the current arguments. Components come out in Tarjan's usual order, each added only
 * after every component reachable from it.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Exploration;

namespace Pelrifen.Planning;

public sealed class Tarjan<T> where T : struct, IState<T>
{
    private static List<HashSet<MergeGraph<T>.Node>> stronglyConnectedComponents;

    private static Stack<MergeGraph<T>.Node> stack;

    /// <summary>
    /// Next depth-first number to hand out.
    /// </summary>
    private static int index;

    /// <summary>
    /// -1 marks a node not yet visited.
    /// </summary>
    private static Dictionary<MergeGraph<T>.Node,int> indexDict;

    /// <summary>
    /// Smallest depth-first number reachable from the node through its search subtree plus one edge
    /// to a node still on the stack; equality with the node's own number marks a component root.
    /// </summary>
    private static Dictionary<MergeGraph<T>.Node, int> lowlink;

    /// <summary>
    /// detects Cycles in mergeGraph with a greedy policy
    /// </summary>
    public static List<HashSet<MergeGraph<T>.Node>> DetectCycle(FRET<T>.Parameters parameters, MergeGraph<T> mergeGraph, Dictionary<MergeGraph<T>.Node, MergeGraph<T>.Edge> greedyPolicy)
    {
        // Every successor met later must also be a key of greedyPolicy, because both dictionaries
        // are indexed directly and a missing key throws.
        indexDict= new Dictionary<MergeGraph<T>.Node, int>();
        lowlink = new Dictionary<MergeGraph<T>.Node, int>();

        foreach (MergeGraph<T>.Node node in greedyPolicy.Keys)
        {
            indexDict.Add(node,-1);
            lowlink.Add(node, -1);
        }
        stronglyConnectedComponents = new List<HashSet<MergeGraph<T>.Node>>();
        index = 0;
        stack = new Stack<MergeGraph<T>.Node>();
        if (parameters.operationState.CancellationToken.IsCancellationRequested)
        {
            return stronglyConnectedComponents;
        }
        // Each still-unvisited key starts a new search, so nodes no other key reaches are still
        // covered.
        foreach (MergeGraph<T>.Node node in greedyPolicy.Keys)
        {
            if (indexDict[node] < 0)
            {
                Strongconnect(parameters, mergeGraph, node, greedyPolicy);
            }
        }
        return stronglyConnectedComponents;
    }

    /// <summary>
    /// Recursive depth-first search, so recursion depth grows with the length of greedy paths.
    /// </summary>
    private static void Strongconnect(FRET<T>.Parameters parameters, MergeGraph<T> mergeGraph, MergeGraph<T>.Node node, Dictionary<MergeGraph<T>.Node, MergeGraph<T>.Edge> greedyPolicy)
    {
        indexDict[node] = index;
        lowlink[node] = index;
        index++;
        stack.Push(node);

        MergeGraph<T>.Edge edge = greedyPolicy[node];
        if (edge is not null)
        {
            foreach (MergeGraph<T>.Node successor in mergeGraph.GetSuccessorNodes(node, edge))
            {
                if (indexDict[successor] < 0)
                {
                    Strongconnect(parameters, mergeGraph, successor, greedyPolicy);
                    lowlink[node] = Math.Min(lowlink[node], lowlink[successor]);
                }
                else if (stack.Contains(successor))
                {
                    // A successor still on the stack belongs to the component being built, so its
                    // number limits this node's lowlink. Finished nodes off the stack are already
                    // in closed components and are ignored. Stack.Contains scans the whole stack.
                    lowlink[node] = Math.Min(lowlink[node], indexDict[successor]);
                }
            }
            // Example: with A→B, B→A, B→C and no edge from C, A gets 0, B 1 and C 2. C is popped
            // at once as {C}. B sees A on the stack, so lowlink(B) becomes 0. Back at A the
            // lowlink equals 0, so B and A pop as {A,B}.
            if (lowlink[node] == indexDict[node])
            {
                HashSet<MergeGraph<T>.Node> scc = new HashSet<MergeGraph<T>.Node>();
                MergeGraph<T>.Node curr;
                int iteration = 0;
                do
                {
                    // Cancellation is polled every 100 pops; returning early leaves the partial
                    // component unrecorded.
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
            MergeGraph<T>.Node top = stack.Pop();
            // The node was pushed at the start of this call and nothing followed it, so it is
            // still the top of the stack.
            stronglyConnectedComponents.Add(new HashSet<MergeGraph<T>.Node> { top });
        }
    }

    public Tarjan()
    {
        
    }
}
