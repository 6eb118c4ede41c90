/*
 * Supplies one shared ITypeInfo instance for each built-in value kind, cached nullable and array
 * wrappers built on demand, and a one-byte tag encoding that maps those shared instances to and
 * from a binary stream. The nested classes plug parsing and formatting into the TypeInfo<T> hooks,
 * so callers use only the public TryParseValue and FormatValue entry points. The unit types
 * (seconds, milliseconds, megabytes) append a narrow no-break space and a unit suffix when
 * formatting, and strip both when parsing, so their output parses back. TypedValue writes a tag
 * through Serialize, then the value formatted with the invariant culture, and reads it back
 * through Deserialize in the same order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Object-type independent type information along with pre-defined type informations.
    /// </summary>
    public static class TypeInfo
    {
        /// <summary>
        /// A <see cref="ITypeInfo"/> for booleans.
        /// </summary>
        public static readonly ITypeInfo Boolean = new BooleanTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for bytes.
        /// </summary>
        public static readonly ITypeInfo Byte = new ByteTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for shorts.
        /// </summary>
        public static readonly ITypeInfo Short = new ShortTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for integers.
        /// </summary>
        public static readonly ITypeInfo Integer = new IntegerTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for long integers.
        /// </summary>
        public static readonly ITypeInfo LongInteger = new LongIntegerTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for rational numbers.
        /// </summary>
        public static readonly ITypeInfo Rational = new RationalTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for doubles.  See also <see cref="DoubleTypeInfo"/>.
        /// </summary>
        public static readonly ITypeInfo Double = new DoubleTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for seconds.
        /// </summary>
        public static readonly ITypeInfo Seconds = new SecondsTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for milliseconds.
        /// </summary>
        public static readonly ITypeInfo Milliseconds = new MillisecondsTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for memory sizes in bytes, formatted in megabytes.
        /// </summary>
        public static readonly ITypeInfo Bytes = new BytesTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for double intervals.
        /// </summary>
        public static readonly ITypeInfo DoubleInterval = new DoubleIntervalTypeInfo();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for arbitrary strings.
        /// </summary>
        public static readonly ITypeInfo String = new StringTypeInfo();

        /// <summary>
        /// Caches one nullable wrapper per base type info. ITypeInfo implementations here do not
        /// override Equals, so the key is the base instance's reference, and repeated calls with
        /// the same base return the same wrapper.
        /// </summary>
        private static readonly ConcurrentDictionary<ITypeInfo, ITypeInfo> nullableTypeInfos = new ConcurrentDictionary<ITypeInfo, ITypeInfo>();
        /// <summary>
        /// Caches one array wrapper per element type info, keyed the same way as the nullable
        /// cache.
        /// </summary>
        private static readonly ConcurrentDictionary<ITypeInfo, ITypeInfo> arrayTypeInfos = new ConcurrentDictionary<ITypeInfo, ITypeInfo>();

        /// <summary>
        /// A <see cref="ITypeInfo"/> for nullables with the specified underlying <paramref name="baseTypeInfo">type</paramref>.
        /// </summary>
        public static ITypeInfo Nullable(ITypeInfo baseTypeInfo)
        {
            // The generic argument comes from baseTypeInfo.Type, and NullableTypeInfo requires a
            // struct, so a reference-typed base such as String makes MakeGenericType throw. If
            // calls race, GetOrAdd may run the factory more than once, but only one stored
            // instance is ever returned.
            return nullableTypeInfos.GetOrAdd(baseTypeInfo, ti => (ITypeInfo)Activator.CreateInstance(typeof(NullableTypeInfo<>).MakeGenericType(baseTypeInfo.Type), baseTypeInfo));
        }

        /// <summary>
        /// A <see cref="ITypeInfo"/> for arrays with the specified element <paramref name="baseTypeInfo">type</paramref>.
        /// </summary>
        public static ITypeInfo Array(ITypeInfo baseTypeInfo)
        {
            // Builds ArrayTypeInfo<T> with T taken from the element type info's Type; for example,
            // Array(Integer) yields a TypeInfo<int[]> that formats each element through Integer.
            return arrayTypeInfos.GetOrAdd(baseTypeInfo, ti => (ITypeInfo)Activator.CreateInstance(typeof(ArrayTypeInfo<>).MakeGenericType(baseTypeInfo.Type), baseTypeInfo));
        }

        /// <summary>
        /// Serializes the given <paramref name="typeInfo"/> with optionally available builtins to the <paramref name="writer"/>.
        /// </summary>
        public static void Serialize(ITypeInfo typeInfo, BinaryWriter writer)
        {
            // Matching is by reference to the static instances, so a separately constructed info
            // of the same kind, for example new DoubleTypeInfo("F3"), matches no tag and reaches
            // the final throw.
            if (typeInfo == Boolean)
            {
                writer.Write((byte)1);
                return;
            }

            if (typeInfo == Byte)
            {
                writer.Write((byte)2);
                return;
            }

            if (typeInfo == Short)
            {
                writer.Write((byte)3);
                return;
            }

            if (typeInfo == Integer)
            {
                writer.Write((byte)4);
                return;
            }

            if (typeInfo == LongInteger)
            {
                writer.Write((byte)5);
                return;
            }

            if (typeInfo == Rational)
            {
                writer.Write((byte)6);
                return;
            }

            if (typeInfo == Double)
            {
                writer.Write((byte)7);
                return;
            }

            if (typeInfo == Seconds)
            {
                writer.Write((byte)8);
                return;
            }

            if (typeInfo == Milliseconds)
            {
                writer.Write((byte)9);
                return;
            }

            if (typeInfo == Bytes)
            {
                writer.Write((byte)10);
                return;
            }

            if (typeInfo == DoubleInterval)
            {
                writer.Write((byte)11);
                return;
            }

            if (typeInfo == String)
            {
                writer.Write((byte)12);
                return;
            }

            if (typeInfo.GetType().IsGenericType && typeof(NullableTypeInfo<>).Equals(typeInfo.GetType().GetGenericTypeDefinition()))
            {
                writer.Write((byte)13);
                throw new NotSupportedException();
            }

            if (typeInfo.GetType().IsGenericType && typeof(ArrayTypeInfo<>).Equals(typeInfo.GetType().GetGenericTypeDefinition()))
            {
                writer.Write((byte)14);
                throw new NotSupportedException();
            }

            // Reached by every type info that is neither one of the shared built-ins nor a
            // nullable or array wrapper, for example a ReflectiveTypeInfo or a
            // FormattableTypeInfo; nothing is written before the throw.
            throw new NotSupportedException();
        }
            
        /// <summary>
        /// Deserializes the next item from the <paramref name="reader"/> which is assumed to have been serialized to with optionally available builtins.
        /// </summary>
        public static ITypeInfo Deserialize(BinaryReader reader)
        {
            // Consumes exactly one byte; the tag values here must stay in step with those written
            // by Serialize, since TypedValue reads a value string right after the tag.
            switch (reader.ReadByte())
            {
                case 1:
                    return Boolean;
                case 2:
                    return Byte;
                case 3:
                    return Short;
                case 4:
                    return Integer;
                case 5:
                    return LongInteger;
                case 6:
                    return Rational;
                case 7:
                    return Double;
                case 8:
                    return Seconds;
                case 9:
                    return Milliseconds;
                case 10:
                    return Bytes;
                case 11:
                    return DoubleInterval;
                case 12:
                    return String;
                case 13:
                    throw new NotSupportedException();
                case 14:
                    throw new NotSupportedException();
                // Any byte that Serialize never writes, including 0, ends up here.
                default:
                    throw new InvalidOperationException();
            }                
        }

        private sealed class BooleanTypeInfo : TypeInfo<bool>
        {
            public BooleanTypeInfo() { }

            /// <summary>
            /// Leading and trailing white space is trimmed before bool.TryParse, so " true " parses
            /// to true; the provider is not used.
            /// </summary>
            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out bool result)
            {
                value = value.Trim();
                return bool.TryParse(value, out result);
            }
            
            protected override string FormatValueImplementation(bool value, IFormatProvider provider)
            {
                // Ignores the provider and yields "True" or "False", which the parser above
                // accepts back.
                return value.ToString();
            }
        }

        private sealed class ByteTypeInfo : TypeInfo<byte>
        {
            public ByteTypeInfo() { }

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out byte result)
            {
                // NumberStyles.Integer allows surrounding white space and a leading sign but no
                // decimal point or thousands separator; an out-of-range value such as "300" fails.
                return byte.TryParse(value, System.Globalization.NumberStyles.Integer, provider, out result);
            }

            protected override string FormatValueImplementation(byte value, IFormatProvider provider)
            {
                return value.ToString(provider);
            }
        }

        private sealed class ShortTypeInfo : TypeInfo<short>
        {
            public ShortTypeInfo() { }

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out short result)
            {
                // Same rules as the byte parser, limited to the Int16 range.
                return Int16.TryParse(value, System.Globalization.NumberStyles.Integer, provider, out result);
            }

            protected override string FormatValueImplementation(short value, IFormatProvider provider)
            {
                return value.ToString(provider);
            }
        }

        private sealed class IntegerTypeInfo : TypeInfo<int>
        {
            public IntegerTypeInfo() { }

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out int result)
            {
                // Same rules as the byte parser, limited to the Int32 range.
                return Int32.TryParse(value, System.Globalization.NumberStyles.Integer, provider, out result);
            }

            protected override string FormatValueImplementation(int value, IFormatProvider provider)
            {
                return value.ToString(provider);
            }
        }

        private sealed class LongIntegerTypeInfo : TypeInfo<long>
        {
            public LongIntegerTypeInfo() { }

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out long result)
            {
                // Same rules as the byte parser, limited to the Int64 range.
                return Int64.TryParse(value, System.Globalization.NumberStyles.Integer, provider, out result);
            }

            protected override string FormatValueImplementation(long value, IFormatProvider provider)
            {
                return value.ToString(provider);
            }
        }

        private sealed class RationalTypeInfo : TypeInfo<Rational>
        {
            public RationalTypeInfo() {}

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out Rational result)
            {
                // Qualified with the namespace because inside this class the bare name Rational
                // resolves to the static field rather than to the type.
                return Pelrifen.Rational.TryParse(value, provider, out result);
            }

            protected override string FormatValueImplementation(Rational value, IFormatProvider provider)
            {
                return value.ToString(provider, true, true);
            }
        }

        private sealed class SecondsTypeInfo : TypeInfo<TimeSpan>
        {
            public SecondsTypeInfo() { }

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out TimeSpan result)
            {
                // On failure the result is TimeSpan.MinValue; a null input returns false before
                // Trim is called on it.
                result = TimeSpan.MinValue;
                if (value == null)
                    return false;
                value = value.Trim();
                if (value.EndsWith("s"))
                    value = value.Substring(0, value.Length - 1);
                if (value.EndsWith("\u202F"))
                    value = value.Substring(0, value.Length - 1);
                value = value.Trim();
                double doubleResult;
                // NumberStyles.Number accepts a sign, a decimal point and thousands separators,
                // but no exponent.
                if (double.TryParse(value, System.Globalization.NumberStyles.Number, provider, out doubleResult))
                {
                    result = TimeSpan.FromSeconds(doubleResult);
                    return true;
                }
                return false;
            }

            protected override string FormatValueImplementation(TimeSpan value, IFormatProvider provider)
            {
                return value.TotalSeconds.ToString("F1", provider) + "\u202Fs";
            }
        }

        private sealed class MillisecondsTypeInfo : TypeInfo<long>
        {
            public MillisecondsTypeInfo() { }

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out long result)
            {
                result = -1;
                if (value == null)
                    return false;
                value = value.Trim();
                if (value.EndsWith("ms"))
                    value = value.Substring(0, value.Length - 2);
                if (value.EndsWith("\u202F"))
                    value = value.Substring(0, value.Length - 1);
                value = value.Trim();
                long longResult;
                // Only whole numbers parse, so "1.5ms" fails.
                if (long.TryParse(value, System.Globalization.NumberStyles.Integer, provider, out longResult))
                {
                    result = longResult;
                    return true;
                }
                return false;
            }

            protected override string FormatValueImplementation(long value, IFormatProvider provider)
            {
                return value.ToString(provider) + "\u202Fms";
            }
        }

        private sealed class BytesTypeInfo : TypeInfo<long>
        {
            public BytesTypeInfo() { }

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out long result)
            {
                // Failure leaves -1; the stored value is in bytes, while the text is in megabytes
                // of 2^20 bytes.
                result = -1;
                if (value == null)
                    return false;
                value = value.Trim();
                if (value.EndsWith("MB"))
                    value = value.Substring(0, value.Length - 2);
                if (value.EndsWith("\u202F"))
                    value = value.Substring(0, value.Length - 1);
                value = value.Trim();
                double doubleResult;
                if (double.TryParse(value, System.Globalization.NumberStyles.Number, provider, out doubleResult))
                {
                    // Scales megabytes to bytes and truncates toward zero: "1.5 MB" gives 1.5 ×
                    // 1048576 = 1572864, and "0.5" gives 524288.
                    result = (long)(doubleResult * (1 << 20));
                    return true;
                }
                return false;
            }

            protected override string FormatValueImplementation(long value, IFormatProvider provider)
            {
                return (((double)value) / (1 << 20)).ToString("F2", provider) + "\u202FMB";
            }
        }

        private sealed class DoubleIntervalTypeInfo : TypeInfo<DoubleInterval>
        {
            public DoubleIntervalTypeInfo() { }

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out DoubleInterval result)
            {
                // Parsing is delegated entirely to Interval.TryParse with the same provider.
                return Interval.TryParse(value, provider, out result);
            }

            protected override string FormatValueImplementation(DoubleInterval value, IFormatProvider provider)
            {
                return value.ToString(provider);
            }
        }

        /// <summary>
        /// Wraps an existing info for T; created only through TypeInfo.Nullable, so a given base
        /// shares one wrapper.
        /// </summary>
        private sealed class NullableTypeInfo<T> : TypeInfo<T?> where T : struct
        {
            private readonly ITypeInfo baseTypeInfo;

            public NullableTypeInfo(ITypeInfo baseTypeInfo)
            {
                if (baseTypeInfo == null)
                    throw new ArgumentNullException(nameof(baseTypeInfo));

                this.baseTypeInfo = baseTypeInfo;
            }

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out T? result)
            {
                result = null;
                // The exact string "n/a", with no trimming, is the null value, matching what
                // FormatValueImplementation emits for a missing value.
                if (value == "n/a")
                    return true;

                object objResult;
                // Any other text goes to the base info, whose boxed result is unboxed to T; on
                // base failure the result stays null and false is returned.
                if (baseTypeInfo.TryParseValue(value, provider, out objResult))
                {
                    result = (T)objResult;
                    return true;
                }
                return false;
            }

            protected override string FormatValueImplementation(T? value, IFormatProvider provider)
            {
                if (!value.HasValue)
                    return "n/a";

                return baseTypeInfo.FormatValue(value.Value, provider);
            }
        }

        private sealed class ArrayTypeInfo<T> : TypeInfo<T[]>
        {
            private readonly ITypeInfo elementTypeInfo;

            public ArrayTypeInfo(ITypeInfo elementTypeInfo)
            {
                if (elementTypeInfo == null)
                    throw new ArgumentNullException(nameof(elementTypeInfo));

                this.elementTypeInfo = elementTypeInfo;
            }

            /// <summary>
            /// Joins the element texts with ", " inside brackets: {1, 2, 3} gives "[1, 2, 3]". Each
            /// element goes through the element info's FormatValue, which yields an empty string
            /// for an element it cannot cast.
            /// </summary>
            protected override string FormatValueImplementation(T[] value, IFormatProvider provider)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("[");
                foreach (T t in value)
                {
                    sb.Append(elementTypeInfo.FormatValue(t, provider));
                    sb.Append(", ");
                }
                // Drops the trailing ", " added after the last element; an empty array skips this
                // step and yields "[]".
                if (value.Length > 0)
                    sb.Remove(sb.Length - 2, 2);
                sb.Append("]");
                return sb.ToString();
            }
        }

        private sealed class StringTypeInfo : TypeInfo<string>
        {
            public StringTypeInfo() { }

            protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out string result)
            {
                // Every input succeeds unchanged, including null and the empty string.
                result = value;
                return true;
            }

            protected override string FormatValueImplementation(string value, IFormatProvider provider)
            {
                // Returns the string as given, so a null value passes straight through, with no
                // conversion to an empty string.
                return value;
            }
        }
    }
}
