/*
 * Operators that formulas can use: comparisons, boolean connectives, arithmetic, max and min,
 * square root, and the named sampling and distribution operators.
 */
namespace Pelrifen.Exploration.Formulas
{
    public enum Operator : byte
    {
        Eq,
        Neq,
        Lt,
        Lte,
        Gt,
        Gte,
        And,
        Or,
        Not,
        Add,
        Sub,
        Mul,
        Div,
        Der,
        Max,
        Min,
        Sqrt,
        SampleExp,
        SampleUni,
        DistNormal
    }
}
