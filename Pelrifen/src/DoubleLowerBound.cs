using System;
using System.Globalization;

namespace Pelrifen
{
	/// <summary>
	/// Lower end of a DoubleInterval: a value and whether the interval includes it. At the same
	/// value, an inclusive end orders below an exclusive one.
	/// </summary>
	public struct DoubleLowerBound
	{
		private readonly double value;
		private readonly bool isInclusive;

		public DoubleLowerBound(double value, bool isInclusive)
		{
			this.value = value;
			this.isInclusive = isInclusive;
		}

		public double Value { get { return value; } }
		public bool IsInclusive { get { return isInclusive; } }

		public override bool Equals(object obj)
		{
			if (!(obj is DoubleLowerBound)) return false;
			return (this == (DoubleLowerBound)obj);
		}

		public override int GetHashCode()
		{
			int value = 258733091;
			value += 7 * this.value.GetHashCode();
			value += isInclusive.GetHashCode();
			return value;
		}

		public static bool operator <(DoubleLowerBound a, DoubleLowerBound b)
		{
			// At equal values the inclusive bound is the smaller: [2 < (2.
			if (a.value != b.value) return (a.value < b.value);
			return (a.isInclusive) && (!b.isInclusive);
		}

		public static bool operator <=(DoubleLowerBound a, DoubleLowerBound b)
		{
			if (a.value != b.value) return (a.value < b.value);
			return (a.isInclusive) || (!b.isInclusive);
		}

		public static bool operator >(DoubleLowerBound a, DoubleLowerBound b)
		{
			if (a.value != b.value) return (a.value > b.value);
			return (!a.isInclusive) && (b.isInclusive);
		}

		public static bool operator >=(DoubleLowerBound a, DoubleLowerBound b)
		{
			if (a.value != b.value) return (a.value > b.value);
			return (!a.isInclusive) || (b.isInclusive);
		}

		public static bool operator ==(DoubleLowerBound a, DoubleLowerBound b)
		{
			return (a.value == b.value) && (a.isInclusive == b.isInclusive);
		}

		public static bool operator !=(DoubleLowerBound a, DoubleLowerBound b)
		{
			return (a.value != b.value) || (a.isInclusive != b.isInclusive);
		}

		/// <summary>
		/// Against an upper bound, "greater" means no shared point: (2.5 &gt; 2.5] and [2.5 &gt;
		/// 2.5), but not [2.5 &gt; 2.5]. These mirror the upper bound's operators.
		/// </summary>
		public static bool operator >(DoubleLowerBound a, DoubleUpperBound b)
		{
			return b < a;
		}

		public static bool operator >=(DoubleLowerBound a, DoubleUpperBound b)
		{
			return b <= a;
		}

		public static bool operator <(DoubleLowerBound a, DoubleUpperBound b)
		{
			return b > a;
		}

		public static bool operator <=(DoubleLowerBound a, DoubleUpperBound b)
		{
			return b >= a;
		}

		public static bool operator ==(DoubleLowerBound a, DoubleUpperBound b)
		{
			return b == a;
		}

		public static bool operator !=(DoubleLowerBound a, DoubleUpperBound b)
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
			string text = DoubleValue.ToInfinityAwareString(this.value, provider);
			if (isInclusive) return "[" + text;
			else return "(" + text;
		}
	}
}
