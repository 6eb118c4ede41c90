/*
 * Pairs a condition expression with a behaviour, in the same shape as StaticInvariant: the
 * condition is exposed through Condition and ChildExpressions, and the assignments and name pass
 * through from the behaviour.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public sealed class StaticWith : Construct
	{
		public StaticWith(Expression condition, Construct behaviour, ILocation location)
			: base(location)
		{
			// A null condition or behaviour throws ArgumentNullException, so neither getter ever
			// returns null.
			if(condition == null)		throw new ArgumentNullException("condition");
			if(behaviour == null)		throw new ArgumentNullException("behaviour");
			
			this.condition = condition;
			this.behaviour = behaviour;
		}
		
		public override IEnumerable<Construct> Children {
			get { yield return Behaviour; }
		}
		
		public override IEnumerable<Expression> ChildExpressions {
			get { yield return Condition; }
		}
		
		public Expression Condition { get { return condition; } }
		public Construct Behaviour 	{ get { return behaviour; } }

		public override IEnumerable<Assignment> GetAssignments(int index = 0) {
			return behaviour.GetAssignments(index);
		}
		
		public override string ToString()
		{
			// Only the keyword is printed; the condition is not rendered.
			return "with{}";
		}
		
		public override string GetName(){
			return behaviour.GetName();
		}
		
		#region pelrifen.core.language.ILanguageElement
		/// <summary>
		/// Dispatches to the transformer's overload for StaticWith.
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
		
		private readonly Expression condition;
		private readonly Construct behaviour;
	}
}
