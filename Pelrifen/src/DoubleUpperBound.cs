/*
 * Holds the upper end of a double interval: a value plus whether that value belongs to the
 * interval. Its operators order upper bounds among themselves and against DoubleLowerBound, and
 * DoubleInterval relies on them for emptiness, overlap, containment, clipping, hull and
 * intersection. At the same value, an open end ranks just below a closed one.
 */
using System;
using System.Globalization;

namespace Pelrifen
{
	public struct DoubleUpperBound
	{
		/// <summary>
		/// The value may be an infinity; DoubleInterval uses an exclusive +infinity for an interval
		/// unbounded above.
		/// </summary>
		private readonly double value;
		private readonly bool isInclusive;

		public DoubleUpperBound(double value, bool isInclusive)
		{
			this.value = value;
			this.isInclusive = isInclusive;
		}

		public double Value { get { return value; } }
		public bool IsInclusive { get { return isInclusive; } }

		public override bool Equals(object obj)
		{
			if (!(obj is DoubleUpperBound)) return false;
			DoubleUpperBound bound = (DoubleUpperBound)obj;
			return (this == bound);
		}

		/// <summary>
		/// Mixes value and inclusivity, the same fields that == compares.
		/// </summary>
		public override int GetHashCode()
		{
			int value = 258733077;
			value += 7 * this.value.GetHashCode();
			value += isInclusive.GetHashCode();
			return value;
		}

		/// <summary>
		/// At equal values the only true case is open versus closed: 5) &lt; 5].
		/// </summary>
		public static bool operator <(DoubleUpperBound a, DoubleUpperBound b)
		{
			if (a.value != b.value) return (a.value < b.value);
			return (!a.isInclusive) && (b.isInclusive);
		}

		/// <summary>
		/// At equal values the result is true unless a is closed and b is open.
		/// </summary>
		public static bool operator <=(DoubleUpperBound a, DoubleUpperBound b)
		{
			if (a.value != b.value) return (a.value < b.value);
			return (!a.isInclusive) || (b.isInclusive);
		}

		public static bool operator >(DoubleUpperBound a, DoubleUpperBound b)
		{
			if (a.value != b.value) return (a.value > b.value);
			return (a.isInclusive) && (!b.isInclusive);
		}

		public static bool operator >=(DoubleUpperBound a, DoubleUpperBound b)
		{
			if (a.value != b.value) return (a.value > b.value);
			return (a.isInclusive) || (!b.isInclusive);
		}

		public static bool operator ==(DoubleUpperBound a, DoubleUpperBound b)
		{
			return (a.value == b.value) && (a.isInclusive == b.isInclusive);
		}

		public static bool operator !=(DoubleUpperBound a, DoubleUpperBound b)
		{
			return (a.value != b.value) || (a.isInclusive != b.isInclusive);
		}

		/// <summary>
		/// True when the two ends share no point. At equal values, either end being open leaves the
		/// point out: 5) &lt; [5 and 5] &lt; (5, but 5] is not &lt; [5.
		/// </summary>
		public static bool operator <(DoubleUpperBound a, DoubleLowerBound b)
		{
			if (a.value != b.Value) return (a.value < b.Value);
			return (!a.isInclusive) || (!b.IsInclusive);
		}

		/// <summary>
		/// Values only; inclusivity is ignored.
		/// </summary>
		public static bool operator <=(DoubleUpperBound a, DoubleLowerBound b)
		{
			return (a.value <= b.Value);
		}

		public static bool operator >(DoubleUpperBound a, DoubleLowerBound b)
		{
			return (a.value > b.Value);
		}

		/// <summary>
		/// At equal values this holds only when both ends are closed, so the point is shared.
		/// </summary>
		public static bool operator >=(DoubleUpperBound a, DoubleLowerBound b)
		{
			if (a.value != b.Value) return (a.value > b.Value);
			return (a.isInclusive) && (b.IsInclusive);
		}

		public static bool operator ==(DoubleUpperBound a, DoubleLowerBound b)
		{
			return (a.value == b.Value) && (a.isInclusive == b.IsInclusive);
		}

		public static bool operator !=(DoubleUpperBound a, DoubleLowerBound b)
		{
			return (a.value != b.Value) || (a.isInclusive != b.IsInclusive);
		}

		public override string ToString()
		{
			return ToString(CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Formats the value through the DoubleValue helper, then appends "]" when closed or ")"
		/// when open, so an open 5 prints as "5)".
		/// </summary>
		public string ToString(IFormatProvider provider)
		{
			string text = DoubleValue.ToInfinityAwareString(this.value, provider);
			if (isInclusive) return text + "]";
			else return text + ")";
		}
	}
}
