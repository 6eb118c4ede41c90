/*
 * Represents raising one exception symbol. Its only edge label is that exception, and beyond the
 * base hash, equality and the hash depend on the exception symbol alone.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Language;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public sealed class Throw : Construct
	{
		#region pelrifen.core.language.Construct
		
		public Throw(ExceptionSymbol exception, ILocation location) : base(location)
		{
			if(exception == null)	throw new ArgumentNullException("exception");
			
			this.exception = exception;
		}
		
		public ExceptionSymbol Exception { get { return exception; } }
		
		#region core pelrifen IAlphabetRefinable
		// ---- public ----
		public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
		{
			if(edgeLabels == null)
				edgeLabels = new HashSet<PelrifenEdgeLabel>();
			// Add returns true only when the exception is not yet in the set, so the first
			// refinement reports a change and later ones report none.
			return edgeLabels.Add(exception);
		}
		#endregion
		
		#region Overrides of object
		
		public override string ToString()
		{
			return "throw(" + exception.Name + ")";
		}
		
		public override bool Equals(Construct element)
		{
			if(element == this)
				return true;
			if(element == null || element.GetHashCode() != this.GetHashCode())
				return false;
			
			var other = element as Throw;
			return other != null && other.exception == exception;
		}
		
		protected override int GetSyntaxHashCodeValue ()
		{
			// Extending the base hash with the exception keeps throws of different exceptions
			// apart before Equals compares the symbols.
			return Hashing.ExtendHashCode(base.GetSyntaxHashCodeValue(), exception);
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
		
		private readonly ExceptionSymbol exception;
		#endregion
	}
}
