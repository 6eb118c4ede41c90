/*
 * Keeps only a starting node and works out the rest of the graph on demand, by depth-first
 * traversal along each node's edges. The constructor rejects a null starting node. Each
 * enumeration of Nodes runs a fresh traversal, so it reflects the edges as they are at that time.
 */
using Pelrifen.Expressions;
using System.Collections.Generic;
using System;
using Pelrifen.Automaton;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
  /// <summary>
  /// User-defined function graphs.
  /// </summary>
  public sealed class CallGraph : Pelrifen.Graphs.IGraph<CallGraphNode,CallGraphEdge,CallGraphEdge>
  {
    readonly CallGraphNode initialNode;
    public CallGraph (CallGraphNode initialNode)
    {
      if (initialNode == null)
        throw new ArgumentNullException ("initialNode");
      this.initialNode = initialNode;
    }

    public IEnumerable<CallGraphNode> Nodes
    {
      get
      {
        Stack<CallGraphNode> agenda = new Stack<CallGraphNode>();
        HashSet<CallGraphNode> done = new HashSet<CallGraphNode>();
        agenda.Push (initialNode);
        while (agenda.Count != 0)
        {
          CallGraphNode current = agenda.Pop();
          // Add returns false for a node already visited, so cycles and nodes reached by several
          // edges are yielded only once and the loop ends. Children are pushed onto a stack, so
          // the order is depth-first.
          if (done.Add (current))
          {
            yield return current;
            foreach (var edge in current.Edges)
              agenda.Push (edge.TargetNode);
          }
        }
      }
    }

    public CallGraphNode InitialNode
    {
      get { return initialNode; }
    }
  }
}
