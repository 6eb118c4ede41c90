namespace Pelrifen.Expressions
{
    using System;

    /// <summary>
    /// Implemented by elements that hold expressions and can be rebuilt with changed ones.
    /// </summary>
    public interface IExpressionContainer
    {
        /// <summary>
        ///   Returns a new container that contains transformed expressions of this container.
        /// </summary>
        /// <param name="transformExpression"></param>
        IExpressionContainer TransformExpressions(Func<Expression, Expression> transformExpression);
    }
}
