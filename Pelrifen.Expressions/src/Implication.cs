using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Provides logical implications.
    /// </summary>
    public static class Implication
    {
        #region Static Methods
        /// <summary>
        /// Creates an implication.
        /// </summary>
        /// <param name="antecedent">The antecedent (left side).</param>
        /// <param name="consequent">The consequent (right side).</param>
        /// <param name="location">The textual location of this expression.</param>
        /// <returns>An expression that represents the implication <paramref name="antecedent"/> ⇒ <paramref name="consequent"/>.</returns>
        public static Expression Create(Expression antecedent, Expression consequent, ILocation location = null)
        {
            // Without a location, the node spans both operands. The operands must then be
            // non-null.
            if ( location == null )
                location = antecedent.Location.Merge(consequent.Location);

            // There is no implication node: a ⇒ b is built as ¬a ∨ b, so later code sees only
            // BooleanOr and BooleanNot.
            return new BooleanOr(new BooleanNot(antecedent, location), consequent, location);
        }
        #endregion
    }
}
