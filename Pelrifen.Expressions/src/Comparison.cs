/*
 * Defines the comparison operators, all of bool type. EqualityComparison covers = and ≠; these are
 * commutative and need operand types where one is the same as, or assignable from, the other.
 * NumericalComparison is the base of ordering comparisons such as < and >; these are not
 * commutative and need numeric operands. Each concrete comparison can flip its operands while
 * keeping the meaning, negate to the complementary operator, report its ComparisonOperator and
 * rebuild itself with new operands. Create maps a ComparisonOperator back to a concrete class.
 */
using System;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public abstract class Comparison : BinaryOperator
    {
		protected Comparison(Expression left, Expression right, ILocation? location)
			: base(left, right, location)
        {
        }

        /// <summary>
        /// A comparison is bool whatever its operand types; operand compatibility is checked in the
        /// subclasses' IsValid.
        /// </summary>
        public override ValueSymbolType Type
        {
            get
            {
                return BooleanType.Instance;
            }
        }

		/// <summary>
		/// Flip swaps the operands and picks the operator that keeps the meaning, so a &lt; b
		/// becomes b &gt; a. Negate keeps the operands and picks the complement, so a &lt; b
		/// becomes a &gt;= b.
		/// </summary>
		public abstract Comparison Flip();

		public abstract Comparison Negate();

		public abstract ComparisonOperator Operator { get; }

		/// <summary>
		/// Keeps both operands, and this location unless a new one is given, and changes only the
		/// operator through Create. For example, Rebuild(ComparisonOperator.Equal) on a &lt; b
		/// gives a = b.
		/// </summary>
		public Comparison Rebuild(ComparisonOperator op, ILocation? location = null)
        {
            return Comparison.Create(this.left, this.right, op, location ?? this.Location);
        }

		public abstract Comparison Rebuild(Expression left, Expression right, ILocation location);

		/// <summary>
		/// Maps each listed ComparisonOperator value to its concrete class and throws
		/// InvalidOperationException for any other value. A null location is passed on, so the base
		/// constructor then merges the operand locations.
		/// </summary>
		public static Comparison Create(Expression left, Expression right, ComparisonOperator op, ILocation? location = null)
        {
			Comparison result;

            switch (op)
            {
                case ComparisonOperator.Equal:
                    result = new Equal(left, right, location);
                    break;
                case ComparisonOperator.NotEqual:
                    result = new NotEqual(left, right, location);
                    break;
                case ComparisonOperator.GreaterThan:
                    result = new GreaterThan(left, right, location);
                    break;
                case ComparisonOperator.GreaterThanOrEqual:
                    result = new GreaterThanOrEqual(left, right, location);
                    break;
                case ComparisonOperator.LessThan:
                    result = new LessThan(left, right, location);
                    break;
                case ComparisonOperator.LessThanOrEqual:
                    result = new LessThanOrEqual(left, right, location);
                    break;
                default:
                    throw new InvalidOperationException();
            }

			return result;
		}
    }

    public abstract class EqualityComparison : Comparison
    {
		protected EqualityComparison(Expression left, Expression right, ILocation? location)
			: base(left, right, location)
		{
		}

		/// <summary>
		/// Equality and inequality give the same truth value with the operands swapped.
		/// </summary>
		public override bool IsCommutative
        {
            get { return true; }
        }

        public override bool IsValid(ComponentErrorHandler eh)
        {
            var isValid1 = base.IsValid(eh);
            var isValid2 = true;

            // Operand types are compatible when they are the same or either is assignable from the
            // other. Types T and U with neither relation give one error spanning both operands.
            // The check runs only when the base check passed.
            if (isValid1 && this.left.Type != this.right.Type && !this.left.Type.IsAssignableFrom(this.right.Type) && !this.right.Type.IsAssignableFrom(this.left.Type))
            {
                eh(string.Empty, "Incompatible types \"" + this.left.Type.ToString() + "\" and \"" + this.right.Type.ToString() + "\".", Severity.Fatal, this.left.Location.Merge(this.right.Location));
                isValid2 = false;
            }

            return isValid1 && isValid2;
        }
    }

    public sealed class Equal : EqualityComparison
    {
		/// <summary>
		/// With no location, the operand locations are merged by the base constructor.
		/// </summary>
		public Equal(Expression left, Expression right, ILocation? location = null)
			: base(left, right, location)
		{
		}

		protected override string JaniOperator => "=";

        /// <summary>
        /// Each concrete comparison has its own seed, so a = b and a ≠ b usually hash differently
        /// despite equal operands.
        /// </summary>
        public override int GetHashCode()
        {
            return this.GetHashCode(291634752);
        }

        public override bool Equals(Expression element)
        {
            // A non-Equal argument becomes null and the helper returns false, so a = b never
            // equals a ≠ b.
            return this.Equals((element as Equal)!);
        }

        /// <summary>
        /// Swapping the operands keeps the meaning because equality is symmetric; the location is
        /// kept.
        /// </summary>
        public override Comparison Flip()
        {
            return new Equal(this.right, this.left, this.Location);
        }

        /// <summary>
        /// a = b negates to a ≠ b with the same operands and location.
        /// </summary>
        public override Comparison Negate()
        {
            return new NotEqual(this.left, this.right, this.Location);
        }

		/// <summary>
		/// Builds a new Equal from the given operands and location, keeping only the operator of
		/// this instance.
		/// </summary>
		public override Comparison Rebuild(Expression left, Expression right, ILocation location)
		{
			return new Equal(left, right, location);
		}

		public override ComparisonOperator Operator => ComparisonOperator.Equal;

		public override string ToString()
        {
            return "==";
        }

		protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
		{
			return computation.Compute(this, state);
		}

		protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }

    public sealed class NotEqual : EqualityComparison
    {
		public NotEqual(Expression left, Expression right, ILocation? location = null)
			: base(left, right, location)
		{
		}

		protected override string JaniOperator => "≠";

        public override int GetHashCode()
        {
            return this.GetHashCode(-640195375);
        }

        public override bool Equals(Expression element)
        {
            return this.Equals((element as NotEqual)!);
        }

        public override Comparison Flip()
        {
            // a ≠ b flips to b ≠ a.
            return new NotEqual(this.right, this.left, this.Location);
        }

        public override Comparison Negate()
        {
            // a ≠ b negates to a = b.
            return new Equal(this.left, this.right, this.Location);
        }

		public override Comparison Rebuild(Expression left, Expression right, ILocation location)
		{
			return new NotEqual(left, right, location);
		}

		public override ComparisonOperator Operator => ComparisonOperator.NotEqual;

		public override string ToString()
        {
            return "!=";
        }

		protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
		{
			return computation.Compute(this, state);
		}

		protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }

    public abstract class NumericalComparison : Comparison
    {
		protected NumericalComparison(Expression left, Expression right, ILocation? location)
			: base(left, right, location)
		{
		}

		/// <summary>
		/// Ordering depends on operand order, so these comparisons are not commutative.
		/// </summary>
		public override bool IsCommutative
        {
            get { return false; }
        }

        /// <summary>
        /// Each operand must have a numeric type. Both are checked, so two errors can be reported,
        /// each at its own operand's location, but only after the base check passed.
        /// </summary>
        public override bool IsValid(ComponentErrorHandler eh)
        {
            var isValid1 = base.IsValid(eh);
            var isValid2 = true;

            if (isValid1)
            {
                if (!this.left.Type.IsNumeric)
                {
                    eh(string.Empty, "Type error: expected numeric type, found \"" + this.left.Type.ToString() + "\".", Severity.Fatal, this.left.Location);
                    isValid2 = false;
                }

                if (!this.right.Type.IsNumeric)
                {
					eh(string.Empty, "Type error: expected numeric type, found \"" + this.right.Type.ToString() + "\".", Severity.Fatal, this.right.Location);
					isValid2 = false;
				}
            }

            return isValid1 && isValid2;
        }
    }

    public sealed class LessThan : NumericalComparison
    {
		public LessThan(Expression left, Expression right, ILocation? location = null)
			: base(left, right, location)
		{
		}

		protected override string JaniOperator => "<";

        public override int GetHashCode()
        {
            return this.GetHashCode(651629328);
        }

        public override bool Equals(Expression element)
        {
            return this.Equals((element as LessThan)!);
        }

        public override Comparison Flip()
        {
            // a < b is the same as b > a.
            return new GreaterThan(this.right, this.left, this.Location);
        }

        public override Comparison Negate()
        {
            // The complement of a < b is a ≥ b.
            return new GreaterThanOrEqual(this.left, this.right, this.Location);
        }

		public override Comparison Rebuild(Expression left, Expression right, ILocation location)
		{
			return new LessThan(left, right, location);
		}

		public override ComparisonOperator Operator => ComparisonOperator.LessThan;

		public override string ToString()
        {
            return "<";
        }

		protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
		{
			// Passes this as a LessThan, so the computation's overload for that class is chosen at
			// compile time.
			return computation.Compute(this, state);
		}

		protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }

    public sealed class LessThanOrEqual : NumericalComparison
    {
		public LessThanOrEqual(Expression left, Expression right, ILocation? location = null)
			: base(left, right, location)
		{
		}

		protected override string JaniOperator => "≤";

        public override int GetHashCode()
        {
            return this.GetHashCode(-441444683);
        }

        public override bool Equals(Expression element)
        {
            return this.Equals((element as LessThanOrEqual)!);
        }

        public override Comparison Flip()
        {
            // a ≤ b flips to b ≥ a.
            return new GreaterThanOrEqual(this.right, this.left, this.Location);
        }

        public override Comparison Negate()
        {
            // The complement of a ≤ b is a > b.
            return new GreaterThan(this.left, this.right, this.Location);
        }

		public override Comparison Rebuild(Expression left, Expression right, ILocation location)
		{
			return new LessThanOrEqual(left, right, location);
		}

		public override ComparisonOperator Operator => ComparisonOperator.LessThanOrEqual;

		public override string ToString()
        {
            return "<=";
        }

		protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
		{
			return computation.Compute(this, state);
		}

		protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }

    public sealed class GreaterThan : NumericalComparison
    {
		public GreaterThan(Expression left, Expression right, ILocation? location = null)
			: base(left, right, location)
		{
		}

		protected override string JaniOperator => ">";

        public override int GetHashCode()
        {
            return this.GetHashCode(-726985148);
        }

        public override bool Equals(Expression element)
        {
            return this.Equals((element as GreaterThan)!);
        }

        public override Comparison Flip()
        {
            // a > b flips to b < a.
            return new LessThan(this.right, this.left, this.Location);
        }

        public override Comparison Negate()
        {
            // The complement of a > b is a ≤ b.
            return new LessThanOrEqual(this.left, this.right, this.Location);
        }

		public override Comparison Rebuild(Expression left, Expression right, ILocation location)
		{
			return new GreaterThan(left, right, location);
		}

		public override ComparisonOperator Operator => ComparisonOperator.GreaterThan;

		public override string ToString()
        {
            return ">";
        }

		protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
		{
			return computation.Compute(this, state);
		}

		protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}
