/*
 * Guards an inner behaviour with a condition expression, and both are required. Assignments and
 * name pass straight through to the behaviour, while equality and hashing come from the base
 * class, which compares the behaviour and then the condition.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	public sealed class Guard : Construct
	{
		private readonly Expression condition;
		private readonly Construct behaviour;

		public Guard(Expression condition, Construct behaviour, ILocation location)
			: base(location)
		{
			if (condition == null)
				throw new ArgumentNullException("condition");
			if (behaviour == null)
				throw new ArgumentNullException("behaviour");
			this.condition = condition;
			this.behaviour = behaviour;
		}

		public override IEnumerable<Construct> Children
		{
			get { yield return this.behaviour; }
		}

		/// <summary>
		/// The condition is the only child expression, so the base hash and Equals include it
		/// alongside the behaviour; two guards with equal behaviours but different conditions are
		/// not equal.
		/// </summary>
		public override IEnumerable<Expressions.Expression> ChildExpressions
		{
			get { yield return this.condition; }
		}

		public Expression Condition
		{
			get { return this.condition; }
		}

		public Construct Behaviour
		{
			get { return this.behaviour; }
		}

		/// <summary>
		/// The index is passed through unchanged; the guard itself adds no assignments.
		/// </summary>
		public override IEnumerable<Expressions.Assignment> GetAssignments(int index = 0)
		{
			return this.behaviour.GetAssignments(index);
		}

		public override string ToString()
		{
			return "when";
		}

		public override string GetName()
		{
			return this.Behaviour.GetName();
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
