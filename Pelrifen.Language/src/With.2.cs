/*
 * A construct that pairs a condition expression with one behaviour construct. The behaviour is its
 * only construct child and the condition its only expression child, so tree walkers such as DOT
 * output visit both. Assignments come from the behaviour alone.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
	public sealed class With : Construct
	{		
		private readonly Expression condition;
		private readonly Construct behaviour;
		
		public With(Expression condition, Construct behaviour, ILocation location)
			: base(location)
		{
			if (condition == null) throw new ArgumentNullException("condition");
			if (behaviour == null) throw new ArgumentNullException("behaviour");
			this.condition = condition;
			this.behaviour = behaviour;
		}
	    
		public override IEnumerable<Construct> Children
		{
			get { yield return behaviour; }
		}
		
		public override IEnumerable<Expression> ChildExpressions
		{
			get { yield return condition; }
		}
		
		public Expression Condition
		{
			get { return condition; }
		}
		
		public Construct Behaviour
		{
			get { return behaviour; }
		}	
		
		/// <summary>
		/// Forwards index unchanged, so the condition adds no assignments of its own.
		/// </summary>
		public override IEnumerable<Assignment> GetAssignments(int index = 0)
		{
			return behaviour.GetAssignments(index);
		}		
	    
		public override string ToString()
		{
			return "with";
		}
		
		/// <summary>
		/// Both visitor hooks hand this node to the transformer's With-typed overloads.
		/// </summary>
		internal protected override Construct AcceptTraverse(SyntaxTransformer transformer)
		{
			return transformer.Traverse(this);
		}
		
		internal protected override Construct AcceptTransform(SyntaxTransformer transformer)
		{
			return transformer.Transform(this);
		}
	}
}
