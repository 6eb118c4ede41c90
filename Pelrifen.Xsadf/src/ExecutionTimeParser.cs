using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    /// <summary>
    /// Exception that is thrown when parsing fails.
    /// </summary>
    internal class ParsingFailedException : Exception
    {
        private readonly ILocation location;

        /// <summary>
        /// Creates a new instance of the exception.
        /// </summary>
        public ParsingFailedException()
            : base(String.Empty)
        {
        }

        /// <summary>
        /// Creates a new instance of the exception with the specified location.
        /// </summary>
        /// <param name="location">The location to use.</param>
        public ParsingFailedException(ILocation location)
            : this("Parsing failed.", location)
        {
        }

        /// <summary>
        /// Creates a new instance of the exception with the specified message and location.
        /// </summary>
        /// <param name="message">The message to use.</param>
        /// <param name="location">The location to use.</param>
        public ParsingFailedException(string message, ILocation location) : base(message)
        {
            this.location = location;
        }

        public ILocation Location
        {
            get { return location; }
        }
    }
    
    /// <summary>
    /// A recursive-descent parser for execution time expressions.
    /// </summary>
    public class ExecutionTimeParser
    {
        /// <summary>
        /// Static, so concurrent Parse calls share and overwrite one location.
        /// </summary>
        private static ILocation location;

        /// <summary>
        /// Parses a string into an execution time expression.
        /// </summary>
        /// <param name="time">The input string.</param>
        /// <param name="loc">The input location.</param>
        /// <returns>An expression corresponding to the input string if one was created,
        /// <code>null</code> otherwise.</returns>
        public static Expression Parse(string time, ILocation loc)
        {
            location = loc;
            // Create the lexer.
            var lexer = new ExecutionTimeLexer(time, location);

            Expression executiontime;
            try
            {
                // Create the tree.
                executiontime = DoParse(lexer);
            }
            catch (ParsingFailedException e)
            {
                if (!String.IsNullOrEmpty(e.Message))
                {
                    // ParsingFailedException and ConsistencyException both become ErrorException,
                    // so callers catch one type; a missing location falls back to the input's.
                    throw new ErrorException("", e.Message, e.Location ?? location);
                }

                throw new ErrorException("", String.Empty, e.Location ?? location);
            }
            catch (ConsistencyException e)
            {
                throw new ErrorException("", e.Message, e.Location ?? location);
            }

            // Look for the end of the expression.
            lexer.Next();
            // A null tree comes from an Error token, which the lexer shown never produces.
            if (lexer.Current.Type != ExecutionTimeToken.TimeTokenType.End || executiontime == null)
            {
                return null;
            }

            return executiontime;
        }

        // Recursively descent.
        private static Expression DoParse(ExecutionTimeLexer lexer)
        {
            lexer.Next();
            switch (lexer.Current.Type)
            {
                case ExecutionTimeToken.TimeTokenType.Det:
                    {
                        ParseLeftBrace(lexer);
                        Expression result = ParseConstant(lexer);
                        ParseRightBrace(lexer);
                        return result;
                    }
                case ExecutionTimeToken.TimeTokenType.Nondet:
                    {
                        ParseLeftBrace(lexer);
                        Expression result = ParseBorder(lexer);
                        ParseRightBrace(lexer);
                        return result;
                    }
                // A leading brace allows nesting such as "(det(3))", closed by a matching right
                // brace.
                case ExecutionTimeToken.TimeTokenType.Leftbrace:
                    {
                        Expression result = DoParse(lexer);
                        ParseRightBrace(lexer);
                        return result;
                    }
                case ExecutionTimeToken.TimeTokenType.Sample:
                    {
                        ParseLeftBrace(lexer);
                        Expression result = ParseDistribution(lexer);
                        ParseRightBrace(lexer);
                        return result;
                    }
                case ExecutionTimeToken.TimeTokenType.Constant:
                    {
                        // A bare constant is a fixed time; its token is already current, so no
                        // further Next call is made.
                        return ParseConstantInstantly(lexer);
                    }
                case ExecutionTimeToken.TimeTokenType.Error:
                    return null;
                default:
                    {
                        // Invalid execution time.
                        throw new ParsingFailedException("Invalid Expression.", location);
                    }
            }
        }

        /// <summary>
        /// Parses a double value encapsulated by a probability distribution.
        /// </summary>
        /// <param name="lexer">The lexer that is used to extract tokens from.</param>
        /// <returns>A <see cref="NumericValue"/> corresponding to the lexed doublevalue.</returns>
        private static Expression ParseConstant(ExecutionTimeLexer lexer)
        {
            lexer.Next();

            // Check whether token is constant.
            if (lexer.Current.Type != ExecutionTimeToken.TimeTokenType.Constant)
            {
                throw new ParsingFailedException("Illegal constant value as a parameter.", location);
            }

            // A whole lexed double becomes exact; any other stays that double value, not the
            // decimal text.
            return new NumericValue(ToRational(lexer.Current.Value), location);
        }

        /// <summary>
        /// A whole double becomes an exact rational, as clock constraints need; any other stays
        /// non-precise.
        /// </summary>
        internal static Rational ToRational(double value)
        {
            return (long)value == value ? new Rational((long)value) : new Rational(value);
        }

        /// <summary>
        /// Parses a constant value without (requested) probability distribution.
        /// </summary>
        /// <param name="lexer">The lexer that is used to extract tokens from.</param>
        /// <returns>A <see cref="NumericValue"/> corresponding to the lexed doublevalue.</returns>
        private static Expression ParseConstantInstantly(ExecutionTimeLexer lexer)
        {
            // Check whether token is constant.
            if (lexer.Current.Type != ExecutionTimeToken.TimeTokenType.Constant)
            {
                throw new ParsingFailedException("Illegal constant value as a parameter.", location);
            }

            return new NumericValue(ToRational(lexer.Current.Value), location);
        }

        /// <summary>
        /// Parses a left brace.
        /// </summary>
        /// <param name="lexer">The lexer that is used to extract tokens from.</param>
        private static void ParseLeftBrace(ExecutionTimeLexer lexer)
        {
            lexer.Next();
            // The brace is missing.
            if (lexer.Current.Type != ExecutionTimeToken.TimeTokenType.Leftbrace)
            {
                throw new ParsingFailedException("Left brace is missing.", location);
            }
        }

        /// <summary>
        /// Parses a right brace.
        /// </summary>
        /// <param name="lexer">The lexer that is used to extract tokens from.</param>
        private static void ParseRightBrace(ExecutionTimeLexer lexer)
        {
            lexer.Next();
            // The brace is missing.
            if (lexer.Current.Type != ExecutionTimeToken.TimeTokenType.Rightbrace)
            {
                throw new ParsingFailedException("Right brace is missing.", location);
            }
        }

        /// <summary>
        /// Parses a probability distribution.
        /// </summary>
        /// <param name="lexer">The lexer that is used to extract tokens from.</param>
        /// <returns><see cref="SamplingExpression"/> that corresponds with teh lexed
        /// sampling expression.</returns>
        private static Expression ParseDistribution(ExecutionTimeLexer lexer)
        {
            // Parse the distribution into a SamplingExpression.
            lexer.Next();
            if (lexer.Current.Type != ExecutionTimeToken.TimeTokenType.Distribution)
            {
                throw new ParsingFailedException("Sampling can only be done on distributions.", location);
            }

            // Parse the parameters.
            var distribution = lexer.Current.Distribution;

            ParseLeftBrace(lexer);

            // All expressions need to be a static one.
            var parameters = distribution.Parameters.Length;
            var expressions = new Expression[parameters];
            var first = true;
            // One constant per distribution parameter, comma-separated; a count that differs from
            // the distribution's parameters fails with a missing comma or brace.
            for (int i = 0; i < parameters; i++)
            {
                if (!first)
                {
                    ParseComma(lexer);
                }
                expressions[i] = ParseConstant(lexer);

                first = false;
            }

            ParseRightBrace(lexer);

            return new SamplingExpression(distribution, expressions, location);
        }

        /// <summary>
        /// Parses expression with nondeministic values.
        /// </summary>
        /// <param name="lexer">The lexer that is used to extract tokens from.</param>
        /// <returns>A <see cref="ExecutionTimeToken"/> that can be evaluated in a nondeministic way.</returns>
        private static Expression ParseBorder(ExecutionTimeLexer lexer)
        {
            var closedleft = ParseLeftBracket(lexer);

            var left = ParseConstant(lexer);
            
            ParseComma(lexer);
            
            var right = ParseConstant(lexer);

            var closeright = ParseRightBracket(lexer);

            // A fresh real variable x constrained by the two bounds; the result picks any x in
            // that interval.
            var variable = new VariableReference(new VariableSymbol("x", RealType.Instance, false, location, null), location);
            Expression leftterm;
            // "]" on the left means open, following the reversed-bracket convention:
            // "nondet(]1,2])" gives 1 < x <= 2.
            if (!closedleft)
            {
                leftterm = new GreaterThan(variable, left, location);
            }
            else
            {
                leftterm = new GreaterThanOrEqual(variable, left, location);
            }

            Expression rightterm;
            if (!closeright)
            {
                rightterm = new LessThan(variable, right, location);
            }
            else
            {
                rightterm = new LessThanOrEqual(variable, right, location);
            }

            return new Nondeterministic(variable, new BooleanAnd(leftterm, rightterm, location), location);

        }

        /// <summary>
        /// Parses a left bracket.
        /// </summary>
        /// <param name="lexer">The lexer that is used to extract tokens from.</param>
        /// <returns><code>true</code> if the bracket is closed, <code>false</code> otherwise.</returns>
        private static bool ParseLeftBracket(ExecutionTimeLexer lexer)
        {
            lexer.Next();
            switch (lexer.Current.Type)
            {
                // "[" closes the left bound and "]" opens it.
                case ExecutionTimeToken.TimeTokenType.Leftbracket:
                    return true;
                case ExecutionTimeToken.TimeTokenType.Rightbracket:
                    return false;
                default:
                    // Not proper border.
                    throw new ParsingFailedException("Brackets were not set correctly.", location);
            }
        }

        /// <summary>
        /// Parses a right bracket.
        /// </summary>
        /// <param name="lexer">The lexer that is used to extract tokens from.</param>
        /// <returns><code>true</code> if the bracket is closed, <code>false</code> otherwise.</returns>
        private static bool ParseRightBracket(ExecutionTimeLexer lexer)
        {
            lexer.Next();
            switch (lexer.Current.Type)
            {
                // Mirrored on the right: "]" closes the bound, "[" opens it, so "[1,2[" is 1 <= x
                // < 2.
                case ExecutionTimeToken.TimeTokenType.Leftbracket:
                    return false;
                case ExecutionTimeToken.TimeTokenType.Rightbracket:
                    return true;
                default:
                    // Not proper border.
                    throw new ParsingFailedException("Brackets were not set correctly.", location);
            }
        }

        /// <summary>
        /// Parses a comma.
        /// </summary>
        /// <param name="lexer">The lexer that is used to extract tokens from.</param>
        private static void ParseComma(ExecutionTimeLexer lexer)
        {
            lexer.Next();			
            if (lexer.Current.Type != ExecutionTimeToken.TimeTokenType.Comma)
            {
                throw new ParsingFailedException("Comma is missing.", location);
            }
        }
    }
}
