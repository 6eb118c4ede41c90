using Pelrifen.Serialization;
using System;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents a type implementing <see cref="IFormattable"/>.
    /// </summary>
    /// <typeparam name="T">
    /// Represented data type.
    /// </typeparam>
    public sealed class FormattableTypeInfo<T> : TypeInfo<T> where T : IFormattable
    {
		/// <summary>
		/// A null format gives the type's default formatting.
		/// </summary>
		private readonly string format;

        /// <summary>
        /// Initializes a new instance of the <see cref="FormattableTypeInfo{T}"/> class
        /// using the specified serialization format.
        /// </summary>
        /// <param name="format">
        /// A .NET formatting specifier, or null to use the default.
        /// </param>
        public FormattableTypeInfo(String format = null)
		{
			this.format = format;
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
        protected override String FormatValueImplementation(T value, IFormatProvider provider)
        {
            // Only formatting uses the format. Parsing still goes through the base
            // Convert.ChangeType. A null reference value throws here, and FormatValue turns that
            // into "".
            return value.ToString(this.format, provider);
        }
    }
}
