using System.Collections.Generic;

namespace Pelrifen.Graphs
{
	/// <summary>
	/// Represents a (possibly) disconnected graph that exposes each of its nodes.
	/// </summary>
	public interface IDisconnectedGraph<NT, ET, TT>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		/// <summary>
		/// Enumerates the nodes in the graph.
		/// </summary>
		IEnumerable<NT> Nodes { get; }
	}
}
