namespace Pelrifen.Graphs
{
	/// <summary>
	/// Represents a graph where each node may have multiple edges, each of which may have multiple targets.
	/// </summary>
	public interface IGraph<NT, ET, TT>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		/// <summary>
		/// The starting node of the graph.
		/// </summary>
		NT InitialNode { get; }
	}
}
