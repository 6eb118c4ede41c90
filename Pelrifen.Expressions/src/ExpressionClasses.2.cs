/*
 * Flag set recording which kinds of subterm an expression contains. Each member is a separate bit
 * of a 16-bit value, so several can be combined with bitwise OR.
 */
namespace Pelrifen.Expressions
{
    using System;

    [Flags]
    public enum ExpressionClasses
        : short
    {
        /// <summary>
        /// Zero is the empty set, so HasFlag(None) is true for any value.
        /// </summary>
        None = 0,
        ContainsVariable = 1,
        ContainsClockVariable = 2,
        ContainsContinuousVariable = 16,
        ContainsDerivative = 32,
        ContainsNondeterminism = 64,
        ContainsSampling = 128,
        ContainsPropertyOperator = 256,
        ContainsFunctionCall = 512,
        ContainsUserDefinedFunctionCall = 1024,
    }
}
