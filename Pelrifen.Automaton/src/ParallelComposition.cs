using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// This class contains functions for implementing parallel composition of extended stochastic automata.
    /// </summary>
    public static class ParallelComposition
    {
        /// <summary>
        /// Explores parallel compositions of two or more extended stochastic automata. Locations are created dynamically through a callback function.
        /// Edges are added dynamically through another callback function.
        /// </summary>
        /// <param name="elementLoc">The output location. It will be filled with locations, edges, and so on.</param>
        /// <param name="componentLocs">A feeder array of locations from autonomous automata.</param>
        /// <param name="syncVectors">The synchronisation vectors that define the composition.</param>
        /// <param name="inputEnabledLabels">An array of arrays. One array for each automaton. We add one edge for each respective location in this array.</param>
        /// <param name="getCombinedLocation">Given an array of locations from the feeder array, this function creates and returns a composed location.</param>
        /// <param name="handleEdge">Given an edge (constructed by this parallel composition), and the array of corresponding edges from
        /// the feeder array, this function handles the composed edge.</param>
        /// <param name="multiplyRates">If true, the rates of the edges will be multiplied. If false, at most one edge can have a rate.</param>
        /// <exception cref="T:System.ArgumentNullException">Thrown if parameters "elementLoc", "componentLocs", "syncVectors", or "inputEnabledLabels" are null.</exception>
        /// <exception cref="T:System.ArgumentException">Thrown if parameter "componentLocs" is empty.</exception>
        public static void ExploreParallel(Location elementLoc, Location[] componentLocs, SyncVector[] syncVectors,
            EdgeLabel[][] inputEnabledLabels, Func<Location[], Location> getCombinedLocation,
            Action<Edge[], Edge> handleEdge, bool multiplyRates = false)
        {
            if (elementLoc == null) throw new ArgumentNullException(nameof(elementLoc));
            if (componentLocs == null) throw new ArgumentNullException(nameof(componentLocs));
            // An empty feeder array has no location for the time progress fold, the combined
            // location or concreteEdges[0] to draw on, so it is rejected up front.
            if (componentLocs.Length == 0) throw new ArgumentException();
            if (syncVectors == null) throw new ArgumentNullException(nameof(syncVectors));
            if (inputEnabledLabels == null) throw new ArgumentNullException(nameof(inputEnabledLabels));

            // - Super script P denotes process-local entities (as opposed to synchronisation entities)
            //   The only entity not superscripted is the aggregate process location.

            Edge[] none = { };

            // 1: For all the component processes, G^P, we create edge sets
            //    G^P_T := G^P.
            var sourceEdgesSets = new List<Edge>[componentLocs.Length];
            for (var i = 0; i < componentLocs.Length; i++)
            {
                sourceEdgesSets[i] = new List<Edge>(componentLocs[i].Edges);

                // inputEnabledLabels must have one entry per component location; a shorter array
                // throws IndexOutOfRangeException here.
                foreach (var iel in inputEnabledLabels[i])
                {
                    // Run through all the relevant locations
                    var res = componentLocs[i]
                        .Edges.Where(e => e.Label == iel)
                        .Select(e => new BooleanNot(e.Guard.Expression))
                        .ImplodeCNF(iel.Location).Optimize();
                    // The completion guard is the conjunction of the negated guards of every edge
                    // already carrying this label. When those guards cover every valuation it
                    // optimises to false and no completion edge is needed.
                    if (!BooleanValue.False.Equals(res))
                    {
                        // The completion edge is a self-loop with probability 1 and no
                        // assignments, so taking it leaves the component unchanged; it only makes
                        // the label always enabled.
                        Destination[] destinations =
                        {
                            new Destination(componentLocs[i],
                                new CommentedExpression(new NumericValue(1, iel.Location)), Assignments.None,
                                iel.Location)
                        };
                        // A null rate means the completion edge never contributes a rate when the
                        // rates of a synchronisation are combined later.
                        var ctrl = new Edge(iel, null, new CommentedExpression(res), destinations, iel.Location);
                        sourceEdgesSets[i].Add(ctrl);
                        // The completion edge has no source edges, so it is reported with an empty
                        // array rather than null.
                        handleEdge?.Invoke(none, ctrl);
                    }
                }
            }

            // 2: Create target location set G^||_T := {}
            var targetEdgesSet = new List<Edge>();

            // 3: Split local actions from global actions.
            //    We create a data structure for easy access to input enabled actions used for
            //    building non-global edges.
            //    Each data structure is a <Label, List<Edge>> Dictionary
            var inputActionEdges = new Dictionary<EdgeLabel, List<Edge>>[componentLocs.Length];
            for (var i = 0; i < componentLocs.Length; i++)
            {
                inputActionEdges[i] = new Dictionary<EdgeLabel, List<Edge>>();
                foreach (var e in sourceEdgesSets[i])
                {
                    // Unlabelled edges are interleaved: only component i moves, every other
                    // component stays at its current location.
                    if (e.Label == null)
                    {
                        // Autonomous actions do not need to synchronise with the input enabled 
                        // actions of other automata.  We add all actions with local target states
                        // as non-global edges in the composed automaton.
                        var destinations = e.Destinations.SelectArray(dest =>
                        {
                            // Each destination gets a fresh array because getCombinedLocation
                            // receives it and may keep it.
                            var locs = new Location[componentLocs.Length];
                            for (var k = 0; k < componentLocs.Length; k++)
                                locs[k] = k == i ? dest.TargetNode : componentLocs[k];
                            return new Destination(getCombinedLocation(locs),
                                dest.Probability, dest.Assignments, dest.SourceLocation,
                                dest.Comment);
                        });
                        var ne = new Edge(null, e.Rate, e.Guard, destinations, e.SourceLocation, e.Comment);
                        handleEdge?.Invoke(new[] { e }, ne);
                        targetEdgesSet.Add(ne);
                    }
                    else
                    {
                        // Add edge sets for later use
                        // When we have added them all we will have access to the source
                        // edge sets of each automaton, specifically, the input enabled action
                        // edge set of each automaton
                        if (!inputActionEdges[i].ContainsKey(e.Label))
                            inputActionEdges[i].Add(e.Label, new List<Edge>());

                        inputActionEdges[i][e.Label].Add(e);
                    }
                }
            }

            // 4: Create global actions.
            //    Actions for synch vector T \in gamma_V do

            // We are combining syncvector components together from all the automata
            // either by decorating with output edges or by adding combinatorial sets
            // of input edges.  All such combined edges, we call edge combinations.
            // We then add all such edge combinations for the synchronisation vector to the edge combination storage.
            // Each such edge combination is in the following form:
            // [out, NULL, in, in]
            // Each index of the edge combination refers to an automaton and is either
            // null (the automaton doesn't take part in synch vector transition), or an edge.

            // Create edge combination storage
            var edgeCombinations = new List<Edge[]>[syncVectors.Length];
            for (var syncVectorIndex = 0; syncVectorIndex < syncVectors.Length; syncVectorIndex++)
            {
                var syncVector = syncVectors[syncVectorIndex];
                edgeCombinations[syncVectorIndex] = new List<Edge[]>();

                // The label array of a vector is indexed by automaton, so it must be no longer
                // than componentLocs.
                for (var automatonIndex = 0; automatonIndex < syncVector.Labels.Length; automatonIndex++)
                {
                    if (syncVector.Labels[automatonIndex] == null) continue;

                    // Decorate with outgoing edge
                    if (inputActionEdges[automatonIndex].ContainsKey(syncVector.Labels[automatonIndex]))
                    {
                        // Current automaton takes part in edge combination
                        //
                        // Try to fill existing edge combinations if they exist
                        var edges = inputActionEdges[automatonIndex][syncVector.Labels[automatonIndex]];
                        // The first participant seeds a single combination; every later
                        // participant fills the same slot across all combinations that already
                        // exist.
                        if (edgeCombinations[syncVectorIndex].Count == 0)
                            edgeCombinations[syncVectorIndex].Add(new Edge[syncVector.Labels.Length]);

                        // The first edge of the group goes into the existing combinations in
                        // place; every further edge clones them, so the count multiplies by the
                        // group size. For example, groups of 2 and 3 edges give 2 × 3 = 6
                        // combinations.
                        foreach (var edgeCombination in edgeCombinations[syncVectorIndex])
                            edgeCombination[automatonIndex] = edges[0];

                        // Generate combinations of input edge combinations
                        for (var edgeSetIndex = 1; edgeSetIndex < edges.Count; edgeSetIndex++)
                        {
                            var edgeCount = edgeCombinations[syncVectorIndex].Count;
                            for (var j = 0; j < edgeCount; j++)
                            {
                                var edges2 = new Edge[syncVector.Labels.Length];
                                Array.Copy(edgeCombinations[syncVectorIndex][j], edges2, syncVector.Labels.Length);
                                edges2[automatonIndex] = edges[edgeSetIndex];
                                // The cap stops the cross product from growing without bound; it
                                // throws once 1024 combinations exist.
                                if (edgeCombinations[syncVectorIndex].Count >= 1024)
                                    throw new ErrorException(string.Empty,
                                        "A nested parallel composition is too large.", syncVector.SourceLocation);
                                edgeCombinations[syncVectorIndex].Add(edges2);
                            }
                        }
                    }
                    else
                    {
                        // Empty edge combination sets means our edge combinations will all be invalid regardless.
                        edgeCombinations[syncVectorIndex].Clear();
                        break;
                    }
                }
            }

            for (var syncVectorIndex = 0; syncVectorIndex < syncVectors.Length; syncVectorIndex++)
            {
                foreach (var edgeCombination in edgeCombinations[syncVectorIndex])
                {
                    // The null slots belong to components that do not take part; the index of each
                    // remaining edge in concreteEdges is its rank among the non-null slots, which
                    // the location loop below depends on.
                    var concreteEdges = edgeCombination.WhereNotNull().ToArray();

                    var rates = concreteEdges.Select(ets => ets.Rate).WhereNotNull().ToList();
                    CommentedExpression rate = null;
                    if (rates.Count == 1)
                        rate = rates[0];
                    else if (rates.Count > 1)
                    {
                        if (multiplyRates)
                        {
                            // Rates equal to the literal 1 are dropped from the product. If all of
                            // them were 1, the literal 1 is used again at the location of the
                            // first rate.
                            var rates2 = rates.Where(r => !NumericValue.One.Equals(r.Expression));
                            var expression = (from r in rates2 select r.Expression)
                                .Aggregate((Expression)null, (e1, e2) => e1 != null ? new Multiplication(e1, e2) : e2);
                            if (expression == null) expression = new NumericValue(1, rates.First().SourceLocation);
                            var location =
                                AggregateLocation.Create(rates2.Select(r => r.SourceLocation).ToArray());
                            rate = new CommentedExpression(expression, location);
                        }
                        else
                        {
                            // Without multiplyRates, two or more rated edges in one
                            // synchronisation are a modelling error, reported at all of their
                            // locations.
                            var location =
                                AggregateLocation.Create(
                                    rates.Select(r => r.SourceLocation).ToArray());
                            throw new ErrorException(string.Empty,
                                "At most one edge in a synchronisation can have a rate.", location);
                        }
                    }

                    // Only guards that are not literally true go into the source location; if
                    // every guard is true, the location of the first guard is used.
                    var exps = concreteEdges.Where(ets => !BooleanValue.True.Equals(ets.Guard.Expression))
                        .Select(ets => ets.Guard.SourceLocation).ToArray();
                    var loc = exps.Length == 0
                        ? concreteEdges[0].Guard.SourceLocation
                        : AggregateLocation.Create(exps);

                    var guard = new CommentedExpression(concreteEdges.Select(ets => ets.Guard.Expression)
                        .ImplodeCNF(), loc);
                    // There is one composed destination for each choice of destination per edge.
                    // For example, edges with 2 and 3 destinations give 6.
                    var destinations = concreteEdges.Aggregate(1, (product, e) => product * e.Destinations.Length);
                    var array = new Destination[destinations];
                    var h = 0;

                    // destComb holds the chosen destination index for each concrete edge and
                    // starts at all zeros; the do-while walks every tuple, so exactly
                    // `destinations` entries are written to the array.
                    var destComb = new int[concreteEdges.Length];
                    do
                    {
                        // Create vector combination for current edge combination destination group    
                        var someLocations = new Location[edgeCombination.Length];
                        {
                            var index = 0;
                            for (var i = 0; i < edgeCombination.Length; i++)
                                if (edgeCombination[i] == null)
                                    someLocations[i] = componentLocs[i];
                                else
                                {
                                    // index only advances on non-null slots, which keeps it
                                    // aligned with concreteEdges.
                                    someLocations[i] = concreteEdges[index].Destinations[destComb[index]].TargetNode;
                                    index++;
                                }
                        }
                        var someLocation = getCombinedLocation(someLocations);
                        // Probabilities are multiplied, with literal 1s skipped. If every factor
                        // was 1, a literal 1 at the location of the first edge's chosen
                        // destination is used instead.
                        var probability = concreteEdges
                            .Select((ets, k) => ets.Destinations[destComb[k]].Probability.Expression)
                            .Where(pe => !NumericValue.One.Equals(pe))
                            .Aggregate((Expression)null, (e1, e2) => e1 != null ? new Multiplication(e1, e2) : e2) ??
                            new NumericValue(1, concreteEdges[0].Destinations[destComb[0]].Probability.SourceLocation);
                        // The assignments of all chosen destinations are joined in component
                        // order; nothing here checks them for conflicts.
                        var assignments = concreteEdges
                            .SelectMany((ets, k) => ets.Destinations[destComb[k]].Assignments).ToArray();
                        var someSourceLocation =
                            AggregateLocation.Create(concreteEdges.SelectArray((ets, k) =>
                                ets.Destinations[destComb[k]].SourceLocation));

                        array[h++] = new Destination(someLocation, new CommentedExpression(probability), assignments,
                            someSourceLocation);
                    } while (IncrementDestinationCombination(concreteEdges, destComb));

                    // Success
                    var sourceLocation =
                        AggregateLocation.Create(concreteEdges.Select(ets => ets.SourceLocation).ToArray());

                    // The composed edge carries the result label of the vector, not the labels of
                    // its components.
                    var someEdge = new Edge(syncVectors[syncVectorIndex].Result, rate, guard, array, sourceLocation);
                    handleEdge?.Invoke(concreteEdges, someEdge);
                    targetEdgesSet.Add(someEdge);
                }
            }

            // Add transient values to newly synchronised state
            var transientValues = new Dictionary<VariableReference, Assignment>();
            foreach (var l in componentLocs)
                foreach (var ass in l.TransientValues)
                {
                    // Only assignments to a plain variable are accepted as transient values.
                    var v = ass.Left as VariableReference;
                    if (v == null) throw new InvalidOperationException();
                    if (transientValues.ContainsKey(v))
                    {
                        // The same transient variable may appear in several components only with
                        // equal assignments; any difference is an error reported at both
                        // locations.
                        if (!transientValues[v].Equals(ass))
                        {
                            var location = AggregateLocation.Create(
                                transientValues[v].Location,
                                ass.Location);
                            throw new ErrorException(string.Empty,
                                "Inconsistent transient value assignments in parallel composition.",
                                location);
                        }
                    }
                    else
                    {
                        transientValues.Add(v, ass);
                    }
                }

            // The composed location may let time pass only while every component allows it, so the
            // conditions are conjoined.
            var timeProgress = new CommentedExpression(componentLocs.Select(l => l.TimeProgress.Expression)
                .ImplodeCNF());

            // Create the element location.
            elementLoc.Finalize(timeProgress, transientValues.Values.ToArray(), targetEdgesSet.ToArray());
        }

        /// <summary>
        /// Steps one combination forward.
        /// </summary>
        /// <param name="syncEdges"></param>
        /// <param name="combination"></param>
        /// <returns>True if a further combination is available.</returns>
        public static bool IncrementDestinationCombination(Edge[] syncEdges, int[] combination)
        {
            // Each position counts from 0 up to that edge's destination count minus 1, like an
            // odometer.
            return Utilities.IncrementCombination(combination, i => syncEdges[i].Destinations.Length - 1);
        }
    }
}
