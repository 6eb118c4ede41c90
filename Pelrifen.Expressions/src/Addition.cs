using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// Represents an addition of two numeric expressions.
	/// </summary>
	public sealed class Addition : NumericBinaryOperator
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Addition"/> class with the given parameters.
		/// </summary>
		/// <param name="left">The left operand.</param>
		/// <param name="right">The right operand.</param>
		/// <param name="location">The location at which this instance was defined, if any.</param>
		public Addition(Expression left, Expression right, ILocation location = null)
			: base(left, right, location)
		{
		}

		/// <summary>
		/// Folds two numeric constants into one, e.g. 2 + 3 gives a NumericValue 5, and drops a
		/// zero operand, e.g. x + 0 gives x itself. The result may therefore be one of the
		/// arguments rather than a new node, and a dropped zero's location is lost.
		/// </summary>
		public static Expression Combine(Expression left, Expression right)
		{
			if (left == null)
				throw new ArgumentNullException("left");
			if (right == null)
				throw new ArgumentNullException("right");

			var lv = left as NumericValue;
			if (lv != null)
			{
				var rv = right as NumericValue;
				if (rv != null)
				{
					return new NumericValue(lv.Value + rv.Value, left.Location.Merge(right.Location));
				}
			}

			// Runs after folding, so 0 + 0 has already become a new constant with the merged
			// location.
			if (NumericValue.Zero.Equals(left))
				return right;

			if (NumericValue.Zero.Equals(right))
				return left;

			return new Addition(left, right, left.Location.Merge(right.Location));
		}
		
		/// <inheritdoc/>
		protected override string JaniOperator
		{
			// Written as the "op" attribute when serializing.
			get { return "+"; }
		}
		
		/// <inheritdoc/>
		public override bool IsCommutative
		{
			// This is only reported to callers. Equals and GetHashCode still compare the operands
			// by position.
			get { return true; }
		}
		
		/// <inheritdoc/>
		public override bool IsValid(ComponentErrorHandler eh)
		{
			return IsValidNumeric(eh);
		}

		/// <inheritdoc/>
		public override int GetHashCode()
		{
			// The seed differs per operator, so an addition and another operator over the same
			// operands usually hash differently.
			return GetHashCode(0x39BC6351);
		}

		/// <inheritdoc/>
		public override bool Equals(Expression element)
		{
			// A non-addition casts to null, which the base comparison treats as unequal.
			return Equals(element as Addition);
		}
		
		/// <inheritdoc/>
		public override string ToString()
		{
			// Only the operator symbol; the operands are not included.
			return "+";
		}
		
		/// <inheritdoc/>
		protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
		{
			return computation.Compute(this, state);
		}
		
		/// <inheritdoc/>
		protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
		{
			return transformer.Traverse(this);
		}
		
		/// <inheritdoc/>
		protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
		{
			return transformer.Transform(this);
		}
	}
}
