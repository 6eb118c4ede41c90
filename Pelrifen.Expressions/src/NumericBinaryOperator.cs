using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// Represents a numeric binary operator.
	/// </summary>
	public abstract class NumericBinaryOperator : BinaryOperator
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="NumericBinaryOperator"/> class.
		/// </summary>
		/// <param name="left">The left operand.</param>
		/// <param name="right">The right operand.</param>
		/// <param name="location">The location at which this instance was defined, if any.</param>
		protected NumericBinaryOperator(Expression left, Expression right, ILocation location)
			: base(left, right, location)
		{
		}

		/// <inheritdoc />
		public override ValueSymbolType Type
		{
			// The result is int only when both operands are assignable to int, otherwise real.
			// Example: int + int gives int, and int + real gives real.
			get { return IntegerType.Instance.IsAssignableFrom(left.Type) && IntegerType.Instance.IsAssignableFrom(right.Type) ? IntegerType.Instance : RealType.Instance; }
		}

		/// <summary>
		/// Checks whether this instance is a valid expression (when the operator is numeric).
		/// </summary>
		/// <returns><c>true</c> if this instance is a valid expression, <c>false</c> otherwise.</returns>
		protected bool IsValidNumeric(ComponentErrorHandler eh)
		{
			// This is not an override, so each subclass must call it from its own IsValid, as
			// Addition does.
			var baseValid = base.IsValid(eh);
			var valid = true;

			if (baseValid)
			{
				if (!left.Type.IsNumeric)
				{
					eh(string.Empty, "Type error: expected numeric type, found \"" + left.Type.ToString() + "\".", Severity.Error, left.Location);
					valid = false;
				}

				if (!right.Type.IsNumeric)
				{
					eh(string.Empty, "Type error: expected numeric type, found \"" + right.Type.ToString() + "\".", Severity.Error, right.Location);
					valid = false;
				}
			}

			return baseValid && valid;
		}
	}
}
