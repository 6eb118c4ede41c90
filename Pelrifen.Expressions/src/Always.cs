using System;
using Pelrifen.Serialization;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A property operator that yields the probability that in all paths the given expression is true.
    /// </summary>
    public sealed class Always : UnaryPathOperator
    {
        /// <summary>
        /// Constructs the <c>G</c> prefix operator.
        /// </summary>
        /// <param name="expression">The expression to evaluate on each step.</param>
        /// <param name="stepBounds">Optional step bounds.</param>
        /// <param name="timeBounds">Optional time bounds.</param>
        /// <param name="rewardBounds">Optional reward bounds</param>
        /// <param name="location">A location object.</param>
        /// <exception cref="System.ArgumentNullException">If location is null.</exception>
        public Always(Expression expression, ExpressionInterval stepBounds, ExpressionInterval timeBounds, PathOperator.RewardBound[] rewardBounds, ILocation location) : base(expression, stepBounds, timeBounds, rewardBounds, location ?? expression.Location)
        {
        }

        /// <summary>
        /// "G" is the operator name used when this node is serialized.
        /// </summary>
        protected override string JaniOperator
        {
            get { return "G"; }
        }

        /// <summary>
        /// Returns a copy that differs only in its reward bounds. The expression, step and time
        /// bounds, and location are reused.
        /// </summary>
        public override PathOperator ReplaceRewardBounds(PathOperator.RewardBound[] newRewardBounds)
        {
            return new Always(expression, stepBounds, timeBounds, newRewardBounds, location);
        }

        public override int GetHashCode()
        {
            // The seed separates Always from other path operators whose operands and bounds are
            // equal.
            return GetHashCode(28377966);
        }

        public override bool Equals(Expression element)
        {
            // A non-Always argument becomes null, and the base comparison must treat null as
            // unequal.
            return this.Equals(element as Always);
        }

        public override string ToString()
        {
            return "[]";
        }

        // implementation of method "Accept"
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }

        // implementation of method "AcceptTraverse"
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
