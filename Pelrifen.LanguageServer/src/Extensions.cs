/*
 * Small helpers shared by the handlers, mostly for turning model locations and severities into LSP
 * protocol types. The `ToRange` overloads convert 1-based text positions into the 0-based ranges
 * that LSP uses. Both the symbol handler and `Push` rely on that conversion.
 */
using Pelrifen.Modularity;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System;
using System.Collections.Generic;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace Pelrifen.LanguageServer
{
    internal static class Extensions
    {
        internal static void Push(this SemanticTokensBuilder builder, ILocation location, SemanticTokenType type, params SemanticTokenModifier[] modifiers)
        {
            builder.Push(location.ToRange(), type, modifiers);
        }

        internal static Range ToRange(this ILocation location)
        {
            // Only text locations can be converted; any other `ILocation` implementation throws
            // `ArgumentException`.
            if (location is ITextLocation textLocation)
                return textLocation.ToRange();

            else throw new ArgumentException("Expected a text or document part location");
        }

        internal static Range ToRange(this ITextLocation location)
        {
            // Lines and start columns are shifted from 1-based to 0-based, but the end column is
            // kept as is. For example, (3,5)-(3,9) becomes (2,4)-(2,9), so the end column lands
            // just past the last character of the location.
            return new Range(
                            location.StartLine - 1,
                            location.StartColumn - 1,
                            location.EndLine - 1,
                            location.EndColumn
                            );
        }

        internal static DiagnosticSeverity ToDiagnosticSeverity(this Severity severity)
        {
            // Only the three known severities map; any other value throws rather than defaulting.
            return severity switch
            {
                Severity.Error => DiagnosticSeverity.Error,
                Severity.Warning => DiagnosticSeverity.Warning,
                Severity.Information => DiagnosticSeverity.Information,
                _ => throw new ArgumentOutOfRangeException(nameof(severity), severity, null)
            };
        }

        internal static void AddAllWithReplace<TKey, TValue>(this Dictionary<TKey, TValue> dict1, Dictionary<TKey, TValue> dict2)
            where TKey : notnull
        {
            // Entries from `dict2` are copied into `dict1`. On a duplicate key, the value from
            // `dict2` overwrites the existing one, and `dict2` itself is left unchanged.
            foreach ((TKey key, TValue value) in dict2)
            {
                dict1[key] = value;
            }
        }
    }
}
