namespace Pelrifen.Graphs
{
	/// <summary>
	/// A target of an edge.
	/// </summary>
	public interface ITarget<NT, ET, TT>
		where NT : INode<NT, ET, TT>
		where ET : IEdge<NT, ET, TT>
		where TT : ITarget<NT, ET, TT>
	{
		/// <summary>
		/// The node that this targets.
		/// </summary>
		NT TargetNode { get; }
	}
}
