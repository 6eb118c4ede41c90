using System.Collections.Generic;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;

namespace Pelrifen.Hybrid {
  /// <summary>
  /// Contains extensions for determining named sampling expressions in an AutomataNetwork.
  /// </summary>
  public static class NamedSamplingExpressionExtensions {

    /// <summary>
    /// Returns the set of names that are bound to sampling expressions in the given automata network.
    /// </summary>
    /// <param name="network">The network to inspect.</param>
    /// <param name="filter">If a non-null filter is provided, only sampling expressions satisfying the filter 
    /// are included in the result.</param>
    /// <returns>The set of relevant names.</returns>
    public static string[] GetSamplingExpressionNames( this AutomataNetwork network, 
                                                       System.Func<ProbabilityDistributionSymbol, bool> filter = null ) {
      // A set, so repeated names appear once; the returned array has no defined order.
      var names = new HashSet<string>();
      // Each handled occurrence is swapped for this zero so the next lookup finds a different
      // first descendant.
      var defaultValue = new NumericValue(0, network.Location);
      foreach ( var expression in network.AllExpressions ) {
        var expr = expression;
        // Named samplings are handled first and replaced, so the pass below never also records
        // them under their distribution's name.
        while ( expr.Descendants.OfType<NamedExpression>().FirstOrDefault() is { } namedExpr ) {
          if ( namedExpr.Expression is SamplingExpression samplingExpr ) {
            if ( filter is null || filter( samplingExpr.Distribution ) )
              names.Add(namedExpr.Name);
            expr = expr.ReplaceAll(namedExpr, defaultValue); // make sure there are no later occurrences in this expression
          }
          else
            expr = expr.ReplaceAll(namedExpr, namedExpr.Expression);
        }

        // Remaining unnamed samplings take their distribution's name.
        while ( expr.Descendants.OfType<SamplingExpression>().FirstOrDefault() is { } se ) {
          if ( filter is null || filter( se.Distribution ) )
            names.Add(se.Distribution.Name);
          expr = expr.ReplaceAll(se, defaultValue); // make sure there are no later occurrences in this expression
        }
      }
      return names.ToArray();
    }

  }
}
