using System.Collections.Generic;

namespace Pelrifen.Graphs
{
	/// <summary>
	/// A node contained by the graph.
	/// </summary>
	public interface INode<NT, ET, TT>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		/// <summary>
		/// An enumerable of the edges out of this node.
		/// </summary>
		IEnumerable<ET> Edges { get; }
	}
}
