using System;
using System.IO;

using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled;

#pragma warning disable RCS1194 // Implement exception constructors

/// <summary>
/// Represents a mutable version of a <see cref="Nullable{T}"/> value restricted to structs, which represent a nullable version of a <typeparamref name="T"/> value that can change its internal state.
/// </summary>
/// <remarks>
/// This type is designed to be used in scenarios where a mutable nullable version is needed.
/// It supports serialisation and deserialisation for use in binary state streams.
/// </remarks>
public struct MutableNullable<T> : IEquatable<MutableNullable<T>>, IBinarySerializable
    where T : struct
{
    /// <summary>
    /// Gets or sets a value indicating whether this instance has a value.
    /// </summary>
    /// <value><see langword="true"/> if this instance has a value; otherwise, <see langword="false"/>.</value>
    public bool HasValue;
    /// <summary>
    /// Gets or sets the value of this instance if it has a value.
    /// </summary>
    /// <value>The value of this instance.</value>
    public T Value;

    /// <summary>
    /// Initialises a new instance of the <see cref="MutableNullable{T}"/> struct.
    /// </summary>
    /// <param name="value">The value to assign to this instance.</param>
    public MutableNullable(T value)
    {
        HasValue = true;
        Value = value;
    }

    /// <summary>
    /// Initialises a new instance of the <see cref="MutableNullable{T}"/> struct from a binary reader.
    /// </summary>
    /// <param name="reader">The reader used to deserialise the value.</param>
    public MutableNullable(BinaryReader reader)
    {
        // Any nonzero flag byte counts as present. When absent, no value bytes follow, which
        // matches what Serialize writes.
        HasValue = reader.ReadByte() != 0;
        Value = HasValue ? (T)BinarySerializable.Deserialize(reader, typeof(T)) : default;
    }

    /// <summary>
    /// Returns a hashcode for this instance.
    /// </summary>
    /// <returns>A hashcode for this instance.</returns>
    public override int GetHashCode()
    {
        if (!HasValue)
        {
            return 0;
        }
        // An empty instance hashes to 0. A present value whose own hash is 0 gives 24765, so it
        // differs from empty. The multiplication wraps silently in the default unchecked context.
        return 24765 + 486187739 * Value.GetHashCode();
    }

    /// <summary>
    /// Determines whether the specified <see cref="object" /> is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
    /// <returns>
    ///   <see langword="true" /> if the specified <see cref="object" /> is equal to this instance; otherwise, <see langword="false" />.
    /// </returns>
    public override bool Equals(object? obj)
    {
        return obj is MutableNullable<T> nullable && Equals(nullable);
    }

    /// <summary>
    /// Determines whether the specified <see cref="MutableNullable{T}" /> is equal to this instance.
    /// </summary>
    /// <param name="other">The <see cref="MutableNullable{T}" /> to compare with this instance.</param>
    /// <returns>
    ///   <see langword="true" /> if the specified <see cref="MutableNullable{T}" /> is equal to this instance; otherwise, <see langword="false" />.
    /// </returns>
    public bool Equals(MutableNullable<T> other)
    {
        // Value is compared only when both sides are present, so two empty instances are equal
        // whatever their Value fields hold.
        return HasValue == other.HasValue && (!HasValue || Value.Equals(other.Value));
    }

    /// <summary>
    /// Serialises this instance.
    /// </summary>
    /// <param name="writer">The writer to use.</param>
    public void Serialize(BinaryWriter writer)
    {
        // The stream layout is one flag byte, 1 or 0, followed by the serialised value only when
        // the flag is 1.
        if (HasValue)
        {
            writer.Write((byte)1);
            BinarySerializable.Serialize(writer, Value);
        }
        else
        {
            writer.Write((byte)0);
        }
    }

    /// <summary>
    /// Deserialises this instance.
    /// </summary>
    /// <param name="reader">The reader to use.</param>
    public void Deserialize(BinaryReader reader)
    {
        // When the flag is 0, Value keeps whatever it held before rather than being reset.
        // Equality and hashing ignore it in that case.
        HasValue = reader.ReadByte() != 0;
        if (HasValue)
        {
            Value = (T)BinarySerializable.Deserialize(reader, typeof(T));
        }
    }
}

/// <summary>
/// Represents the type information for mutable nullable type.
/// </summary>
public sealed class MutableNullableTypeInfo<T> : TypeInfo<MutableNullable<T>>
    where T : struct
{
    private readonly ITypeInfo baseTypeInfo;

    /// <summary>
    /// Initialises a new instance of the <see cref="MutableNullableTypeInfo{T}" /> class.
    /// </summary>
    /// <param name="baseTypeInfo">The base type information.</param>
    public MutableNullableTypeInfo(ITypeInfo baseTypeInfo)
    {
        ArgumentNullException.ThrowIfNull(baseTypeInfo);

        this.baseTypeInfo = baseTypeInfo;
    }

    /// <summary>
    /// Tries to parse a string into a value.
    /// </summary>
    /// <param name="value">The string to parse.</param>
    /// <param name="provider">The format provider to use.</param>
    /// <param name="result">The result of parsing; default if parsing failed.</param>
    /// <returns>A value indicating whether parsing was successful.</returns>
    protected override bool TryParseValueImplementation(string value, IFormatProvider? provider, out MutableNullable<T> result)
    {
        result = default;

        // The exact, case-sensitive text "none" is checked before the base parser, so it never
        // reaches baseTypeInfo. The default result has HasValue false.
        if (value == "none")
        {
            return true;
        }

        if (baseTypeInfo.TryParseValue(value, provider, out var baseValueObj))
        {
            // This cast requires the base type info to produce a boxed T. Any other type throws
            // InvalidCastException.
            result = new MutableNullable<T>((T)baseValueObj);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Formats a value as a string.
    /// </summary>
    /// <param name="value">The value to format.</param>
    /// <param name="provider">The format provider to use.</param>
    /// <returns>A string that represents this value.</returns>
    protected override string FormatValueImplementation(MutableNullable<T> value, IFormatProvider? provider)
    {
        if (!value.HasValue)
        {
            // Writing empty as "none" lets the output round-trip through
            // TryParseValueImplementation.
            return "none";
        }
        return baseTypeInfo.FormatValue(value.Value, provider);
    }
}
