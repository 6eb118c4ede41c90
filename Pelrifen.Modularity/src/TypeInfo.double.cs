using System;
using System.Globalization;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// A type info that parses and formats <italic>Double</italic>s, optionally using a specific format string.  It can be constructed without a specific format, however.
    /// </summary>
    public sealed class DoubleTypeInfo : TypeInfo<double>
    {
        private readonly string format;

        internal DoubleTypeInfo()
        {
            format = null;
        }

        /// <summary>
        /// Creates a <see cref="DoubleTypeInfo"/> for the specified format.
        /// </summary>
        /// <param name="format">The format string.</param>
        /// <exception cref="ArgumentNullException"><italic>format</italic> is null.</exception>
        /// <remarks>The format strings are the same as those for <see cref="double.ToString(String)"/>.</remarks>
        public DoubleTypeInfo(string format)
        {
            if (format == null)
                throw new ArgumentNullException(nameof(format));

            this.format = format;
        }

        /// <summary>
        /// Parses <q>∞</q>, <q>+∞</q> and <q>-∞</q> as infinities; any other value is parsed as a number that may have leading and trailing white space, a leading sign, a decimal point, thousands separators and an exponent.
        /// </summary>
        protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out double result)
        {
            // The infinity symbols are matched exactly, with no trimming, before the numeric
            // parse.
            if ((value == "∞") || (value == "+∞"))
            {
                result = double.PositiveInfinity;
                return true;
            }

            if (value == "-∞")
            {
                result = double.NegativeInfinity;
                return true;
            }

            // NaN is not accepted, because these styles do not admit the symbol text. Formatting
            // NaN, though, produces a string that this method will not parse back.
            return double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, provider, out result);
        }

        /// <summary>
        /// The function outputs double infinities as <c>∞</c> instead of <c>Infinity</c>.
        /// </summary>
        protected override string FormatValueImplementation(double value, IFormatProvider provider)
        {
            if (double.IsPositiveInfinity(value))
                return "∞";

            if (double.IsNegativeInfinity(value))
                return "-∞";

            // An empty format is treated like no format.
            if (!string.IsNullOrEmpty(format))
                return value.ToString(format, provider);

            return value.ToString(provider);
        }
    }
}
