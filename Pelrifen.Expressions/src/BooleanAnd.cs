/*
 * Logical conjunction of two expressions, with Combine folding Boolean constants instead of
 * building a new node where it can.
 */
using System;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public sealed class BooleanAnd : BooleanBinaryOperator
    {
		public BooleanAnd(Expression left, Expression right, ILocation? location = null)
			: base(left, right, location)
        {
        }

        /// <summary>
        /// Simplifies by constants compared by value, so any BooleanValue counts, not only the
        /// shared instances. false &amp;&amp; x and x &amp;&amp; true return left, while true
        /// &amp;&amp; x and x &amp;&amp; false return right. For example, Combine(True, y) with y
        /// not a constant fails the first test and returns y. Any other pair yields a new node at
        /// the merged operand location.
        /// </summary>
        public static Expression Combine(Expression left, Expression right)
        {
            if (left == null)
            {
                throw new ArgumentNullException(nameof(left));
            }

            if (right == null)
            {
                throw new ArgumentNullException(nameof(right));
            }

            if (BooleanValue.False.Equals(left) || BooleanValue.True.Equals(right))
            {
                return left;
            }

            if (BooleanValue.True.Equals(left) || BooleanValue.False.Equals(right))
            {
                return right;
            }

            return new BooleanAnd(left, right, left.Location.Merge(right.Location));
        }

        protected override string JaniOperator => "∧";

        public override bool IsCommutative => true;

		public override int GetHashCode()
        {
            return this.GetHashCode(-422959450);
        }

        public override bool Equals(Expression element)
        {
            // A non-BooleanAnd argument becomes null, and the base helper then returns false.
            return this.Equals((element as BooleanAnd)!);
        }

        public override string ToString()
        {
            return "&&";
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
