using System;
using Pelrifen.Serialization;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Provides potentially generic parsing and formatting functions for a value.
    /// </summary>
    public abstract class TypeInfo<T> : ITypeInfo
    {
        /// <summary>
        /// Gets the output type of the value denoted by the string <italic>String</italic> passed to <see cref="TryParseValue(string, out object)"/> or, in their absence, the type of objects passed to <see cref="FormatValue(object, IFormatProvider)" />.
        /// </summary>
        public Type Type
        {
            get
            {
                return typeof(T);
            }
        }

        /// <summary>
        /// Attempts to convert the string denoted by <paramref name="value"/> into an object of type T.
        /// </summary>
        /// <param name="value">The string to convert.</param>
        /// <param name="result">
        /// When this method returns, contains the object equivalent of the string contained in <paramref name="value"/>, if the conversion succeeded, or null if the conversion failed.  The conversion may fail if the <paramref name="value"/> parameter is null or is not in a format recognized by <typeparamref name="T"/>.
        /// This parameter is passed uninitialized; any value originally supplied in result will be overwritten. 
        /// </param>
        /// <remarks>
        /// It is implementation specific which culture is used for the conversion.  Concrete implementations may offer to set the culture to use for the conversion, for example via a constructor.  Alternatively, the culture used for the conversion may be fixed using attributes.
        /// </remarks>
        public bool TryParseValue(string value, out object result)
        {
            // Parsing uses the current culture, so the same text may parse differently on other
            // machines. Callers that need stable results should pass a provider.
            return TryParseValue(value, System.Globalization.CultureInfo.CurrentCulture, out result);
        }

        /// <summary>
        /// Attempts to convert the string denoted by <paramref name="value"/> into an object of type T.
        /// </summary>
        /// <param name="value">The string to convert.</param>
        /// <param name="provider">The culture-specific formatting information to use.</param>
        /// <param name="result">
        /// When this method returns, contains the object equivalent of the string contained in <paramref name="value"/>, if the conversion succeeded, or null if the conversion failed.  The conversion may fail if the <paramref name="value"/> parameter is null or is not in a format recognized by <typeparamref name="T"/>.
        /// This parameter is passed uninitialized; any value originally supplied in result will be overwritten. 
        /// </param>
        public bool TryParseValue(string value, IFormatProvider provider, out object result)
        {
            T tResult;
            if (TryParseValueImplementation(value, provider, out tResult))
            {
                result = tResult;
                return true;
            }
        
            result = null;
            return false;
        }

        /// <summary>
        /// Attempts to convert the string denoted by <paramref name="value"/> into an object of type T.
        /// </summary>
        /// <param name="value">The string to convert.</param>
        /// <param name="provider">The culture-specific formatting information to use.</param>
        /// <param name="result">
        /// When this method returns, contains the object equivalent of the string contained in <paramref name="value"/>, if the conversion succeeded, or null if the conversion failed.  The conversion may fail if the <paramref name="value"/> parameter is null or is not in a format recognized by <typeparamref name="T"/>.
        /// This parameter is passed uninitialized; any value originally supplied in result will be overwritten. 
        /// </param>
        /// <remarks>
        /// By default, behaviour is equivalent to <see cref="Convert">Convert.ChangeType(value, typeof(T), provider)</see>.
        /// </remarks>
        protected virtual bool TryParseValueImplementation(string value, IFormatProvider provider, out T result)
        {
            try
            {
                // Any conversion failure, including null or overflow, is caught and reported as
                // false.
                object objResult = Convert.ChangeType(value, typeof(T), provider);
                result = (T)objResult;
                return true;
            }
            catch
            {
                result = default(T);
                return false;
            }
        }

        /// <summary>
        /// Returns the string representation produced by converting the specified object.
        /// </summary>
        /// <remarks>
        /// It is implementation specific which culture is used for the conversion.  Concrete implementations may offer to set the culture to use for the conversion, for example via a constructor.  Alternatively, the culture used for the conversion may be fixed using attributes.
        /// </remarks>
        public string FormatValue(object value)
        {
            return FormatValue(value, System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns the string representation produced by converting the specified object using the formatting conventions of the specified culture.
        /// </summary>
        /// <param name="value">The object to convert.</param>
        /// <param name="provider">The culture-specific formatting information to use.</param>
        public string FormatValue(object value, IFormatProvider provider)
        {
            try
            {
                // A value of the wrong type, or a formatting exception, yields an empty string
                // rather than an error. A null value of a value type T also fails the cast and
                // yields empty.
                T tValue = (T)value;
                return FormatValueImplementation(tValue, provider);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the string representation of the specified object.
        /// </summary>
        /// <param name="value">The object to convert.</param>
        /// <param name="provider">The culture-specific formatting information to use.</param>
        /// <remarks>
        /// By default, behaviour is equivalent to <see cref="Convert.ToString(object, IFormatProvider)"/>, with <see langword="null"/> formatted as the empty string.
        /// </remarks>
        protected virtual string FormatValueImplementation(T value, IFormatProvider provider)
        {
            // Null is formatted as the empty string.
            return (value == null) ? string.Empty : Convert.ToString(value, provider);
        }
    }
}
