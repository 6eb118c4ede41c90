/*
 * Represents logical negation of one operand. The unary base holds the operand, and this class
 * adds its symbol, a hash seed of its own, typed equality and the hooks that dispatch computations
 * and transformers to their Not overloads.
 */
using System;

using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class BooleanNot : BooleanUnaryOperator
    {
        public BooleanNot(Expression exp, ILocation location = null) : base(exp, location)
        {
        }

        protected override String JaniOperator => "¬";

        public override Int32 GetHashCode()
        {
            return base.GetHashCode(703134119);
        }

        public override Boolean Equals(Expression element)
        {
            // The as cast turns any expression that is not a negation into null before the typed
            // overload compares operands.
            return this.Equals(element as BooleanNot);
        }

        public override String ToString()
        {
            return "!";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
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
