using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Text;

namespace Pelrifen.Exploration
{
	/// <summary>
	/// Represents a time region.
	/// The lower and upper bounds are integer, but the clocks' values may have a fractional part.
	/// This struct is used for efficient storage of time regions in state space exploration.
	/// </summary>
	public struct Region : IComparable<Region>, IEquatable<Region>, IFormattable
	{
		private bool hasInt;
		private int diffNum;
		private int[] maxValues;
		private ClockEntry[] entries;
		private bool supportDiagonals;

		public Region(int[] maxValues, bool supportDiagonals)
		{
			if (supportDiagonals)
				throw new NotImplementedException();
			hasInt = true;
			diffNum = 1;
			this.maxValues = maxValues;
			this.entries = new ClockEntry[maxValues.Length];
			this.supportDiagonals = supportDiagonals;
		}

		public readonly void CopyTo(ref Region target)
		{
			target.hasInt = hasInt;
			target.diffNum = diffNum;
			target.maxValues = maxValues;
			target.entries = new ClockEntry[this.entries.Length];
			for (int i = 0; i < this.entries.Length; i++)
			{
				target.entries[i] = this.entries[i];
			}
			target.supportDiagonals = supportDiagonals;
		}

		/// <summary>
		/// Advances all clocks by a single step and bounds the result.
		/// </summary>
		public void Delay()
		{
			SingleDelay();
			Bound();
		}

		/// <summary>
		/// Advances all clocks by a single step without bounding.
		/// </summary>
		private void SingleDelay()
		{
			hasInt = !hasInt;
			if (hasInt)
			{
				for (int i = 0; i < entries.Length; i++)
				{
					entries[i].FractionalOrder = (entries[i].FractionalOrder + 1) % diffNum;
					if (entries[i].FractionalOrder == 0)
						entries[i].IntegerValue += 1;
				}
			}
		}

		/// <summary>
		/// Delays by a rational delay with integer value <paramref name="numerator"/> and denominator two.
		/// </summary>
		/// <param name="numerator">requested delay numerator</param>
		public void Delay(int numerator)
		{
			if (numerator == int.MaxValue)
			{
				for (int i = 0; i < entries.Length; i++)
				{
					entries[i].IntegerValue = int.MaxValue;
				}
			}
			else
			{
				for (int i = 0; i < entries.Length; i++)
				{
					entries[i].IntegerValue += (entries[i].FractionalOrder * 2 + (hasInt ? 0 : 1) + numerator) / Denominator;
					entries[i].FractionalOrder = (entries[i].FractionalOrder + ((numerator + (hasInt ? 0 : 1)) / 2)) % diffNum;
				}
				if (numerator % 2 == 1)
					hasInt = !hasInt;
			}
			Bound();
		}

		/// <summary>
		/// Resets the clock <paramref name="clockIndex"/> to 0. Other clocks are not affected.
		/// </summary>
		/// <param name="clockIndex">clock index</param>
		public void Reset(int clockIndex)
		{
			// This implementation resorts and renumbers the fractional parts of all clocks. It is dynamic, but linear.
			if (hasInt && entries[clockIndex].FractionalOrder == 0)
			{
				entries[clockIndex].IntegerValue = 0;
				return;
			}
			bool clearEntry = false;
			// Check whether the new fractional order occurs already
			for (int j = 0; !clearEntry && j < entries.Length; j++)
				if (j != clockIndex && entries[j].FractionalOrder == entries[clockIndex].FractionalOrder)
					clearEntry = true;
			// If this is false, no change in order and counter must happen (performance optimization)
			if (!hasInt || !clearEntry)
			{
				// -1 if it melts together with zero; +1 or 0 if it melts with some positive fraction
				diffNum += (hasInt ? 0 : 1) - (clearEntry ? 0 : 1);
				for (int j = 0; j < entries.Length; j++)
					if (j != clockIndex)
						entries[j].FractionalOrder =
							(entries[j].FractionalOrder + (hasInt ? 0 : 1) - ((clearEntry || entries[j].FractionalOrder <= entries[clockIndex].FractionalOrder) ? 0 : 1)) % diffNum;
			}
			hasInt = true;
			entries[clockIndex].IntegerValue = 0;
			entries[clockIndex].FractionalOrder = 0;
		}

