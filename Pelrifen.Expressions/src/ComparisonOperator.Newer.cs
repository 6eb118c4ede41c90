/*
 * Six comparison operators that expressions can use, each stored in one byte.
 */
namespace Pelrifen.Expressions;

public enum ComparisonOperator : byte {
    LessThan,
    LessThanOrEqual,
    GreaterThan,
    GreaterThanOrEqual,
    Equal,
    NotEqual,
}
