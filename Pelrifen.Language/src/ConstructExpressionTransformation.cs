/*
 * Rewrites every expression inside a construct with a function supplied by the caller, using a
 * syntax transformer subclass. Plain expressions are replaced by the function's result,
 * assignments are rebuilt from their transformed sides, and properties are rejected. DoTransform
 * on the base transformer drives the walk and calls these overrides.
 */
using System;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
  internal static class ConstructExpressionTransformation
  {
    // Transforms all expressions of a construct and return the transformed construct.
    public static Construct TransformExpressions(Construct element, Func<Expression, Expression> transformExpression)
    {
      ConstructExpressionTransformer constructExpressionTransformer = new ConstructExpressionTransformer(transformExpression);
      return constructExpressionTransformer.TransformExpressions(element);
    }

    // Construct expression transformer.
    private sealed class ConstructExpressionTransformer : SyntaxTransformer
    {
      // Expression transformation.
      private readonly Func<Expression, Expression> transformExpression;

      // Constructs a construct expression transformer.
      public ConstructExpressionTransformer(Func<Expression, Expression> transformExpression)
      {
        if (transformExpression == null)
          throw new ArgumentNullException(nameof(transformExpression));
        this.transformExpression = transformExpression;
      }

      // Transforms all expressions of specified construct and returns new construct.
      public Construct TransformExpressions(Construct element)
      {
        return DoTransform(element);
      }

      // Transforms assignment.
      protected override Assignment DispatchTransform(Assignment element)
      {
        // Both sides pass through the function, and the left result must still be an LValue or the
        // cast throws InvalidCastException. Index, location and comment are carried over.
        return new Assignment((LValue)transformExpression(element.Left), transformExpression(element.Right), element.Index, element.Location, element.Comment);
      }

      protected override Property DispatchTransform(Property element)
      {
        // Any construct that contains a property makes the whole transformation throw.
        throw new InvalidOperationException();
      }

      protected override Expression DispatchTransform(Expression element)
      {
        return transformExpression(element);
      }
    }
  }
}
