/*
 * Gathers the distinct names of sampling expressions across every expression of an automata
 * network, optionally filtered by distribution. A named sampling contributes its own name; an
 * unnamed one contributes its distribution's name.
 */
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Hybrid
{
    public static class NamedSamplingExpressionExtensions
    {
        public static string[] GetSamplingExpressionNames(this AutomataNetwork network, Func<ProbabilityDistributionSymbol, bool>? filter = null)
        {
            var symbols = new HashSet<string>();
            var zero = new NumericValue(0, network.Location);

            foreach (var expr in network.AllExpressions)
            {
                var rest = expr;
                // Named samplings are handled first and swapped for zero, so their inner sampling
                // expression is gone before the second loop and is not also counted by
                // distribution name.
                while (rest.Descendants.OfType<NamedExpression>().Where(ne => ne.Expression is SamplingExpression).FirstOrDefault() is { } namedExpr)
                {
                    if (filter == null || filter(((SamplingExpression)namedExpr.Expression).Distribution))
                        symbols.Add(namedExpr.Name);
                    // Replacing the match with zero in the working copy lets the next search reach
                    // another node.
                    rest = rest.ReplaceAll(namedExpr, zero);
                }
                while (rest.Descendants.OfType<SamplingExpression>().FirstOrDefault() is { } samplingExpr)
                {
                    if (filter == null || filter(samplingExpr.Distribution))
                        symbols.Add(samplingExpr.Distribution.Name);
                    rest = rest.ReplaceAll(samplingExpr, zero);
                }
            }

            return [.. symbols];
        }
    }
}
