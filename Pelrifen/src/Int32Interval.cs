/*
 * Represents a range of ints in which each end is open or closed, built from an Int32LowerBound
 * and an Int32UpperBound. It offers overlap, containment and adjacency tests, clipping, one-sided
 * subtraction, arithmetic, and parsing and formatting. Ordering goes through the bound types'
 * operators, which break ties by inclusivity, and emptiness is derived by comparing the upper
 * bound with the lower. Unbounded ends use int.MinValue and int.MaxValue, and the Int32Value
 * helpers decide which values count as infinite, so arithmetic and ScaleValue keep such ends at
 * the extremes. Every operation returns a new immutable value.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Pelrifen
{
	[DebuggerDisplay("{ToString()}")]
	public struct Int32Interval
	{
		/// <summary>
		/// The lower bound is int.MaxValue and the upper is int.MinValue, so the upper is below the
		/// lower and IsEmpty is true; TryParse also returns this on failure.
		/// </summary>
		public static readonly Int32Interval Empty = new Int32Interval(
			new Int32LowerBound(int.MaxValue, false),
			new Int32UpperBound(int.MinValue, false)
		);

		/// <summary>
		/// Spans int.MinValue to int.MaxValue, with both ends exclusive.
		/// </summary>
		public static readonly Int32Interval Universal = new Int32Interval(
			new Int32LowerBound(int.MinValue, false),
			new Int32UpperBound(int.MaxValue, false)
		);

		/// <summary>
		/// Closed at 0 and open at int.MaxValue.
		/// </summary>
		public static readonly Int32Interval ZeroToInfinity = new Int32Interval(
			new Int32LowerBound(0, true),
			new Int32UpperBound(int.MaxValue, false)
		);

		/// <summary>
		/// No ordering between the bounds is enforced; a reversed pair just makes the interval
		/// empty.
		/// </summary>
		private readonly Int32LowerBound lowerBound;
		private readonly Int32UpperBound upperBound;

		public Int32Interval(Int32LowerBound lowerBound, Int32UpperBound upperBound)
		{
			this.lowerBound = lowerBound;
			this.upperBound = upperBound;
		}

		public Int32Interval(Int32LowerBound lowerBound)
		{
			this.lowerBound = lowerBound;
			this.upperBound = new Int32UpperBound(int.MaxValue, false);
		}

		public Int32Interval(Int32UpperBound upperBound)
		{
			this.lowerBound = new Int32LowerBound(int.MinValue, false);
			this.upperBound = upperBound;
		}

		/// <summary>
		/// Both ends are closed on the same value, which gives a singleton.
		/// </summary>
		public Int32Interval(int value)
		{
			this.lowerBound = new Int32LowerBound(value, true);
			this.upperBound = new Int32UpperBound(value, true);
		}

		/// <summary>
		/// Test if the two intervals overlap.
		/// </summary>
		public bool Overlaps(Int32Interval other)
		{
			// With this = [4,8] and other = [0,4), the upper 4) is below the lower [4 because 4 is
			// not shared, so the result is false.
			if (other.upperBound < this.lowerBound) return false;
			if (other.lowerBound > this.upperBound) return false;
			return true;
		}

		/// <summary>
		/// Test if this interval contains the specified interval.
		/// </summary>
		public bool Contains(Int32Interval other)
		{
			// At equal upper values, 7] is >= 7) but 7) is not >= 7].
			return (this.lowerBound <= other.lowerBound) && (this.upperBound >= other.upperBound);
		}

		/// <summary>
		/// Test if the specified value is in this interval.
		/// </summary>
		public bool Contains(int value)
		{
			// Wraps the value as [value, value], so 7 is not in [0,7).
			return this.Contains(new Int32Interval(value));
		}

		/// <summary>
		/// Test if the interval is directly adjacent to another interval (either above or below)
		/// </summary>
		public bool IsAdjacentTo(Int32Interval other)
		{
			// [0,2] and (2,6] touch at 2 and one side includes it, so the result is true; [0,2)
			// and (2,6) leave 2 uncovered.
			if (other.upperBound.Value == lowerBound.Value && (other.upperBound.IsInclusive || lowerBound.IsInclusive)) return true;
			if (upperBound.Value == other.lowerBound.Value && (upperBound.IsInclusive || other.lowerBound.IsInclusive)) return true;
			return false;
		}

		/// <summary>
		/// Return the (empty or not) interval that remains of this interval above the upper bound of the specified interval.
		/// </summary>
		public Int32Interval SubtractBelow(Int32Interval interval)
		{
			// The new lower end starts at the given interval's upper value with inclusivity
			// flipped: [0,9] with [0,3] gives (3,9]. There is no overlap check, so the result may
			// be empty.
			return new Int32Interval(new Int32LowerBound(interval.upperBound.Value, !interval.upperBound.IsInclusive), this.upperBound);
		}

		/// <summary>
		/// Return the (empty or not) interval that remains of this interval below the lower bound of the specified interval.
		/// </summary>
		public Int32Interval SubtractAbove(Int32Interval interval)
		{
			// The mirror case: [0,9] with [5,7] gives [0,5).
			return new Int32Interval(this.lowerBound, new Int32UpperBound(interval.lowerBound.Value, !interval.lowerBound.IsInclusive));
		}

		/// <summary>
		/// Clip the upper bound of this interval to the specified bound.
		/// </summary>
		public Int32Interval Restrict(Int32UpperBound bound)
		{
			// The interval is kept when its upper is at or below the bound; otherwise the end is
			// replaced: [0,9] with 4) gives [0,4).
			if (this.upperBound <= bound) return this;
			else return new Int32Interval(this.lowerBound, bound);
		}

		/// <summary>
		/// Clip the lower bound of this interval to the specified bound.
		/// </summary>
		public Int32Interval Restrict(Int32LowerBound bound)
		{
			// The lower end is replaced only when it is strictly below the bound.
			if (!(this.lowerBound < bound)) return this;
			else return new Int32Interval(bound, this.upperBound);
		}

		public Int32LowerBound LowerBound { get { return lowerBound; } }
		public Int32UpperBound UpperBound { get { return upperBound; } }

		public int Width
		{
			get
			{
				// Empty returns 0 before the infinity check.
				if (IsEmpty) return 0;

				// Returns int.MaxValue when Int32Value reports either end as infinite. Otherwise
				// inclusivity is ignored: (2,7) and [2,7] both give 5.
				if (Int32Value.IsInfinity(this.LowerBound.Value) || Int32Value.IsInfinity(this.UpperBound.Value)) return int.MaxValue;
				else return this.UpperBound.Value - this.LowerBound.Value;
			}
		}

		public bool IsEmpty
		{
			get
			{
				// At equal values the mixed < is true if either end is open, so [4,4) and (4,4)
				// are empty while [4,4] is not.
				if (upperBound < lowerBound) return true;
				if (upperBound == lowerBound) return (!upperBound.IsInclusive) || (!lowerBound.IsInclusive);
				return false;
			}
		}

		/// <summary>
		/// Both ends must be closed on the same value: [4,4] qualifies.
		/// </summary>
		public bool IsSingleton { get { return (upperBound.IsInclusive) && (upperBound == lowerBound); } }

		public override bool Equals(object obj)
		{
			if (!(obj is Int32Interval)) return false;
			return (this == (Int32Interval)obj);
		}

		public override int GetHashCode()
		{
			int hash = 50865603;
			int x = this.lowerBound.GetHashCode();
			int y = this.upperBound.GetHashCode();
			hash += 31 * x + y;
			return hash;
		}

		public static bool operator ==(Int32Interval value1, Int32Interval value2)
		{
			return (value1.LowerBound == value2.LowerBound) && (value1.UpperBound == value2.UpperBound);
		}

		public static bool operator !=(Int32Interval value1, Int32Interval value2)
		{
			return (value1.LowerBound != value2.LowerBound) || (value1.UpperBound != value2.UpperBound);
		}

		/// <summary>
		/// [1,2] + (3,4] gives (4,6]. An empty operand throws, and an unbounded side stays at the
		/// matching extreme.
		/// </summary>
		public static Int32Interval operator +(Int32Interval value1, Int32Interval value2)
		{
			if (value1.IsEmpty) throw new ArgumentOutOfRangeException("value1");
			if (value2.IsEmpty) throw new ArgumentOutOfRangeException("value2");

			Int32LowerBound lowerBound;

			if ((Int32Value.IsNegativeInfinity(value1.LowerBound.Value)) || Int32Value.IsNegativeInfinity(value2.LowerBound.Value))
			{
				lowerBound = new Int32LowerBound(int.MinValue, false);
			}
			else
			{
				// A summed end is closed only when both contributing ends are closed.
				lowerBound = new Int32LowerBound(
					value1.LowerBound.Value + value2.LowerBound.Value,
					value1.LowerBound.IsInclusive && value2.LowerBound.IsInclusive);
			}

			Int32UpperBound upperBound;

			if (Int32Value.IsPositiveInfinity(value1.UpperBound.Value) || Int32Value.IsPositiveInfinity(value2.UpperBound.Value))
			{
				upperBound = new Int32UpperBound(int.MaxValue, false);
			}
			else
			{
				upperBound = new Int32UpperBound(
					value1.UpperBound.Value + value2.UpperBound.Value,
					value1.UpperBound.IsInclusive && value2.UpperBound.IsInclusive);
			}

			return new Int32Interval(lowerBound, upperBound);
		}

		/// <summary>
		/// Lower = value1.lower - value2.upper and upper = value1.upper - value2.lower: [6,9] -
		/// [1,3) gives (3,8].
		/// </summary>
		public static Int32Interval operator -(Int32Interval value1, Int32Interval value2)
		{
			if (value1.IsEmpty) throw new ArgumentOutOfRangeException("value1");
			if (value2.IsEmpty) throw new ArgumentOutOfRangeException("value2");

			Int32LowerBound lowerBound;

			if ((Int32Value.IsNegativeInfinity(value1.LowerBound.Value)) ||
				Int32Value.IsPositiveInfinity(value2.UpperBound.Value))
			{
				lowerBound = new Int32LowerBound(int.MinValue, false);
			}
			else
			{
				lowerBound = new Int32LowerBound(
					value1.LowerBound.Value - value2.UpperBound.Value,
					value1.LowerBound.IsInclusive && value2.UpperBound.IsInclusive);
			}

			Int32UpperBound upperBound;

			// An unbounded-above value1 or an unbounded-below value2 makes the upper end
			// int.MaxValue.
			if (Int32Value.IsPositiveInfinity(value1.UpperBound.Value) ||
				Int32Value.IsNegativeInfinity(value2.LowerBound.Value))
			{
				upperBound = new Int32UpperBound(int.MaxValue, false);
			}
			else
			{
				upperBound = new Int32UpperBound(
					value1.UpperBound.Value - value2.LowerBound.Value,
					value1.UpperBound.IsInclusive && value2.LowerBound.IsInclusive);
			}

			return new Int32Interval(lowerBound, upperBound);
		}

		public static Int32Interval Scale(Int32Interval value, int factor)
		{
			// A factor that Int32Value reports as infinite throws.
			if (Int32Value.IsInfinity(factor)) throw new ArgumentOutOfRangeException("factor");

			// Scaling a non-empty interval by zero collapses it to the singleton [0,0].
			if (factor == 0 && !value.IsEmpty) return new Int32Interval(0);

			// A negative factor swaps the ends and their inclusivity: [1,3) scaled by -2 gives
			// (-6,-2].
			if (factor < 0)
			{
				return new Int32Interval(
					new Int32LowerBound(ScaleValue(value.UpperBound.Value, factor), value.UpperBound.IsInclusive),
					new Int32UpperBound(ScaleValue(value.LowerBound.Value, factor), value.LowerBound.IsInclusive));
			}

			return new Int32Interval(
				new Int32LowerBound(ScaleValue(value.LowerBound.Value, factor), value.LowerBound.IsInclusive),
				new Int32UpperBound(ScaleValue(value.UpperBound.Value, factor), value.UpperBound.IsInclusive));
		}

		/// <summary>
		/// Maps an infinite end to the extreme that matches the product's sign. A positive infinity
		/// with factor -2 has differing signs and gives int.MinValue; finite values are simply
		/// multiplied, so 3 with -2 gives -6.
		/// </summary>
		private static int ScaleValue(int v, int factor)
		{
			if (factor != 0 && Int32Value.IsInfinity(v))
				return (Int32Value.IsPositiveInfinity(v) == (factor > 0)) ? int.MaxValue : int.MinValue;
			return v * factor;
		}

		/// <summary>
		/// One operand must be a singleton, whose value becomes the factor; otherwise
		/// NotSupportedException is thrown.
		/// </summary>
		public static Int32Interval operator *(Int32Interval value1, Int32Interval value2)
		{
			if (value1.IsSingleton) return Scale(value2, value1.lowerBound.Value);
			if (value2.IsSingleton) return Scale(value1, value2.lowerBound.Value);
			throw new NotSupportedException();
		}

		public static Int32Interval operator -(Int32Interval value)
		{
			// Multiplies by [-1,-1], so [1,3) becomes (-3,-1].
			return (new Int32Interval(-1) * value);
		}

		public static Int32Interval operator |(Int32Interval value1, Int32Interval value2)
		{
			// The hull fills gaps: [0,1] | [5,6] gives [0,6].
			return new Int32Interval(
				(value1.LowerBound < value2.LowerBound) ? value1.LowerBound : value2.LowerBound,
				(value1.UpperBound > value2.UpperBound) ? value1.UpperBound : value2.UpperBound);
		}

		public static Int32Interval operator &(Int32Interval value1, Int32Interval value2)
		{
			// Disjoint inputs give an empty result: [0,1] & [5,6] gives [5,1].
			return new Int32Interval(
				(value1.LowerBound > value2.LowerBound) ? value1.LowerBound : value2.LowerBound,
				(value1.UpperBound < value2.UpperBound) ? value1.UpperBound : value2.UpperBound);
		}

		public static bool TryParse(string s, out Int32Interval result)
		{
			return TryParse(s, NumberStyles.Any, null, out result);
		}

		public static bool TryParse(string s, NumberStyles style, IFormatProvider provider, out Int32Interval result)
		{
			if (provider == null) provider = CultureInfo.CurrentCulture;

			// Every false return leaves Empty in result.
			result = Int32Interval.Empty;
			if (s == null) return false;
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

			s = s.Substring(1, s.Length - 1 - 1);

			// The separator comes from the provider when it is a CultureInfo, otherwise from the
			// current thread's culture.
			string listSeparator = ((provider as CultureInfo) ?? Thread.CurrentThread.CurrentCulture).TextInfo.ListSeparator;

			// The first separator splits the text: under the invariant culture "[1, 2)" yields "1"
			// and " 2".
			int i = s.IndexOf(listSeparator);
			if (i == -1) return false;

			string lowerString = s.Substring(0, i);
			string upperString = s.Substring(i + listSeparator.Length, s.Length - (i + listSeparator.Length));

			int lower;

			if (!Int32Value.TryParseInfinityAwareString(lowerString, style, provider, out lower)) return false;

			int upper;

			if (!Int32Value.TryParseInfinityAwareString(upperString, style, provider, out upper)) return false;

			// Lower is not checked against upper, so "[5, 1]" parses to an empty interval.
			result = new Int32Interval(new Int32LowerBound(lower, isLowerInclusive), new Int32UpperBound(upper, isUpperInclusive));
			return true;
		}

		public override string ToString()
		{
			// Uses a fixed ", ", while the provider overload uses the culture's separator followed
			// by a space.
			return this.lowerBound.ToString() + ", " + upperBound.ToString();
		}

		public string ToString(IFormatProvider provider)
		{
			if (provider == null) provider = CultureInfo.CurrentCulture;

			// The culture comes from the provider, then its GetFormat, then the current culture.
			string listSeparator = ((CultureInfo)(
				(provider as CultureInfo) ??
				provider.GetFormat(typeof(CultureInfo)) ??
				CultureInfo.CurrentCulture
			)).TextInfo.ListSeparator + " ";

			return lowerBound.ToString(provider) + listSeparator + upperBound.ToString(provider);
		}
	}
}
