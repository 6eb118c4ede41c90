using System;
using System.Globalization;

namespace Pelrifen
{
	/// <summary>
	/// Lower end of a Int32Interval: a value and whether the interval includes it. At the same
	/// value, an inclusive end orders below an exclusive one.
	/// </summary>
	public struct Int32LowerBound
	{
		private readonly int value;
		private readonly bool isInclusive;

		public Int32LowerBound(int value, bool isInclusive)
		{
			this.value = value;
			this.isInclusive = isInclusive;
		}

		public int Value { get { return value; } }
		public bool IsInclusive { get { return isInclusive; } }

		public override bool Equals(object obj)
		{
			if (!(obj is Int32LowerBound)) return false;
			return (this == (Int32LowerBound)obj);
		}

		public override int GetHashCode()
		{
			int value = 243500441;
			value += 7 * this.value.GetHashCode();
			value += isInclusive.GetHashCode();
			return value;
		}

		public static bool operator <(Int32LowerBound a, Int32LowerBound b)
		{
			// At equal values the inclusive bound is the smaller: [2 < (2.
			if (a.value != b.value) return (a.value < b.value);
			return (a.isInclusive) && (!b.isInclusive);
		}

		public static bool operator <=(Int32LowerBound a, Int32LowerBound b)
		{
			if (a.value != b.value) return (a.value < b.value);
			return (a.isInclusive) || (!b.isInclusive);
		}

		public static bool operator >(Int32LowerBound a, Int32LowerBound b)
		{
			if (a.value != b.value) return (a.value > b.value);
			return (!a.isInclusive) && (b.isInclusive);
		}

		public static bool operator >=(Int32LowerBound a, Int32LowerBound b)
		{
			if (a.value != b.value) return (a.value > b.value);
			return (!a.isInclusive) || (b.isInclusive);
		}

		public static bool operator ==(Int32LowerBound a, Int32LowerBound b)
		{
			return (a.value == b.value) && (a.isInclusive == b.isInclusive);
		}

		public static bool operator !=(Int32LowerBound a, Int32LowerBound b)
		{
			return (a.value != b.value) || (a.isInclusive != b.isInclusive);
		}

		/// <summary>
		/// Against an upper bound, "greater" means no shared point: (2.5 &gt; 2.5] and [2.5 &gt;
		/// 2.5), but not [2.5 &gt; 2.5]. These mirror the upper bound's operators.
		/// </summary>
		public static bool operator >(Int32LowerBound a, Int32UpperBound b)
		{
			return b < a;
		}

		public static bool operator >=(Int32LowerBound a, Int32UpperBound b)
		{
			return b <= a;
		}

		public static bool operator <(Int32LowerBound a, Int32UpperBound b)
		{
			return b > a;
		}

		public static bool operator <=(Int32LowerBound a, Int32UpperBound b)
		{
			return b >= a;
		}

		public static bool operator ==(Int32LowerBound a, Int32UpperBound b)
		{
			return b == a;
		}

		public static bool operator !=(Int32LowerBound a, Int32UpperBound b)
		{
			return b != a;
		}

		public override string ToString()
		{
			return ToString(CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// '[' for an inclusive end or '(' for an exclusive one, followed by the value, e.g. "[2".
		/// </summary>
		public string ToString(IFormatProvider provider)
		{
			string text = Int32Value.ToInfinityAwareString(this.value, provider);
			if (isInclusive) return "[" + text;
			else return "(" + text;
		}
	}
}
