using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	/// <summary>
	/// An invariant is an expression that must hold true while the control flow remains within the behaviour.
	/// </summary>
	public sealed class Invariant : Construct
	{
		/// <summary>
		/// Stores the condition of the invariant.
		/// </summary>
		private readonly Expression condition;
		/// <summary>
		/// Stores the behaviour that models the condition–behaviour pair.
		/// </summary>
		private readonly Construct behaviour;

		/// <summary>
		/// Initializes a new instance of the <see cref="Invariant"/> class.
		/// </summary>
		/// <param name="condition">The invariant condition. Must not be <c>null</c>.</param>
		/// <param name="behaviour">The associated behaviour. Must not be <c>null</c>.</param>
		public Invariant(Expression condition, Construct behaviour, ILocation location)
			: base(location)
		{
			// Both condition and behaviour are required.
			if (condition == null)
				throw new ArgumentNullException("condition");
			if (behaviour == null)
				throw new ArgumentNullException("behaviour");
			this.condition = condition;
			this.behaviour = behaviour;
		}

		/// <summary>
		/// Gets the children.
		/// </summary>
		/// <value>The children.</value>
		public override IEnumerable<Construct> Children
		{
			get { yield return this.behaviour; }
		}

		/// <summary>
		/// Exposing the condition here makes base equality and hashing distinguish invariants with
		/// different conditions.
		/// </summary>
		public override IEnumerable<Expressions.Expression> ChildExpressions
		{
			get { yield return this.condition; }
		}

		/// <summary>
		/// Gets the invariant condition.
		/// </summary>
		/// <value>The condition.</value>
		public Expression Condition
		{
			get { return this.condition; }
		}

		/// <summary>
		/// Gets the behaviour.
		/// </summary>
		/// <value>The behaviour.</value>
		public Construct Behaviour
		{
			get { return this.behaviour; }
		}

		/// <summary>
		/// The invariant adds no assignments of its own.
		/// </summary>
		public override IEnumerable<Expressions.Assignment> GetAssignments(int index = 0)
		{
			return this.behaviour.GetAssignments(index);
		}

		public override string ToString()
		{
			return "constrain";
		}

		public override string GetName()
		{
			// The name is that of the constrained behaviour.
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
