using System;
using System.Collections.Generic;

namespace Pelrifen.Graphs
{
	/// <summary>
	/// Exposes a list of nodes where each node can be reached through the initial node.
	/// </summary>
	public class DisconnectedGraph<NT, ET, TT> : IDisconnectedGraph<NT, ET, TT>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		// A reference to the nodes in the graph.
		private readonly IEnumerable<NT> nodes;

		/// <summary>
		/// Creates a new instance of <see cref="DisconnectedGraph{NT, ET, TT}"/> using the given
		///  enumerable.
		/// </summary>
		public DisconnectedGraph(IEnumerable<NT> nodes)
		{
			// The enumerable is kept as given, not copied, so a lazy sequence is re-evaluated each
			// time Nodes is read.
			this.nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
		}

		/// <summary>
		/// Creates a new instance of <see cref="DisconnectedGraph{NT, ET, TT}"/> by enumerating the nodes
		///  that can be reached from the starting node of the given graph.
		/// </summary>
		public DisconnectedGraph(IGraph<NT, ET, TT> graph)
		{
			if ( graph is null ) throw new ArgumentNullException(nameof(graph));

			this.nodes = GetNodes(graph);
		}

		/// <summary>
		/// Gets all of the nodes of the graph as an <see cref="IEnumerable{NT}"/>.
		/// </summary>
		public IEnumerable<NT> Nodes => this.nodes;

		/// <summary>
		/// Enumerates the nodes in the given graph by exploring the graph structure from the initial
		///  node.
		/// </summary>
		private static IEnumerable<NT> GetNodes(IGraph<NT, ET, TT> graph)
		{
			ICollection<NT> nodes = new LinkedList<NT>();
			// The list gets nodes in visit order, so Nodes starts with the initial node; the graph
			// is walked once here, not on each enumeration.
			graph.DepthFirstPreApply(nodes.Add);
			return nodes;
		}
	}
}