		/// <summary>
		/// Guarantees that no entries exceed the upper bounds.
		/// Also renumbers the fractional orders of the remaining entries.
		/// </summary>
		private void Bound()
		{
			if (supportDiagonals)
				throw new NotImplementedException();
			bool exceeded = false;
			bool allExceeded = true;
			int[] fraction = new int[diffNum];
			for (int i = 0; i < entries.Length; i++)
			{
				if (entries[i].IntegerValue > maxValues[i] ||
					(entries[i].IntegerValue == maxValues[i] && (!hasInt || entries[i].FractionalOrder != 0)))
				{
					entries[i].IntegerValue = maxValues[i];
					entries[i].FractionalOrder = -1;
					exceeded = true;
				}
				else
				{
					fraction[entries[i].FractionalOrder]++;
					allExceeded = false;
				}
			}
			if (!exceeded)
				return;
			if (allExceeded) // Degenerate case, all clocks exceeded their bounds
			{
				hasInt = false;
				diffNum = 1;
				for (int i = 0; i < entries.Length; i++)
				{
					entries[i].FractionalOrder = 0;
				}
				return;
			}
			// Create a mapping for renumbering the non-exceeded entries.
			int entry = hasInt ? 1 : 0;
			diffNum = 1;
			int[] newFraction = new int[fraction.Length];
			for (int i = 0, resolved = 0; i < fraction.Length; i++)
			{
				if (i == entry)
					resolved++;
				if (fraction[i] != 0)
				{
					newFraction[i] = i + resolved;
					diffNum++;
				}
				else
					resolved--;
			}
			// Actually rework the entries
			for (int i = 0; i < entries.Length; i++)
			{
				entries[i].FractionalOrder = entries[i].FractionalOrder == -1 ? entry : newFraction[entries[i].FractionalOrder];
			}
		}

		/// <summary>
		/// Maximum delay possible without exceeding the upper bounds.
		/// Returns <see cref="int.MaxValue"/> if there is an unbounded clock in the zone.
		/// </summary>
		public readonly int GetMaxDelay()
		{
			int best = 0;
			for (int i = 0; i < entries.Length; i++)
			{
				if (maxValues[i] == int.MaxValue)
					return int.MaxValue;
				int value = maxValues[i] * Denominator + 1 - GetScaledValue(i);
				if (value > best)
					best = value;
			}
			return best;
		}

