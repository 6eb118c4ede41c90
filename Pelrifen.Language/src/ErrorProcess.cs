/*
 * Models an error state with no children, child expressions, assignments or name; equality and
 * hashing come from the base class, so any two instances compare equal by type alone, whatever
 * their location.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	/// <summary>
	/// Models an error state that has no further behaviour.
	/// </summary>
	public sealed class ErrorProcess : Construct
	{
		public ErrorProcess(ILocation location)
			: base(location)
		{
		}

		public override string ToString()
		{
			return "abort";
		}

		protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
		{
			return transformer.Traverse(this);
		}

		protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
		{
			return transformer.Transform(this);
		}
	}
}
