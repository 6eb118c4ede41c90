/*
 * Expands nondeterministic integer choices over bounded intervals into plain edges, one edge per
 * possible integer value. The public extension method checks its arguments and runs a private
 * AutomatonConverter subclass over the whole network. That subclass overrides edge transformation:
 * it applies the base transformation first, then repeatedly replaces nondeterministic casts until
 * no edge contains one. Any ErrorException raised while expanding is reported through the supplied
 * ComponentErrorHandler instead of propagating.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    internal static class DiscreteNondeterministicExpressionRemoverExtensions
    {
        /// <summary>
        /// Returns the rewritten network, or null after reporting an ErrorException to ceh; callers
        /// must handle the null result.
        /// </summary>
        public static AutomataNetwork RemoveFiniteNondeterministicExpressions(this AutomataNetwork network, ComponentErrorHandler ceh)
        {
            if (network == null)
                throw new ArgumentNullException("network");
            if (ceh == null)
                throw new ArgumentNullException("ceh");
            try
            {
                return new DiscreteNondeterministicExpressionRemover().RemoveDiscreteNondeterministicExpressions(network);
            }
            catch (ErrorException error)
            {
                // Unsupported input is reported to the handler rather than thrown, so the caller
                // sees a component error plus a null network.
                error.RaiseComponentError(ceh);
                return null;
            }
        }

        /// <summary>
        /// Relies on TransformNetwork from AutomatonConverter to call TransformEdges for each
        /// automaton's edges.
        /// </summary>
        private sealed class DiscreteNondeterministicExpressionRemover : AutomatonConverter
        {
            public AutomataNetwork RemoveDiscreteNondeterministicExpressions(AutomataNetwork network)
            {
                return TransformNetwork(network);
            }

            protected override Edge[] TransformEdges(Edge[] edges, TransformationState state)
            {
                var transEdges = new List<Edge>(edges.Length);
                // The base transformation runs first, so expansion works on already-converted
                // edges.
                transEdges.AddRange(base.TransformEdges(edges, state));

                List<Edge> res;
                bool repeat;
                // Each pass expands at most one cast per edge, so passes repeat until a full pass
                // changes nothing; an edge with two casts of two values each becomes 2 edges, then
                // 4.
                do
                {
                    repeat = false;
                    res = new List<Edge>(transEdges.Count);
                    foreach (var edge in transEdges)
                    {
                        // The search stops at the first matching cast, scanning destinations in
                        // order and then assignments in order; the index variables only matter
                        // when foundSCast is set.
                        int foundSDestIndex = 0;
                        Destination foundSDest = null;
                        int foundSAssignmentIndex = 0;
                        Assignment foundSAssignment = null;
                        IntegerCast foundSCast = null;
                        for (int i = 0; i < edge.Destinations.Length; i++)
                        {
                            foundSDestIndex = i;
                            foundSDest = edge.Destinations[i];
                            for (int j = 0; j < foundSDest.Assignments.Length; j++)
                            {
                                foundSAssignmentIndex = j;
                                foundSAssignment = foundSDest.Assignments[j];
                                // Only an integer cast whose direct operand is a Nondeterministic
                                // expression is picked; other nondeterministic forms are left in
                                // place.
                                foundSCast = foundSAssignment.Right.Descendants.OfType<IntegerCast>().FirstOrDefault(ic => ic.Expression is Nondeterministic);
                                if (foundSCast != null)
                                    break;
                            }

                            if (foundSCast != null) break;
                        }

                        if (foundSCast == null)
                        {
                            res.Add(edge);
                            continue;
                        }

                        // Splitting a rated edge into several copies would duplicate its rate, so
                        // such edges are rejected.
                        if (edge.Rate != null)
                            throw new ErrorException(string.Empty, "Nondeterministic assignments are not supported on edges with rates.", edge.Rate.SourceLocation);

                        var expr = (Nondeterministic)foundSCast.Expression;

                        ExpressionInterval interval;
                        if (!expr.IsInterval(out interval))
                            throw new ErrorException(string.Empty, "Unsupported nondeterministic expression (not an interval).", expr.Location);
                        if (interval.Lower == null || interval.Upper == null)
                            throw new ErrorException(string.Empty, "Unsupported nondeterministic expression (unbounded interval).", expr.Location);
                        // Bounds must fold to numeric constants after optimization; a bound that
                        // depends on a variable is reported as an error.
                        var lower = interval.Lower.Optimize() as NumericValue;
                        if (lower == null)
                            throw new ErrorException(string.Empty, "Unsupported nondeterministic expression (lower bound is not a numeric value).", expr.Location);
                        var upper = interval.Upper.Optimize() as NumericValue;
                        if (upper == null)
                            throw new ErrorException(string.Empty, "Unsupported nondeterministic expression (upper bound is not a numeric value).", expr.Location);

                        // Bounds are converted with an int cast, and both ends are inclusive: an
                        // interval from 1 to 3 yields three edges, with values 1, 2 and 3.
                        int l = (int)lower.Value;
                        int u = (int)upper.Value;
                        if (l > u)
                            throw new ErrorException(string.Empty, "Unsatisfiable constraint in nondeterministic expression.", expr.Location);
                        
                        for (int x = l; x <= u; x++)
                        {
                            var destinations = new Destination[edge.Destinations.Length];
                            // Array.Copy copies references, so every other destination and
                            // assignment is shared between the generated edges; only the affected
                            // destination and assignment are rebuilt.
                            Array.Copy(edge.Destinations, destinations, edge.Destinations.Length);
                            var assignments = new Assignment[foundSDest.Assignments.Length];
                            Array.Copy(foundSDest.Assignments, assignments, foundSDest.Assignments.Length);
                            // ReplaceOne swaps only the found cast for the literal, so any further
                            // casts in the same expression are handled in later passes.
                            Expression right = foundSAssignment.Right.ReplaceOne(foundSCast, new NumericValue(x, foundSCast.Location));
                            assignments[foundSAssignmentIndex] = new Assignment(foundSAssignment.Left, right, foundSAssignment.Index, foundSAssignment.Location, foundSAssignment.Comment);
                            destinations[foundSDestIndex] = new Destination(foundSDest.TargetNode, foundSDest.Probability, assignments, foundSDest.SourceLocation, foundSDest.Comment);
                            // Label, rate, guard and source location are carried over unchanged to
                            // each expanded edge.
                            res.Add(new Edge(edge.Label, edge.Rate, edge.Guard, destinations, edge.SourceLocation, edge.Comment));
                        }

                        // Setting the flag forces another pass, because the new edges may still
                        // contain casts.
                        repeat = true;
                    }

                    transEdges = res;
                }
                while (repeat);

                return transEdges.ToArray();
            }
        }
    }
}
