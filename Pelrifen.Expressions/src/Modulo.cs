using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A modulo exression.
    /// </summary>
    public sealed class Modulo : NumericBinaryOperator
    {
        #region Constructors
        /// <summary>
        /// Creates a new modulo operation.
        /// </summary>
        /// <param name="left">The left expression.</param>
        /// <param name="right">The right expression.</param>
        /// <param name="location">The textual location of this element.</param>
        public Modulo(Expression left, Expression right, ILocation location = null) : base(left, right, location)
        {
        }
        #endregion

        #region Operator Strings
        // This property returns the operator string for the JANI model format.
        // See the JANI specification for details.
        protected override string JaniOperator
        {
            get
            {
                // The operator is written as the interchange "%" even though Calculate gives a
                // non-negative result, unlike the C# % operator.
                return "%";
            }
        }
        #endregion

        #region Flags
        /// <summary>
        /// Gets whether this operation is commutative (œa,bœ. op(a,b) = op(b,a)).
        /// </summary>
        public override bool IsCommutative
        {
            get
            {
                // a % b differs from b % a, so operands must never be swapped.
                return false;
            }
        }
        #endregion

        #region Type
        /// <summary>
        /// Gets the type of this expression.
        /// </summary>
        public override ValueSymbolType Type
        {
            get
            {
                // The result is always int; IsValid requires both operands to be assignable to
                // int.
                return IntegerType.Instance;
            }
        }
        #endregion

        #region Validation
        /// <summary>
        /// Validates this element.
        /// </summary>
        /// <param name="eh">A component error handler that collects errors during validation.</param>
        /// <returns><c>true</c> if this element is valid; otherwise, <c>false</c>.</returns>
        public override bool IsValid(ComponentErrorHandler eh)
        {
            var success = base.IsValid(eh);
            bool types_ok = true;

            if ( success )
            {
                // Both operands are checked so that each type error is reported at its own
                // location.
                if ( !IntegerType.Instance.IsAssignableFrom(this.Left.Type) )
                {
                    eh(string.Empty, "Type error: expected \"int\", found \"" + this.Left.Type.ToString() + "\".", Severity.Error, this.Left.Location);
                    types_ok = false;
                }

                if ( !IntegerType.Instance.IsAssignableFrom(this.Right.Type) )
                {
                    eh(string.Empty, "Type error: expected \"int\", found \"" + this.Right.Type.ToString() + "\".", Severity.Error, this.Right.Location);
                    types_ok = false;
                }
            }

            return success & types_ok;
        }
        #endregion

        #region Comparisons and Hash Code
        /// <summary>
        /// Gets a hash code for this object.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        public override int GetHashCode()
        {
            // The seed keeps this node apart from other binary operators over the same operands.
            return this.GetHashCode(-673148009);
        }

        /// <summary>
        /// Determines equality to a specified expression.
        /// </summary>
        /// <param name="element">Any expression.</param>
        /// <returns><c>true</c> if this expression is the same as the specified expression; otherwise, <c>false</c>.</returns>
        public override bool Equals(Expression element)
        {
            return this.Equals(element as Modulo);
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Gets a string representation of this object.
        /// </summary>
        /// <returns>A string representation of this object.</returns>
        public override string ToString()
        {
            return "%";
        }
        #endregion

        #region Expression Computation/Visiting
        /// <summary>
        /// Accepts the expression computation with no expression transformation.
        /// </summary>
        /// <typeparam name="TState">The state type of the expression computation.</typeparam>
        /// <typeparam name="TResult">The result type of the expression computation.</typeparam>
        /// <param name="computation">The expression computation.</param>
        /// <param name="state">An arbitrary value that is passed on to all node computation operations.</param>
        /// <returns>The computation result at the root of the expression.</returns>
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }

        /// <summary>
        /// Accepts an expression transformer for a bottom-up transformation of the expression.
        /// </summary>
        /// <param name="transformer">The expression transformer.</param>
        /// <returns>The transformed expression.</returns>
        protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        /// <summary>
        /// Accepts an expression transformer for a naive but fast transformation of this expression.
        /// </summary>
        /// <param name="transformer">The expression transformer.</param>
        /// <returns>The transformed expression.</returns>
        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
        #endregion

        #region Numerical Evaluation
        /// <summary>
        /// Calculates the numerical modulo result.
        /// </summary>
        /// <param name="n">The input number.</param>
        /// <param name="m">The modulus.</param>
        /// <returns><paramref name="n" /> mod <paramref name="m" />.</returns>
        public static int Calculate(int n, int m)
        {
            // C# defines the modulo such that it has the same sign as the input number,
            // e.g. (-7).Modulo(3) = -1.
            // If m is negative, we use -m instead.

            if ( m < 0 )
                m = -m;

            // Use (result + m) mod m to make sure the result is never
            // negative.

            return ( n % m + m ) % m;
        }

        /// <summary>
        /// Calculates the numerical modulo result.
        /// </summary>
        /// <param name="n">The input number.</param>
        /// <param name="m">The modulus.</param>
        /// <returns><paramref name="n" /> mod <paramref name="m" />.</returns>
        public static long Calculate(long n, long m)
        {
            // C# defines the modulo such that it has the same sign as the input number,
            // e.g. (-7).Modulo(3) = -1.
            // If m is negative, we use -m instead.

            if ( m < 0 )
                m = -m;

            // Use (result + m) mod m to make sure the result is never
            // negative.

            return ( n % m + m ) % m;
        }
        #endregion
    }
}
