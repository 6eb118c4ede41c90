using System.Globalization;

using Pelrifen.Expressions;

namespace Pelrifen.ModelChecking;

/// <summary>
/// Represents an upper- and lower-bounded real number interval.
/// </summary>
public struct Interval
{
    /// <summary>
    /// An interval with no value.
    /// </summary>
    public static readonly Interval None = new Interval(double.NaN);

    /// <summary>
    /// The lower bound of the interval (or negative infinity if no such bound exists).
    /// </summary>
    public double Lower;

    /// <summary>
    /// The upper bound of the interval (or positive infinity if no such bound exists).
    /// </summary>
    public double Upper;

    /// <summary>
    /// Constructs a fixed result interval.
    /// </summary>
    /// <param name="value">Fixed value for the resulting interval.</param>
    public Interval(double value)
    {
        this.Lower = value;
        this.Upper = value;
    }

    /// <summary>
    /// Constructs a result interval with different upper and lower bounds.
    /// </summary>
    /// <param name="lower">Lower bound of resulting interval.</param>
    /// <param name="upper">Upper bound of resulting interval.</param>
    public Interval(double lower, double upper)
    {
        this.Lower = lower;
        this.Upper = upper;
    }

    /// <summary>
    /// Gets a value halfway in between the upper and lower bounds for the interval.
    /// </summary>
    public double Center
    {
        // For example, [1, 3] gives 2. One infinite bound gives that infinity, and (-inf, +inf)
        // gives NaN.
        get { return (this.Lower + this.Upper) * 0.5; }
    }

    /// <summary>
    /// Determines if this interval has a value (rather than being <see cref="None"/>).
    /// </summary>
    public bool HasValue
    {
        // Only the lower bound is tested, because None sets both bounds to NaN.
        get { return !double.IsNaN(this.Lower); }
    }

    /// <summary>
    /// Adds two arbitrary intervals together. If either interval has no value, the result has no value. Infinite interval bounds will remain infinite.
    /// </summary>
    public static Interval operator +(Interval i1, Interval i2)
    {
        // NaN propagates, so None plus anything is None.
        return new Interval(i1.Lower + i2.Lower, i1.Upper + i2.Upper);
    }

    /// <summary>
    /// Adds an interval and a fixed value. Infinite interval bounds will remain infinite.
    /// </summary>
    public static Interval operator +(Interval i, double v)
    {
        return new Interval(i.Lower + v, i.Upper + v);
    }

    /// <summary>
    /// Adds a fixed value and an interval. Infinite interval bounds will remain infinite.
    /// </summary>
    public static Interval operator +(double v, Interval i)
    {
        return new Interval(v + i.Lower, v + i.Upper);
    }

    /// <summary>
    /// Multiplies an interval by a fixed value. Infinite interval bounds will remain infinite.
    /// </summary>
    public static Interval operator *(double v, Interval i)
    {
        // Bounds are scaled without reordering. A negative v gives Lower above Upper, for example
        // -2 * [1, 3] = [-2, -6], and zero times an infinite bound gives NaN.
        return new Interval(v * i.Lower, v * i.Upper);
    }

    /// <summary>
    /// Multiplies an interval by a fixed value. Infinite interval bounds will remain infinite.
    /// </summary>
    public static Interval operator *(Interval i, double v)
    {
        return new Interval(i.Lower * v, i.Upper * v);
    }

    /// <summary>
    /// Determines if two intervals are equal.
    /// </summary>
    public static bool operator ==(Interval i1, Interval i2)
    {
        // This is a plain double comparison, so None is not equal to None, and Equals agrees.
        return i1.Lower == i2.Lower && i1.Upper == i2.Upper;
    }

    /// <summary>
    /// Determines if two intervals are not equal.
    /// </summary>
    public static bool operator !=(Interval i1, Interval i2)
    {
        return i1.Lower != i2.Lower || i1.Upper != i2.Upper;
    }

    /// <summary>
    /// Implicitly converts an interval to a nullable double interval. <see cref="None"/> converts to null.
    /// </summary>
    public static implicit operator DoubleInterval?(Interval i)
    {
        if (!i.HasValue) return null;
        // Infinite bounds are passed with the flag false, finite ones with true.
        return new DoubleInterval(new DoubleLowerBound(i.Lower, !double.IsNegativeInfinity(i.Lower)), new DoubleUpperBound(i.Upper, !double.IsPositiveInfinity(i.Upper)));
    }

    /// <summary>
    /// Returns a culture-sensitive string representation of the interval.
    /// </summary>
    public override string ToString()
    {
        return this.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Returns a numeric hash code for the interval.
    /// </summary>
    public override int GetHashCode()
    {
        // Both bound hashes are combined with factor 31, so swapped bounds usually hash
        // differently.
        return this.Lower.GetHashCode() * 31 + this.Upper.GetHashCode();
    }

    /// <summary>
    /// Determines if an object is an interval and is equivalent to this interval.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is Interval)
        {
            var i = (Interval)obj;
            return this == i;
        }
        return false;
    }

    /// <summary>
    /// Returns a culture-sensitive string representation of the interval.
    /// </summary>
    public string ToString(IFormatProvider formatProvider)
    {
        // Infinite bounds print with round brackets, finite ones with square brackets.
        return (double.IsNegativeInfinity(this.Lower) ? '(' : '[') + DoubleValue.ToInfinityAwareString(this.Lower, formatProvider) + ", " + DoubleValue.ToInfinityAwareString(this.Upper, formatProvider) + (double.IsPositiveInfinity(this.Upper) ? ')' : ']');
    }
}
