/*
 * Represents the division of two numeric operands. Operand storage, hashing and equality are
 * shared with NumericBinaryOperator. The result type is always real, whatever the operand types,
 * so dividing two integers still gives a real-typed expression.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public sealed class Division : NumericBinaryOperator
    {
        public Division(Expression left, Expression right, ILocation location = null)
            : base(left, right, location)
        {
        }

        protected override string JaniOperator
        {
            get { return "/"; }
        }

        /// <summary>
        /// Not commutative: a / b and b / a are different expressions.
        /// </summary>
        public override bool IsCommutative
        {
            get { return false; }
        }

        public override ValueSymbolType Type
        {
            get { return RealType.Instance; }
        }

        public override bool IsValid(ComponentErrorHandler eh)
        {
            return this.IsValidNumeric(eh);
        }

        public override int GetHashCode()
        {
            // Passes this class's own seed to the shared hash helper.
            return this.GetHashCode(578162277);
        }

        public override bool Equals(Expression element)
        {
            // The cast yields null for any expression that is not a Division, and that null is
            // then passed to the typed Equals overload.
            return this.Equals(element as Division);
        }

        public override string ToString()
        {
            return "/";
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
