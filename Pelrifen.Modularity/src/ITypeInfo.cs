using System;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents metadata about a property type.
    /// </summary>
    public interface ITypeInfo
    {
        /// <summary>
        /// Gets the type of the property.
        /// </summary>
        Type Type { get; }

        /// <summary>
        /// Attempts to parse the specified value as the type.
        /// </summary>
        /// <param name="value">A string representing the value to try parsing.</param>
        /// <param name="result">When this method returns true, contains the parsed value; otherwise contains null.</param>
        /// <returns>True if the value was successfully parsed; otherwise false.</returns>
        bool TryParseValue(string value, out object result);

        /// <summary>
        /// Attempts to parse the specified value as the type.
        /// </summary>
        /// <param name="value">A string representing the value to try parsing.</param>
        /// <param name="provider">Optionally provides culture-specific information for use in the parsing operation.</param>
        /// <param name="result">When this method returns true, contains the parsed value; otherwise contains null.</param>
        /// <returns>True if the value was successfully parsed; otherwise false.</returns>
        bool TryParseValue(string value, IFormatProvider provider, out object result);

        /// <summary>
        /// Converts the value of the specified object to its string equivalent.
        /// </summary>
        /// <param name="value">An object to format, or null.</param>
        /// <returns>A string representation of value, or null if value is null.</returns>
        string FormatValue(object value);

        /// <summary>
        /// Converts the value of the specified object to its equivalent string representation using the specified culture-specific format information.
        /// </summary>
        /// <param name="value">An object to format, or null.</param>
        /// <param name="provider">Optionally provides culture-specific formatting information for use in the formatting operation.</param>
        /// <returns>A string representation of value, or null if value is null.</returns>
        string FormatValue(object value, IFormatProvider provider);
    }
}
