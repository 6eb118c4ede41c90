namespace Pelrifen.Expressions
{
    /// <summary>
    /// The six relational comparisons, stored in a byte.
    /// </summary>
    public enum ComparisonOperator : byte
    {
        LessThan,
        LessThanOrEqual,
        GreaterThan,
        GreaterThanOrEqual,
        Equal,
        NotEqual,
    }
}
