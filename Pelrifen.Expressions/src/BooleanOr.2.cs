/*
 * Represents logical disjunction and mirrors conjunction except for its symbol, its hash seed and
 * the overloads its visitor hooks select. It reports itself commutative, since a || b and b || a
 * give the same value.
 */
using System;

using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class BooleanOr : BooleanBinaryOperator
    {
        public BooleanOr(Expression left, Expression right, ILocation location = null) : base(left, right, location)
        {
        }

        protected override String JaniOperator => "∨";

        public override Boolean IsCommutative => true;

        public override Int32 GetHashCode()
        {
            return base.GetHashCode(-685075040);
        }

        public override Boolean Equals(Expression element)
        {
            return this.Equals(element as BooleanOr);
        }

        public override String ToString()
        {
            return "||";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
        {
            // Double dispatch: the static type of this selects the BooleanOr overload of Compute,
            // which must exist on the computation class.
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
