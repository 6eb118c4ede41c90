/*
 * Lists the settable parameters of an IParameterObject and writes values back into one.
 * FromParameterObject reads the object's property descriptors and turns each property that has a
 * ParameterAttribute into a ParameterDefinition. The ParameterType and default of each definition
 * come from ParameterType.FromType, and the results are keyed by property name. Apply later takes
 * ParameterValue items and finds the public instance property named by each Identifier through
 * reflection. It then calls that property's setter, converting nulls and path strings first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Pelrifen.CommandLine;
using Pelrifen.Modularity;

namespace Pelrifen.LanguageServer.LSPExtensions;

public sealed class ParameterDefinition
{
    public ParameterDefinition(string id,
        string name,
        string? description,
        string? category,
        ParameterType type,
        bool isOptional,
        object? defaultValue)
    {
        if (id == null) throw new ArgumentNullException(nameof(id));
        if (name == null) throw new ArgumentNullException(nameof(name));
        if (type == null) throw new ArgumentNullException(nameof(type));
        
        Id = id;
        Name = name;
        Description = description;
        Category = category;
        Type = type;
        IsOptional = isOptional;
        DefaultValue = defaultValue;
    }

    public string Id { get; }
    
    public string Name { get; }
    
    public string? Description { get; }

    public string? Category { get; }

    public bool IsOptional { get; }
    
    public ParameterType Type { get; }
    
    public object? DefaultValue { get; }

    public static Dictionary<string,ParameterDefinition> FromParameterObject(IParameterObject obj)
    {
        // Properties with these names are left out even when they carry a ParameterAttribute.
        var skipStrings = new[] {"InputFormalism","ShowHelp"};
        // Properties without a ParameterAttribute come back as null from
        // FromParameterObjectProperty and are removed before the dictionary is built. The key is
        // the property name, which is also the Identifier that Apply looks up.
        return TypeDescriptor.GetProperties(obj)
            .Cast<PropertyDescriptor>()
            .Where(prop => !skipStrings.Contains(prop.Name))
            .Select(FromParameterObjectProperty)
            .WhereNotNull()
            .ToDictionary(definition => definition.Id);
    }

    /// <summary>
    /// Returns null when the property has no ParameterAttribute, so only marked properties become
    /// parameters.
    /// </summary>
    private static ParameterDefinition? FromParameterObjectProperty(PropertyDescriptor prop)
    {
        object? defaultValue = null;
        var allowMultiple = false;
        var isOptional = false;
        var hasAttribute = false;
        
        var extra = "";

        foreach (var attrib in prop.Attributes)
        {
            if (attrib is ParameterAttribute att)
            {
                allowMultiple = att.AllowMultipleValues;
                isOptional = att.IsOptional;
                hasAttribute = true;
                if (string.IsNullOrEmpty(att.Shortcut))
                {
                    continue;
                }

                // A shortcut "o" puts "Abbreviation: -o" on its own line ahead of the description
                // text.
                extra = $"Abbreviation: -{att.Shortcut}\n";

                continue;
            }

            if (attrib is DefaultValueAttribute def)
            {
                defaultValue = def.Value;
            }
        }

        if (!hasAttribute)
        {
            return null;
        }

        // Nullable<T> is unwrapped, so an int? property maps to the same Integer type as int.
        // FromType may also rewrite defaultValue, for example turning a FileInfo default into its
        // full path.
        var type = prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)
            ? ParameterType.FromType(prop.PropertyType.GetGenericArguments()[0], ref defaultValue, allowMultiple)
            : ParameterType.FromType(prop.PropertyType, ref defaultValue, allowMultiple);
        return new ParameterDefinition(
            prop.Name,
            prop.DisplayName ?? prop.Name,
            extra+$"Description: {prop.Description}",
            prop.Category,
            type,
            isOptional,
            defaultValue);
    }

    /// <summary>
    /// Values whose Identifier names no public instance property, or a property without a public
    /// setter, are skipped without error. Values are set in order, so a repeated Identifier keeps
    /// the last one.
    /// </summary>
    public static void Apply(IEnumerable<ParameterValue> values, IParameterObject obj)
    {
        var type = obj.GetType();

        foreach (var value in values)
        {
            var name = value.Identifier;
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property == null)
            {
                continue;
            }
            
            var setter = property.GetSetMethod();
            if (setter == null)
            {
                continue;
            }

            object? convertedValue;
            // Null is accepted for a value-type property only if it is Nullable<T>; a plain int or
            // bool property rejects it.
            if (value.Value == null && property.PropertyType.IsValueType)
            {
                if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    convertedValue = null;
                }
                else
                {
                    throw new InvalidParameterValueException($"Invalid value for parameter {name}.");
                }
            }
            else if (typeof(FileInfo) ==  property.PropertyType)
            {
                // Null or empty text clears the property. Any exception from the FileInfo
                // constructor is reported as InvalidParameterValueException.
                var str = (string) value.Value!;
                if (string.IsNullOrEmpty(str))
                {
                    convertedValue = null;
                }
                else
                {
                    try {
                        convertedValue = new FileInfo(str);
                    }
                    catch
                    {
                        throw new InvalidParameterValueException($"Invalid value for parameter {name}.");
                    }
                }
            }
            else if (typeof(DirectoryInfo) ==  property.PropertyType)
            {
                var str = (string) value.Value!;
                if (string.IsNullOrEmpty(str))
                {
                    convertedValue = null;
                }
                else
                {
                    try
                    {
                        convertedValue = new DirectoryInfo(str);
                    }
                    catch
                    {
                        throw new InvalidParameterValueException($"Invalid value for parameter {name}.");
                    }
                }
            }
            else
            {
                // Other values are passed unchanged, so they must already have the property's
                // runtime type.
                convertedValue = value.Value;
            }
            setter.Invoke(obj, new[] {convertedValue});
        }
    }
}

internal sealed class InvalidParameterValueException : Exception
{
    public InvalidParameterValueException() {}

    public InvalidParameterValueException(string message) : base(message) {}
}
