using Pelrifen.Serialization;
using System;
using System.Globalization;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Base class for strongly-typed type information.
    /// </summary>
    /// <typeparam name="T">
    /// Represented data type.
    /// </typeparam>
    public abstract class TypeInfo<T> : ITypeInfo
	{
        /// <summary>
        /// Gets the represented .NET type.
        /// </summary>
        public Type Type => typeof(T);

        /// <summary>
        /// Parses the specified text and produces a value of the type represented
        /// by this instance using <see cref="System.Globalization.CultureInfo.CurrentCulture"/> as
        /// the format provider. Returns true if the string could be parsed successfully.
        /// </summary>
        /// <param name="value">
        /// A string representation of the value.
        /// </param>
        /// <param name="result">
        /// Receives a value type conversion of <paramref name="value"/> if the method
        /// succeeds.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the string was converted successfully; 
        /// <see langword="false"/> otherwise.
        /// </returns>
        public Boolean TryParseValue(String value, out Object? result)
		{
			// Culture-dependent: "1,5" reads differently under a comma-decimal culture.
			return this.TryParseValue(value, CultureInfo.CurrentCulture, out result);
		}

        /// <summary>
        /// Parses the specified text and produces a value of the type represented
        /// by this instance. Returns true if the string could be parsed successfully.
        /// </summary>
        /// <param name="value">
        /// A string representation of the value.
        /// </param>
        /// <param name="provider">
        /// The provider to use, or null for <see cref="System.Globalization.CultureInfo.CurrentCulture"/>.
        /// </param>
        /// <param name="result">
        /// Receives a value type conversion of <paramref name="value"/> if the method
        /// succeeds.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the string was converted successfully; 
        /// <see langword="false"/> otherwise.
        /// </returns>
        public Boolean TryParseValue(String value, IFormatProvider provider, out Object? result)
		{
			T temp;
			// The value is boxed into result. On failure result is null, even for value types.
			if (this.TryParseValueImplementation(value, provider, out temp))
			{
				result = temp;
				return true;
			}
			else
			{
				result = null;
				return false;
			}
		}

        /// <summary>
        /// Parses the specified text and produces a value of the type represented
        /// by this instance. Returns true if the string could be parsed successfully.
        /// </summary>
        /// <param name="value">
        /// A string representation of the value.
        /// </param>
        /// <param name="provider">
        /// The provider to use, or null for <see cref="System.Globalization.CultureInfo.CurrentCulture"/>.
        /// </param>
        /// <param name="result">
        /// Receives a value type conversion of <paramref name="value"/> if the method
        /// succeeds.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the string was converted successfully; 
        /// <see langword="false"/> otherwise.
        /// </returns>
        protected virtual Boolean TryParseValueImplementation(String value, IFormatProvider provider, out T result)
        {
            // By default the conversion goes through Convert.ChangeType. Every failure becomes
            // false: bad format, overflow ("300" for byte), null for a value type, or a type
            // without IConvertible.
            try
            {
                // ChangeType() will attempt to do the conversion to type T (type of this instance)
                result = (T)Convert.ChangeType(value, typeof(T), provider);
                return true;
            }
            catch
            {
                result = default;
                return false;
            }
        }

        /// <summary>
        /// Returns a string representing a value in a format specific to the type
        /// represented by this instance using the <see cref="CultureInfo.CurrentCulture"/> as
        /// the format provider.
        /// </summary>
        /// <param name="value">
        /// Value to format.
        /// </param>
        /// <returns>
        /// String representing <paramref name="value"/>.
        /// </returns>
        public String? FormatValue(Object? value)
		{
            // Uses the current culture, so 1.5 may come out as "1,5".
            return this.FormatValue(value, CultureInfo.CurrentCulture);
		}

        /// <summary>
        /// Returns a string representing a value in a format specific to the type
        /// represented by this instance.
        /// </summary>
        /// <param name="value">
        /// Value to format.
        /// </param>
        /// <param name="provider">
        /// The provider to use, or null for <see cref="System.Globalization.CultureInfo.CurrentCulture"/>.
        /// </param>
        /// <returns>
        /// String representing <paramref name="value"/>.
        /// </returns>
        public String? FormatValue(Object? value, IFormatProvider provider)
		{
            // A wrong-typed value, null for a value type, or an exception from the implementation
            // all return "". An empty result therefore cannot tell a failure from a value that
            // formats as "".
            try
            {
                return this.FormatValueImplementation((T)value, provider);
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns a string representing a value in a format specific to the type
        /// represented by this instance.
        /// </summary>
        /// <param name="value">
        /// Value to format.
        /// </param>
        /// <param name="provider">
        /// The provider to use, or null for <see cref="System.Globalization.CultureInfo.CurrentCulture"/>.
        /// </param>
        /// <returns>
        /// String representing <paramref name="value"/>.
        /// </returns>
        protected virtual String FormatValueImplementation(T value, IFormatProvider provider)
        {
            // Null formats as "", the same as a failure.
            if (value != null)
                return Convert.ToString(value, provider);
            else
                return String.Empty;
        }
    }
}
