/*
 * Minimizing form of an expected value. All parts and checks live in ExpectedValue; this type adds
 * the serialized operator name "Emin", the printed form "Xmin", a hash seed and visitor dispatch.
 * Reconstruct lets code that rebuilds an ExpectedValue from new parts keep the minimizing kind.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public sealed class MinimumExpectedValue : ExpectedValue
    {
        public MinimumExpectedValue(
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
            // Every part is passed through unchanged, so rebuilding with one edited part still
            // gives a MinimumExpectedValue.
            return new MinimumExpectedValue(expression, accumulation, targetStates, stepInstant, timeInstant, rewardInstants, location);
        }

        protected override string JaniOperator => "Emin";

        public override int GetHashCode()
        {
            // This seed differs from the one in MaximumExpectedValue, so the two kinds over the
            // same parts normally hash apart.
            return GetHashCode(353465916);
        }

        public override bool Equals(Expression element)
        {
            // A MaximumExpectedValue with identical parts becomes null under this cast rather than
            // being compared part by part.
            return Equals(element as MinimumExpectedValue);
        }

        public override string ToString()
        {
            return "Xmin";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            // Double dispatch to the computation overload for MinimumExpectedValue.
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
