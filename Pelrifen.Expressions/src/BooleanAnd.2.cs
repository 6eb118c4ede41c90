/*
 * Represents logical conjunction as an expression node. The Boolean binary operator base holds the
 * two operands and the type checking. This class supplies its symbol, commutativity, a hash seed
 * and the visitor hooks that route computations and transformers to their And-specific overloads.
 */
using System;

using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class BooleanAnd : BooleanBinaryOperator
    {
        public BooleanAnd(Expression left, Expression right, ILocation location = null) : base(left, right, location)
        {
        }

        protected override String JaniOperator => "∧";

        public override Boolean IsCommutative => true;

        public override Int32 GetHashCode()
        {
            // Passes a seed of its own to the shared base hash; every operator class in these
            // files uses a different seed.
            return base.GetHashCode(-422959450);
        }

        public override Boolean Equals(Expression element)
        {
            return this.Equals(element as BooleanAnd);
        }

        public override String ToString()
        {
            return "&&";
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
