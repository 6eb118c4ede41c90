/*
 * Binary numeric subtraction node. Type checking goes through IsValidNumeric in the base class,
 * and equality and hashing reuse the shared binary-operator helpers, with "-" as its JaniOperator.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public sealed class Subtraction : NumericBinaryOperator
    {
        public Subtraction(Expression left, Expression right, ILocation location = null) : base(left, right, location)
        {
        }

        protected override string JaniOperator => "-";

        /// <summary>
        /// a - b differs from b - a, so the operands may not be treated as interchangeable.
        /// </summary>
        public override bool IsCommutative => false;

        public override bool IsValid(ComponentErrorHandler eh)
        {
            return IsValidNumeric(eh);
        }

        public override int GetHashCode()
        {
            // The base helper folds both operands into this per-class seed. The seed makes a
            // Subtraction hash differently from other operators over the same operands.
            return GetHashCode(-421153741);
        }

        public override bool Equals(Expression element)
        {
            return Equals(element as Subtraction);
        }

        public override string ToString()
        {
            return "-";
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
