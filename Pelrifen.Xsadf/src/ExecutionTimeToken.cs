using System;
using Pelrifen.Expressions;

namespace Pelrifen.Xsadf
{
    /// <summary>
    /// Class that represents a token of the execution time of a kernel in an xSADF design.
    /// </summary>
    public class ExecutionTimeToken
    {
        /// <summary>
        /// Different token types for the ExecutionTimeLexer class.
        /// </summary>
        public enum TimeTokenType
        {
            Det,
            Nondet,
            Sample,
            Leftbrace,
            Leftbracket,
            Rightbrace,
            Rightbracket,
            Comma,
            Distribution,
            Constant,
            /// <summary>
            /// Never produced by the lexer shown; the parser maps it to a null result.
            /// </summary>
            Error,
            /// <summary>
            /// Returned whenever the cursor is at or past the end, so it may be read again safely.
            /// </summary>
            End,
        }

        /// <summary>
        /// The type of token.
        /// </summary>
        public TimeTokenType Type;

        /// <summary>
        /// In case of a token being a distribution, this stores the distribution
        /// as a <see cref="ProbabilityDistributionSymbol"/>.
        /// </summary>
        public ProbabilityDistributionSymbol Distribution;

        /// <summary>
        /// In case of a constant being found, this parameter saves it as a <see cref="Double"/>.
        /// </summary>
        public double Value;
    }
}
