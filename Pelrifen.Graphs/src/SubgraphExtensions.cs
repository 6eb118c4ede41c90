using System;

namespace Pelrifen.Graphs
{
	/// <summary>
	/// Entry points that build filtered views; every filter must be non-null and each is invoked
	/// lazily whenever edges or targets are enumerated.
	/// </summary>
	public static class SubgraphExtensions
	{
		/// <summary>
		/// Gets a <see cref="Subgraph{NT, ET, TT}"/> using the given subgraph filters, resulting in an
		///  <see cref="Subgraph{NT, ET, TT}"/>.
		/// </summary>
		public static Subgraph<NT, ET, TT> GetSubgraph<NT, ET, TT>(this IGraph<NT, ET, TT> graph, Func<NT, bool> nodeFilter, Func<ET, bool> edgeFilter, Func<TT, bool> targetFilter)
			where NT : INode<NT, ET, TT>
			where ET : IEdge<NT, ET, TT>
			where TT : ITarget<NT, ET, TT>
		{
			// The initial node must pass nodeFilter or the constructor throws ArgumentException.
			return new Subgraph<NT, ET, TT>(graph, nodeFilter, edgeFilter, targetFilter);
		}

		/// <summary>
		/// Gets a <see cref="DisconnectedSubgraph{NT, ET, TT}"/> using the given subgraph filters, resulting
		///  in an <see cref="IDisconnectedGraph{NT, ET, TT}"/>.
		/// </summary>
		public static DisconnectedSubgraph<NT, ET, TT> GetSubgraph<NT, ET, TT>(this IDisconnectedGraph<NT, ET, TT> graph, Func<NT, bool> nodeFilter, Func<ET, bool> edgeFilter, Func<TT, bool> targetFilter)
			where NT : INode<NT, ET, TT>
			where ET : IEdge<NT, ET, TT>
			where TT : ITarget<NT, ET, TT>
		{
			return new DisconnectedSubgraph<NT, ET, TT>(graph, nodeFilter, edgeFilter, targetFilter);
		}

		/// <summary>
		/// Gets a <see cref="DisconnectedSubgraph{NT, ET, TT}"/> using the given subgraph filters, resulting
		///  in an <see cref="IDisconnectedGraph{NT, ET, TT}"/>.
		/// </summary>
		public static DisconnectedSubgraph<NT, ET, TT> GetDisconnectedSubgraph<NT, ET, TT>(this IGraph<NT, ET, TT> graph, Func<NT, bool> nodeFilter, Func<ET, bool> edgeFilter, Func<TT, bool> targetFilter)
			where NT : INode<NT, ET, TT>
			where ET : IEdge<NT, ET, TT>
			where TT : ITarget<NT, ET, TT>
		{
			// The backing graph is walked once, depth-first from its initial node, before
			// filtering, so only reachable nodes can appear; unlike GetSubgraph, the initial node
			// may be filtered out without error.
			return new DisconnectedSubgraph<NT, ET, TT>(new DisconnectedGraph<NT, ET, TT>(graph), nodeFilter, edgeFilter, targetFilter);
		}
	}
}
