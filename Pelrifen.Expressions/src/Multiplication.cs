using System;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents an expression <code>e1 * e2</code>.
    /// </summary>
    public sealed class Multiplication : NumericBinaryOperator
    {
        public Multiplication(Expression left, Expression right, ILocation location = null)
            : base(left, right, location)
        {
        }

        /// <summary>
        /// Combines two expressions into a Multiplication expression.
        /// This method performs simple arithmetic transformations:
        /// <list type="bullet">
        /// <item><description>(e * 1) → e</description></item>
        /// <item><description>(1 * e) → e</description></item>
        /// <item><description>(e * 0) → 0</description></item>
        /// <item><description>(0 * e) → 0</description></item>
        /// <item><description>(e * (-1)) → -e</description></item>
        /// <item><description>((-1) * e) → -e</description></item>
        /// </list>
        /// </summary>
        /// <param name="left">The left one of the two expressions to be combined.</param>
        /// <param name="right">The right one of the two expressions to be combined.</param>
        /// <returns>The combined expression.</returns>
        /// <exception cref="ArgumentNullException">
        /// If <code>left</code> or <code>right</code> are null.
        /// </exception>
        public static Expression Combine(Expression left, Expression right)
        {
            if (left == null)
                throw new ArgumentNullException(nameof(left));
            if (right == null)
                throw new ArgumentNullException(nameof(right));

            // The zero and one checks come before the minus-one checks, so a zero factor always
            // wins. For example, (-1) * 0 gives 0, not -(0). The operand returned keeps its own
            // location, not the merged one.
            if (NumericValue.One.Equals(left) || NumericValue.Zero.Equals(right))
            {
                return right;
            }
            else if (NumericValue.Zero.Equals(left) || NumericValue.One.Equals(right))
            {
                return left;
            }
            else if (NumericValue.MinusOne.Equals(left))
            {
                // Only a literal -1 is turned into a negation. Other negative literals stay as a
                // multiplication.
                return new UnaryMinus(right, left.Location.Merge(right.Location));
            }
            else if (NumericValue.MinusOne.Equals(right))
            {
                return new UnaryMinus(left, left.Location.Merge(right.Location));
            }

            // A division operand is moved outward: (a / b) * c becomes (a * c) / b. The inner
            // product goes back through Combine, so (1 / b) * c becomes c / b. Only the outermost
            // division on the left, else the right, is moved.
            if (left is Division ldiv)
                return new Division(Combine(ldiv.Left, right), ldiv.Right, left.Location.Merge(right.Location));
            else if (right is Division rdiv)
                return new Division(Combine(left, rdiv.Left), rdiv.Right, left.Location.Merge(right.Location));

            return new Multiplication(left, right, left.Location.Merge(right.Location));

        }
        protected override string JaniOperator => "*";
        /// <summary>
        /// Operand order does not affect the value.
        /// </summary>
        public override bool IsCommutative => true;

        public override bool IsValid(ComponentErrorHandler eh)
        {
            // Validation is the shared numeric-operand check only; the result type comes from
            // NumericBinaryOperator.
            return IsValidNumeric(eh);
        }
        public override int GetHashCode()
        {
            return GetHashCode(537608598);
        }
        public override bool Equals(Expression? element)
        {
            return Equals(element as Multiplication);
        }
        public override string ToString() => "*";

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
