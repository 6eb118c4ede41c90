/*
 * Models the release path operator "R" between two expressions as a BinaryPathOperator with
 * optional step, time and reward bounds. It supplies its operator name and hash seed, rebuilds
 * itself with new reward bounds, and dispatches visitors and transformers to the Release
 * overloads.
 */
using Pelrifen.Modularity;


namespace Pelrifen.Expressions
{
    public sealed class Release : BinaryPathOperator
    {
        /// <summary>
        /// When location is null, the merge of left's and right's locations is used instead, which
        /// then dereferences both operands.
        /// </summary>
        public Release(Expression left, Expression right, ExpressionInterval stepBounds, ExpressionInterval timeBounds, PathOperator.RewardBound[] rewardBounds, ILocation location)
            : base(left, right, stepBounds, timeBounds, rewardBounds, location ?? left.Location.Merge(right.Location))
        {        }

        protected override string JaniOperator
        {
            get { return "R"; }
        }

        public override PathOperator ReplaceRewardBounds(RewardBound[] newRewardBounds)
        {
            // Builds a new Release that keeps the operands, step bounds, time bounds and location
            // and replaces only the reward bounds. This instance is left unchanged.
            return new Release(left, right, stepBounds, timeBounds, newRewardBounds, location);
        }

        public override int GetHashCode()
        {
            // The seed differs from the ones Until and WeakUntil use.
            return GetHashCode(363736624);
        }

        public override bool Equals(Expression element)
        {
            // Any other path-operator type becomes null through the cast before the base
            // comparison.
            return Equals(element as Release);
        }

        public override string ToString()
        {
            return "R";
        }

        /// <summary>
        /// Double dispatch: the static type of this selects the Compute overload for Release.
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
