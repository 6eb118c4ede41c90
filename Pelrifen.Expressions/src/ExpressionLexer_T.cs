/*
 * Turns an expression string into tokens one at a time: the caller calls Next and then reads
 * Current. Each call records where the token starts, consumes one character and dispatches on it
 * to build a token, then skips the whitespace after it. All helpers share the scanning state. pos
 * indexes the next unread character, currentLine and currentColumn give its 1-based position, and
 * startLine and startColumn mark where the token began so Span can build an ILocation through the
 * supplied callback. Problems go to the error handler and produce Error tokens rather than
 * exceptions, so lexing can continue. A flag passed to each Next call switches on extra operator
 * and keyword tokens for property expressions.
 */
using Pelrifen.Modularity;
using System;
using System.Globalization;
using System.Text;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Generic so callers choose their own token type; every token is built with an object
    /// initializer that sets Type and, where known, Location, Text, Numerator and Denominator.
    /// </summary>
    public class ExpressionLexer<T> where T : Token, new()
    {
        private readonly string input;
        /// <summary>
        /// Receives lexing errors; each reported problem also yields an Error token so the caller
        /// can keep calling Next.
        /// </summary>
        private readonly ComponentErrorHandler reportError;
        /// <summary>
        /// Converts the internal line/column Span into the ILocation stored on tokens and passed to
        /// reportError.
        /// </summary>
        private readonly Func<Span, ILocation> getLocation;
        /// <summary>
        /// Index of the next unread character in input; ReadChar stops advancing at input.Length,
        /// so it never goes past it.
        /// </summary>
        private int pos;
        /// <summary>
        /// Last token produced by Next, returned by Current.
        /// </summary>
        private T current;

        /// <summary>
        /// 1-based line and column of pos; every read advances the column and HandleLineBreak
        /// resets it to 1.
        /// </summary>
        private int currentLine = 1;
        private int currentColumn = 1;
        /// <summary>
        /// Position of the first character of the token being lexed, set in LexNext(bool) and used
        /// as the start of Span and PointSpan.
        /// </summary>
        private int startLine = 1;
        private int startColumn = 1;

        public ExpressionLexer(string input, Func<Span, ILocation> getLocation, ComponentErrorHandler reportError)
        {
            if (input is null)
                throw new ArgumentNullException(nameof(input));
            if (getLocation is null)
                throw new ArgumentNullException(nameof(getLocation));
            if (reportError is null)
                throw new ArgumentNullException(nameof(reportError));

            this.input = input;
            this.getLocation = getLocation;
            this.reportError = reportError;
            // Until the first Next call, Current is a BOF placeholder with no location.
            this.current = new T { Type = TokenType.BOF };
            // Leading whitespace is skipped here so the first token starts on a non-blank
            // character; LexNext keeps this true by skipping whitespace after every token.
            SkipWhitespace();
        }

        /// <summary>
        /// The flag applies to this one token only, so the parser decides per call whether
        /// property-only tokens such as "[]", "&lt;&gt;" or the lone letters A, E, R, U and W are
        /// recognized.
        /// </summary>
        public void Next(bool isPropertyExpression = false)
        {
            current = LexNext(isPropertyExpression);
        }

        /// <summary>
        /// Each token starts where the previous token's trailing whitespace ended. The
        /// comment-skipping helpers call back into this overload, so the token after a comment gets
        /// its own start position.
        /// </summary>
        protected T LexNext(bool isPropertyExpression)
        {
            startLine = currentLine;
            startColumn = currentColumn;
            T token = LexNext(ReadChar(), isPropertyExpression);
            SkipWhitespace();
            return token;
        }

        public T Current
        {
            get { return current; }
        }

        /// <summary>
        /// Dispatches on the first character, which has already been consumed. ReadChar(n) consumes
        /// n+1 characters. For "any", the 'a' is already read, PeekString("ny") and PeekChar(2)
        /// look past it, and ReadChar(1) then consumes "ny". A keyword matches only when the
        /// character after it is not an identifier character; otherwise the case breaks and the
        /// word falls through to the identifier path at the end. The method is virtual, so a
        /// derived lexer can add tokens and defer to it.
        /// </summary>
        protected virtual T LexNext(char c, bool isPropertyExpression)
        {
            switch (c)
            {
                case '{': return new T { Type = TokenType.LeftCurly, Location = Span() };
                case '}': return new T { Type = TokenType.RightCurly, Location = Span() };
                case '[':
                    // In property mode, "[]" with nothing between the brackets is one Always
                    // token; "[ ]" still yields LeftBracket and then RightBracket.
                    if (isPropertyExpression && PeekChar() == ']')
                    {
                        ReadChar();
                        return new T { Type = TokenType.Always, Location = Span() };
                    }
                    else
                    {
                        return new T { Type = TokenType.LeftBracket, Location = Span() };
                    }
                case ']': return new T { Type = TokenType.RightBracket, Location = Span() };
                case '(': 
                    // "(int)" becomes an IntegerCast only when written without spaces; ReadChar(3)
                    // consumes the four characters "int)" after the '('.
                    if (PeekString("int)"))
                    {
                        ReadChar(3);
                        return new T { Type = TokenType.IntegerCast, Location = Span() };
                    }
                    return new T { Type = TokenType.LeftBrace, Location = Span() };
                case ')': return new T { Type = TokenType.RightBrace, Location = Span() };
                case '.': return new T { Type = TokenType.Dot, Location = Span() };
                case ',': return new T { Type = TokenType.Comma, Location = Span() };
                case ':': return new T { Type = TokenType.Colon, Location = Span() };
                case '?': return new T { Type = TokenType.Question, Location = Span() };
                case '|':
                    if (PeekChar() == '|')
                    {
                        ReadChar();
                        return new T { Type = TokenType.Or, Location = Span() };
                    }
                    // A lone '|' is an error, and the same holds for a lone '&' or '=' below: the
                    // Error token carries no Location, and the following character is left unread
                    // for the next call.
                    reportError(string.Empty, "Expected \"||\".", Severity.Error, Span());
                    return new T { Type = TokenType.Error };
                case '&':
                    if (PeekChar() == '&')
                    {
                        ReadChar();
                        return new T { Type = TokenType.And, Location = Span() };
                    }
                    reportError(string.Empty, "Expected \"&&\".", Severity.Error, Span());
                    return new T { Type = TokenType.Error };
                case '=':
                    if (PeekChar() == '=')
                    {
                        ReadChar();
                        return new T { Type = TokenType.Equal, Location = Span() };
                    }
                    if (PeekChar() == '>')
                    {
                        ReadChar();
                        return new T { Type = TokenType.Implies, Location = Span() };
                    }
                    reportError(string.Empty, "Expected \"==\" or \"=>\".", Severity.Error, Span());
                    return new T { Type = TokenType.Error };
                case '>':
                    if (PeekChar() == '=')
                    {
                        ReadChar();
                        return new T { Type = TokenType.GreaterOrEqual, Location = Span() };
                    }
                    return new T { Type = TokenType.Greater, Location = Span() };
                case '<':
                    if (PeekChar() == '=')
                    {
                        ReadChar();
                        return new T { Type = TokenType.LessOrEqual, Location = Span() };
                    }
                    // "<>" is Eventually only in property mode; otherwise it lexes as Less
                    // followed by Greater.
                    if (isPropertyExpression && PeekChar() == '>')
                    {
                        ReadChar();
                        return new T { Type = TokenType.Eventually, Location = Span() };
                    }
                    return new T { Type = TokenType.Less, Location = Span() };
                case '+': return new T { Type = TokenType.Plus, Location = Span() };
                case '-': return new T { Type = TokenType.Minus, Location = Span() };
                case '*': return new T { Type = TokenType.Multiply, Location = Span() };
                // Comments produce no token of their own. The skip helpers consume the comment and
                // return the next real token, or EOF or Error at the end of input.
                case '/':
                    c = PeekChar();
                    if (c == '*')
                    {
                        ReadChar();
                        return SkipMultilineComment(isPropertyExpression);
                    }
                    else if (c == '/')
                    {
                        ReadChar();
                        return SkipSingleLineComment(isPropertyExpression);
                    }
                    else
                        return new T { Type = TokenType.Divide, Location = Span() };
                case '%': return new T { Type = TokenType.Modulo, Location = Span() };
                case '!':
                    if (PeekChar() == '=')
                    {
                        ReadChar();
                        return new T { Type = TokenType.NotEqual, Location = Span() };
                    }
                    return new T { Type = TokenType.Not, Location = Span() };
                // PeekChar and ReadChar return '\0' at the end of input, so a literal NUL
                // character in the input also ends lexing. At the real end nothing was consumed
                // and currentColumn still equals startColumn, so PointSpan gives a one-column
                // location where Span would end before its start.
                case '\0': return new T { Type = TokenType.EOF, Location = PointSpan() };
                case 'a':
                    if (PeekString("ny") && !IsIdentifierChar(PeekChar(2)))
                    {
                        ReadChar(1);
                        return new T { Type = TokenType.Nondeterministic, Location = Span() };
                    }
                    if (PeekString("rray") && !IsIdentifierChar(PeekChar(4)))
                    {
                        ReadChar(3);
                        return new T { Type = TokenType.Array, Location = Span() };
                    }
                    break;
                case 'd':
                    if (PeekString("er") && !IsIdentifierChar(PeekChar(2)))
                    {
                        ReadChar(1);
                        return new T { Type = TokenType.Derivative, Location = Span() };
                    }
                    // Property-only keywords are tried after the always-available ones that share
                    // their first letter.
                    if (isPropertyExpression && PeekString("eadlock") && !IsIdentifierChar(PeekChar(7)))
                    {
                        ReadChar(6);
                        return new T { Type = TokenType.Deadlock, Location = Span() };
                    }
                    break;
                case 'f':
                    if (PeekString("alse") && !IsIdentifierChar(PeekChar(4)))
                    {
                        ReadChar(3);
                        return new T { Type = TokenType.False, Location = Span() };
                    }
                    if (isPropertyExpression && PeekString("ilter") && !IsIdentifierChar(PeekChar(5)))
                    {
                        ReadChar(4);
                        return new T { Type = TokenType.Filter, Location = Span() };
                    }
                    break;
                case 'i':
                    if (PeekChar() == 'f' && !IsIdentifierChar(PeekChar(1)))
                    {
                        ReadChar();
                        return new T { Type = TokenType.If, Location = Span() };
                    }
                    if (isPropertyExpression && PeekString("nitial") && !IsIdentifierChar(PeekChar(6)))
                    {
                        ReadChar(5);
                        return new T { Type = TokenType.Initial, Location = Span() };
                    }
                    break;
                case 'e':
                    if (PeekString("lse") && !IsIdentifierChar(PeekChar(3)))
                    {
                        ReadChar(2);
                        return new T { Type = TokenType.Else, Location = Span() };
                    }
                    break;
                case 'n':
                    // "none" and "null" both lex as EmptyOption; one PeekChar(3) check serves both
                    // because the two words have the same length.
                    if ((PeekString("one") || PeekString("ull")) && !IsIdentifierChar(PeekChar(3)))
                    {
                        ReadChar(2);
                        return new T { Type = TokenType.EmptyOption, Location = Span() };
                    }
                    break;
                case 's':
                    if (PeekString("ome") && !IsIdentifierChar(PeekChar(3)))
                    {
                        ReadChar(2);
                        return new T { Type = TokenType.OptionValue, Location = Span() };
                    }
                    break;
                case 't':
                    // "timelock" is checked first; then a single PeekChar(3) check covers both
                    // "then" and "true", which have the same length.
                    if (isPropertyExpression && PeekString("imelock") && !IsIdentifierChar(PeekChar(7)))
                    {
                        ReadChar(6);
                        return new T { Type = TokenType.Timelock, Location = Span() };
                    }
                    if (!IsIdentifierChar(PeekChar(3)))
                    {
                        if (PeekString("hen"))
                        {
                            ReadChar(2);
                            return new T { Type = TokenType.Then, Location = Span() };
                        }
                        if (PeekString("rue"))
                        {
                            ReadChar(2);
                            return new T { Type = TokenType.True, Location = Span() };
                        }
                    }
                    break;
                // These single capital letters are operators only in property mode and only when
                // they stand alone; otherwise they fall through to the identifier path.
                case 'A':
                    if (isPropertyExpression && !IsIdentifierChar(PeekChar()))
                        return new T { Type = TokenType.ForAll, Location = Span() };
                    break;
                case 'E':
                    if (isPropertyExpression && !IsIdentifierChar(PeekChar()))
                        return new T { Type = TokenType.Exists, Location = Span() };
                    break;
                case 'P':
                    // "Pmax" and "Pmin" are recognized only in property mode; the shared
                    // PeekChar(3) check works because both suffixes have three letters.
                    if (isPropertyExpression  && !IsIdentifierChar(PeekChar(3)))
                    {
                        if (PeekString("max"))
                        {
                            ReadChar(2);
                            return new T { Type = TokenType.ProbabilityMax, Location = Span() };
                        }
                        
                        if (PeekString("min"))
                        {
                            ReadChar(2);
                            return new T { Type = TokenType.ProbabilityMin, Location = Span() };
                        }
                    }
                    break;
                case 'R':
                    if (isPropertyExpression && !IsIdentifierChar(PeekChar()))
                        return new T { Type = TokenType.Release, Location = Span() };
                    break;
                case 'S':
                    char afterS = PeekChar();
                    if (isPropertyExpression)
                    {
                        // A lone 'S', or 'S' followed by a single 'T' or 'X' that ends the word,
                        // yields StepAccumulation and consumes only the 'S'. The 'T' or 'X' is
                        // lexed on the next call, where its own case accepts it, so in property
                        // mode "SX" gives StepAccumulation then ExitAccumulation. Any other longer
                        // word is tried as "Smax" or "Smin" and otherwise falls through to the
                        // identifier path.
                        if (IsIdentifierChar(afterS) && (afterS != 'T' && afterS != 'X' || IsIdentifierChar(PeekChar(1))))
                        {
                            if (!IsIdentifierChar(PeekChar(3)))
                            {
                                if (PeekString("max"))
                                {
                                    ReadChar(2);
                                    return new T { Type = TokenType.SteadyStateMax, Location = Span() };
                                }
                                
                                if (PeekString("min"))
                                {
                                    ReadChar(2);
                                    return new T { Type = TokenType.SteadyStateMin, Location = Span() };
                                }
                            }
                        }
                        else
                            return new T { Type = TokenType.StepAccumulation, Location = Span() };
                    }
                    break;
                case 'T':
                    char afterT = PeekChar();
                    // 'T' is TimeAccumulation when it stands alone or is followed by exactly one
                    // 'S' or 'X' that ends the word, as in "TS"; only the 'T' is consumed.
                    if (isPropertyExpression && (!IsIdentifierChar(afterT) || (afterT == 'S' || afterT == 'X') && !IsIdentifierChar(PeekChar(1))))
                        return new T { Type = TokenType.TimeAccumulation, Location = Span() };
                    break;
                case 'U':
                    if (isPropertyExpression && !IsIdentifierChar(PeekChar()))
                        return new T { Type = TokenType.Until, Location = Span() };
                    break;
                case 'W':
                    if (isPropertyExpression && !IsIdentifierChar(PeekChar()))
                        return new T { Type = TokenType.WeakUntil, Location = Span() };
                    break;
                case 'X':
                    char afterX = PeekChar();
                    if (isPropertyExpression)
                    {
                        // Mirrors the 'S' case: "Xmax" and "Xmin" give ExpectedMax and
                        // ExpectedMin, while a lone 'X', or 'X' followed by one 'S' or 'T' ending
                        // the word, gives ExitAccumulation with only the 'X' consumed.
                        if (IsIdentifierChar(afterX) && (afterX != 'S' && afterX != 'T' || IsIdentifierChar(PeekChar(1))))
                        {
                            if (!IsIdentifierChar(PeekChar(3)))
                            {
                                if (PeekString("max"))
                                {
                                    ReadChar(2);
                                    return new T { Type = TokenType.ExpectedMax, Location = Span() };
                                }
                                
                                if (PeekString("min"))
                                {
                                    ReadChar(2);
                                    return new T { Type = TokenType.ExpectedMin, Location = Span() };
                                }
                            }
                        }
                        else
                            return new T { Type = TokenType.ExitAccumulation, Location = Span() };
                    }
                    break;
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    // A number must start with a digit, so a leading '-' is a separate Minus token
                    // and ".5" lexes as Dot followed by a number.
                    return ReadNumber(c);
                case '"': return ReadString();
            }

            // Anything not claimed above, including words that only begin like a keyword, becomes
            // an identifier if its first character qualifies.
            if (ExpressionLexer.IsIdentifierStartChar(c))
                return ReadIdentifier(c);

            // The invalid character has already been consumed, so the next call resumes after it.
            reportError(string.Empty, "Invalid character.", Severity.Error, Span());
            return new T { Type = TokenType.Error };
        }

        /// <summary>
        /// Builds an exact fraction rather than a floating-point value. Every digit, before or
        /// after the decimal point, goes into integer, and fractionDenom gains a factor of 10 for
        /// each fractional digit. For "12.5" the loop ends with integer 125 and fractionDenom 10,
        /// and Finish then applies any exponent.
        /// </summary>
        private T ReadNumber(char c)
        {
            long integer = c - '0';
            long fractionDenom = 1;
            long exponent = 0;
            bool exponentSign = false;
            bool afterDecimalPoint = false;
            bool overflow = false;

            // Integer or decimal number
            while (true)
            {
                c = PeekChar();
                switch (c)
                {
                    case 'e':
                    case 'E':
                        ReadChar();
                        goto Exponent;
                    case '.':
                        // A second dot signals a range such as "1..5": the number stops before it,
                        // and both dots are left for later tokens.
                        if (PeekChar(1) == '.')
                            goto Finish; // Range operator
                        ReadChar();
                        // A dot with no digit after it is reported, but lexing goes on, so "3."
                        // still yields a NumericValue of 3/1 along with the error.
                        if (IsDigit09(PeekChar()))
                            afterDecimalPoint = true;
                        else
                            reportError(string.Empty, "Missing digit after \".\" in number.", Severity.Error, Span(0));
                        break;
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        ReadChar();
                        try
                        {
                            // In checked arithmetic an overflow throws before integer is assigned.
                            // The flag is set and the remaining digits are still consumed, and the
                            // error is reported once in Finish with a span over the whole number.
                            integer = checked(integer * 10 + (c - '0'));
                            if (afterDecimalPoint)
                                fractionDenom = checked(fractionDenom * 10);
                        }
                        catch (OverflowException)
                        {
                            overflow = true;
                        }
                        break;
                    default:
                        // An identifier character right after the number is reported at a
                        // one-column span at the current position and is left unread.
                        if (IsIdentifierChar(c))
                        {
                            reportError(string.Empty, "Invalid character in number.", Severity.Error, getLocation(new Span(currentLine, currentColumn, currentLine, currentColumn)));
                            return new T { Type = TokenType.Error };
                        }
                        goto Finish;
                }
            }

        // Reached only after 'e' or 'E' has been consumed. An optional sign is read next; a
        // missing digit is reported, and the exponent then stays 0.
        Exponent:
            c = PeekChar();
            if (c == '+')
            {
                ReadChar();
                c = PeekChar();
            }
            else if (c == '-')
            {
                ReadChar();
                exponentSign = true;
                c = PeekChar();
            }
            if (!IsDigit09(c))
                reportError(string.Empty, "Missing exponent after \"e\"/\"E\" in number.", Severity.Error, Span(0));
            while (true)
            {
                switch (c)
                {
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        ReadChar();
                        exponent = exponent * 10 + (c - '0');
                        break;
                    default:
                        if (IsIdentifierChar(c))
                        {
                            reportError(string.Empty, "Invalid character in number exponent.", Severity.Error, getLocation(new Span(currentLine, currentColumn, currentLine, currentColumn)));
                            return new T { Type = TokenType.Error };
                        }
                        goto Finish;
                }
                c = PeekChar();
            }

        // Applies the exponent to integer/fractionDenom. A negative exponent multiplies the
        // denominator. A positive one first cancels fractional digits by dividing the denominator
        // and only then scales the integer. So "1.5e2" goes from 15/10 to 15/1 and then to 150/1,
        // and "25e-1" ends as 25/10.
        Finish:
            try
            {
                checked
                {
                    if (exponentSign)
                    {
                        while (exponent-- > 0)
                            fractionDenom *= 10;
                    }
                    else
                    {
                        while (exponent-- > 0)
                        {
                            if (fractionDenom > 1)
                                fractionDenom /= 10;
                            else
                                integer *= 10;
                        }
                    }
                }
            }
            catch (OverflowException)
            {
                overflow = true;
            }
            // An overflow in the digit loop or in the exponent step gives the same single error
            // and an Error token without Location.
            if (overflow)
            {
                reportError(string.Empty, "Number is out of range.", Severity.Error, Span());
                return new T { Type = TokenType.Error };
            }

            // The fraction is not reduced: "2.50" gives 250/100.
            return new T { Type = TokenType.NumericValue, Location = Span(), Numerator = integer, Denominator = fractionDenom };
        }

        private bool IsDigit09(char c)
        {
            return '0' <= c && c <= '9';
        }

        protected bool IsIdentifierChar(char c)
        {
            return ExpressionLexer.IsIdentifierChar(c);
        }

        /// <summary>
        /// The first character has already been read and checked by the caller; further characters
        /// are appended while IsIdentifierChar accepts them.
        /// </summary>
        private T ReadIdentifier(char c)
        {
            StringBuilder sb = new StringBuilder(c.ToString());
            while (true)
            {
                c = PeekChar();
                if (!IsIdentifierChar(c))
                    return new T { Type = TokenType.Identifier, Location = Span(), Text = sb.ToString() };
                sb.Append(c);
                ReadChar();
            }
        }

        /// <summary>
        /// Consumes up to and including the line break, with CRLF counted as one, then lexes and
        /// returns the token after the comment. If the input ends first, the EOF token's span runs
        /// from the comment start to the end.
        /// </summary>
        private T SkipSingleLineComment(bool isPropertyExpression)
        {
            char c;
            while (true)
            {
                c = ReadChar();
                if (HandleLineBreak(c))
                {
                    SkipWhitespace();
                    return LexNext(isPropertyExpression);
                }
                if (c == '\0')
                    break;
            }
            return new T { Type = TokenType.EOF, Location = Span() };
        }

        private T SkipMultilineComment(bool isPropertyExpression)
        {
            while (true)
            {
                char c = ReadChar();
                if (HandleLineBreak(c))
                {
                    continue;
                }
                if (c == '*')
                {
                    if (PeekChar() == '/')
                    {
                        ReadChar();
                        SkipWhitespace();
                        return LexNext(isPropertyExpression);
                    }
                }
                else if (c == '\0') // EOF
                    break;
            }
            reportError(string.Empty, "Unexpected end of input in comment.", Severity.Error, Span());
            return new T { Type = TokenType.Error };
        }

        /// <summary>
        /// Reads a double-quoted literal whose opening quote is already consumed, with JSON-style
        /// escapes. Only the first problem is reported, tracked by hadError. Scanning still runs to
        /// the closing quote so the rest of the literal is not lexed as separate tokens, and any
        /// error turns the result into an Error token.
        /// </summary>
        protected T ReadString()
        {
            bool hadError = false;
            T t = default;
            var sb = new StringBuilder();
            while (true)
            {
                char c = ReadChar();
                if (c == '"')
                {
                    t = new T { Type = TokenType.StringValue, Location = Span(), Text = sb.ToString() };
                    break;
                }
                else if (c == '\0')
                {
                    if (!hadError)
                        reportError(string.Empty, "Unexpected end of input in string literal.", Severity.Error, Span());
                    t = new T { Type = TokenType.Error };
                    break;
                }
                else if (c == '\\')
                {
                    c = ReadChar();
                    switch (c)
                    {
                        case '"': case '/': case '\\': sb.Append(c); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            // pos already points past the 'u', so four hex digits must exist at
                            // pos through pos+3. On failure those characters stay in place and are
                            // then read as ordinary characters of the literal.
                            if (pos + 3 >= input.Length || !int.TryParse(input.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            {
                                if (!hadError)
                                    reportError(string.Empty, "Invalid escape sequence in string literal.", Severity.Error, Span(1));
                                hadError = true;
                                break;
                            }
                            sb.Append((char)code);
                            // The four hex digits were parsed with Substring rather than read, so
                            // pos and currentColumn are advanced by hand to keep them in step.
                            pos += 4;
                            currentColumn += 4;
                            break;
                        default:
                            if (!hadError)
                                reportError(string.Empty, "Invalid escape sequence in string literal.", Severity.Error, Span(1));
                            hadError = true;
                            break;
                    }
                }
                else if (HandleLineBreak(c))
                {
                    // Line breaks are tested before char.IsControl, which would also match '\n'
                    // and '\r', so the line counter is still updated when a literal runs across
                    // lines.
                    if (!hadError)
                        reportError(string.Empty, "Line breaks are not allowed in string literals.", Severity.Error, Span(0));
                    hadError = true;
                }
                else if (char.IsControl(c))
                {
                    if (!hadError)
                        reportError(string.Empty, "Control characters are not allowed in string literals.", Severity.Error, Span(0));
                    hadError = true;
                }
                else
                {
                    sb.Append(c);
                }
            }
            // t holds the StringValue token only when no error occurred.
            if (!hadError)
                return t;
            return new T { Type = TokenType.Error };
        }

        /// <summary>
        /// Returns '\0' at or past the end instead of throwing, which is how every scanner here
        /// detects the end of input.
        /// </summary>
        protected char PeekChar()
        {
            if (input.Length <= pos)
                return '\0';
            return input[pos];
        }

        /// <summary>
        /// Looks skip characters beyond the next unread one, so PeekChar(0) equals PeekChar().
        /// </summary>
        protected char PeekChar(int skip)
        {
            if (input.Length <= pos + skip)
                return '\0';
            return input[pos + skip];
        }

        /// <summary>
        /// Compares the text starting at pos, right after the character already consumed; the
        /// length check keeps Substring in range.
        /// </summary>
        protected bool PeekString(string expected)
        {
            return input.Length >= pos + expected.Length && input.Substring(pos, expected.Length) == expected;
        }

        /// <summary>
        /// At the end of input it returns '\0' without moving, so repeated reads there leave pos
        /// and currentColumn unchanged.
        /// </summary>
        protected char ReadChar()
        {
            if (input.Length <= pos)
                return '\0';
            var ch = input[pos];
            pos++;
            currentColumn++;
            return ch;
        }

        /// <summary>
        /// Returns the character skip places ahead and consumes it together with everything before
        /// it, skip+1 characters in all. If that position is past the end, nothing is consumed;
        /// callers use it only after PeekString has confirmed the characters exist.
        /// </summary>
        protected char ReadChar(int skip)
        {
            if (input.Length <= pos + skip)
                return '\0';
            var ch = input[pos + skip];
            pos += skip + 1;
            currentColumn += skip + 1;
            return ch;
        }

        /// <summary>
        /// The column is advanced before HandleLineBreak so that a line break can then reset it to
        /// 1; HandleLineBreak also swallows the '\n' of a CRLF pair.
        /// </summary>
        protected void SkipWhitespace()
        {
            char c;
            while (pos < input.Length && char.IsWhiteSpace(c = input[pos]))
            {
                pos++;
                currentColumn++;
                HandleLineBreak(c);
            }
        }

        private bool HandleLineBreak(char c)
        {
            if (IsLineBreak(c))
            {
                if (c == '\r' && PeekChar() == '\n')
                    ReadChar();
                currentLine++;
                currentColumn = 1;
                return true;
            }
            return false;
        }

        protected bool IsLineBreak(char c)
        {
            // Accepts LF, VT, FF, CR, NEL and the Unicode line and paragraph separators.
            return c == '\n' || c == '\x000B' || c == '\x000C' || c == '\r' || c == '\x0085' || c == '\x2028' || c == '\x2029';
        }

        /// <summary>
        /// Ends at currentColumn rather than one column before it, so a location is still valid
        /// when nothing was consumed.
        /// </summary>
        protected ILocation PointSpan()
        {
            return getLocation(new Span(startLine, startColumn, currentLine, currentColumn));
        }

        /// <summary>
        /// Covers the token start through the last consumed character. For "==" starting at column
        /// 5, the two reads leave currentColumn at 7, giving columns 5 to 6.
        /// </summary>
        protected ILocation Span()
        {
            return getLocation(new Span(startLine, startColumn, currentLine, currentColumn - 1));
        }

        /// <summary>
        /// Builds a span on the current line that ends at the last consumed character and reaches
        /// includePreviousCount characters further back, clamped to column 1. With 0 it marks only
        /// the last character, as for a bad '.'. With 1 it marks a backslash and its escape letter,
        /// for example columns 10 to 11 when currentColumn is 12.
        /// </summary>
        protected ILocation Span(int includePreviousCount)
        {
            return getLocation(new Span(currentLine, Math.Max(1, currentColumn - includePreviousCount - 1), currentLine, currentColumn - 1));
        }
    }
}
