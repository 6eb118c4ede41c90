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

        // Other spellings used by callers; each names the same value as the member above it.
        Less = LessThan,
        LessOrEqual = LessThanOrEqual,
        LessEqual = LessThanOrEqual,
        Greater = GreaterThan,
        GreaterOrEqual = GreaterThanOrEqual,
        GreaterEqual = GreaterThanOrEqual,
        Unequal = NotEqual,
    }
}
