using System;
using System.Globalization;

using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{    
    /// <summary>
    /// A class that creates tokens from a string representation of an execution time of a kernel.
    /// </summary>
    public class ExecutionTimeLexer
    {
        private ExecutionTimeToken current;

        // The input expression, in lower case.
        private readonly string input;

        // The current location, used for error creation.
        private readonly ILocation location;

        // The offset of the current token.
        private int cursor;

        /// <summary>
        /// Gets the current token.
        /// </summary>
        public ExecutionTimeToken Current
        {
            get
            {
                return current;
            }
        }

        /// <summary>
        /// Creates a new instance of the execution time lexer.
        /// </summary>
        /// <param name="input">The string that will be parsed.</param>
        /// <param name="location">The location of this execution time.</param>
        public ExecutionTimeLexer(string input, ILocation location)
        {
            // Keywords and distribution names are matched in lower case, so the input is
            // case-insensitive.
            this.input = input.ToLower();
            this.location = location;
        }

        /// <summary>
        /// Moves to the next token using <seealso cref="LexNext"/>.
        /// </summary>
        public void Next()
        {
            current = LexNext();
        }

        /// <summary>
        /// Lexes the next token.
        /// </summary>
        /// <returns>The next token with the correct type.</returns>
        private ExecutionTimeToken LexNext()
        {
            if (cursor >= input.Length)
            {
                return new ExecutionTimeToken()
                           {
                               Type = ExecutionTimeToken.TimeTokenType.End
                           };
            }

            // Check character value.
            switch (input[cursor])
            {
                case '(':
                    cursor += 1;
                    return new ExecutionTimeToken()
                               {
                                   Type = ExecutionTimeToken.TimeTokenType.Leftbrace
                               };
                case ')':
                    cursor += 1;
                    return new ExecutionTimeToken()
                               {
                                   Type = ExecutionTimeToken.TimeTokenType.Rightbrace
                               };
                case '[':
                    cursor += 1;
                    return new ExecutionTimeToken()
                               {
                                   Type = ExecutionTimeToken.TimeTokenType.Leftbracket
                               };
                case ']':
                    cursor += 1;
                    return new ExecutionTimeToken()
                               {
                                   Type = ExecutionTimeToken.TimeTokenType.Rightbracket
                               };
                case ',':
                    cursor += 1;
                    return new ExecutionTimeToken()
                               {
                                   Type = ExecutionTimeToken.TimeTokenType.Comma
                               };

                case 'n':
                    // The keyword is only compared when six characters remain, so a trailing "n"
                    // goes on to the distribution lookup.
                    if (input.Length >= cursor + 6 && input.Substring(cursor, 6) == "nondet")
                    {
                        cursor += 6;
                        return new ExecutionTimeToken()
                        {
                            Type = ExecutionTimeToken.TimeTokenType.Nondet
                        };
                    }
                    // A non-matching letter falls through to the distribution lookup below, so a
                    // distribution name can start with n, d or s.
                    break;
                case 'd':
                    if (input.Length >= cursor + 3 && input.Substring(cursor, 3) == "det")
                    {
                        cursor += 3;

                        return new ExecutionTimeToken()
                        {
                            Type = ExecutionTimeToken.TimeTokenType.Det
                        };
                    }
                    break;
                case 's':
                    if (input.Length >= cursor + 6 && input.Substring(cursor, 6) == "sample")
                    {
                        cursor += 6;
                        return new ExecutionTimeToken()
                        {
                            Type = ExecutionTimeToken.TimeTokenType.Sample
                        };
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
                    // Only a digit starts a constant; a leading sign or point falls to the
                    // distribution lookup and fails.
                    return LexConstant();
            }
            // Whitespace is skipped by recursion, so each run of spaces adds stack depth.
            if (Char.IsWhiteSpace(input[cursor]))
            {
                // Skip whitespace.
                cursor += 1;
                return LexNext();
            }

            // Check whether it's a distribution.
            ProbabilityDistributionSymbol distribution = LexDistribution();
            if (distribution != null)
            {
                return new ExecutionTimeToken()
                           {
                               Type = ExecutionTimeToken.TimeTokenType.Distribution,
                               Distribution = distribution
                           };
            }

            // Not a valid character.
            throw new ErrorException("", "Invalid character in execution time expression", location);
        }
        
		/// <summary>
		/// Extracts a constant.
		/// </summary>
		/// <returns>The <seealso cref="ExecutionTimeToken"/> corresponding to this string.</returns>
        private ExecutionTimeToken LexConstant()
        {
            var i = 1;
            var value = 0.0;

            NumberStyles numStyle = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent;
            // A fixed culture makes the decimal separator a point whatever the machine's locale
            // is.
            CultureInfo provider = CultureInfo.CreateSpecificCulture("en-GB");

            bool success = false;
            double nr;

            // Part out the double, as long as the string can be converted
            // to a valid double, continue.
            while (!success)
            {
                if (!(Double.TryParse(input.Substring(cursor, i), numStyle, provider, out nr)))
                {
                    success = true;
                }
                else
                {
                    value = nr;
                    i++;
                }

                // End of the input.
                if (input.Length < cursor + i)
                {
                    // At the end of the input i is one past the last parsed length, as after a
                    // failure, so the step back below is right in both cases.
                    success = true;
                }
            }

            // Steps over exactly the characters of the last prefix that parsed.
            cursor += i - 1;

            return new ExecutionTimeToken()
            {
                            Type = ExecutionTimeToken.TimeTokenType.Constant,
                            Value = value
            };
        }

        /// <summary>
        /// Attempts to recognise the input as a distribution.
        /// </summary>
        /// <returns>A <see cref="ProbabilityDistributionSymbol"/> if the string is a probability 
        /// distribution. If this is not the case, <code>null</code> is returned.</returns>
        private ProbabilityDistributionSymbol LexDistribution()
        {
            // The first match in list order wins, so a short name that is a prefix of a longer
            // name would hide it.
            foreach (var symbol in ProbabilityDistributionSymbol.BuiltInDistributions)
            {
                // Check short name.
                if ((symbol.ShortName != null && input.Length >= cursor + symbol.ShortName.Length &&
                     input.Substring(cursor, symbol.ShortName.Length) == symbol.ShortName.ToLower()))
                {
                    cursor += symbol.ShortName.Length;
                    return symbol;
                }

                // Check full name.
                if (symbol.Name != null && input.Length >= cursor + symbol.Name.Length &&
                    input.Substring(cursor, symbol.Name.Length) == symbol.Name.ToLower())
                {
                    cursor += symbol.Name.Length;
                    return symbol;
                }
            }

            return null;
        }
    }
}
