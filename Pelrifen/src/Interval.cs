/*
 * Parses text with a bracket, two bound values, a separator and a closing bracket into a
 * DoubleInterval. '[' or ']' makes that end inclusive, and '(' or ')' makes it exclusive. The two
 * values are split at the culture's list separator, and infinity words are checked before
 * Double.Parse.
 */
using System;

namespace Pelrifen {
    public static class Interval {

        private static readonly char[] intervalStart = { '(', '[' };
        private static readonly char[] intervalEnd = { ')', ']' };

		public static bool TryParse(string value, IFormatProvider provider, out DoubleInterval result) {
			return Interval.TryParse(value, 0, provider, out result) >= 0;
		}

		/// <summary>
		/// Returns the index just past the closing bracket, so several intervals can be read from
		/// one string, or −1 if no bracket or separator is found. Bad numbers throw from
		/// Double.Parse. For example, "[1, 5)" with a comma separator gives [1,5) and returns 6.
		/// </summary>
		public static int TryParse(string value, int start, IFormatProvider provider, out DoubleInterval result) {
            if(provider == null)
                provider = System.Globalization.CultureInfo.CurrentCulture;

			// Gets the provider's list separator.
			var separator = ((System.Globalization.CultureInfo)(provider as System.Globalization.CultureInfo
				?? provider.GetFormat(typeof(System.Globalization.CultureInfo))
				?? System.Globalization.CultureInfo.CurrentCulture)).TextInfo.ListSeparator;

			result = default(DoubleInterval);
			if(start >= value.Length) {
				return -1;
			}
			// Any text before the first opening bracket is skipped.
			start = value.IndexOfAny(Interval.intervalStart, start);
			if(start < 0) {
				return -1;
			}
			var separatorIndex = value.IndexOf(separator, start + 1);
			if(separatorIndex < 0) {
				return -1;
			}

			// Extracts the lower bound.
			var str = value.Substring(start + 1, separatorIndex - start - 1).Trim().ToLowerInvariant();
			// Bound text is lower-cased first, so "Infinity" matches as well.
			var lowerBoundValue = IsNegativeInfinity(str) ? Double.NegativeInfinity : Double.Parse(str, provider);

			var end = value.IndexOfAny(Interval.intervalEnd, separatorIndex + separator.Length);
			if(end < 0) {
				return -1;
			}

			// Extracts the upper bound.
			str = value.Substring(separatorIndex + separator.Length, end - separatorIndex - separator.Length).Trim().ToLowerInvariant();
			var upperBoundValue = IsPositiveInfinity(str) ? Double.PositiveInfinity : Double.Parse(str, provider);

			result = new DoubleInterval(
				new DoubleLowerBound(lowerBoundValue, value[start] == '['),
				new DoubleUpperBound(upperBoundValue, value[end] == ']'));
			return end + 1;
		}

		/// <summary>
		/// A leading '-' before an infinity word gives −∞; any other text goes to Double.Parse.
		/// </summary>
		private static bool IsNegativeInfinity(string str) {
            if(str.Length > 0 && str[0] == '-') {
                if(IsPositiveInfinity(str.Substring(1))) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Accepts "infinity", "infty" or "∞", with an optional leading '+'.
        /// </summary>
        private static bool IsPositiveInfinity(string str) {
            if(str.Length > 0 && str[0] == '+') {
                str = str.Substring(1);
            }
            return (str == "infinity" || str == "infty" || str == "∞");
        }    
    }
}
