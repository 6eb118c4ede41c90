using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A helper class to create implications.
    /// </summary>
    public static class Implication
    {
        /// <summary>
        /// Creates the expression <code>(not antecedent) or consequent</code> for the given expressions <code>antecedent</code> and <code>consequent</code>.
        /// </summary>
        /// <param name="location">
        /// An optional location object that denotes the position of the new expression.
        /// The value <code>null</code> directs the method to use the concatenation of the
        /// positions of <code>antecedent</code> and <code>consequent</code>.
        /// The default value is <code>null</code>.
        /// </param>
        public static Expression Create(Expression antecedent, Expression consequent, ILocation? location = null)
        {
            // Merge runs only when no location is given. The same location is used for both the
            // negation and the disjunction.
            location ??= antecedent.Location.Merge(consequent.Location);

            // a => c is built as (!a) || c, so no separate implication node exists.
            return new BooleanOr(new BooleanNot(antecedent, location), consequent, location);
        }
    }
}
