/*
 * Turns Pelrifen source text into tokens by extending the shared expression lexer. LexNext
 * receives each starting character and first tries the Pelrifen-specific operators and keywords,
 * then hands anything else to the base lexer's LexNext. Two-character operators peek one character
 * ahead and consume it only on a match. Keywords peek at the rest of the word and also require
 * that the character right after it is not an identifier character, so a longer identifier that
 * begins with a keyword is not split. The static members re-expose the base lexer's character
 * rules and extend its reserved-word list with the Pelrifen keywords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

#nullable enable

namespace Pelrifen.Language
{
    public sealed class PelrifenLexer : ExpressionLexer<PelrifenToken>
    {
        /// <summary>
        /// Passes the input, the span-to-location converter and the optional error handler
        /// unchanged to the base lexer; this type adds no state of its own.
        /// </summary>
        public PelrifenLexer(string input, Func<Span, ILocation> getLocation, ComponentErrorHandler? reportError)
            : base(input, getLocation, reportError)
        {
        }

        /// <summary>
        /// Receives the character just read. The case guards are tested from top to bottom, so when
        /// a guard fails, control moves on to the next case for the same character. A character
        /// with no matching case, such as a lone '.' or ':', goes to base.LexNext.
        /// isPropertyExpression is not consulted here, so these keywords are recognised in property
        /// expressions too; the flag is only forwarded to the base.
        /// </summary>
        protected override PelrifenToken LexNext(char c, bool isPropertyExpression)
        {
            switch (c)
            {
                // Span() is called after ReadChar, so the token's location is taken once all of
                // its characters have been consumed.
                case '.' when this.PeekChar() == '.':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.DoubleDot, Location = this.Span() };
                case ':' when this.PeekChar() == ':':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.DoubleColon, Location = this.Span() };
                // A semicolon is always a token of its own and needs no lookahead.
                case ';':
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Semicolon, Location = this.Span() };
                // '{=' and '=}' bracket assignments. The '=}' case must stay above the plain '='
                // case, because '}' is not '=' and the pair would otherwise lex as Assignment
                // followed by a brace.
                case '{' when this.PeekChar() == '=':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.LeftAssignmentBrace, Location = this.Span() };
                case '=' when this.PeekChar() == '}':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.RightAssignmentBrace, Location = this.Span() };
                // A single '=' becomes Assignment only when it is not followed by another '=';
                // '==' falls through to the base lexer.
                case '=' when this.PeekChar() != '=':
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Assignment, Location = this.Span() };
                // Compound assignments and '++'/'--' take their second character here; a lone '+',
                // '-', '*', '/', '%', '|' or '&' falls through to the base lexer.
                case '+' when this.PeekChar() == '=':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.AssignPlus, Location = this.Span() };
                case '+' when this.PeekChar() == '+':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Increment, Location = this.Span() };
                case '-' when this.PeekChar() == '=':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.AssignMinus, Location = this.Span() };
                case '-' when this.PeekChar() == '-':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Decrement, Location = this.Span() };
                case '*' when this.PeekChar() == '=':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.AssignMultiply, Location = this.Span() };
                case '/' when this.PeekChar() == '=':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.AssignDivide, Location = this.Span() };
                case '%' when this.PeekChar() == '=':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.AssignModulo, Location = this.Span() };
                case '|' when this.PeekChar() == '=':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.AssignOr, Location = this.Span() };
                case '&' when this.PeekChar() == '=':
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.AssignAnd, Location = this.Span() };
                // In each keyword case, PeekString checks the letters after the first one, and
                // PeekChar(n) looks at the character just past them. For "alt", the letters "lt"
                // must follow the 'a' and PeekChar(2) must not be an identifier character. So
                // "alt(" lexes as Alt, while "alter" fails the guard and reaches the base lexer.
                // The remaining letters are consumed before Span() is taken.
                case 'a' when this.PeekString("lt") && !IsIdentifierChar(this.PeekChar(2)):
                    this.ReadChar(1);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Alt, Location = this.Span() };
                case 'a' when this.PeekString("bort") && !IsIdentifierChar(this.PeekChar(4)):
                    this.ReadChar(3);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Abort, Location = this.Span() };
                case 'a' when this.PeekString("ction") && !IsIdentifierChar(this.PeekChar(5)):
                    this.ReadChar(4);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Action, Location = this.Span() };
                case 'b' when this.PeekChar() == 'y' && !IsIdentifierChar(this.PeekChar(1)):
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.By, Location = this.Span() };
                case 'b' when this.PeekString("ool") && !IsIdentifierChar(this.PeekChar(3)):
                    this.ReadChar(2);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Boolean, Location = this.Span() };
                case 'b' when this.PeekString("inary") && !IsIdentifierChar(this.PeekChar(5)):
                    this.ReadChar(4);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Binary, Location = this.Span() };
                case 'b' when this.PeekString("roadcast") && !IsIdentifierChar(this.PeekChar(8)):
                    this.ReadChar(7);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Broadcast, Location = this.Span() };
                // Here the terminator test comes before PeekString, with the same result. "const"
                // and "constrain" share a prefix: for "constrain", PeekChar(4) is 'r', an
                // identifier character, so the Const case fails and the Constrain case below
                // matches.
                case 'c' when !IsIdentifierChar(this.PeekChar(4)) && this.PeekString("atch"):
                    this.ReadChar(3);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Catch, Location = this.Span() };
                case 'c' when !IsIdentifierChar(this.PeekChar(4)) && this.PeekString("lock"):
                    this.ReadChar(3);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Clock, Location = this.Span() };
                case 'c' when !IsIdentifierChar(this.PeekChar(4)) && this.PeekString("onst"):
                    this.ReadChar(3);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Const, Location = this.Span() };
                case 'c' when this.PeekString("onstrain") && !IsIdentifierChar(this.PeekChar(8)):
                    this.ReadChar(7);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Constrain, Location = this.Span() };
                // For "double", PeekChar(1) is 'u', so this case fails, the later 'd' cases do not
                // match either, and the word goes to the base lexer.
                case 'd' when this.PeekChar() == 'o' && !IsIdentifierChar(this.PeekChar(1)):
                    this.ReadChar();
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Do, Location = this.Span() };
                case 'd' when this.PeekString("elay") && !IsIdentifierChar(this.PeekChar(4)):
                    this.ReadChar(3);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Delay, Location = this.Span() };
                // Both "datatype" and "struct" produce the Struct token type, so later stages
                // cannot tell them apart by token type.
                case 'd' when this.PeekString("atatype") && !IsIdentifierChar(this.PeekChar(7)):
                    this.ReadChar(6);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Struct, Location = this.Span() };
                case 'e' when this.PeekString("xtend") && !IsIdentifierChar(this.PeekChar(5)):
                    this.ReadChar(4);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Extend, Location = this.Span() };
                case 'e' when this.PeekString("xception") && !IsIdentifierChar(this.PeekChar(8)):
                    this.ReadChar(7);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Exception, Location = this.Span() };
                case 'f' when this.PeekString("unction") && !IsIdentifierChar(this.PeekChar(7)):
                    this.ReadChar(6);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Function, Location = this.Span() };
                case 'h' when this.PeekString("ide") && !IsIdentifierChar(this.PeekChar(3)):
                    this.ReadChar(2);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Hide, Location = this.Span() };
                // "int" is tested after "impatient" and "invariant"; its own terminator check
                // keeps "integer" or "interval" from lexing as Integer.
                case 'i' when !IsIdentifierChar(this.PeekChar(8)) && this.PeekString("mpatient"):
                    this.ReadChar(7);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Impatient, Location = this.Span() };
                case 'i' when !IsIdentifierChar(this.PeekChar(8)) && this.PeekString("nvariant"):
                    this.ReadChar(7);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Invariant, Location = this.Span() };
                case 'i' when this.PeekString("nt") && !IsIdentifierChar(this.PeekChar(2)):
                    this.ReadChar(1);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Integer, Location = this.Span() };
                case 'o' when this.PeekString("ption") && !IsIdentifierChar(this.PeekChar(5)):
                    this.ReadChar(4);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Option, Location = this.Span() };
                case 'p' when !IsIdentifierChar(this.PeekChar(6)) && this.PeekString("atient"):
                    this.ReadChar(5);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Patient, Location = this.Span() };
                case 'p' when !IsIdentifierChar(this.PeekChar(6)) && this.PeekString("rocess"):
                    this.ReadChar(5);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Process, Location = this.Span() };
                // Each 'p' case checks its own terminator, so "par" does not match inside
                // "parallel", where PeekChar(2) is 'a'.
                case 'p' when this.PeekString("ar") && !IsIdentifierChar(this.PeekChar(2)):
                    this.ReadChar(1);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Par, Location = this.Span() };
                case 'p' when this.PeekString("alt") && !IsIdentifierChar(this.PeekChar(3)):
                    this.ReadChar(2);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Palt, Location = this.Span() };
                case 'p' when this.PeekString("roperty") && !IsIdentifierChar(this.PeekChar(7)):
                    this.ReadChar(6);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Property, Location = this.Span() };
                case 'r' when this.PeekString("ate") && !IsIdentifierChar(this.PeekChar(3)):
                    this.ReadChar(2);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Rate, Location = this.Span() };
                case 'r' when this.PeekString("eal") && !IsIdentifierChar(this.PeekChar(3)):
                    this.ReadChar(2);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Real, Location = this.Span() };
                case 'r' when this.PeekString("elabel") && !IsIdentifierChar(this.PeekChar(6)):
                    this.ReadChar(5);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Relabel, Location = this.Span() };
                case 'r' when this.PeekString("estrict") && !IsIdentifierChar(this.PeekChar(7)):
                    this.ReadChar(6);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Restrict, Location = this.Span() };
                case 's' when this.PeekString("top") && !IsIdentifierChar(this.PeekChar(3)):
                    this.ReadChar(2);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Stop, Location = this.Span() };
                case 's' when this.PeekString("truct") && !IsIdentifierChar(this.PeekChar(5)):
                    this.ReadChar(4);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Struct, Location = this.Span() };
                case 't' when this.PeekString("ry") && !IsIdentifierChar(this.PeekChar(2)):
                    this.ReadChar(1);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Try, Location = this.Span() };
                case 't' when this.PeekString("hrow") && !IsIdentifierChar(this.PeekChar(4)):
                    this.ReadChar(3);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Throw, Location = this.Span() };
                case 't' when this.PeekString("ransient") && !IsIdentifierChar(this.PeekChar(8)):
                    this.ReadChar(7);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Transient, Location = this.Span() };
                case 'u' when this.PeekString("rgent") && !IsIdentifierChar(this.PeekChar(5)):
                    this.ReadChar(4);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Urgent, Location = this.Span() };
                // "var" produces the Continuous token type.
                case 'v' when this.PeekString("ar") && !IsIdentifierChar(this.PeekChar(2)):
                    this.ReadChar(1);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.Continuous, Location = this.Span() };
                case 'w' when !IsIdentifierChar(this.PeekChar(3)) && this.PeekString("hen"):
                    this.ReadChar(2);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.When, Location = this.Span() };
                case 'w' when !IsIdentifierChar(this.PeekChar(3)) && this.PeekString("ith"):
                    this.ReadChar(2);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.With, Location = this.Span() };
                case 'w' when this.PeekString("hile") && !IsIdentifierChar(this.PeekChar(4)):
                    this.ReadChar(3);
                    return new PelrifenToken() { PelrifenType = PelrifenTokenType.While, Location = this.Span() };
                // Everything not matched above, including words that only begin like a keyword, is
                // left to the base lexer.
                default:
                    return base.LexNext(c, isPropertyExpression);
            }
        }

        /// <summary>
        /// Re-exposes the base rules under this type so callers can use PelrifenLexer alone.
        /// </summary>
        public new static bool IsIdentifierStartChar(char c)
        {
            return ExpressionLexer.IsIdentifierStartChar(c);
        }

        /// <summary>
        /// Hides the base member of the same name. The unqualified IsIdentifierChar calls in
        /// LexNext resolve to this method, which gives the same answer as
        /// ExpressionLexer.IsIdentifierChar.
        /// </summary>
        public new static bool IsIdentifierChar(char c)
        {
            return ExpressionLexer.IsIdentifierChar(c);
        }

        /// <summary>
        /// Lists the base lexer's reserved words followed by the Pelrifen keywords. Each read
        /// builds a new lazily concatenated sequence. Because the property is static and declared
        /// new, code must name PelrifenLexer.ReservedWords to get the extended list;
        /// ExpressionLexer.ReservedWords still returns the base list alone.
        /// </summary>
        public static new IEnumerable<string> ReservedWords => 
            ExpressionLexer.ReservedWords.Concat(new string[] {
                "alt",
                "abort",
                "action",
                "by",
                "bool",
                "binary",
                "broadcast",
                "catch",
                "clock",
                "const",
                "constrain",
                "do",
                "delay",
                "datatype",
                "extend",
                "exception",
                "function",
                "hide",
                "impatient",
                "invariant",
                "option",
                "patient",
                "process",
                "par",
                "palt",
                "property",
                "rate",
                "real",
                "relabel",
                "restrict",
                "stop",
                "struct",
                "try",
                "throw",
                "transient",
                "urgent",
                "var",
                "when",
                "while",
                "with"
            });

        /// <summary>
        /// Adds no Pelrifen words, so property expressions reserve exactly what the base lexer
        /// reserves for them. It is redeclared so that the name also resolves on this type.
        /// </summary>
        public static new IEnumerable<string> ExtraPropertyReservedWords =>
            ExpressionLexer.ExtraPropertyReservedWords;
    }
}
