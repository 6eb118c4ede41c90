/*
 * Maximizing form of an expected value. All parts and checks live in ExpectedValue; this type adds
 * the serialized operator name "Emax", the printed form "Xmax", a hash seed and visitor dispatch.
 * Reconstruct lets code that rebuilds an ExpectedValue from new parts keep the maximizing kind
 * without having to choose a type itself.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public sealed class MaximumExpectedValue : ExpectedValue
    {
        public MaximumExpectedValue(
            Expression expression, 
            RewardAccumulations accumulation, 
            Expression targetStates, 
            Expression stepInstant, 
            Expression timeInstant, 
            RewardInstant[] rewardInstants, 
            ILocation location) : base(expression, accumulation, targetStates, stepInstant, timeInstant, rewardInstants, location)
        { }

        public override ExpectedValue Reconstruct(
            Expression expression, 
            RewardAccumulations accumulation, 
            Expression targetStates, 
            Expression stepInstant, 
            Expression timeInstant, 
            RewardInstant[] rewardInstants, 
            ILocation location)
        {
            // Every part is passed through unchanged, so a transformer that replaces only, say,
            // the reward expression still gets a MaximumExpectedValue back.
            return new MaximumExpectedValue(expression, accumulation, targetStates, stepInstant, timeInstant, rewardInstants, location);
        }

        protected override string JaniOperator => "Emax";

        public override int GetHashCode()
        {
            // This seed differs from the one in MinimumExpectedValue, so a maximum and a minimum
            // over the same parts normally hash differently.
            return GetHashCode(472039775);
        }

        public override bool Equals(Expression element)
        {
            // A MinimumExpectedValue with identical parts becomes null under this cast rather than
            // being compared part by part.
            return Equals(element as MaximumExpectedValue);
        }

        public override string ToString()
        {
            return "Xmax";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            // Double dispatch to the computation overload for MaximumExpectedValue, so visitors
            // can treat maximum and minimum separately.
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
