/*
 * Extends the expression token with a Pelrifen-specific type field and maps each such type to its
 * canonical source spelling, keywords first and then punctuation and assignment operators. The
 * mapping is static and needs no token instance.
 */
using System;

namespace Pelrifen.Language
{
    /// <summary>
    /// Pelrifen tokens.
    /// </summary>
    public sealed class PelrifenToken : Expressions.Token
    {
        /// <summary>
        /// Token (node) type.
        /// </summary>
        public PelrifenTokenType PelrifenType;

        /// <summary>
        /// Constructor (required because of generic static properties).
        /// </summary>
        public PelrifenToken()
        { }

        /// <summary>
        /// String representation of a type.
        /// </summary>
        /// <param name="type">The type for conversion.</param>
        /// <returns>Canonical string representing the type.</returns>
        public static string TypeToString(PelrifenTokenType type)
        {
            // Each listed type returns a fixed literal. Any value without a case leaves the switch
            // and reaches the exception at the end, so a new enum member needs its own case here.
            switch (type)
            {
                // None has no spelling, so asking for it is treated as an invalid call rather than
                // as a missing case.
                case PelrifenTokenType.None: throw new InvalidOperationException();

                // Most keywords are spelled as the lower-case member name, for example Abort gives
                // abort and Clock gives clock.
                case PelrifenTokenType.Abort: return "abort";
                case PelrifenTokenType.Action: return "action";
                case PelrifenTokenType.Alt: return "alt";
                case PelrifenTokenType.Binary: return "binary";
                case PelrifenTokenType.Boolean: return "boolean";
                case PelrifenTokenType.Broadcast: return "broadcast";
                case PelrifenTokenType.By: return "by";
                case PelrifenTokenType.Catch: return "catch";
                case PelrifenTokenType.Clock: return "clock";
                case PelrifenTokenType.Const: return "const";
                case PelrifenTokenType.Constrain: return "constrain";
                case PelrifenTokenType.Delay: return "delay";
                case PelrifenTokenType.Do: return "do";
                case PelrifenTokenType.Exception: return "exception";
                case PelrifenTokenType.Extend: return "extend";
                case PelrifenTokenType.Function: return "function";
                case PelrifenTokenType.Hide: return "hide";
                case PelrifenTokenType.Impatient: return "impatient";
                // Some spellings differ from the member names: Integer prints as int, Struct as
                // datatype and Continuous as var. Callers must not derive the text from the enum
                // name.
                case PelrifenTokenType.Integer: return "int";
                case PelrifenTokenType.Invariant: return "invariant";
                case PelrifenTokenType.Option: return "option";
                case PelrifenTokenType.Palt: return "palt";
                case PelrifenTokenType.Par: return "par";
                case PelrifenTokenType.Patient: return "patient";
                case PelrifenTokenType.Process: return "process";
                case PelrifenTokenType.Property: return "property";
                case PelrifenTokenType.Real: return "real";
                case PelrifenTokenType.Relabel: return "relabel";
                case PelrifenTokenType.Restrict: return "restrict";
                case PelrifenTokenType.Stop: return "stop";
                case PelrifenTokenType.Struct: return "datatype";
                case PelrifenTokenType.Throw: return "throw";
                case PelrifenTokenType.Transient: return "transient";
                case PelrifenTokenType.Try: return "try";
                case PelrifenTokenType.Urgent: return "urgent";
                case PelrifenTokenType.Continuous: return "var";
                case PelrifenTokenType.With: return "with";
                case PelrifenTokenType.When: return "when";
                case PelrifenTokenType.While: return "while";

                // Operators from here on are Pelrifen-specific punctuation.
                case PelrifenTokenType.DoubleDot: return "..";
                case PelrifenTokenType.DoubleColon: return "::";
                case PelrifenTokenType.Semicolon: return ";";
                // These two form an opening and closing pair, and their spellings mirror each
                // other.
                case PelrifenTokenType.LeftAssignmentBrace: return "{=";
                case PelrifenTokenType.RightAssignmentBrace: return "=}";
                // Plain assignment. Each compound form below puts one arithmetic or logical
                // operator before the equals sign, for example AssignModulo gives %=.
                case PelrifenTokenType.Assignment: return "=";
                case PelrifenTokenType.AssignPlus: return "+=";
                case PelrifenTokenType.AssignMinus: return "-=";
                case PelrifenTokenType.AssignMultiply: return "*=";
                case PelrifenTokenType.AssignDivide: return "/=";
                case PelrifenTokenType.AssignModulo: return "%=";
                case PelrifenTokenType.AssignOr: return "|=";
                case PelrifenTokenType.AssignAnd: return "&=";
                case PelrifenTokenType.Increment: return "++";
                case PelrifenTokenType.Decrement: return "--";
            }

            // Reached only for a type with no case above. None never gets here because its case
            // throws first.
            throw new NotImplementedException();
        }
    }
}
