/*
 * Pairs a parameter's Id with a typed value that is either parsed from text by the definition's
 * ParameterType or supplied already typed.
 */
using System;

namespace Pelrifen.LanguageServer.LSPExtensions;

public sealed class ParameterValue
{
    public ParameterValue(ParameterDefinition definition, string? value)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        Identifier = definition.Id;
        // Missing text or the literal "null" gives null for an optional parameter and the
        // definition's default for a required one.
        if (value == null || value.Equals("null"))
        {
            Value = definition.IsOptional ? null : definition.DefaultValue;
        }
        else
        {
            Value = definition.Type.Deserialize(value);
        }
    }
    
    public ParameterValue(ParameterDefinition definition, object? value)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        Identifier = definition.Id;
        Value = value;
    }
    
    public string Identifier { get; }
    
    public object? Value { get; }
}
