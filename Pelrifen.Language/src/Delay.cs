/*
 * Models a delay step made of a delay expression, a condition and one inner behaviour, together
 * with a clock variable and a sample variable; all five must be non-null. Equality and hashing
 * come from the base class, which compares the single child behaviour and the four child
 * expressions in the order they are yielded. GetAssignments resets the clock to zero and, only for
 * a non-constant delay, stores the delay expression in the sample variable, then combines these
 * with the inner behaviour's assignments.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using System.Linq;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	public sealed class Delay : Construct
	{
		private readonly Expression expression;
		private readonly Expression condition;
		private readonly Construct behaviour;

		private readonly VariableReference clockVariable;
		private readonly VariableReference sampleVariable;

		public Delay(Expression expression, Expression condition, Construct behaviour, VariableReference clockVariable, VariableReference sampleVariable, ILocation location)
			: base(location)
		{
			if (expression == null)
				throw new ArgumentNullException("expression");
			if (condition == null)
				throw new ArgumentNullException("condition");
			if (behaviour == null)
				throw new ArgumentNullException("behaviour");
			if (clockVariable == null)
				throw new ArgumentNullException("clockVariable");
			if (sampleVariable == null)
				throw new ArgumentNullException("sampleVariable");
			this.expression = expression;
			this.condition = condition;
			this.behaviour = behaviour;
			this.clockVariable = clockVariable;
			this.sampleVariable = sampleVariable;
		}

		public override IEnumerable<Construct> Children
		{
			get { yield return this.behaviour; }
		}

		/// <summary>
		/// The order here (delay expression, condition, clock, sample) feeds the base class's
		/// ordered equality check and hash, so changing it changes hash values.
		/// </summary>
		public override IEnumerable<Expressions.Expression> ChildExpressions
		{
			get { yield return this.expression; yield return this.condition; yield return this.clockVariable; yield return this.sampleVariable; }
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="Delay"/> has a constant or probabilistic delay.
		/// </summary>
		/// <value><c>true</c> for constant delays; otherwise <c>false</c>.</value>
		public bool IsConstantDelay
		{
			get { return this.expression.IsConstant; }
		}

		public Expression Expression
		{
			get { return this.expression; }
		}

		public Expression Condition
		{
			get { return this.condition; }
		}

		/// <summary>
		/// Gets the behaviour of this instance.
		/// </summary>
		/// <value>The behaviour.</value>
		public Construct Behaviour
		{
			get { return this.behaviour; }
		}

		public VariableReference ClockVariable
		{
			get { return this.clockVariable; }
		}

		public VariableReference SampleVariable
		{
			get { return this.sampleVariable; }
		}

		public override IEnumerable<Expressions.Assignment> GetAssignments(int index = 0)
		{
			// The clock variable is reset to zero at the given index in every case, so a constant
			// delay yields just this one assignment of its own.
			Expressions.Assignment[] assignments = [
				new Expressions.Assignment(
					this.clockVariable,
					new NumericValue(0, Location),
					index,
					Location),
			];

			// A non-constant delay also writes the delay expression into the sample variable,
			// giving two own assignments in order: clock := 0, then sample := expression.
			if (!this.IsConstantDelay)
				assignments = assignments.Append(new Expressions.Assignment(
					this.sampleVariable,
					this.expression,
					index,
					Location));

			return assignments.Sequence(
				this.behaviour.GetAssignments(index));
		}

		public override string ToString()
		{
			return "delay";
		}

		/// <summary>
		/// Delay contributes no name of its own, so the inner behaviour's name, possibly null, is
		/// returned.
		/// </summary>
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
