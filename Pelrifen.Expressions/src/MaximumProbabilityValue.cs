/*
 * Represents the maximizing probability operator over a path property. Construction goes to
 * ProbabilityValue, this class supplies the "Pmax" operator name and its own hash seed, and
 * visitors and transformers are routed to the overloads for this concrete type.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public sealed class MaximumProbabilityValue : ProbabilityValue
    {
        public MaximumProbabilityValue(Expression pathProperty, ILocation location = null)
            : base(pathProperty, location)
        {
        }

        protected override string JaniOperator
        {
            get
            {
                return "Pmax";
            }
        }

        public override int GetHashCode()
        {
            // The seed differs from the one MinimumProbabilityValue passes, so the operator kind
            // is an input to the base hash.
            return base.GetHashCode(240865853);
        }

        public override bool Equals(Expression element)
        {
            // An element of any other type becomes null through the cast before it reaches the
            // base comparison.
            return Equals(element as MaximumProbabilityValue);
        }

        public override string ToString()
        {
            return "Pmax";
        }

        /// <summary>
        /// Double dispatch: the static type of this selects the Compute overload for
        /// MaximumProbabilityValue.
        /// </summary>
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
