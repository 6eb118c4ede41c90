/*
 * Converts doubles and ints to and from text that shows infinity as "∞" and "-∞". Formatting
 * checks for infinity before the ordinary ToString with the given provider. Parsing matches the
 * trimmed text against "∞", "+∞" and "-∞" before falling back to the type's TryParse.
 */
using System;
using System.Globalization;

namespace Pelrifen
{
	/// <summary>
	/// Infinity tests and texts for doubles: infinity is written "∞" or "-∞".
	/// </summary>
	public static class DoubleValue
	{
		public static bool IsInfinity(double value) => double.IsInfinity(value);
		public static bool IsPositiveInfinity(double value) => double.IsPositiveInfinity(value);
		public static bool IsNegativeInfinity(double value) => double.IsNegativeInfinity(value);

		public static string ToInfinityAwareString(double value, IFormatProvider provider)
		{
			if (double.IsPositiveInfinity(value)) return "∞";
			if (double.IsNegativeInfinity(value)) return "-∞";
			return value.ToString(provider);
		}

		public static bool TryParseInfinityAwareString(string s, NumberStyles style, IFormatProvider provider, out double result)
		{
			// A null s matches no case and goes on to TryParse. The trimmed text is used only for
			// matching; TryParse gets s unchanged.
			switch (s?.Trim())
			{
				case "∞": case "+∞": result = double.PositiveInfinity; return true;
				case "-∞": result = double.NegativeInfinity; return true;
			}
			return double.TryParse(s, style, provider, out result);
		}
	}

	/// <summary>
	/// Infinity tests and texts for integers, where int.MaxValue stands for positive and
	/// int.MinValue for negative infinity.
	/// </summary>
	public static class Int32Value
	{
		/// <summary>
		/// For int the extreme values stand for the two infinities, so both ends count.
		/// </summary>
		public static bool IsInfinity(int value) => value == int.MaxValue || value == int.MinValue;
		public static bool IsPositiveInfinity(int value) => value == int.MaxValue;
		public static bool IsNegativeInfinity(int value) => value == int.MinValue;

		public static string ToInfinityAwareString(int value, IFormatProvider provider)
		{
			// Formatting int.MaxValue gives "∞", and parsing "∞" gives int.MaxValue back.
			if (value == int.MaxValue) return "∞";
			if (value == int.MinValue) return "-∞";
			return value.ToString(provider);
		}

		public static bool TryParseInfinityAwareString(string s, NumberStyles style, IFormatProvider provider, out int result)
		{
			switch (s?.Trim())
			{
				case "∞": case "+∞": result = int.MaxValue; return true;
				case "-∞": result = int.MinValue; return true;
			}
			// Plain digits for int.MaxValue also parse to it, and that value is then written as
			// "∞".
			return int.TryParse(s, style, provider, out result);
		}
	}
}
