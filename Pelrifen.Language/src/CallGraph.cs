/*
 * Exposes the call graph reachable from one fixed start node. The node set is not stored: each
 * enumeration of Nodes walks the edges again from that node, so it reflects the edges as they are
 * at that time.
 */
using Pelrifen.Graphs;
using System;
using System.Collections.Generic;

namespace Pelrifen.Language
{
    public sealed class CallGraph : IGraph<CallGraphNode, CallGraphEdge, CallGraphEdge>
    {
        private readonly CallGraphNode initialNode;

        public CallGraph(CallGraphNode initialNode)
        {
            if (initialNode == null)
                throw new ArgumentNullException(nameof(initialNode));
            this.initialNode = initialNode;
        }

        public IEnumerable<CallGraphNode> Nodes
        {
            get
            {
                // This is a depth-first walk with an explicit stack. Because done.Add returns
                // false for a node already seen, each node is yielded once even when there are
                // cycles or shared callees. The initial node is always yielded first, and
                // unreachable nodes never appear.
                var agenda = new Stack<CallGraphNode>();
                var done = new HashSet<CallGraphNode>();
                agenda.Push(initialNode);
                while (agenda.Count > 0)
                {
                    var current = agenda.Pop();
                    if (done.Add(current))
                    {
                        yield return current;
                        foreach (var edge in current.Edges)
                            agenda.Push(edge.TargetNode);
                    }
                }
            }
        }

        public CallGraphNode InitialNode => initialNode;
    }
}
