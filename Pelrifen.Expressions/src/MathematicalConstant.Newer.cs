/*
 * The two named mathematical constants expressions can refer to: pi and e.
 */
namespace Pelrifen.Expressions;

public enum MathematicalConstant {
    Pi,
    E,
}
