using System.Collections.Generic;

namespace Pelrifen.Graphs
{
	/// <summary>
	/// Represents an edge that, when selected, may have multiple targets.
	/// </summary>
	public interface IEdge<NT, ET, TT>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		/// <summary>
		/// An enumerable of the targets for the edge.
		/// </summary>
		IEnumerable<TT> Targets { get; }
	}
}