		/// <summary>
		/// The denominator used for all scaled values in this data structure.
		/// </summary>
		public readonly int Denominator
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return diffNum * 2;
			}
		}

		/// <summary>
		/// Returns the numerator of the value of a clock with respect to the global denominator.
		/// </summary>
		/// <param name="clockIndex">clock index</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly int GetScaledValue(int clockIndex)
		{
			return entries[clockIndex].IntegerValue * Denominator + (entries[clockIndex].FractionalOrder * 2) + (hasInt ? 0 : 1);
		}

		/// <summary>
		/// Returns the effective interval of the clock <paramref name="clockIndex"/>.
		/// </summary>
		/// <param name="clockIndex">clock index</param>
		public readonly Int32Interval this[int clockIndex]
		{
			get
			{
				if (hasInt && entries[clockIndex].FractionalOrder == 0)
					return new Int32Interval(entries[clockIndex].IntegerValue);
				int lower = entries[clockIndex].IntegerValue;
				return new Int32Interval(
					new Int32LowerBound(lower, false),
					new Int32UpperBound(lower == maxValues[clockIndex] ? int.MaxValue : (lower + 1), false));
			}
		}

		public override readonly int GetHashCode()
		{
			int result = 6519519;
			if (hasInt)
				result += 56701242;
			result = result * 31 + diffNum;
			for (int i = 0; i < entries.Length; i++)
			{
				result = result * 31 + entries[i].IntegerValue;
				result = result * 31 + entries[i].FractionalOrder;
			}
			return result;
		}

		public readonly int CompareTo(Region other)
		{
			int result = diffNum - other.diffNum;
			if (result == 0)
				result = (hasInt ? 1 : 0) - (other.hasInt ? 1 : 0);
			if (result != 0)
				return result;
			for (int i = 0; i < entries.Length; i++)
			{
				result = entries[i].IntegerValue - other.entries[i].IntegerValue;
				if (result != 0)
					return result;
				result = entries[i].FractionalOrder - other.entries[i].FractionalOrder;
				if (result != 0)
					return result;
			}
			return 0;
		}

		/// <summary>
		/// Same as <see cref="CompareTo(Region)"/>, for generated code that holds the region by address.
		/// </summary>
		public readonly int CompareTo(ref Region other)
		{
			return CompareTo(other);
		}

		public readonly override bool Equals(object? obj)
		{
			if (obj is Region)
			{
				return Equals((Region)obj);
			}
			return false;
		}

		public readonly bool Equals(Region other)
		{
			return Equals(ref other);
		}

		/// <summary>
		/// Checks if both regions actually are equal.
		/// </summary>
		public readonly bool Equals(ref Region other)
		{
			if (hasInt != other.hasInt || diffNum != other.diffNum || maxValues.Length != other.maxValues.Length)
				return false;
			for (int i = 0; i < entries.Length; i++)
			{
				if (entries[i].IntegerValue != other.entries[i].IntegerValue)
					return false;
				if (entries[i].FractionalOrder != other.entries[i].FractionalOrder)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Checks if the clock <paramref name="clockIndex"/> has the value <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex">clock index</param>
		/// <param name="value">lower bound</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockEqual(int clockIndex, int value)
		{
			return hasInt && entries[clockIndex].IntegerValue == value && entries[clockIndex].FractionalOrder == 0;
		}

		/// <summary>
		/// Checks if the clock <paramref name="clockIndex"/> has not the value <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex">clock index</param>
		/// <param name="value">lower bound</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockNotEqual(int clockIndex, int value)
		{
			return !(hasInt && entries[clockIndex].IntegerValue == value && entries[clockIndex].FractionalOrder == 0);
		}

		/// <summary>
		/// Checks if the clock <paramref name="clockIndex"/> has a smaller value than <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex">clock index</param>
		/// <param name="value">lower bound</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockLessThan(int clockIndex, int value)
		{
			return entries[clockIndex].IntegerValue < value;
		}

		/// <summary>
		/// Checks if the clock <paramref name="clockIndex"/> has a smaller or equal value as <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex">clock index</param>
		/// <param name="value">lower bound</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockLessThanOrEqual(int clockIndex, int value)
		{
			return entries[clockIndex].IntegerValue < value || (hasInt && entries[clockIndex].IntegerValue == value && entries[clockIndex].FractionalOrder == 0);
		}

		/// <summary>
		/// Checks if the clock <paramref name="clockIndex"/> has a larger value as <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex">clock index</param>
		/// <param name="value">lower bound</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockGreaterThan(int clockIndex, int value)
		{
			return (entries[clockIndex].IntegerValue > value) || (entries[clockIndex].IntegerValue == value && !(hasInt && entries[clockIndex].FractionalOrder == 0));
		}

		/// <summary>
		/// Checks if the clock <paramref name="clockIndex"/> has a larger or equal value as <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex">clock index</param>
		/// <param name="value">lower bound</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockGreaterThanOrEqual(int clockIndex, int value)
		{
			return entries[clockIndex].IntegerValue >= value;
		}

		/// <summary>
		/// Checks if the clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/> have a difference equal to <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex1">clock index</param>
		/// <param name="clockIndex2">clock index</param>
		/// <param name="value">difference of clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockDifferenceEqual(int clockIndex1, int clockIndex2, int value)
		{
			return entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue == value && entries[clockIndex1].FractionalOrder == entries[clockIndex2].FractionalOrder;
		}

		/// <summary>
		/// Checks if the clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/> have a difference not equal to <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex1">clock index</param>
		/// <param name="clockIndex2">clock index</param>
		/// <param name="value">difference of clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockDifferenceNotEqual(int clockIndex1, int clockIndex2, int value)
		{
			return entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue != value || entries[clockIndex1].FractionalOrder != entries[clockIndex2].FractionalOrder;
		}

		/// <summary>
		/// Checks if the clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/> have a difference smaller than <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex1">clock index</param>
		/// <param name="clockIndex2">clock index</param>
		/// <param name="value">difference of clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockDifferenceLessThan(int clockIndex1, int clockIndex2, int value)
		{
			int dif = entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue;
			return dif < value || (dif == value && entries[clockIndex1].FractionalOrder < entries[clockIndex2].FractionalOrder);
		}

		/// <summary>
		/// Checks if the clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/> have a difference smaller than or equal to <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex1">clock index</param>
		/// <param name="clockIndex2">clock index</param>
		/// <param name="value">difference of clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockDifferenceLessThanOrEqual(int clockIndex1, int clockIndex2, int value)
		{
			int dif = entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue;
			return dif < value || (dif == value && !(entries[clockIndex1].FractionalOrder > entries[clockIndex2].FractionalOrder));
		}

		/// <summary>
		/// Checks if the clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/> have a difference greater than <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex1">clock index</param>
		/// <param name="clockIndex2">clock index</param>
		/// <param name="value">difference of clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockDifferenceGreaterThan(int clockIndex1, int clockIndex2, int value)
		{
			int dif = entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue;
			return dif > value || (dif == value && entries[clockIndex1].FractionalOrder > entries[clockIndex2].FractionalOrder);
		}

		/// <summary>
		/// Checks if the clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/> have a difference greater than or equal to <paramref name="value"/>.
		/// </summary>
		/// <param name="clockIndex1">clock index</param>
		/// <param name="clockIndex2">clock index</param>
		/// <param name="value">difference of clocks <paramref name="clockIndex1"/> and <paramref name="clockIndex2"/></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool IsClockDifferenceGreaterThanOrEqual(int clockIndex1, int clockIndex2, int value)
		{
			int dif = entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue;
			return dif > value || (dif == value && !(entries[clockIndex1].FractionalOrder < entries[clockIndex2].FractionalOrder));
		}

		public readonly override string ToString()
		{
			return ToString(null, CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// String representation of the region.
		/// </summary>
		/// <remarks>
		/// To identify clock names, a string representation must be given for it to use format.
		/// IFormattable is the only interface which allows this, the format string is passed to ToString.
		/// <c>{ clockNames: ["A", "B"] }</c> is supported to identify the clock names. Otherwise <c>C_i</c> is used.
		/// </remarks>
		public readonly string ToString(string? format, IFormatProvider? formatProvider)
		{
			StringBuilder sb = new StringBuilder("{ ");
			string ls = (formatProvider as CultureInfo ?? formatProvider?.GetFormat(typeof(CultureInfo)) as CultureInfo ?? CultureInfo.CurrentCulture).TextInfo.ListSeparator + ' ';
			List<string> names = new List<string>();
			// Peek for cheap custom formatting
			int clockNames;
			if (format != null && (clockNames = format.IndexOf("clockNames: [\"")) >= 0)
			{
				int index = clockNames + "clockNames: [\"".Length - 1;
				while (index >= 0 && index < format.Length && format[index] == '\"')
				{
					int end = format.IndexOf('\"', index + 1);
					names.Add(format.Substring(index + 1, end - index - 1));
					index = format.IndexOf('\"', end + 2);
				}
				while (names.Count > maxValues.Length)
					names.RemoveAt(names.Count - 1);
			}
			while (names.Count < maxValues.Length)
				names.Add("C" + names.Count.ToString(CultureInfo.InvariantCulture));
			for (int i = 0; i < maxValues.Length; i++)
			{
				sb.Append(names[i]);
				Int32Interval globalInterval = this[i];
				// Detect integer singleton intervals
				if (globalInterval.IsSingleton)
					sb.Append(" = ").Append(globalInterval.LowerBound!.Value.ToString(formatProvider));
				else
					sb.Append(" ∈ ").Append(globalInterval.ToString(formatProvider));
				if (i != maxValues.Length - 1)
					sb.Append(ls);
			}
			// Track if this is the first separator
			bool exceeded = true;
			for (int fraction = 1; fraction <= maxValues.Length; fraction++)
			{
				bool lastStrict = true;
				// Go through all bounds and check if any matches this fraction
				for (int i = 0; i < entries.Length; i++)
					if (entries[i].FractionalOrder == fraction)
					{
						if (exceeded)
						{
							// Manually append the first separator line
							sb.Append(ls).Append("0 < ");
							exceeded = false;
						}
						else if (!lastStrict)
							sb.Append(" = ");
						else
							sb.Append(" < ");
						sb.Append(names[i]).Append("−⌊").Append(names[i]).Append('⌋');
						lastStrict = false;
					}
			}
			return sb.Append(" }").ToString();
		}

		private struct ClockEntry
		{
			/// <summary>
			/// Lower bound of clock.
			/// </summary>
			public int IntegerValue;
			/// <summary>
			/// Fractional order.
			/// </summary>
			public int FractionalOrder;
		}
	}
}
