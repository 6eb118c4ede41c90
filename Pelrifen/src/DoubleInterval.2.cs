/*
 * Represents a range of doubles as a lower and an upper bound, each holding a value and an
 * inclusive flag. It offers set tests, trimming and interval arithmetic. Both fields are readonly,
 * so every operation returns a new interval and never changes the one it is called on. The | and &
 * operators choose the outer or inner bound of each side by comparing bound objects. The
 * arithmetic operators combine endpoint values and keep any infinite endpoint as an exclusive
 * infinity. The list-set classes build unions, intersections and splits from Overlaps,
 * IsAdjacentTo, SubtractBelow, | and &.
 */
using System;
using System.Diagnostics;

namespace Pelrifen {
    [DebuggerDisplay("{ToString()}")]
    public struct DoubleInterval {
        /// <summary>
        /// Empty puts the lower bound at +∞ and the upper at −∞, so IsEmpty sees crossed bounds.
        /// Any interval whose upper is below its lower is also empty, but == compares bounds, so
        /// such an interval is not equal to Empty.
        /// </summary>
        public static readonly DoubleInterval Empty = new DoubleInterval(
            new DoubleLowerBound(Double.PositiveInfinity, false),
            new DoubleUpperBound(Double.NegativeInfinity, false));
        public static readonly DoubleInterval Universal = new DoubleInterval(
            new DoubleLowerBound(Double.NegativeInfinity, false),
            new DoubleUpperBound(Double.PositiveInfinity, false));
        /// <summary>
        /// Holds the half-open range [0, +∞): zero is included and the infinite end is exclusive.
        /// </summary>
        public static readonly DoubleInterval ZeroToInfinity = new DoubleInterval(
            new DoubleLowerBound(0.0, true),
            new DoubleUpperBound(Double.PositiveInfinity, false));

        private readonly DoubleLowerBound lowerBound;
        private readonly DoubleUpperBound upperBound;

        public DoubleInterval(DoubleLowerBound lowerBound, DoubleUpperBound upperBound) {
            this.lowerBound = lowerBound;
            this.upperBound = upperBound;
        }

        /// <summary>
        /// Leaves the interval unbounded above, with an exclusive +∞ upper end.
        /// </summary>
        public DoubleInterval(DoubleLowerBound lowerBound) {
            this.lowerBound = lowerBound;
            this.upperBound = new DoubleUpperBound(Double.PositiveInfinity, false);
        }

        /// <summary>
        /// Leaves the interval unbounded below, with an exclusive −∞ lower end.
        /// </summary>
        public DoubleInterval(DoubleUpperBound upperBound) {
            this.lowerBound = new DoubleLowerBound(Double.NegativeInfinity, false);
            this.upperBound = upperBound;
        }

        /// <summary>
        /// Builds the closed one-point interval [value, value], which IsSingleton reports as true.
        /// </summary>
        public DoubleInterval(double value) {
            this.lowerBound = new DoubleLowerBound(value, true);
            this.upperBound = new DoubleUpperBound(value, true);
        }

        /// <summary>
        /// Overlap fails only when one interval lies wholly beyond the other by bound comparison.
        /// Whether touching ends at one value count as overlapping is decided by the bound types'
        /// operators.
        /// </summary>
        public bool Overlaps(DoubleInterval other) {
            return !(other.upperBound < lowerBound) && !(other.lowerBound > upperBound);
        }

        public bool Contains(DoubleInterval other) {
            return lowerBound <= other.lowerBound && upperBound >= other.upperBound;
        }

