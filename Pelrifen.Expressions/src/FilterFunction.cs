/*
 * Lists aggregate functions, grouped as value, boolean and comparable results. Values count from
 * zero in declaration order.
 */
namespace Pelrifen.Expressions
{
    public enum FilterFunction
    {
        // values
        Min,
        Max,
        Sum,
        Avg,
        Count,
        // boolean
        ForAll,
        Exists,
        // comparable
        ArgMin,
        ArgMax,
        Values
    }
}
