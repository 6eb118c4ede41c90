using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	/// <summary>
	/// A dummy static <see cref="Construct"/> for the initial value of the respective <see cref="ProcessSymbol"/>.
	/// </summary>
	public sealed class StopProcess : Construct
	{
		/// <summary>
		/// Shared instance at a dummy location. Separate instances with a real location can still
		/// be created through the constructor.
		/// </summary>
		public static readonly StopProcess Stop = new StopProcess(DummyLocation.Instance);
		public StopProcess(ILocation location) : base(location)
		{
		}
		
		#region Overrides of object
		
		public override string ToString()
		{
			return "stop";
		}
		
		#endregion
		
		#region pelrifen.core.language.ILanguageElement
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
