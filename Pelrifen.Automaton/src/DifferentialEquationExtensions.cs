/*
 * Separates an invariant into its differential equations and the remaining conditions. The
 * remaining CNF clauses are kept in order and rejoined under the invariant's location.
 */
using Pelrifen.Expressions;
using System.Collections.Generic;
using Utils.Numerics;

namespace Pelrifen.Automaton {
  public static class DifferentialEquationExtensions {
    /// <summary>
    /// Parses differential equations. Returns the non-DE conjuncts.
    /// </summary>
    public static Pair<Expression, DifferentialEquation[]> ExtractDifferentialEquations(this Expression invariant) {
      var equations = new List<DifferentialEquation>();
      var others = new List<Expression>();
      // Any unsupported differential equation throws here, so extraction stops without returning a
      // partial result.
      foreach (var clause in invariant.ToCNFClauses()) {
        var eq = DifferentialEquation.Parse(clause);
        if (eq == null) {
          others.Add(clause);
        } else {
          equations.Add(eq);
        }
      }
      return Pair.Create(others.ImplodeCNF(invariant.Location), equations.ToArray());
    }
  }
}
