/*
 * Gives lexical helpers for expression text: character tests for identifiers, the fixed lists of
 * reserved words, and quoting of string literals. A Span value type records a start and end
 * position as line and column pairs. All members are static and keep no state, so they can be
 * called in any order.
 */
using System;
using System.Collections.Generic;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Plain mutable value type; no check keeps the end after the start.
    /// </summary>
    public struct Span
    {
        public int StartLine;
        public int StartColumn;
        public int EndLine;
        public int EndColumn;

        public Span(int startLine, int startColumn, int endLine, int endColumn)
            : this()
        {
            this.StartLine = startLine;
            this.StartColumn = startColumn;
            this.EndLine = endLine;
            this.EndColumn = endColumn;
        }
    }


    public static class ExpressionLexer
    {
        #region Helper Methods

        /// <summary>
        /// An identifier may start with an underscore or any Unicode letter, but not with a digit.
        /// </summary>
        public static bool IsIdentifierStartChar(Char c)
        {
            return c == '_' || Char.IsLetter(c);
        }

        /// <summary>
        /// After the first character, digits are also allowed, so "_x1" passes both tests while
        /// "1x" fails the start test.
        /// </summary>
        public static bool IsIdentifierChar(Char c)
        {
            return c == '_' || Char.IsLetterOrDigit(c);
        }


        #endregion

        #region Constant Properties

        public static IEnumerable<String> ReservedWords
        {
            get
            {                
                // A new array is built on every read, so callers may change the result without
                // affecting later reads.
                return new String[]
			    {
                    "any",
                    "array",
                    "der",
                    "else",

                    "false",

                    "if",
                    "int",

                    "none",
                    "null",

                    "some",

                    "then",
                    "true"
                };
            }
        }

        /// <summary>
        /// Kept apart from ReservedWords; the entries are case-sensitive strings such as "A" and
        /// "E", so lower-case "a" is not among them.
        /// </summary>
        public static IEnumerable<String> ExtraPropertyReservedWords
        {
            get
            {
                return new String[]
				{
                    "deadlock",
                    "filter",
                    "initial",
                    "timelock",

                    "A",
                    "E",
                    "Pmax",
                    "Pmin",
                    "R",
                    "Smax",
                    "Smin",
                    "U",
                    "W",
                    "Xmax",
                    "Xmin",

                    "S",
                    "ST",
                    "SX",
                    "STX",
                    "SXT",
                    "T",
                    "TS",
                    "TX",
                    "TSX",
                    "TXS",
                    "X",
                    "XS",
                    "XT",
                    "XST",
                    "XTS"
                };
                    
            }
        }

        #endregion

        #region Lexing Methods

        
        public static String WriteString(String str)
        {
            // Backslashes are doubled first; done later, the backslashes added for quotes and
            // control characters would be doubled again.
            str = str
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\b", "\\b")
                .Replace("\f", "\\f")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
            // Example: the text a"b with a tab after it becomes "a\"b\t" with the surrounding
            // quotes added here.
            return "\"" + str + "\"";
        }


        #endregion
    }
}
