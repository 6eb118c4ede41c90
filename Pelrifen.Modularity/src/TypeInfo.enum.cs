using System;
using System.Reflection;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// A wrapper for types implementing the <see cref="IFormattable"/> that allows to pass a format string when instantiated.
    /// </summary>
    public sealed class FormattableTypeInfo<T> : TypeInfo<T> where T : IFormattable
    {
        private readonly string format;

        /// <summary>
        /// Create a <see cref="FormattableTypeInfo{T}"/> for the specified format.
        /// </summary>
        /// <param name="format">The format string.</param>
        /// <remarks>The format strings are the same as those for <see cref="IFormattable.ToString(String, IFormatProvider)"/>.</remarks>
        public FormattableTypeInfo(string format = null)
        {
            this.format = format;
        }

        /// <inheritdoc/>
        protected override string FormatValueImplementation(T value, IFormatProvider provider)
        {
            // A null format gives the type's default "G"-style formatting.
            return value.ToString(format, provider);
        }
    }
}
