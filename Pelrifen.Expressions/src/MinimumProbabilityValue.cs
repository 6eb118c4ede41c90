/*
 * Represents the minimizing probability operator over a path property. Construction goes to
 * ProbabilityValue, this class supplies the "Pmin" operator name and its own hash seed, and
 * visitors and transformers are routed to the overloads for this concrete type.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public sealed class MinimumProbabilityValue : ProbabilityValue
    {
        public MinimumProbabilityValue(Expression pathProperty, ILocation location = null)
            : base(pathProperty, location)
        {
        }

        protected override string JaniOperator
        {
            get
            {
                return "Pmin";
            }
        }

        public override int GetHashCode()
        {
            // The seed differs from the one MaximumProbabilityValue passes, so the operator kind
            // is an input to the base hash.
            return base.GetHashCode(99533500);
        }

        public override bool Equals(Expression element)
        {
            // An element of any other type becomes null through the cast before it reaches the
            // base comparison.
            return Equals(element as MinimumProbabilityValue);
        }

        public override string ToString()
        {
            return "Pmin";
        }

        /// <summary>
        /// Double dispatch: the static type of this selects the Compute overload for
        /// MinimumProbabilityValue.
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
