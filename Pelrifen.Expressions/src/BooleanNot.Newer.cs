using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents the logical NOT of a Boolean term.
    /// </summary>
    public sealed class BooleanNot : BooleanUnaryOperator
    {
		/// <summary>
		/// Creates a new <see cref="BooleanNot"/> instance.
		/// </summary>
		/// <param name="exp">The expression to negate.</param>
		/// <param name="location">The location of the element in the source.</param>
		public BooleanNot(Expression exp, ILocation? location = null)
			: base(exp, location)
        {
        }

        /// <summary>
        /// Gets the JANI operator name of the logical NOT.
        /// </summary>
        protected override string JaniOperator => "¬";

        /// <summary>
        /// Gets an integer hash code for the current boolean NOT instance.
        /// </summary>
        /// <returns>An integer hash code.</returns>
        public override int GetHashCode()
        {
            // Fixed seed for this node kind. Changing it alters every hash computed for negations.
            return GetHashCode(703134119);
        }

        /// <summary>
        /// Determines whether the current <see cref="BooleanNot"/> is equals to a specified expression.
        /// </summary>
        /// <param name="element">An <see cref="Expression"/> to be compared with the current instance.</param>
        /// <returns><c>true</c> if the current <see cref="BooleanNot"/> is equals to <paramref name="element"/>; otherwise <c>false</c>.</returns>
        public override bool Equals(Expression element)
        {
            // The cast yields null for anything that is not a BooleanNot, and that null is what
            // the base overload receives.
            return this.Equals((element as BooleanNot)!);
        }

        /// <summary>
        /// Returns a string representation of the current boolean NOT instance.
        /// </summary>
        /// <returns>A string representation of this instance.</returns>
        public override string ToString()
        {
            return "!";
        }

		/// <summary>
		/// Each visitor hook passes this concrete type, so the overload for negation is chosen at
		/// compile time.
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
