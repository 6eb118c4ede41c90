using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Graphs
{
	/// <summary>
	/// Contains the state information that lets subgraphs utilize the existing graph's data.
	/// </summary>
	internal sealed class SubgraphInfo<NT, ET, TT>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		/// <summary>
		/// Shared by every wrapper of one subgraph so each backing node maps to a single
		/// SubgraphNode, which makes reference equality between subgraph nodes hold; the concurrent
		/// map keeps that true when wrappers are created from several threads.
		/// </summary>
		internal readonly ConcurrentDictionary<NT, SubgraphNode<NT, ET, TT>> Nodes;

		internal readonly Func<NT, bool> NodeFilter;
		internal readonly Func<ET, bool> EdgeFilter;
		internal readonly Func<TT, bool> TargetFilter;

		public SubgraphInfo(Func<NT, bool> nodeFilter, Func<ET, bool> edgeFilter, Func<TT, bool> targetFilter)
		{
			if ( nodeFilter is null ) throw new ArgumentNullException(nameof(nodeFilter));
			if ( edgeFilter is null ) throw new ArgumentNullException(nameof(edgeFilter));
			if ( targetFilter is null ) throw new ArgumentNullException(nameof(targetFilter));

			this.Nodes = new ConcurrentDictionary<NT, SubgraphNode<NT, ET, TT>>();

			this.NodeFilter = nodeFilter;
			this.EdgeFilter = edgeFilter;
			this.TargetFilter = targetFilter;
		}
	}

	/// <summary>
	/// Represents a graph that points to an existing <see cref="IGraph{NT, ET, TT}"/>, using a
	///  set of filters to determine which node, edge, and target elements are used.
	/// </summary>
	public sealed class Subgraph<NT, ET, TT> : IGraph<SubgraphNode<NT, ET, TT>, SubgraphEdge<NT, ET, TT>, SubgraphTarget<NT, ET, TT>>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		private readonly SubgraphNode<NT, ET, TT> initialNode;
		private readonly SubgraphInfo<NT, ET, TT> info;

		/// <summary>
		/// Creates a new instance of <see cref="Subgraph{NT, ET, TT}"/> using a given <see cref="IGraph{NT, ET, TT}"/>
		///  and subsequent filters that each take one element and determine whether that element is
		///  part of the subgraph.
		/// </summary>
		/// <remarks>
		/// If the filter of the initial node of the given graph is <code>false</code>, then an exception
		///  is thrown.
		/// </remarks>
		public Subgraph(IGraph<NT, ET, TT> graph, Func<NT, bool> nodeFilter, Func<ET, bool> edgeFilter, Func<TT, bool> targetFilter)
		{
			if ( graph is null ) throw new ArgumentNullException(nameof(graph));

			// nodeFilter is invoked before SubgraphInfo checks it for null, so a null nodeFilter
			// throws NullReferenceException here instead of ArgumentNullException.
			if ( !nodeFilter(graph.InitialNode) )
				throw new ArgumentException();

			this.info = new SubgraphInfo<NT, ET, TT>(nodeFilter, edgeFilter, targetFilter);
			this.initialNode = new SubgraphNode<NT, ET, TT>(graph.InitialNode, this.info);
			// Seeding the map means a later target leading back to the initial node returns this
			// same instance.
			info.Nodes.TryAdd(graph.InitialNode, this.initialNode);
		}

		/// <summary>
		/// Gets the initial node of the subgraph.
		/// </summary>
		public SubgraphNode<NT, ET, TT> InitialNode => this.initialNode;
	}

	/// <summary>
	/// Represents a subgraph that enumerates nodes following a set of filters over an existing
	///  <see cref="IDisconnectedGraph{NT, ET, TT}"/>.
	/// </summary>
	public sealed class DisconnectedSubgraph<NT, ET, TT> : IDisconnectedGraph<SubgraphNode<NT, ET, TT>, SubgraphEdge<NT, ET, TT>, SubgraphTarget<NT, ET, TT>>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		private readonly SubgraphNode<NT, ET, TT>[] nodes;
		private readonly SubgraphInfo<NT, ET, TT> info;

		/// <summary>
		/// Creates a new instance of <see cref="DisconnectedSubgraph{NT, ET, TT}"/> using a given <see cref="IDisconnectedGraph{NT, ET, TT}"/>
		///  and subsequent filters that each take one element and determine whether that element is
		///  part of the subgraph.
		/// </summary>
		public DisconnectedSubgraph(IDisconnectedGraph<NT, ET, TT> graph, Func<NT, bool> nodeFilter, Func<ET, bool> edgeFilter, Func<TT, bool> targetFilter)
		{
			if ( graph is null ) throw new ArgumentNullException(nameof(graph));

			this.info = new SubgraphInfo<NT, ET, TT>(nodeFilter, edgeFilter, targetFilter);
			// ToArray evaluates the filter once now, so the node list is fixed even if the backing
			// graph changes.
			this.nodes = graph.Nodes.Where(nodeFilter).Select(node => new SubgraphNode<NT, ET, TT>(node, this.info)).ToArray();

			// TryAdd keeps the first wrapper when the backing graph lists a node twice; the array
			// still holds both wrappers, but targets resolve only to the first.
			foreach ( var kvp in this.nodes.Select(sgn => new KeyValuePair<NT, SubgraphNode<NT, ET, TT>>(sgn.Node, sgn)) )
			{
				info.Nodes.TryAdd(kvp.Key, kvp.Value);
			}
		}

		/// <summary>
		/// Gets the enumerable of nodes in the subgraph.
		/// </summary>
		public System.Collections.Generic.IEnumerable<SubgraphNode<NT, ET, TT>> Nodes => this.nodes;
	}

	/// <summary>
	/// Represents a node in a subgraph.
	/// </summary>
	/// <remarks>
	/// Subgraph Nodes are cached by their Subgraph, and, as such, referential equality can be used
	///  to determine that two nodes (that are both subgraph nodes) are equal.
	/// </remarks>
	public sealed class SubgraphNode<NT, ET, TT> : INode<SubgraphNode<NT, ET, TT>, SubgraphEdge<NT, ET, TT>, SubgraphTarget<NT, ET, TT>>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		private readonly NT node;
		private readonly SubgraphInfo<NT, ET, TT> info;

		/// <summary>
		/// The wrapper is not cached here; only SubgraphInfo.Nodes guarantees one wrapper per
		/// backing node, so construct only through it.
		/// </summary>
		internal SubgraphNode(NT node, SubgraphInfo<NT, ET, TT> info)
		{
			this.node = node;
			this.info = info;
		}

		/// <summary>
		/// Gets the backing <typeparamref name="NT"/> object.
		/// </summary>
		public NT Node => this.node;

		/// <summary>
		/// Gets the enumerable of the objects representing subgraph edges.
		/// </summary>
		public System.Collections.Generic.IEnumerable<SubgraphEdge<NT, ET, TT>> Edges =>
			this.node.Edges
				.Where(edge =>
					this.info.EdgeFilter(edge) &&
					edge.Targets.Any(target => this.info.TargetFilter(target) && this.info.NodeFilter(target.TargetNode)))
				.Select(edge => new SubgraphEdge<NT, ET, TT>(edge, this.info));
	}

	/// <summary>
	/// Represents an edge in a subgraph.
	/// </summary>
	public sealed class SubgraphEdge<NT, ET, TT> : IEdge<SubgraphNode<NT, ET, TT>, SubgraphEdge<NT, ET, TT>, SubgraphTarget<NT, ET, TT>>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		private readonly ET edge;
		private readonly SubgraphInfo<NT, ET, TT> info;

		internal SubgraphEdge(ET edge, SubgraphInfo<NT, ET, TT> info)
		{
			this.edge = edge;
			this.info = info;
		}

		/// <summary>
		/// Gets the backing <typeparamref name="ET"/> object.
		/// </summary>
		public ET Edge => this.edge;

		/// <summary>
		/// Gets the enumerable of the objects representing subgraph targets.
		/// </summary>
		public System.Collections.Generic.IEnumerable<SubgraphTarget<NT, ET, TT>> Targets => this.edge.Targets.Where(target => this.info.TargetFilter(target) && this.info.NodeFilter(target.TargetNode)).Select(target => new SubgraphTarget<NT, ET, TT>(target, this.info));
	}

	/// <summary>
	/// Represents a target in a subgraph.
	/// </summary>
	public sealed class SubgraphTarget<NT, ET, TT> : ITarget<SubgraphNode<NT, ET, TT>, SubgraphEdge<NT, ET, TT>, SubgraphTarget<NT, ET, TT>>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		private readonly TT target;
		private readonly SubgraphInfo<NT, ET, TT> info;

		internal SubgraphTarget(TT target, SubgraphInfo<NT, ET, TT> info)
		{
			this.target = target;
			this.info = info;
		}

		/// <summary>
		/// Gets the backing <typeparamref name="TT"/> object.
		/// </summary>
		public TT Target => this.target;

		/// <summary>
		/// Gets the node that this targets.
		/// </summary>
		public SubgraphNode<NT, ET, TT> TargetNode => this.info.Nodes.GetOrAdd(this.target.TargetNode, tn => new SubgraphNode<NT, ET, TT>(tn, this.info));
	}
}
