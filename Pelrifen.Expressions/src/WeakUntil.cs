/*
 * Models the weak until path operator "W" between two expressions as a BinaryPathOperator with
 * optional step, time and reward bounds. It supplies its operator name and hash seed, rebuilds
 * itself with new reward bounds, and dispatches visitors and transformers to the WeakUntil
 * overloads.
 */
using Pelrifen.Modularity;


namespace Pelrifen.Expressions
{
    public sealed class WeakUntil : BinaryPathOperator
    {
        /// <summary>
        /// A null location is replaced by the merge of left's and right's locations, which then
        /// dereferences both operands.
        /// </summary>
        public WeakUntil(Expression left, Expression right, ExpressionInterval stepBounds, ExpressionInterval timeBounds, PathOperator.RewardBound[] rewardBounds, ILocation location)
            : base(left, right, stepBounds, timeBounds, rewardBounds, location ?? left.Location.Merge(right.Location))
        {
        }

        protected override string JaniOperator
        {
            get { return "W"; }
        }

        public override PathOperator ReplaceRewardBounds(RewardBound[] newRewardBounds)
        {
            // Returns a new WeakUntil that differs only in its reward bounds; this instance is not
            // modified.
            return new WeakUntil(left, right, stepBounds, timeBounds, newRewardBounds, location);
        }

        public override int GetHashCode()
        {
            // The seed differs from the ones Until and Release use.
            return GetHashCode(976307917);
        }

        public override bool Equals(Expression element)
        {
            // Any other type becomes null through the cast before the base comparison.
            return Equals(element as WeakUntil);
        }

        public override string ToString()
        {
            return "W";
        }

        /// <summary>
        /// Double dispatch: the static type of this selects the Compute overload for WeakUntil.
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
