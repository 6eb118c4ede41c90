using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// Represents a boolean binary operator.
	/// </summary>
	public abstract class BooleanBinaryOperator : BinaryOperator
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BooleanBinaryOperator"/> class.
		/// </summary>
		/// <param name="left">The left operand.</param>
		/// <param name="right">The right operand.</param>
		/// <param name="location">The location at which this instance was defined, if any.</param>
		protected BooleanBinaryOperator(Expression left, Expression right, ILocation location)
			: base(left, right, location)
		{
		}

		/// <inheritdoc />
		public override ValueSymbolType Type
		{
			// The type is always bool, whatever the operands are. IsValid is what checks them.
			get { return BooleanType.Instance; }
		}
		
		/// <inheritdoc />
		public override bool IsValid(ComponentErrorHandler eh)
		{
			var baseValid = base.IsValid(eh);
			var valid = true;

			// Operands are checked only after the base checks pass. Both sides are checked, so
			// each error is reported.
			if (baseValid)
			{
				if (!BooleanType.Instance.IsAssignableFrom(left.Type))
				{
					eh(string.Empty, "Type error: expected \"bool\", found \"" + left.Type.ToString() + "\".", Severity.Error, left.Location);
					valid = false;
				}

				if (!BooleanType.Instance.IsAssignableFrom(right.Type))
				{
					eh(string.Empty, "Type error: expected \"bool\", found \"" + right.Type.ToString() + "\".", Severity.Error, right.Location);
					valid = false;
				}
			}

			return baseValid && valid;
		}
	}
}
