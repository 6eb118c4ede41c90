using Pelrifen.Serialization;
using System;
using System.IO;
using System.Reflection;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Stores a .NET object and information on how it should be parsed and
    /// formatted as a string.
    /// </summary>
    public struct TypedValue : IEquatable<TypedValue>
	{
		/// <summary>
		/// The default instance (Empty) has both fields null. Members that call the type info
		/// cannot be used on it.
		/// </summary>
		private readonly Object value;
		private readonly ITypeInfo type;

        /// <summary>
        /// Initializes a new instance of the <see cref="TypedValue"/> structure representing
        /// the specified value and type information.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="type">
        /// Type information.
        /// </param>
        public TypedValue(Object value, ITypeInfo type)
        {
            // The value may be null, but the type info is required.
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            this.value = value;
            this.type = type;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypedValue"/> structure with the type
        /// information and value is deserialized from a sequence of bytes using
        /// the specified binary reader.
        /// </summary>
        /// <param name="reader">
        /// Binary reader to use.
        /// </param>
        public TypedValue(BinaryReader reader)
		{
			// Reads must mirror Serialize: type info first, then the value string.
			this.type = TypeInfo.Deserialize(reader);
			// Throws when the stored string does not parse back for the type.
			if (!this.type.TryParseValue(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture, out this.value))
				throw new InvalidOperationException();
		}

        /// <summary>
        /// Serializes the contents of this instance to a sequence of bytes using
        /// the specified binary writer.
        /// </summary>
        /// <param name="writer">
        /// Binary writer to use.
        /// </param>
        public void Serialize(BinaryWriter writer)
		{
			TypeInfo.Serialize(this.type, writer);
			// The invariant culture keeps the stored text independent of the machine's locale.
			writer.Write(this.type.FormatValue(this.value, System.Globalization.CultureInfo.InvariantCulture));
		}

        /// <summary>
        /// Gets the represented value.
        /// </summary>
        public Object Value => this.value;

        /// <summary>
        /// Gets the type information.
        /// </summary>
        public ITypeInfo Type => this.type;

        /// <summary>
        /// Returns a value that indicates if this instance equals another object. 
        /// </summary>
        /// <param name="obj">
        /// The object to compare to.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if both instances contain identical values and the specified
        /// object is an instance of the <see cref="TypedValue"/> structure; otherwise,
        /// <see langword="false"/>.
        /// </returns>
        public override Boolean Equals(Object obj)
		{
			// Null equals only an instance whose value and type are both null, such as Empty.
			if (obj == null)
				return this.value == null && this.type == null;
			try
			{
				// The unbox throws InvalidCastException for any other type, and that is reported
				// as false.
				return this.Equals((TypedValue)obj);
			}
			catch (InvalidCastException)
			{
				return false;
			}
		}

        /// <summary>
        /// Returns a value that indicates if this instance is equal to another <see cref="TypedValue"/> value. 
        /// </summary>
        /// <param name="other">
        /// A value of the <see cref="TypedValue"/> structure to compare to.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if both instances contain identical values ; otherwise, <see langword="false"/>.
        /// </returns>
        public Boolean Equals(TypedValue other)
		{
			// Type infos compare by reference, so equal values under two distinct but equivalent
			// type-info instances are unequal.
			return this.type == other.type && Object.Equals(this.value, other.value);
		}

        /// <summary>
        /// Gets a hash code of the current instance.
        /// </summary>
        /// <returns>
        /// Instance hash code.
        /// </returns>
        public override Int32 GetHashCode()
		{
			// Null fields hash as 0, so Empty has a stable hash. Equal instances share the type
			// reference and equal values, so their hashes agree.
			return Hashing.CombineHashCodes(this.type == null ? 0 : this.type.GetHashCode(),
											this.value == null ? 0 : this.value.GetHashCode());
		}

        /// <summary>
        /// Checks if two <see cref="TypedValue"/> instances are identical.
        /// </summary>
        /// <param name="a">
        /// A value of the <see cref="TypedValue"/> structure to compare to.
        /// </param>
        /// <param name="b">
        /// A value of the <see cref="TypedValue"/> structure to compare to.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if both instances contain identical values ; otherwise, <see langword="false"/>.
        /// </returns>
        public static Boolean operator ==(TypedValue a, TypedValue b)
		{
			return a.Equals(b);
		}

        /// <summary>
        /// Checks if two <see cref="TypedValue"/> instances are different.
        /// </summary>
        /// <param name="a">
        /// A value of the <see cref="TypedValue"/> structure to compare to.
        /// </param>
        /// <param name="b">
        /// A value of the <see cref="TypedValue"/> structure to compare to.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if both instances contain different values ; otherwise, <see langword="false"/>.
        /// </returns>
        public static Boolean operator !=(TypedValue a, TypedValue b)
		{
			return !a.Equals(b);
		}

        /// <summary>
        /// Returns a string representing this instance using current culture.
        /// </summary>
        /// <returns>
        /// String representing this instance.
        /// </returns>
        public override String ToString()
		{
            // Call TypeInfo
            // NOTE: It may return incorrect results when this instance has been manually constructed with incorrect ITypeInfo
			return this.type.FormatValue(this.value);
		}

        /// <summary>
        /// Returns a string representing this instance using specified provider.
        /// </summary>
        /// <param name="provider">
        /// The provider to use.
        /// </param>
        /// <returns>
        /// String representing this instance.
        /// </returns>
        public String ToString(IFormatProvider provider)
		{
            // Call TypeInfo
            // NOTE: It may return incorrect results when this instance has been manually constructed with incorrect ITypeInfo
			return this.type.FormatValue(this.value, provider);
		}

        /// <summary>
        /// Returns a string representing this instance using <see cref="System.Globalization.CultureInfo.InvariantCulture"/>.
        /// </summary>
        /// <returns>
        /// String representing this instance.
        /// </returns>
        public String ToStringInvariant()
		{
            // Call TypeInfo
            // NOTE: It may return incorrect results when this instance has been manually constructed with incorrect ITypeInfo
			return this.type.FormatValue(this.value, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Represents a value type with missing, or unknown, or undefined value.
		/// </summary>
		public static readonly TypedValue Empty = new TypedValue();
	}
}
