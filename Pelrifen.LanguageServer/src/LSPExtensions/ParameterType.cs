/*
 * Describes the kind of value a parameter holds, built from a CLR type, and parses values from
 * strings. FromType maps bool, int, double, string, long and Guid to shared instances, and arrays
 * or multi-value parameters to an Array type that wraps the element type. It maps FileInfo and
 * DirectoryInfo to Path and enums to an Enum type that holds the enum, and rewrites the caller's
 * default value into the matching form. Deserialize turns client text into a typed value, and
 * ParameterTypeConverter writes the type description as JSON.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelrifen.LanguageServer.LSPExtensions;

internal class ParameterTypeConverter : JsonConverter<ParameterType>
{
    /// <summary>
    /// Builds the JSON recursively: an int[] parameter becomes
    /// {"valueType":"Array","innerType":{"valueType":"Integer"}}. An enum type adds its member
    /// names under possibleValues.
    /// </summary>
    private static JObject ToJObject(ParameterType value)
    {
        var jObj = new JObject
        {
            { "valueType", value.ValueType.ToString() }
        };
        if (value.ValueType == ValueType.Array)
        {
            jObj.Add("innerType", ToJObject(value.InnerType!));
        } else if (value.ValueType == ValueType.Enum)
        {
            var enumValues = new JArray();
            foreach (var name in value.EnumType!.GetEnumNames())
            {
                enumValues.Add(name);
            }
            jObj.Add("possibleValues", enumValues);
        }
        
        return jObj;
    }

    public override void WriteJson(JsonWriter writer, ParameterType? value, JsonSerializer serializer)
    {
        var jObj = ToJObject(value!);
        jObj.WriteTo(writer);
    }

    public override ParameterType ReadJson(JsonReader reader, Type objectType, ParameterType? existingValue, bool hasExistingValue,
        JsonSerializer serializer)
    {
        throw new NotImplementedException();
    }
}

[JsonConverter(typeof(ParameterTypeConverter))]
public class ParameterType
{
    private ParameterType(ValueType valueType,
        ParameterType? innerType,
        Type? enumType)
    {
        ValueType = valueType;
        InnerType = innerType;
        EnumType = enumType;
    }

    public ValueType ValueType { get; }
    
    public ParameterType? InnerType { get; }
    
    public Type? EnumType { get; }

    /// <summary>
    /// Supplies the value for a parameter that has no default. An Enum gets its first member's name
    /// as a string, the same form FromType gives explicit enum defaults. An Array gets an empty
    /// array for most element types.
    /// </summary>
    private object GetDefaultValue() => ValueType switch
    {
        ValueType.Boolean => false,
        ValueType.Integer => 0,
        ValueType.Real => 0.0,
        ValueType.String => string.Empty,
        ValueType.Long => 0L,
        ValueType.Guid => Guid.Empty,
        ValueType.Enum => EnumType!.GetEnumNames().GetValue(0)!,
        ValueType.Array => InnerType!.ValueType switch
        {
            ValueType.Boolean => Array.Empty<bool>(),
            ValueType.Integer => Array.Empty<int>(),
            ValueType.Real => Array.Empty<double>(),
            ValueType.String => Array.Empty<string>(),
            ValueType.Long => Array.Empty<long>(),
            ValueType.Guid => Array.Empty<Guid>(),
            ValueType.Enum => Array.CreateInstance(InnerType.EnumType!, 0),
            ValueType.Array => throw new NotImplementedException(),
            ValueType.Path => string.Empty,
            _ => throw new ArgumentOutOfRangeException()
        },
        ValueType.Path => string.Empty,
        _ => throw new ArgumentOutOfRangeException()
    };

    /// <summary>
    /// Text that cannot be parsed gives null rather than an exception. Numbers use the invariant
    /// culture, so "2.5" reads as 2.5 on any machine, and strings and paths pass through unchanged.
    /// </summary>
    public object? Deserialize(string serialized) => ValueType switch
    {
        ValueType.Boolean => bool.TryParse(serialized, out var value) ? value : null,
        ValueType.Integer => int.TryParse(serialized, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : null,
        ValueType.Real => double.TryParse(serialized, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : null,
        ValueType.String => serialized,
        ValueType.Long => long.TryParse(serialized, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : null,
        ValueType.Enum => DeserializeEnum(serialized),
        ValueType.Array => GetDefaultValue(),
        ValueType.Guid => Guid.TryParse(serialized, out var value) ? value : null,
        ValueType.Path => serialized,
        _ => throw new ArgumentOutOfRangeException()
    };

    /// <summary>
    /// Matches the exact, case-sensitive member name and falls back to the value at index 0 when
    /// nothing matches, so an unknown name never throws.
    /// </summary>
    private object? DeserializeEnum(string serialized)
    {
        var names = EnumType!.GetEnumNames();
        for(var i = 0; i < names.Length; ++i)
        {
            if (names[i] != serialized)
            {
                continue;
            }

            // Names and values come back in the same order, so index i picks the value of the
            // matched name.
            return EnumType.GetEnumValues().GetValue(i);
        }

        return EnumType.GetEnumValues().GetValue(0);
    }

    /// <summary>
    /// Scalar types carry no per-use data, so one instance of each is shared; Array and Enum
    /// instances are created per call.
    /// </summary>
    private static readonly ParameterType BooleanType = new(ValueType.Boolean, null, null);
    private static readonly ParameterType IntegerType = new(ValueType.Integer, null, null);
    private static readonly ParameterType RealType = new(ValueType.Real, null, null);
    private static readonly ParameterType StringType = new(ValueType.String, null, null);
    private static readonly ParameterType LongType = new(ValueType.Long, null, null);
    private static readonly ParameterType GuidType = new(ValueType.Guid, null, null);
    private static readonly ParameterType PathType = new(ValueType.Path, null, null);

    /// <summary>
    /// Order matters: the scalar checks come first, so a string property with allowMultipleValues
    /// becomes an Array of String. A FileInfo or enum property with that flag also takes the Array
    /// branch and becomes an Array of Path or Enum.
    /// </summary>
    public static ParameterType FromType(Type type, ref object? defaultValue, bool allowMultipleValues)
    {
        ParameterType pt;
        if (typeof(bool) == type)
        {
            pt = BooleanType;
        } else if (typeof(int) == type)
        {
            pt = IntegerType;
        } else if (typeof(double) == type)
        {
            pt = RealType;
        } else if (typeof(string) == type)
        {
            pt = StringType;
        } else if (typeof(long) == type)
        {
            pt = LongType;
        } else if (typeof(Guid) == type)
        {
            pt = GuidType;
        } else if (allowMultipleValues || type.IsArray)
        {
            object? elementDefault = null;
            // The element gets its own throwaway default, so the caller's default is not rewritten
            // as an element value. When the caller's default is unset it becomes an empty array.
            pt = new ParameterType(ValueType.Array, FromType(type.IsArray ? type.GetElementType()! : type, ref elementDefault, false), null);
        } else if (typeof(FileInfo) == type)
        {
            pt = PathType;
            defaultValue = ((FileInfo?)defaultValue)?.FullName;
        } else if (typeof(DirectoryInfo) == type)
        {
            pt = PathType;
            defaultValue = ((DirectoryInfo?)defaultValue)?.FullName;
        } else if (type.IsEnum)
        {
            pt = new ParameterType(ValueType.Enum, null, type);
            if (defaultValue != null)
            {
                // An enum default is turned into its member name, the same form DeserializeEnum
                // matches.
                defaultValue = Enum.GetName(type, defaultValue);
            }
        }
        else
        {
            throw new NotImplementedException();
        }
        
        // Only a missing default is filled in; for example, an int parameter without
        // DefaultValueAttribute gets 0.
        defaultValue ??= pt.GetDefaultValue();

        return pt;
    }
}

/// <summary>
/// The member names, through ToString, are written as valueType in the JSON.
/// </summary>
public enum ValueType
{
    Boolean,
    Integer,
    Real,
    String,
    Long,
    Guid,
    Enum,
    Array,
    Path,
}
