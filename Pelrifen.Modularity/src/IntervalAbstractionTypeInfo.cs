/*
 * Converts arrays of DoubleInterval to and from text such as {[a; b), (c; d]}, where the separator
 * is the list separator of the culture taken from the format provider. Formatting writes a square
 * or round bracket for each bound depending on whether it is inclusive, and spells infinities with
 * ∞. Parsing checks the outer braces and hands each interval to Interval.TryParse. After each
 * separator it skips to the next opening bracket. A single shared instance is exposed through the
 * static Instance field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace Pelrifen.Modularity;

public sealed class IntervalAbstractionTypeInfo : TypeInfo<DoubleInterval[]> {
	private IntervalAbstractionTypeInfo() { }

	protected override bool TryParseValueImplementation(string value, IFormatProvider provider,
														out DoubleInterval[] result) {
		// Any exception thrown while parsing becomes a false result with a null array.
		try {
			result = ParseIntervals(value, provider);
			return result != null;
		} catch {
			result = null;
			return false;
		}
	}

	[SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods")]
	protected override string FormatValueImplementation(DoubleInterval[] value, IFormatProvider provider) {
		if (provider == null)
			provider = CultureInfo.CurrentCulture;
		// A provider that is neither a CultureInfo nor returns one from GetFormat falls back to
		// the current culture.
		string listSeparator = (((provider as CultureInfo) ??
								 (CultureInfo)
								 provider.GetFormat(typeof(CultureInfo)) ?? CultureInfo.CurrentCulture)).TextInfo.
			ListSeparator + " ";

		StringBuilder builder = new StringBuilder("{");
		foreach (DoubleInterval interval in value) {
			builder.Append(interval.LowerBound.IsInclusive ? '[' : '(').Append(
				DoubleToString(interval.LowerBound.Value, provider)).Append(listSeparator).Append(
					DoubleToString(interval.UpperBound.Value, provider)).Append(
						interval.UpperBound.IsInclusive ? ']' : ')').Append(listSeparator);
		}
		// Removes the separator and space left after the last interval, so an empty array formats
		// as "{}".
		if (value.Length > 0)
			builder.Remove(builder.Length - listSeparator.Length, listSeparator.Length);
		builder.Append('}');
		return builder.ToString();
	}

	private static string DoubleToString(double value, IFormatProvider provider) {
		if (double.IsInfinity(value))
			return (double.IsNegativeInfinity(value) ? "-" : string.Empty) + "∞";

		return value.ToString(provider);
	}

	private static DoubleInterval[] ParseIntervals(string value, IFormatProvider provider) {
		if (provider == null)
			provider = CultureInfo.CurrentCulture;
		string listSeparator = (((provider as CultureInfo) ??
								 (CultureInfo)
								 provider.GetFormat(typeof(CultureInfo)) ?? CultureInfo.CurrentCulture)).TextInfo.
			ListSeparator;

		char[] intervalStartChars = new[] { '(', '[' };
		List<DoubleInterval> intervals = new List<DoubleInterval>();
		value = value.Trim();
		// Seven characters is the shortest input accepted, for example "{[0;1]}" with a
		// one-character separator: two braces, two brackets, two numbers and the separator.
		if (value.Length < 7 || value[0] != '{' || value[value.Length - 1] != '}') return null;
		int start = 1;
		do {
			DoubleInterval interval;
			// A negative return aborts the whole parse. Otherwise the returned index is where the
			// search for the next separator starts.
			int end = Interval.TryParse(value, start, provider, out interval);
			if (end < 0) return null;
			intervals.Add(interval);

			// When no separator follows the last interval, start becomes -1 and the loop ends.
			start = value.IndexOf(listSeparator, end);
			if (start >= 0)
				start = value.IndexOfAny(intervalStartChars, start + listSeparator.Length);
		} while (start >= 0);

		return intervals.ToArray();
	}

	public static ITypeInfo Instance = new IntervalAbstractionTypeInfo();
}
