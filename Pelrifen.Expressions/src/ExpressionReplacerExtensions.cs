/*
 * Rebuilds an expression through an ExpressionTransformer whose Transform hands each expression it
 * receives to a callback. Replace takes the callback directly. ReplaceAll and ReplaceOne build
 * callbacks that compare each expression with a target by Equals and substitute a replacement.
 */
using System;

namespace Pelrifen.Expressions
{
  public static class ExpressionReplacerExtensions
  {
    private sealed class Replacer : ExpressionTransformer
    {
      public Replacer(Func<Expression, Expression> eReplacement)
      {
        if(eReplacement == null)
          throw new ArgumentNullException("eReplacement");
        replacement = eReplacement;
      }

      public Expression Replace(Expression element)
      {
        return DoTransform(element);
      }

      protected internal override Expression Transform(Expression element)
      {
        return replacement(element);
      }

      private Func<Expression, Expression> replacement;
    }

    public static Expression Replace(this Expression element, Func<Expression, Expression> replacement)
    {
      var replacer = new Replacer(replacement);
      return replacer.Replace(element);
    }

    public static Expression ReplaceAll(this Expression element, Expression expressionToReplace, Expression replacement)
    {
      // The same replacement instance is returned for every match; the Func overload can produce a
      // fresh expression for each match.
      return ReplaceAll(element, expressionToReplace, () => replacement);
    }

    public static Expression ReplaceAll(this Expression element, Expression expressionToReplace, Func<Expression> replacement)
    {
      var replacer = new Replacer(exp =>
      {
        if(!exp.Equals(expressionToReplace))
          return exp;
        return replacement();
      }
      );
      return replacer.Replace(element);
    }

    public static Expression ReplaceOne(this Expression element, Expression expressionToReplace, Expression replacement)
    {
      return ReplaceOne(element, expressionToReplace, () => replacement);
    }

    public static Expression ReplaceOne(this Expression element, Expression expressionToReplace, Func<Expression> replacement)
    {
      var replacer = new Replacer(exp =>
      {
        if(expressionToReplace != null && exp.Equals(expressionToReplace))
        {
          // Clearing the captured target after the first match makes every later comparison fail,
          // so only the first match in the transformer's visiting order is replaced.
          expressionToReplace = null;
          return replacement();
        }
        return exp;
      });
      return replacer.Replace(element);
    }
  }
}
