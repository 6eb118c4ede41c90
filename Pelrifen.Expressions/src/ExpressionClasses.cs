/*
 * Bit flags, stored in a short, that record which kinds of sub-expression an expression contains.
 * Flags combine with bitwise OR. Each member after None is its own bit, from 1 up to 512, and the
 * later members are aliases for those bits.
 */
namespace Pelrifen.Expressions;

[Flags]
public enum ExpressionClasses : short {
    None = 0,
    ContainsConstant = 1 << 0,
    ContainsVariable = 1 << 1,
    ContainsClockVariable = 1 << 2,
    ContainsContinuousVariable = 1 << 3,
    ContainsDerivative = 1 << 4,
    ContainsNondeterminism = 1 << 5,
    ContainsSampling = 1 << 6,
    ContainsPropertyOperator = 1 << 7,
    ContainsFunctionCall = 1 << 8,
    ContainsUserDefinedFunctionCall = 1 << 9,

    // Other spellings that callers use.
    Derivative = ContainsDerivative,
    Nondeterministic = ContainsNondeterminism,
    NonDeterministic = ContainsNondeterminism,
    Sampling = ContainsSampling,
    Sample = ContainsSampling,
    Sampled = ContainsSampling,
    Distribution = ContainsSampling,
    Clock = ContainsClockVariable,
    Clocks = ContainsClockVariable,
    Clocked = ContainsClockVariable,
    VariableClock = ContainsClockVariable,
    Continuous = ContainsContinuousVariable,
    /// <summary>
    /// The only alias with two bits set: clock plus continuous, 4 | 8 = 12.
    /// </summary>
    ClocksAndContinuousVariables = ContainsClockVariable | ContainsContinuousVariable,
    State = ContainsVariable,
    /// <summary>
    /// Branch is one more name for the sampling bit, alongside Sampling, Sample, Sampled and
    /// Distribution.
    /// </summary>
    Branch = ContainsSampling,
}
