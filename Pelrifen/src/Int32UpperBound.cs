/*
 * Holds the upper end of an int interval: a value plus whether it is included. Its operators order
 * upper bounds among themselves and against Int32LowerBound for Int32Interval's emptiness,
 * overlap, containment, clipping, hull and intersection. At the same value, an open end ranks just
 * below a closed one.
 */
using System;
using System.Globalization;

namespace Pelrifen
{
	public struct Int32UpperBound
	{
		/// <summary>
		/// Int32Interval uses int.MaxValue exclusive for an interval unbounded above.
		/// </summary>
		private readonly int value;
		private readonly bool isInclusive;

		public Int32UpperBound(int value, bool isInclusive)
		{
			this.value = value;
			this.isInclusive = isInclusive;
		}

		public int Value { get { return value; } }
		public bool IsInclusive { get { return isInclusive; } }

		public override bool Equals(object obj)
		{
			if (!(obj is Int32UpperBound)) return false;
			Int32UpperBound bound = (Int32UpperBound)obj;
			return (this == bound);
		}

		/// <summary>
		/// Mixes value and inclusivity, the same fields that == compares.
		/// </summary>
		public override int GetHashCode()
		{
			int value = 243500427;
			value += 7 * this.value.GetHashCode();
			value += isInclusive.GetHashCode();
			return value;
		}

		/// <summary>
		/// At equal values only open versus closed is less: 4) &lt; 4].
		/// </summary>
		public static bool operator <(Int32UpperBound a, Int32UpperBound b)
		{
			if (a.value != b.value) return (a.value < b.value);
			return (!a.isInclusive) && (b.isInclusive);
		}

		/// <summary>
		/// At equal values the result is true unless a is closed and b is open.
		/// </summary>
		public static bool operator <=(Int32UpperBound a, Int32UpperBound b)
		{
			if (a.value != b.value) return (a.value < b.value);
			return (!a.isInclusive) || (b.isInclusive);
		}

		public static bool operator >(Int32UpperBound a, Int32UpperBound b)
		{
			if (a.value != b.value) return (a.value > b.value);
			return (a.isInclusive) && (!b.isInclusive);
		}

		public static bool operator >=(Int32UpperBound a, Int32UpperBound b)
		{
			if (a.value != b.value) return (a.value > b.value);
			return (a.isInclusive) || (!b.isInclusive);
		}

		public static bool operator ==(Int32UpperBound a, Int32UpperBound b)
		{
			return (a.value == b.value) && (a.isInclusive == b.isInclusive);
		}

		public static bool operator !=(Int32UpperBound a, Int32UpperBound b)
		{
			return (a.value != b.value) || (a.isInclusive != b.isInclusive);
		}

		/// <summary>
		/// True when the ends share no point: at equal values, 4) &lt; [4 and 4] &lt; (4, but 4] is
		/// not &lt; [4.
		/// </summary>
		public static bool operator <(Int32UpperBound a, Int32LowerBound b)
		{
			if (a.value != b.Value) return (a.value < b.Value);
			return (!a.isInclusive) || (!b.IsInclusive);
		}

		/// <summary>
		/// Values only; inclusivity is ignored.
		/// </summary>
		public static bool operator <=(Int32UpperBound a, Int32LowerBound b)
		{
			return (a.value <= b.Value);
		}

		public static bool operator >(Int32UpperBound a, Int32LowerBound b)
		{
			return (a.value > b.Value);
		}

		/// <summary>
		/// At equal values this holds only when both ends are closed.
		/// </summary>
		public static bool operator >=(Int32UpperBound a, Int32LowerBound b)
		{
			if (a.value != b.Value) return (a.value > b.Value);
			return (a.isInclusive) && (b.IsInclusive);
		}

		public static bool operator ==(Int32UpperBound a, Int32LowerBound b)
		{
			return (a.value == b.Value) && (a.isInclusive == b.IsInclusive);
		}

		public static bool operator !=(Int32UpperBound a, Int32LowerBound b)
		{
			return (a.value != b.Value) || (a.isInclusive != b.IsInclusive);
		}

		public override string ToString()
		{
			return ToString(CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Formats the value through Int32Value, then appends "]" or ")": an open 4 prints as "4)".
		/// </summary>
		public string ToString(IFormatProvider provider)
		{
			string text = Int32Value.ToInfinityAwareString(this.value, provider);
			if (isInclusive) return text + "]";
			else return text + ")";
		}
	}
}
