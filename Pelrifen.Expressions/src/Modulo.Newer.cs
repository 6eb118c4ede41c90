using System;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents an expression <code>e1 % e2</code>.
    /// </summary>
    public sealed class Modulo : NumericBinaryOperator
    {
        public Modulo(Expression left, Expression right, ILocation location)
            : base(left, right, location)
        {
        }

        /// <summary>
        /// Combines two expressions into a Modulo expression.
        /// This method does not perform any simplifaction.
        /// </summary>
        /// <param name="left">The left one of the two expressions to be combined.</param>
        /// <param name="right">The right one of the two expressions to be combined.</param>
        /// <returns>The combined expression.</returns>
        /// <exception cref="ArgumentNullException">
        /// If <code>left</code> or <code>right</code> are null.
        /// </exception>
        public static Expression Combine(Expression left, Expression right)
        {
            // No simplification happens, not even for literal operands. Only null checks and the
            // location merge.
            if (left == null)
                throw new ArgumentNullException(nameof(left));
            if (right == null)
                throw new ArgumentNullException(nameof(right));

            return new Modulo(left, right, left.Location.Merge(right.Location));
        }
        protected override string JaniOperator => "%";
        /// <summary>
        /// Operand order matters: 7 % 3 is 1, while 3 % 7 is 3.
        /// </summary>
        public override bool IsCommutative => false;

        /// <summary>
        /// Static type of the expression (<code>int</code>).
        /// </summary>
        public override ValueSymbolType Type => IntegerType.Instance;
        public override bool IsValid(ComponentErrorHandler eh)
        {
            // Both operand types are checked only after the base validation passes. Both are
            // checked even when the left one fails, so both errors are reported.
            var valid = base.IsValid(eh);

            var leftTypeValid = true;
            if (valid)
            {
                if (!IntegerType.Instance.IsAssignableFrom(Left.Type))
                {
                    eh(string.Empty, "Type error: expected \"int\", found \"" + Left.Type.ToString() + "\".", Severity.Error, Left.Location);
                    leftTypeValid = false;
                }

                if (!IntegerType.Instance.IsAssignableFrom(Right.Type))
                {
                    eh(string.Empty, "Type error: expected \"int\", found \"" + Right.Type.ToString() + "\".", Severity.Error, Right.Location);
                    leftTypeValid = false;
                }
            }

            return valid && leftTypeValid;
        }
        public override int GetHashCode()
        {
            // The seed distinguishes this node's hash from other binary operators over the same
            // operands.
            return GetHashCode(-673148009);
        }
        public override bool Equals(Expression? element)
        {
            return Equals(element as Modulo);
        }
        public override string ToString() => "%";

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

        /// <summary>
        /// Calculates the mathematical modulo operation (<code>n % m</code>).
        /// Unlike the C# modulo operator <c>%</c>, the result is always non-negative.
        /// </summary>
        public static int Calculate(int n, int m)
        {
            // Only the magnitude of m is used, so n % -3 equals n % 3. An m of zero throws
            // DivideByZeroException.
            if (m < 0)
                m = -m;
            // Adding m lifts a negative C# remainder into range. For example, Calculate(-7, 3)
            // gives -7 % 3 = -1, then -1 + 3 = 2, then 2 % 3 = 2. Calculate(7, -3) gives 1.
            return ((n % m) + m) % m;
        }

        /// <summary>
        /// Calculates the mathematical modulo operation (<code>n % m</code>).
        /// Unlike the C# modulo operator <c>%</c>, the result is always non-negative.
        /// </summary>
        public static long Calculate(long n, long m)
        {
            if (m < 0)
                m = -m;
            // Same as the int version: Calculate(-7L, 3L) gives -1, then 2, then 2.
            return ((n % m) + m) % m;
        }
    }
}
