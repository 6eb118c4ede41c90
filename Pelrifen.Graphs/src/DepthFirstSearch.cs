using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Graphs
{
	/// <summary>
	/// Defines a method of exploring a graph in an order based on the depth of the visited nodes.
	/// </summary>
	public static class DepthFirstSearch
	{
		/// <summary>
		/// Visits each node in the graph, performing the specified action on that node.
		/// </summary>
		public static void DepthFirstPreApply<NT, ET, TT>(this IGraph<NT, ET, TT> graph, Action<NT> action)
			where NT : INode<NT, ET, TT>
			where ET : IEdge<NT, ET, TT>
			where TT : ITarget<NT, ET, TT>
		{
			// Null graph is not checked here; it fails when InitialNode is read, not with an
			// ArgumentNullException.
			if ( action is null ) throw new ArgumentNullException(nameof(action));

			ISet<NT> visited = new HashSet<NT>();
			Stack<NT> stack = new Stack<NT>();

			// Do the initial search from the given initial node.
			stack.Push(graph.InitialNode);
			while ( stack.Count != 0 )
			{
				NT node = stack.Pop();

				// Add returns false for a node already seen, so a node reached by several edges,
				// or by a cycle, is acted on once; equality follows NT's Equals and GetHashCode.
				if ( visited.Add(node) )
				{
					action(node);

					// Visit all nodes attached to the current, adding them to the stack to be visited
					//  next.
					foreach ( ET edge in node.Edges )
					{
						// Children are pushed in enumeration order, so the last target listed is
						// popped and visited first.
						foreach ( NT child in edge.Targets.Select(target => target.TargetNode) )
						{
							stack.Push(child);
						}
					}
				}
			}
		}
	}
}
