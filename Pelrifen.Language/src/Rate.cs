/*
 * Wraps a behaviour with a rate expression. The expression is exposed only through RateExpression
 * and ChildExpressions, while assignments and the name are taken unchanged from the wrapped
 * behaviour. The Accept methods pass the node to the transformer overload for this type.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Language;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public sealed class Rate : Construct
	{
		public Rate(Expression rateExpression, Construct behaviour, ILocation location)
			: base(location)
		{
			if(rateExpression == null)
				throw new ArgumentNullException("rateExpression");
			if(behaviour == null)
				throw new ArgumentNullException("behaviour");
			
			this.rateExpression = rateExpression;
			this.behaviour = behaviour;
		}
		
		public override IEnumerable<Construct> Children {
			get { yield return behaviour; }
		}

		public override IEnumerable<Expression> ChildExpressions {
			get { yield return rateExpression; }
		}
		
		public Expression RateExpression {
			get { return rateExpression; }
		}
		
		public Construct Behaviour {
			get { return behaviour; }
		}

		/// <summary>
		/// The rate expression contributes no assignment; the index is passed straight through to
		/// the behaviour.
		/// </summary>
		public override IEnumerable<Assignment> GetAssignments(int index = 0) {
			return behaviour.GetAssignments(index);
		}
		
		public override string ToString()
		{
			// Prints only the keyword, not the rate or the behaviour.
			return "rate";
		}
		
		public override string GetName(){
			return behaviour.GetName();
		}
		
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
		
		private readonly Expression rateExpression;
		private readonly Construct behaviour;
	}
}
