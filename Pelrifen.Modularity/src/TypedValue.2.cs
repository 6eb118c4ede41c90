using System;
using System.Globalization;
using System.IO;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Stores a value along with its type information.
    /// </summary>
    /// <seealso cref="TypeInfo{T}"/>
    /// <remarks>
    /// The type of the object stored as value <italic>v</italic> should be equal to <italic>t.Type</italic> where <italic>t</italic> is the <see cref="TypedValue.Type" /> of this <see cref="TypedValue"/>.
    /// </remarks>
    public struct TypedValue : IEquatable<TypedValue>
    {
        /// <summary>
        /// Gets a <see cref="TypedValue"/> whose <see cref="TypedValue.Value"/> and <see cref="TypedValue.Type"/> are <c>null</c>.
        /// </summary>
        public static readonly TypedValue Empty;

        private readonly object value;        
        private readonly ITypeInfo type;

        /// <summary>
        /// Creates a <see cref="TypedValue"/> for the specified value and type.
        /// <exception cref="ArgumentNullException"><italic>type</italic> is null.</exception>
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="type">The type of the value.</param>
        /// <remarks>
        /// As no check is made whether <paramref name="value"/> is an object of the <see cref="System.Reflection.MemberInfo.DeclaringType">declaring type</see> of <paramref name="type"/>, this can be used to create incorrect <see cref="TypedValue"/> instances.
        /// </remarks>
        public TypedValue(object value, ITypeInfo type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            this.value = value;
            this.type = type;
        }

        /// <summary>
        /// Creates a <see cref="TypedValue"/> by deserializing a previously serialized <see cref="TypedValue"/> using the specified reader.
        /// </summary>
        /// <param name="reader">The reader to use.</param>
        /// <seealso cref="Serialize"/>
        public TypedValue(BinaryReader reader)
        {
            // The type tag is read before the value string, mirroring the order in Serialize.
            type = TypeInfo.Deserialize(reader);
            if (!type.TryParseValue(reader.ReadString(), CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Serializes this <see cref="TypedValue"/> to the specified writer.
        /// </summary>
        /// <param name="writer">The writer to use.</param>
        /// <seealso cref="TypedValue(BinaryReader)"/>
        public void Serialize(BinaryWriter writer)
        {
            TypeInfo.Serialize(type, writer);
            // The value is written as invariant-culture text so it parses back the same way on any
            // machine. Types whose parse/format round trip is lossy (Seconds keeps one decimal)
            // return a rounded value.
            writer.Write(type.FormatValue(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Gets the value for this <see cref="TypedValue"/>.
        /// </summary>
        public object Value
        {
            get
            {
                return value;
            }
        }

        /// <summary>
        /// Gets the type for this <see cref="TypedValue"/>.
        /// </summary>
        public ITypeInfo Type
        {
            get
            {
                return type;
            }
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // Only a boxed Empty-like comparison can be true here; a null object equals a
            // TypedValue only when both its fields are null.
            if (obj == null)
                return value == null && type == null;

            TypedValue other;
            try
            {
                // Unboxing any non-TypedValue object throws InvalidCastException, which is turned
                // into false.
                other = (TypedValue)obj;
            }
            catch (InvalidCastException)
            {
                return false;
            }

            return Equals(other);
        }

        /// <summary>
        /// Returns <see langword="true"/> if the specified value compares equal to this <see cref="TypedValue"/>.
        /// </summary>
        /// <param name="other">The specified value.</param>
        /// <remarks>
        /// Two <see cref="TypedValue"/> instances compare equal if both their <see cref="Value"/> and <see cref="Type"/> compare equal.
        /// </remarks>
        public bool Equals(TypedValue other)
        {
            // Type infos compare by reference, so two separate instances of the same kind are
            // unequal.
            return type == other.type && object.Equals(value, other.value);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return Hashing.CombineHashCodes(type == null ? 0 : type.GetHashCode(), value == null ? 0 : value.GetHashCode());
        }

        /// <summary>
        /// Returns <see langword="true"/> if the two specified instances compare equal.
        /// </summary>
        public static bool operator==(TypedValue a, TypedValue b)
        {
            return a.Equals(b);
        }

        /// <summary>
        /// Returns <see langword="true"/> if the two specified instances do not compare equal.
        /// </summary>
        public static bool operator!=(TypedValue a, TypedValue b)
        {
            return !a.Equals(b);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // This throws on Empty, because type is null.
            return type.FormatValue(value);
        }

        /// <inheritdoc/>
        public string ToString(IFormatProvider provider)
        {
            return type.FormatValue(value, provider);
        }

        /// <summary>
        /// Equivalent to <c>ToString(CultureInfo.InvariantCulture)</c>.
        /// </summary>
        public string ToStringInvariant()
        {
            return type.FormatValue(value, CultureInfo.InvariantCulture);
        }
    }
}
