/*
 * Represents the successfully terminated behaviour, printed as a check mark. Termination is a
 * shared instance with a dummy location, though new instances with real locations can also be
 * created.
 */
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public sealed class TerminatedProcess : Construct
	{
		public static readonly TerminatedProcess Termination = new TerminatedProcess(DummyLocation.Instance);
		public TerminatedProcess (ILocation location) : base(location)
		{
		}

		#region Overrides of object
		
		public override string ToString()
		{
			return "✓";
		}
		
		#endregion
		
		#region pelrifen.core.language.ILanguageElement
		/// <summary>
		/// Dispatches to the transformer overload for terminated processes.
		/// </summary>
		protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
		{
			return transformer.Traverse(this);
		}
		
		protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
		{
			return transformer.Transform(this);
		}
		#endregion
	}
}
