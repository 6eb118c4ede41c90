/*
 * Represents a range of doubles in which each end is open or closed, built from a DoubleLowerBound
 * and a DoubleUpperBound. It offers overlap, containment and adjacency tests, clipping and
 * one-sided subtraction, interval arithmetic, and parsing and formatting. Every ordering decision
 * goes through the bound types' comparison operators, which break ties between equal values by
 * inclusivity. Emptiness is not stored: it is derived by comparing the upper bound against the
 * lower. Infinite ends are detected through the DoubleValue helpers, so arithmetic keeps an
 * unbounded side unbounded instead of adding infinities. The struct is immutable, and every
 * operation returns a new value.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Pelrifen
{
	[DebuggerDisplay("{ToString()}")]
	public struct DoubleInterval
	{
		/// <summary>
		/// The lower bound sits at +infinity and the upper at -infinity, both exclusive, so the
		/// upper is below the lower and IsEmpty is true; TryParse also hands this value back on
		/// failure.
		/// </summary>
		public static readonly DoubleInterval Empty = new DoubleInterval(
			new DoubleLowerBound(double.PositiveInfinity, false),
			new DoubleUpperBound(double.NegativeInfinity, false)
		);

		/// <summary>
		/// Both ends are the infinities and both are exclusive, so every finite value is contained.
		/// </summary>
		public static readonly DoubleInterval Universal = new DoubleInterval(
			new DoubleLowerBound(double.NegativeInfinity, false),
			new DoubleUpperBound(double.PositiveInfinity, false)
		);

		/// <summary>
		/// Closed at 0 and open above, that is [0, +inf).
		/// </summary>
		public static readonly DoubleInterval ZeroToInfinity = new DoubleInterval(
			new DoubleLowerBound(0, true),
			new DoubleUpperBound(double.PositiveInfinity, false)
		);

		/// <summary>
		/// No ordering between the two bounds is enforced; an upper bound below the lower one is
		/// allowed and just makes the interval empty.
		/// </summary>
		private readonly DoubleLowerBound lowerBound;
		private readonly DoubleUpperBound upperBound;

		public DoubleInterval(DoubleLowerBound lowerBound, DoubleUpperBound upperBound)
		{
			this.lowerBound = lowerBound;
			this.upperBound = upperBound;
		}

		/// <summary>
		/// The upper end is open at +infinity, so the interval is unbounded above.
		/// </summary>
		public DoubleInterval(DoubleLowerBound lowerBound)
		{
			this.lowerBound = lowerBound;
			this.upperBound = new DoubleUpperBound(double.PositiveInfinity, false);
		}

		/// <summary>
		/// The lower end is open at -infinity, so the interval is unbounded below.
		/// </summary>
		public DoubleInterval(DoubleUpperBound upperBound)
		{
			this.lowerBound = new DoubleLowerBound(double.NegativeInfinity, false);
			this.upperBound = upperBound;
		}

		/// <summary>
		/// Both ends are closed on the same value, which gives a singleton: IsSingleton is true and
		/// Width is 0.
		/// </summary>
		public DoubleInterval(double value)
		{
			this.lowerBound = new DoubleLowerBound(value, true);
			this.upperBound = new DoubleUpperBound(value, true);
		}

		/// <summary>
		/// Test if the two intervals overlap.
		/// </summary>
		public bool Overlaps(DoubleInterval other)
		{
			// Overlap is ruled out only when one interval lies wholly to one side. With this =
			// [5,10] and other = [1,5), the upper 5) is below the lower [5 because 5 is not
			// shared, so the result is false; with other = [1,5] the check passes.
			if (other.upperBound < this.lowerBound) return false;
			if (other.lowerBound > this.upperBound) return false;
			return true;
		}

		/// <summary>
		/// Test if this interval contains the specified interval.
		/// </summary>
		public bool Contains(DoubleInterval other)
		{
			// At equal upper values inclusivity decides: 5] is >= 5), but 5) is not >= 5], so an
			// open upper end cannot contain a closed one at the same value.
			return (this.lowerBound <= other.lowerBound) && (this.upperBound >= other.upperBound);
		}

		/// <summary>
		/// Test if the specified value is in this interval.
		/// </summary>
		public bool Contains(double value)
		{
			// The value is wrapped as the singleton [value, value]. So 5 is not in [0,5), because
			// 5) is not >= 5].
			return this.Contains(new DoubleInterval(value));
		}

		/// <summary>
		/// Test if the interval is directly adjacent to another interval (either above or below)
		/// </summary>
		public bool IsAdjacentTo(DoubleInterval other)
		{
			// Only the touching values are checked, not the rest of either interval. [1,3] and
			// (3,5] touch at 3 and one side includes it, so the result is true; [1,3) and (3,5)
			// leave 3 uncovered and give false.
			if (other.upperBound.Value == lowerBound.Value && (other.upperBound.IsInclusive || lowerBound.IsInclusive)) return true;
			if (upperBound.Value == other.lowerBound.Value && (upperBound.IsInclusive || other.lowerBound.IsInclusive)) return true;
			return false;
		}

		/// <summary>
		/// Return the (empty or not) interval that remains of this interval above the upper bound of the specified interval.
		/// </summary>
		public DoubleInterval SubtractBelow(DoubleInterval interval)
		{
			// The new lower end starts where the given interval ends, with inclusivity flipped so
			// the shared point goes to whichever side does not cover it: [0,10] with [0,4] gives
			// (4,10]. There is no overlap check, so [0,3] with [0,4] gives the empty (4,3].
			return new DoubleInterval(new DoubleLowerBound(interval.upperBound.Value, !interval.upperBound.IsInclusive), this.upperBound);
		}

		/// <summary>
		/// Return the (empty or not) interval that remains of this interval below the lower bound of the specified interval.
		/// </summary>
		public DoubleInterval SubtractAbove(DoubleInterval interval)
		{
			// This is the mirror of SubtractBelow: [0,10] with [6,8] gives [0,6).
			return new DoubleInterval(this.lowerBound, new DoubleUpperBound(interval.lowerBound.Value, !interval.lowerBound.IsInclusive));
		}

		/// <summary>
		/// Clip the upper bound of this interval to the specified bound.
		/// </summary>
		public DoubleInterval Restrict(DoubleUpperBound bound)
		{
			// The bound is replaced only when the current upper is strictly greater: [0,10]
			// restricted to 5) gives [0,5), while [0,3] stays as it is.
			if (!(this.upperBound > bound)) return this;
			else return new DoubleInterval(this.lowerBound, bound);
		}

		/// <summary>
		/// Clip the lower bound of this interval to the specified bound.
		/// </summary>
		public DoubleInterval Restrict(DoubleLowerBound bound)
		{
			// The bound is replaced only when the current lower is strictly below it, so the
			// result never reaches further down than before.
			if (!(this.lowerBound < bound)) return this;
			else return new DoubleInterval(bound, this.upperBound);
		}

		public DoubleLowerBound LowerBound { get { return lowerBound; } }
		public DoubleUpperBound UpperBound { get { return upperBound; } }

		public double Width
		{
			get
			{
				// Empty intervals return 0 before the infinity check, so Empty's infinite ends
				// never yield an infinite width.
				if (IsEmpty) return 0;

				// Inclusivity is ignored: (2,5) and [2,5] both give 3, and any unbounded side
				// gives +infinity.
				if (DoubleValue.IsInfinity(this.LowerBound.Value) || DoubleValue.IsInfinity(this.UpperBound.Value)) return double.PositiveInfinity;
				else return this.UpperBound.Value - this.LowerBound.Value;
			}
		}

		public bool IsEmpty
		{
			get
			{
				// At equal values this mixed < is true when either end is open, so [3,3) and (3,3)
				// are empty here, while [3,3] is not.
				if (upperBound < lowerBound) return true;
				if (upperBound == lowerBound) return (!upperBound.IsInclusive) || (!lowerBound.IsInclusive);
				return false;
			}
		}

		/// <summary>
		/// The mixed == needs equal values and equal inclusivity, so both ends must be closed:
		/// [3,3] qualifies, [3,3) does not.
		/// </summary>
		public bool IsSingleton { get { return (upperBound.IsInclusive) && (upperBound == lowerBound); } }

		public override bool Equals(object obj)
		{
			if (!(obj is DoubleInterval)) return false;
			return (this == (DoubleInterval)obj);
		}

		public override int GetHashCode()
		{
			int hash = 66098253;
			int x = this.lowerBound.GetHashCode();
			int y = this.upperBound.GetHashCode();
			hash += 31 * x + y;
			return hash;
		}

		/// <summary>
		/// Bounds are compared with inclusivity, so [0,5] and [0,5) are unequal.
		/// </summary>
		public static bool operator ==(DoubleInterval value1, DoubleInterval value2)
		{
			return (value1.LowerBound == value2.LowerBound) && (value1.UpperBound == value2.UpperBound);
		}

		public static bool operator !=(DoubleInterval value1, DoubleInterval value2)
		{
			return (value1.LowerBound != value2.LowerBound) || (value1.UpperBound != value2.UpperBound);
		}

		/// <summary>
		/// Sums smallest with smallest and largest with largest: [1,2] + (3,4] gives (4,6]. An
		/// empty operand throws.
		/// </summary>
		public static DoubleInterval operator +(DoubleInterval value1, DoubleInterval value2)
		{
			if (value1.IsEmpty) throw new ArgumentOutOfRangeException("value1");
			if (value2.IsEmpty) throw new ArgumentOutOfRangeException("value2");

			DoubleLowerBound lowerBound;

			if ((DoubleValue.IsNegativeInfinity(value1.LowerBound.Value)) || DoubleValue.IsNegativeInfinity(value2.LowerBound.Value))
			{
				lowerBound = new DoubleLowerBound(double.NegativeInfinity, false);
			}
			else
			{
				// A summed end is closed only when both contributing ends are closed.
				lowerBound = new DoubleLowerBound(
					value1.LowerBound.Value + value2.LowerBound.Value,
					value1.LowerBound.IsInclusive && value2.LowerBound.IsInclusive);
			}

			DoubleUpperBound upperBound;

			if (DoubleValue.IsPositiveInfinity(value1.UpperBound.Value) || DoubleValue.IsPositiveInfinity(value2.UpperBound.Value))
			{
				upperBound = new DoubleUpperBound(double.PositiveInfinity, false);
			}
			else
			{
				upperBound = new DoubleUpperBound(
					value1.UpperBound.Value + value2.UpperBound.Value,
					value1.UpperBound.IsInclusive && value2.UpperBound.IsInclusive);
			}

			return new DoubleInterval(lowerBound, upperBound);
		}

		/// <summary>
		/// Opposite ends are paired: lower = value1.lower - value2.upper and upper = value1.upper -
		/// value2.lower. [5,10] - [1,2) gives (3,9]: 5-2 is open because 2) is open, and 10-1 is
		/// closed.
		/// </summary>
		public static DoubleInterval operator -(DoubleInterval value1, DoubleInterval value2)
		{
			if (value1.IsEmpty) throw new ArgumentOutOfRangeException("value1");
			if (value2.IsEmpty) throw new ArgumentOutOfRangeException("value2");

			DoubleLowerBound lowerBound;

			// Subtracting something unbounded above drives the result's lower end to -infinity,
			// just as an unbounded-below value1 does.
			if ((DoubleValue.IsNegativeInfinity(value1.LowerBound.Value)) ||
				DoubleValue.IsPositiveInfinity(value2.UpperBound.Value))
			{
				lowerBound = new DoubleLowerBound(double.NegativeInfinity, false);
			}
			else
			{
				lowerBound = new DoubleLowerBound(
					value1.LowerBound.Value - value2.UpperBound.Value,
					value1.LowerBound.IsInclusive && value2.UpperBound.IsInclusive);
			}

			DoubleUpperBound upperBound;

			if (DoubleValue.IsPositiveInfinity(value1.UpperBound.Value))
			{
				upperBound = new DoubleUpperBound(double.PositiveInfinity, false);
			}
			else
			{
				upperBound = new DoubleUpperBound(
					value1.UpperBound.Value - value2.LowerBound.Value,
					value1.UpperBound.IsInclusive && value2.LowerBound.IsInclusive);
			}

			return new DoubleInterval(lowerBound, upperBound);
		}

		public static DoubleInterval Scale(DoubleInterval value, double factor)
		{
			// An infinite factor throws before any multiplication.
			if (DoubleValue.IsInfinity(factor)) throw new ArgumentOutOfRangeException("factor");

			// Scaling a non-empty interval by zero collapses it to the singleton [0,0].
			if (factor == 0 && !value.IsEmpty) return new DoubleInterval(0);

			// A negative factor reverses the order, so the ends swap along with their inclusivity:
			// [1,3) scaled by -2 gives (-6,-2]. An infinite end times a nonzero finite factor
			// stays infinite under IEEE 754 and takes the product's sign.
			if (factor < 0)
			{
				return new DoubleInterval(
					new DoubleLowerBound(value.UpperBound.Value * factor, value.UpperBound.IsInclusive),
					new DoubleUpperBound(value.LowerBound.Value * factor, value.LowerBound.IsInclusive));
			}

			// A positive factor keeps the order: [1,3) scaled by 2 gives [2,6).
			return new DoubleInterval(
				new DoubleLowerBound(value.LowerBound.Value * factor, value.LowerBound.IsInclusive),
				new DoubleUpperBound(value.UpperBound.Value * factor, value.UpperBound.IsInclusive));
		}

		/// <summary>
		/// Only a singleton operand is supported, and its value becomes the factor, so [2,2] *
		/// [1,3) gives [2,6). Two non-singletons throw NotSupportedException.
		/// </summary>
		public static DoubleInterval operator *(DoubleInterval value1, DoubleInterval value2)
		{
			if (value1.IsSingleton) return Scale(value2, value1.lowerBound.Value);
			if (value2.IsSingleton) return Scale(value1, value2.lowerBound.Value);
			throw new NotSupportedException();
		}

		public static DoubleInterval operator -(DoubleInterval value)
		{
			// Multiplies by the singleton [-1,-1], so Scale swaps the ends: [1,3) becomes (-3,-1].
			return (new DoubleInterval(-1) * value);
		}

		public static DoubleInterval operator |(DoubleInterval value1, DoubleInterval value2)
		{
			// Takes the smaller lower and the larger upper, so any gap is filled: [0,1] | [5,6]
			// gives [0,6]. At equal upper values the closed end wins.
			return new DoubleInterval(
				(value1.LowerBound < value2.LowerBound) ? value1.LowerBound : value2.LowerBound,
				(value1.UpperBound > value2.UpperBound) ? value1.UpperBound : value2.UpperBound);
		}

		public static DoubleInterval operator &(DoubleInterval value1, DoubleInterval value2)
		{
			// Takes the larger lower and the smaller upper, so disjoint inputs give an empty
			// result: [0,1] & [5,6] gives [5,1]. At equal upper values the open end wins.
			return new DoubleInterval(
				(value1.LowerBound > value2.LowerBound) ? value1.LowerBound : value2.LowerBound,
				(value1.UpperBound < value2.UpperBound) ? value1.UpperBound : value2.UpperBound);
		}

		public static bool TryParse(string s, out DoubleInterval result)
		{
			return TryParse(s, NumberStyles.Any, null, out result);
		}

		public static bool TryParse(string s, NumberStyles style, IFormatProvider provider, out DoubleInterval result)
		{
			if (provider == null) provider = CultureInfo.CurrentCulture;

			// Setting result first means every false return leaves Empty in it.
			result = DoubleInterval.Empty;
			if (s == null) return false;
			// Five characters is the shortest text that holds two brackets, a one-character
			// separator and one digit per side, such as "[1,2]".
			if (s.Length < 5) return false;

			bool isLowerInclusive;

			if (s[0] == '[')
			{
				isLowerInclusive = true;
			}
			else if (s[0] == '(')
			{
				isLowerInclusive = false;
			}
			else
			{
				return false;
			}

			bool isUpperInclusive;

			if (s[s.Length - 1] == ']')
			{
				isUpperInclusive = true;
			}
			else if (s[s.Length - 1] == ')')
			{
				isUpperInclusive = false;
			}
			else
			{
				return false;
			}

			// Drops the first and last characters, which are the brackets already read.
			s = s.Substring(1, s.Length - 1 - 1);

			// The separator comes from the provider when it is a CultureInfo and from the current
			// thread's culture otherwise; the numbers are still parsed with provider.
			string listSeparator = ((provider as CultureInfo) ?? Thread.CurrentThread.CurrentCulture).TextInfo.ListSeparator;

			// The first occurrence of the separator splits the text. Under the invariant culture,
			// "[1, 2)" yields "1" and " 2", with a closed lower end and an open upper end.
			int i = s.IndexOf(listSeparator);
			if (i == -1) return false;

			string lowerString = s.Substring(0, i);
			string upperString = s.Substring(i + listSeparator.Length, s.Length - (i + listSeparator.Length));

			double lower;

			// Each half goes through the DoubleValue helper; any failure returns false and leaves
			// result as Empty.
			if (!DoubleValue.TryParseInfinityAwareString(lowerString, style, provider, out lower)) return false;

			double upper;

			if (!DoubleValue.TryParseInfinityAwareString(upperString, style, provider, out upper)) return false;

			// Lower is not checked against upper, so reversed text such as "[5, 1]" parses to an
			// empty interval.
			result = new DoubleInterval(new DoubleLowerBound(lower, isLowerInclusive), new DoubleUpperBound(upper, isUpperInclusive));
			return true;
		}

		public override string ToString()
		{
			// Joins the bound texts with a fixed ", "; the provider overload uses the culture's
			// list separator instead.
			return this.lowerBound.ToString() + ", " + upperBound.ToString();
		}

		public string ToString(IFormatProvider provider)
		{
			if (provider == null) provider = CultureInfo.CurrentCulture;

			// The culture comes from the provider itself, then from its GetFormat for CultureInfo,
			// then from the current culture. A space is appended after the separator.
			string listSeparator = ((CultureInfo)(
				(provider as CultureInfo) ??
				provider.GetFormat(typeof(CultureInfo)) ??
				CultureInfo.CurrentCulture
			)).TextInfo.ListSeparator + " ";

			return lowerBound.ToString(provider) + listSeparator + upperBound.ToString(provider);
		}
	}
}
