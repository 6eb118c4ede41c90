/*
 * Attaches a condition expression to a behaviour. The condition is reachable only through
 * Condition and ChildExpressions, while the children, assignments and name all come from the
 * wrapped behaviour.
 */
using System;
using Pelrifen.Language;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	/// <summary>
	/// [p before-onset J] Can be thought of as a semantic assertion that is checked before embarking
	/// on the evolution of p.
	/// </summary>
	public sealed class StaticInvariant : Construct
	{
		/// <summary>
		/// Both the condition and the behaviour are required; a null for either throws
		/// ArgumentNullException.
		/// </summary>
		public StaticInvariant(Expression condition, Construct behaviour, ILocation location)
			: base(location)
		{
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

		/// <summary>
		/// Assignments pass through with the same index, so the condition adds none.
		/// </summary>
		public override IEnumerable<Assignment> GetAssignments(int index = 0) {
			return behaviour.GetAssignments(index);
		}
		
		public override string ToString()
		{
			// The printed form shows neither the condition nor the behaviour.
			return "constrain{}";
		}
		
		public override string GetName(){
			return behaviour.GetName();
		}
		
		#region pelrifen.core.language.ILanguageElement
		/// <summary>
		/// Each Accept method passes this node to the transformer overload for StaticInvariant, so
		/// a transformer handles it separately from StaticWith.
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
