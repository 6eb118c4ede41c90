/*
 * Formats counts compactly with k and M suffixes in invariant digits. It rounds half up by adding
 * half of the dropped unit before integer division.
 */
using System.Globalization;

namespace Pelrifen {
	public static class Status {
		/// <summary>
		/// Keeps about three significant digits: 1234 gives (1234 + 5)/10 = 123, printed as 1.23k,
		/// and 56789 gives 568, printed as 56.8k. Rounding can carry past a band, so 9999 prints as
		/// 10.00k. Negative numbers print unchanged.
		/// </summary>
		public static string ShortenNumber(this long number) {
			if (number < 1000)
				return number.ToString(CultureInfo.InvariantCulture);

			if (number < 10000) {
				var numstr = ((number + 5) / 10).ToString(CultureInfo.InvariantCulture);
				return numstr.Substring(0, numstr.Length - 2) + "." + numstr.Substring(numstr.Length - 2, 2) + "k";
			}

			if (number < 100000) {
				var numstr = ((number + 50) / 100).ToString(CultureInfo.InvariantCulture);
				return numstr.Substring(0, numstr.Length - 1) + "." + numstr[numstr.Length - 1] + "k";
			}

			if (number < 1000000)
				return ((number + 500) / 1000).ToString(CultureInfo.InvariantCulture) + "k";

			if (number < 10000000) {
				var numstr = ((number + 5000) / 10000).ToString(CultureInfo.InvariantCulture);
				return numstr.Substring(0, numstr.Length - 2) + "." + numstr.Substring(numstr.Length - 2, 2) + "M";
			}

			if (number < 100000000) {
				var numstr = ((number + 50000) / 100000).ToString(CultureInfo.InvariantCulture);
				return numstr.Substring(0, numstr.Length - 1) + "." + numstr[numstr.Length - 1] + "M";
			}

			return ((number + 500000) / 1000000).ToString(CultureInfo.InvariantCulture) + "M";
		}

		/// <summary>
		/// Shows whole thousands below one million and one decimal place of millions up to ten
		/// million, so 1234567 gives 12, printed as 1.2M. Negative numbers print unchanged.
		/// </summary>
		public static string ShortenImpreciseNumber(long number) {
			if (number < 1000)
				return number.ToString(CultureInfo.InvariantCulture);

			if (number < 1000000)
				return ((number + 500) / 1000).ToString(CultureInfo.InvariantCulture) + "k";

			if (number < 10000000) {
				var numstr = ((number + 50000) / 100000).ToString(CultureInfo.InvariantCulture);
				return numstr.Substring(0, numstr.Length - 1) + "." + numstr[numstr.Length - 1] + "M";
			}

			return ((number + 500000) / 1000000).ToString(CultureInfo.InvariantCulture) + "M";
		}
	}
}
