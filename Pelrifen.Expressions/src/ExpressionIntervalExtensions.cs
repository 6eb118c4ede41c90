/*
 * Converts a double-based interval into an expression interval whose finite bounds become numeric
 * values tagged with the given location.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions;

public static class ExpressionIntervalExtensions
{
    public static ExpressionInterval ToExpressionInterval(this DoubleInterval doubleInterval, ILocation loc)
    {
        // An infinite bound on its own side becomes null, and each inclusivity flag passes through
        // unchanged, so [2, +∞) gives lower value 2 (inclusive) and a null upper bound.
        return new ExpressionInterval(double.IsNegativeInfinity(doubleInterval.LowerBound.Value) ? null : new NumericValue(new Rational(doubleInterval.LowerBound.Value), loc),
            doubleInterval.LowerBound.IsInclusive,
            double.IsPositiveInfinity(doubleInterval.UpperBound.Value) ? null : new NumericValue(new Rational(doubleInterval.UpperBound.Value), loc),
            doubleInterval.UpperBound.IsInclusive);
    }  
}
