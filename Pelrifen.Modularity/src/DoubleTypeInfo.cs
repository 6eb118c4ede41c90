using Pelrifen.Serialization;
using System;
using System.Globalization;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Type information for <see cref="System.Double"/>.
    /// </summary>
    public sealed class DoubleTypeInfo : TypeInfo<Double>
    {
        /// <summary>
        /// A null or empty format means the plain ToString(provider).
        /// </summary>
        private readonly string format;

        /// <summary>
        /// Initializes a new uninitialized instance of this class.
        /// </summary>
        internal DoubleTypeInfo()
        {
            this.format = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleTypeInfo"/> class
        /// using the specified serialization format.
        /// </summary>
        /// <param name="format">
        /// A .NET formatting specifier.
        /// </param>
        public DoubleTypeInfo(string format)
		{
            if (format == null)
                throw new ArgumentNullException(nameof(format));

			this.format = format;
		}

        /// <summary>
        /// Parses the specified text and produces a value of the type represented
        /// by this instance. Returns true if the string could be parsed successfully.
        /// </summary>
        /// <param name="value">
        /// A string representation of the value.
        /// </param>
        /// <param name="provider">
        /// The provider to use.
        /// </param>
        /// <param name="result">
        /// Receives a value type conversion of <paramref name="value"/> if the method
        /// succeeds.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the string was converted successfully; 
        /// <see langword="false"/> otherwise.
        /// </returns>
        protected override Boolean TryParseValueImplementation(String value, IFormatProvider provider, out Double result)
		{
            // The infinity symbols are matched exactly before TryParse, matching what formatting
            // writes. Surrounding whitespace is not trimmed for them.
            if (value == "∞" || value == "+∞")
            {
                result = Double.PositiveInfinity;
                return true;
            }
            else if (value == "-∞")
            {
                result = Double.NegativeInfinity;
                return true;
            }

            // Signs, decimal point, exponent and the provider's group separator are allowed, so
            // "1,234.5" reads as 1234.5 in the invariant culture. Currency, parentheses and hex
            // are not.
            const NumberStyles styles =
                NumberStyles.AllowLeadingWhite |
                NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands |
                NumberStyles.AllowExponent;
            return Double.TryParse(value, styles, provider, out result);
        }

        /// <summary>
        /// Returns a string representing a value in a format specific to the type
        /// represented by this instance.
        /// </summary>
        /// <param name="value">
        /// Value to format.
        /// </param>
        /// <param name="provider">
        /// The provider to use.
        /// </param>
        /// <returns>
        /// String representing <paramref name="value"/>.
        /// </returns>
        protected override String FormatValueImplementation(Double value, IFormatProvider provider)
		{
            // Infinities are written as symbols whatever the format, so they parse back through
            // the checks above.
            if (Double.IsPositiveInfinity(value))
                return "∞";
            else if (Double.IsNegativeInfinity(value))
                return "-∞";
            else if (!String.IsNullOrEmpty(format))
				return value.ToString(format, provider);
			else
				return value.ToString(provider);
		}
	}
}
