using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Graphs
{
	/// <summary>
	/// Defines a method of dividing a graph into sets of strongly-connected components.
	/// </summary>
	public static class StronglyConnectedComponents
	{
		/// <summary>
		/// Gets the Strongly-Connected Components of the given graph.
		/// </summary>
		/// <remarks>
		/// In addition to the condition that each non-trivial component is strongly-connected, each trivial
		///  component contained cannot be grouped to form a larger strongly-connected component.
		/// </remarks>
		public static IEnumerable<NT[]> GetStronglyConnectedComponents<NT, ET, TT>(this IDisconnectedGraph<NT, ET, TT> graph)
			where NT : INode<NT, ET, TT>
			where ET : IEdge<NT, ET, TT>
			where TT : ITarget<NT, ET, TT>
		{
			// One state is shared across all start nodes, so a node reached from an earlier start
			// is skipped and never split across two components.
			TarjanState<NT> state = new TarjanState<NT>();
			foreach ( NT node in graph.Nodes )
			{
				if ( !state.IsVisited(node) )
				{
					// Components come out in reverse topological order: a component is yielded
					// only after every component it can reach.
					foreach ( NT[] component in StrongConnect<NT, ET, TT>(node, state) )
					{
						yield return component;
					}
				}
			}
		}

		/// <summary>
		/// Gets the Strongly-Connected Components of the given graph.
		/// </summary>
		/// <remarks>
		/// In addition to the condition that each non-trivial component is strongly-connected, each trivial
		///  component contained cannot be grouped to form a larger strongly-connected component.
		/// </remarks>
		public static IEnumerable<NT[]> GetStronglyConnectedComponents<NT, ET, TT>(this IGraph<NT, ET, TT> graph)
			where NT : INode<NT, ET, TT>
			where ET : IEdge<NT, ET, TT>
			where TT : ITarget<NT, ET, TT>
		{
			TarjanState<NT> state = new TarjanState<NT>();
			// Only nodes reachable from the initial node are visited; the result is lazy and the
			// state is created afresh for each enumeration.
			foreach ( NT[] component in StrongConnect<NT, ET, TT>(graph.InitialNode, state) )
			{
				yield return component;
			}
		}

		/// <summary>
		/// Recursive Tarjan step: recursion depth grows with the longest DFS path, so a very long
		/// chain can overflow the call stack.
		/// </summary>
		private static IEnumerable<NT[]> StrongConnect<NT, ET, TT>(NT node, TarjanState<NT> state)
			where NT : INode<NT, ET, TT>
			where ET : IEdge<NT, ET, TT>
			where TT : ITarget<NT, ET, TT>
		{
			state.VisitNode(node);

			// Visit each successor.
			foreach ( ET edge in node.Edges )
			{
				foreach ( TT target in edge.Targets )
				{
					NT succ = target.TargetNode;

					if ( !state.IsVisited(succ) )
					{
						// It hasn't been visited yet; recur on it.
						foreach ( NT[] component in StrongConnect<NT, ET, TT>(succ, state) )
						{
							yield return component;
						}

						// A child's low-link can only pull this node's low-link down, joining it
						// to a component rooted higher in the DFS tree.
						state.SetLowValue(node, Math.Min(state.GetLowValue(node), state.GetLowValue(succ)));
					}
					else if ( state.GetDFSNum(succ) < state.GetDFSNum(node) && state.IsOnStack(succ) )
					{
						// Successor is in the stack and hence in the current SCC

						// If w is not on the stack, then (v, w) is a cross-edge in the DFS tree and
						//  must be ignored

						/* Note: The next line may look odd - but is correct.
						 * It says w.index not w.lowlink; that is deliberate and from the original
						 * paper */
						state.SetLowValue(node, Math.Min(state.GetLowValue(node), state.GetDFSNum(succ)));
					}
				}
			}

			// If v is a root node, pop the stack and generate an SCC
			if ( state.IsRoot(node) )
			{
				// Popping until the root itself comes off takes exactly the nodes pushed after it
				// that are still on the stack; for a root with index 3 and stack [.., 3, 5, 4] the
				// component is {4, 5, 3}.
				LinkedList<NT> component = new LinkedList<NT>();

				NT n;
				do
				{
					n = state.PopNode();

					component.AddLast(n);
				}
				while ( !n.Equals(node) );

				yield return component.ToArray();
			}
		}

		/// <summary>
		/// Contains state information for the Tarjan algorithm.
		/// </summary>
		private sealed class TarjanState<NT>
		{
			private readonly IDictionary<NT, int> index = new Dictionary<NT, int>();
			private readonly IDictionary<NT, int> lowlink = new Dictionary<NT, int>();
			private readonly Stack<NT> stack = new Stack<NT>();
			private int nextIndex = 0;

			/// <summary>
			/// Gets a value indicating whether the given node has been visited.
			/// </summary>
			public bool IsVisited(NT node) => this.index.ContainsKey(node);

			/// <summary>
			/// Visit the given node, adding it to the next free index.
			/// </summary>
			public int VisitNode(NT node)
			{
				// Add throws on a node already indexed, so callers must check IsVisited first.
				this.index.Add(node, this.nextIndex);
				this.lowlink.Add(node, this.nextIndex);
				this.stack.Push(node);
				// Indices start at 0 and rise by one per visited node, so they also give DFS visit
				// order.
				return this.nextIndex++;
			}

			/// <summary>
			/// Returns a value indicating whether the given node is a root node of a component.
			/// </summary>
			public bool IsRoot(NT node) => this.lowlink[node] == this.index[node];

			/// <summary>
			/// Sets the low-link value of the given node.
			/// </summary>
			public void SetLowValue(NT node, int value) => this.lowlink[node] = value;

			/// <summary>
			/// Gets the low-link value of the given node.
			/// </summary>
			public int GetLowValue(NT node) => this.lowlink[node];

			/// <summary>
			/// Gets the DFS number of the given node.
			/// </summary>
			public int GetDFSNum(NT node) => this.index[node];

			/// <summary>
			/// Returns a value indicating whether the given node is on the stack.
			/// </summary>
			public bool IsOnStack(NT node) => this.stack.Contains(node);

			/// <summary>
			/// Removes the top node from the stack and returns it.
			/// </summary>
			public NT PopNode() => this.stack.Pop();
		}
	}
}