        /// <summary>
        /// Adjacency compares raw values in both directions, and at least one of the two touching
        /// bounds must be inclusive. For example, [0,1) and [1,2] are adjacent, because 1 belongs
        /// to the second interval. [0,1) and (1,2] are not adjacent, because 1 belongs to neither.
        /// </summary>
        public bool IsAdjacentTo(DoubleInterval other) {
            if(other.upperBound.Value == this.lowerBound.Value &&
               (other.upperBound.IsInclusive || this.lowerBound.IsInclusive)) {
                return true;
            }
            if(upperBound.Value == other.lowerBound.Value) {
                if(this.upperBound.IsInclusive) {
                    return true;
                } else {
                    return other.lowerBound.IsInclusive;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the part of this interval above the argument: the new lower bound takes the
        /// argument's upper value with its flag flipped, and this upper bound is kept. For example,
        /// [0,10] after removing [0,3] gives (3,10]. The argument's lower bound is ignored, and the
        /// result can be empty, which callers check with IsEmpty.
        /// </summary>
        public DoubleInterval SubtractBelow(DoubleInterval interval) {
            return new DoubleInterval(
                new DoubleLowerBound(interval.upperBound.Value, !interval.upperBound.IsInclusive),
                this.upperBound);
        }

        /// <summary>
        /// Mirrors SubtractBelow by keeping the part below the argument's lower value, with the
        /// flag flipped. For example, [0,10] with [5,20) gives [0,5).
        /// </summary>
        public DoubleInterval SubtractAbove(DoubleInterval interval) {
            return new DoubleInterval(
                this.lowerBound,
                new DoubleUpperBound(interval.lowerBound.Value, !interval.lowerBound.IsInclusive));
        }

        /// <summary>
        /// Tightens the upper end only when the given bound is lower, so restricting never widens
        /// the interval.
        /// </summary>
        public DoubleInterval Restrict(DoubleUpperBound bound) {
            if(upperBound > bound) {
                return new DoubleInterval(lowerBound, bound);
            } else {
                return this;
            }
        }

        /// <summary>
        /// Raises the lower end only when the given bound is higher; otherwise it returns this
        /// interval unchanged.
        /// </summary>
        public DoubleInterval Restrict(DoubleLowerBound bound) {
            if(lowerBound < bound) {
                return new DoubleInterval(bound, upperBound);
            } else {
                return this;
            }
        }

        #region Properties
        public DoubleLowerBound LowerBound {
            get {
                return lowerBound;
            }
        }
        public DoubleUpperBound UpperBound {
            get {
                return upperBound;
            }
        }
        /// <summary>
        /// Bounds that compare equal leave the interval non-empty only when both ends are
        /// inclusive. Crossed bounds are always empty.
        /// </summary>
        public bool IsEmpty {
            get {
                if(upperBound < lowerBound) {
                    return true;
                }
                if(upperBound == lowerBound) {
                    return !upperBound.IsInclusive || !lowerBound.IsInclusive;
                }
                return false;
            }
        }

        /// <summary>
        /// Requires the bounds to compare equal and the upper end to be inclusive; the one-value
        /// constructor produces this form.
        /// </summary>
        public bool IsSingleton {
            get {
                return upperBound.IsInclusive && upperBound == lowerBound;
            }
        }
        #endregion

        #region Object Methods
        /// <summary>
        /// Delegates to ==, so equality is checked bound by bound.
        /// </summary>
        public override bool Equals(Object obj) {
            if(!(obj is DoubleInterval)) {
                return false;
            }
            DoubleInterval value = (DoubleInterval)obj;
            return this == value;
        }

        /// <summary>
        /// Combines the two bound hashes in order with a multiply-by-31 step, so swapping the
        /// hashes changes the result.
        /// </summary>
        public override int GetHashCode() {
            int h1 = lowerBound.GetHashCode();
            int h2 = upperBound.GetHashCode();
            return 33240500 + 31 * h1 + h2;
        }
        #endregion

        #region Operators
        public static bool operator ==(DoubleInterval value1, DoubleInterval value2) {
            return value1.LowerBound == value2.LowerBound && value1.UpperBound == value2.UpperBound;
        }
        public static bool operator !=(DoubleInterval value1, DoubleInterval value2) {
            return value1.LowerBound != value2.LowerBound || value1.UpperBound != value2.UpperBound;
        }

        /// <summary>
        /// The sum adds lower to lower and upper to upper, and a result end is inclusive only when
        /// both source ends are. An infinite end on either side gives an exclusive infinity. For
        /// example, [1,2] + (0,3] gives (1,5]. Empty operands throw, because their crossed bounds
        /// would add to a meaningless range.
        /// </summary>
        public static DoubleInterval operator +(DoubleInterval value1, DoubleInterval value2) {
            if(value1.IsEmpty) {
                throw new ArgumentOutOfRangeException(nameof(value1));
            }
            if(value2.IsEmpty) {
                throw new ArgumentOutOfRangeException(nameof(value2));
            }
            DoubleLowerBound newLowerBound;
            if(DoubleValue.IsNegativeInfinity(value1.LowerBound.Value) || DoubleValue.IsNegativeInfinity(value2.LowerBound.Value)) {
                newLowerBound = new DoubleLowerBound(Double.NegativeInfinity, false);
            } else {
                newLowerBound = new DoubleLowerBound(value1.LowerBound.Value + value2.LowerBound.Value, (value1.LowerBound.IsInclusive && value2.LowerBound.IsInclusive));
            }
            DoubleUpperBound newUpperBound;
            if(DoubleValue.IsPositiveInfinity(value1.UpperBound.Value) || DoubleValue.IsPositiveInfinity(value2.UpperBound.Value)) {
                newUpperBound = new DoubleUpperBound(Double.PositiveInfinity, false);
            } else {
                newUpperBound = new DoubleUpperBound(value1.UpperBound.Value + value2.UpperBound.Value, (value1.UpperBound.IsInclusive && value2.UpperBound.IsInclusive));
            }
            return new DoubleInterval(newLowerBound, newUpperBound);
        }

        /// <summary>
        /// The difference's lowest value is value1's lower minus value2's upper, and its highest is
        /// value1's upper minus value2's lower. For example, [5,10] − [1,3) gives (2,9]: 5−3 is
        /// exclusive because 3) is, and 10−1 is inclusive.
        /// </summary>
        public static DoubleInterval operator -(DoubleInterval value1, DoubleInterval value2) {
            if(value1.IsEmpty) {
                throw new ArgumentOutOfRangeException(nameof(value1));
            }
            if(value2.IsEmpty) {
                throw new ArgumentOutOfRangeException(nameof(value2));
            }
            DoubleLowerBound newLowerBound;
            // Gives −∞ when value1 has no floor, or when value2 has no ceiling and so can be
            // subtracted without limit.
            if(DoubleValue.IsNegativeInfinity(value1.LowerBound.Value) || DoubleValue.IsPositiveInfinity(value2.UpperBound.Value)) {
                newLowerBound = new DoubleLowerBound(Double.NegativeInfinity, false);
            } else {
                newLowerBound = new DoubleLowerBound(value1.LowerBound.Value - value2.UpperBound.Value, (value1.LowerBound.IsInclusive && value2.UpperBound.IsInclusive));
            }
            DoubleUpperBound newUpperBound;
            if(DoubleValue.IsPositiveInfinity(value1.UpperBound.Value) || DoubleValue.IsNegativeInfinity(value2.LowerBound.Value)) {
                newUpperBound = new DoubleUpperBound(Double.PositiveInfinity, false);
            } else {
                newUpperBound = new DoubleUpperBound(value1.UpperBound.Value - value2.LowerBound.Value, (value1.UpperBound.IsInclusive && value2.LowerBound.IsInclusive));
            }
            return new DoubleInterval(newLowerBound, newUpperBound);
        }

        /// <summary>
        /// Multiplies both endpoints by the factor and keeps their flags; infinite factors are
        /// rejected. For example, Scale([1,2), 3) gives [3,6). A zero factor on a non-empty
        /// interval returns [0,0] directly, so infinite endpoints are not multiplied by zero into
        /// NaN.
        /// </summary>
        public static DoubleInterval Scale(DoubleInterval value, double factor) {
            if(DoubleValue.IsInfinity(factor)) {
                throw new ArgumentOutOfRangeException(nameof(factor));
            }
            if(factor == 0 && !value.IsEmpty) {
                return new DoubleInterval(0);
            }
            return new DoubleInterval(
                new DoubleLowerBound(value.LowerBound.Value * factor, value.LowerBound.IsInclusive),
                new DoubleUpperBound(value.UpperBound.Value * factor, value.UpperBound.IsInclusive));
        }

        /// <summary>
        /// Multiplies only when one side is a single point, and then scales the other side by that
        /// point's value; two proper intervals throw NotSupportedException.
        /// </summary>
        public static DoubleInterval operator *(DoubleInterval value1, DoubleInterval value2) {
            if(value1.IsSingleton) {
                return Scale(value2, value1.lowerBound.Value);
            }
            if(value2.IsSingleton) {
                return Scale(value1, value2.lowerBound.Value);
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Mirrors the interval around zero: each new end comes from the opposite old end, negated,
        /// with that end's flag. For example, (1,3] becomes [-3,-1).
        /// </summary>
        public static DoubleInterval operator -(DoubleInterval value) {
            return new DoubleInterval(
                new DoubleLowerBound(-value.UpperBound.Value, value.UpperBound.IsInclusive),
                new DoubleUpperBound(-value.LowerBound.Value, value.LowerBound.IsInclusive));
        }

        /// <summary>
        /// Returns the hull, not a true union: disjoint [0,1] and [5,6] give [0,6]. The list sets
        /// apply it only after an overlap or adjacency check.
        /// </summary>
        public static DoubleInterval operator |(DoubleInterval value1, DoubleInterval value2) {
            return new DoubleInterval(
                value1.LowerBound < value2.LowerBound ? value1.LowerBound : value2.LowerBound,
                value1.UpperBound > value2.UpperBound ? value1.UpperBound : value2.UpperBound);
        }

        /// <summary>
        /// Takes the larger lower and the smaller upper. Disjoint inputs give crossed bounds, which
        /// IsEmpty reports as empty.
        /// </summary>
        public static DoubleInterval operator &(DoubleInterval value1, DoubleInterval value2) {
            return new DoubleInterval(
                value1.LowerBound > value2.LowerBound ? value1.LowerBound : value2.LowerBound,
                value1.UpperBound < value2.UpperBound ? value1.UpperBound : value2.UpperBound);
        }
        #endregion

        #region Conversion
        /// <summary>
        /// Always separates the bounds with a comma and a space, whatever the culture. The provider
        /// overload uses the separator that Interval.TryParse searches for.
        /// </summary>
        public override string ToString() {
			return this.lowerBound.ToString() + ", " + this.upperBound.ToString();
        }

        /// <summary>
        /// Looks for the culture in the provider itself, then in GetFormat(CultureInfo), then in
        /// the current culture; a null provider means the current culture.
        /// </summary>
        public string ToString(IFormatProvider provider) {
            if(provider == null)
                provider = System.Globalization.CultureInfo.CurrentCulture;

			// Gets the provider's list separator.
			var separator = ((System.Globalization.CultureInfo)(provider as System.Globalization.CultureInfo
				?? provider.GetFormat(typeof(System.Globalization.CultureInfo))
				?? System.Globalization.CultureInfo.CurrentCulture)).TextInfo.ListSeparator + " ";

			return this.lowerBound.ToString(provider) + separator + this.upperBound.ToString(provider);
        }
        #endregion
    }
}
