/*
 * Contract for objects that return a container built by passing their expressions through a given
 * function.
 */
namespace Pelrifen.Expressions;

public interface IExpressionContainer {
    IExpressionContainer TransformExpressions(Func<Expression, Expression> transformExpression);
}
