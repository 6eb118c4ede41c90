using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton {
    /// <summary>
    /// Code for unrolling probability distribution sampling expressions.
    /// </summary>
    internal static class DistributionUnrolling {
        /// <summary>
        /// Unrolls all probability distributions sampling expressions with finite support into
        /// multiple edge destinations (encoding the sampled values as non-probabilistic
        /// nondeterminism), and otherwise simplifies discretised continuous distributions in a
        /// similar way. If enabled, discretisation is done using the cumulative distribution
        /// function, with possibly infinitely many computed points. Note that results of this
        /// method may be mathematically incorrect, if there are probability distribution sampling
        /// expressions remaining at non-probabilistic locations for example.
        /// </summary>
        /// <param name="automaton">Automaton in which to unroll distributions.</param>
        /// <param name="ignoreUnsupportedPatterns">Whether to silently ignore patterns that cannot
        /// be easily unrolled.</param>
        /// <param name="errors">Method to invoke with discovered errors.</param>
        /// <returns>Resulting automaton.</returns>
        public static Automaton UnrollFiniteDistributions(this Automaton automaton, bool ignoreUnsupportedPatterns,
                ComponentErrorHandler errors) {
            // Both arguments are mandatory; null is rejected with an exception before any location
            // is copied, whereas every problem found later is reported through the handler and
            // answered with a null result.
            if (automaton == null) {
                throw new ArgumentNullException(nameof(automaton));
            }
            if (errors == null) {
                throw new ArgumentNullException(nameof(errors));
            }

            // Locations are copied in a first pass, still without edges, so that a rewritten edge
            // can point at any new location, including one whose own edges have not been processed
            // yet; locMap is the only link from an old location to its copy.
            var newLocations = new Location[automaton.Locations.Length];
            var locMap = new Dictionary<Location, Location>();
            for (var locationId = 0; locationId < automaton.Locations.Length; locationId++) {
                var oldLocation = automaton.Locations[locationId];
                // Only name, label, source location and comment are copied here; time progress,
                // transient values and the rewritten edges are attached later by the single
                // Finalize call once all of this location's edges are known.
                var newLocation = new Location(oldLocation.Name, oldLocation.Label, oldLocation.SourceLocation, oldLocation.Comment);
                newLocations[locationId] = newLocation;
                locMap.Add(oldLocation, newLocation);
            }

            foreach (var oldLocation in automaton.Locations) {
                var newLocation = locMap[oldLocation];

                // The capacity is only a hint; a location can end up with more edges than it
                // started with, because enumerating parameter values splits one edge into several
                // guarded edges.
                var newEdges = new List<Edge>(oldLocation.Edges.Length);
                // The queue drives a fixpoint. A dequeued edge that contains a sampling pattern is
                // replaced by one or more new edges appended at the end, each with that single
                // occurrence rewritten, and they are scanned again. Example: two
                // DiscreteUniform(1, 2) draws with constant parameters in one destination first
                // give an edge with two destinations, then one with three, then one with four, and
                // only then is the edge kept.
                var edgeQueue = new LinkedList<Edge>(oldLocation.Edges);
                while (edgeQueue.Count != 0) {
                    var edge = edgeQueue.First.Value;
                    edgeQueue.RemoveFirst();

                    // Destinations and assignments are searched in order, and the first assignment
                    // holding a supported pattern decides how this edge is rewritten; later
                    // assignments are handled when the resulting edges are dequeued again.
                    foreach (var destination in edge.Destinations) {
                        for (var i = 0; i < destination.Assignments.Length; i++) {
                            var assignment = destination.Assignments[i];
                            // ignoreSet collects pattern expressions already judged unsupported
                            // while ignoreUnsupportedPatterns is set, so the search below skips
                            // them and moves on to the next candidate instead of finding the same
                            // one forever. It is rebuilt per assignment and per dequeued edge.
                            var ignoreSet = new HashSet<Expression>();
                            Expression exp;
                            // The loop only repeats through continue after an ignored pattern;
                            // every successful rewrite ends with goto next, so at most one
                            // occurrence is unrolled per dequeued edge. When no candidate is left,
                            // control falls through to the next assignment.
                            while ((exp = assignment.Right.Descendants.FirstOrDefault(dsc => IsSamplingPattern(dsc) && !ignoreSet.Contains(dsc))) != null) {
                                var curExp = exp;
                                bool isFloor = false;
                                bool isCeil = false;
                                // Only a single outermost Floor or Ceil is stripped and
                                // remembered. A nested second rounding call stays in curExp, stops
                                // the Min/Max peeling below and then fails the sampling-expression
                                // test as an unsupported pattern.
                                if (curExp is FunctionCall fcExp) {
                                    if (fcExp.Function == FunctionSymbol.Floor) {
                                        isFloor = true;
                                        curExp = fcExp.Parameters[0];
                                    } else if (fcExp.Function == FunctionSymbol.Ceil) {
                                        isCeil = true;
                                        curExp = fcExp.Parameters[0];
                                    }
                                }

                                // Max and Min with a numeric literal on either side are peeled off
                                // as truncation bounds: Max(c, e) gives the lower bound c, Min(c,
                                // e) the upper bound c. Each may be taken only once. Example:
                                // floor(max(0, min(10, Normal(5, 2)))) leaves isFloor set, maxLow
                                // = 0, minHigh = 10 and curExp = Normal(5, 2). The locations are
                                // kept for pointing error messages at the bounds.
                                Rational? maxLow = null;
                                ILocation maxLowLocation = null;
                                Rational? minHigh = null;
                                ILocation minHighLocation = null;
                                // Peeling stops at the first call that is not an unused Max or
                                // Min, or whose arguments are both non-literal; whatever remains
                                // in curExp is then checked below.
                                while (curExp is FunctionCall fcExp2) {
                                    if (maxLow == null && fcExp2.Function == FunctionSymbol.Max) {
                                        if (fcExp2.Parameters[0] is NumericValue nvExp) {
                                            maxLow = nvExp.Value;
                                            maxLowLocation = nvExp.Location;
                                            curExp = fcExp2.Parameters[1];
                                        } else if (fcExp2.Parameters[1] is NumericValue nvExp2) {
                                            maxLow = nvExp2.Value;
                                            maxLowLocation = nvExp2.Location;
                                            curExp = fcExp2.Parameters[0];
                                        } else {
                                            break;
                                        }
                                    } else if (minHigh == null && fcExp2.Function == FunctionSymbol.Min) {
                                        if (fcExp2.Parameters[0] is NumericValue nvExp) {
                                            minHigh = nvExp.Value;
                                            minHighLocation = nvExp.Location;
                                            curExp = fcExp2.Parameters[1];
                                        } else if (fcExp2.Parameters[1] is NumericValue nvExp2) {
                                            minHigh = nvExp2.Value;
                                            minHighLocation = nvExp2.Location;
                                            curExp = fcExp2.Parameters[0];
                                        } else {
                                            break;
                                        }
                                    } else {
                                        break;
                                    }
                                }

                                // After peeling, curExp must be the sampling expression itself.
                                // Otherwise the whole matched pattern is either added to ignoreSet
                                // (and the search continues) or reported at curExp, aborting the
                                // entire transformation with null.
                                if (!(curExp is SamplingExpression sampExp)) {
                                    if (ignoreUnsupportedPatterns) {
                                        ignoreSet.Add(exp);
                                        continue;
                                    } else {
                                        errors(String.Empty, "Unsupported sampling expression pattern.",
                                            Severity.Error, curExp.Location);
                                        return null;
                                    }
                                }

                                // The five exact discrete cases accept only a bare sampling
                                // expression. Any Floor, Ceil, Min or Max wrapper around a
                                // discrete distribution falls through to the final else branch and
                                // is treated as unsupported.
                                if (sampExp.Distribution == ProbabilityDistributionSymbol.DiscreteUniform
                                        && minHigh == null && maxLow == null && !isFloor && !isCeil) {
                                    // Easy: we can unroll it without problems;
                                    var lowerLow = sampExp.Parameters[0].GetMinimumValue() as NumericValue;
                                    var lowerHigh = sampExp.Parameters[0].GetMaximumValue() as NumericValue;
                                    NumericValue upperLow, upperHigh;
                                    if (lowerLow == null || lowerHigh == null ||
                                            (upperLow = sampExp.Parameters[1].GetMinimumValue() as NumericValue) == null ||
                                            (upperHigh = sampExp.Parameters[1].GetMaximumValue() as NumericValue) == null) {
                                        // The error points at the lower parameter if one of its
                                        // bounds failed, and at the upper parameter otherwise.
                                        var unboundedExp = sampExp.Parameters[lowerLow == null || lowerHigh == null ? 0 : 1];
                                        errors(String.Empty, "Cannot unroll probability distribution sampling expressions " +
                                            "with unbounded parameters.", Severity.Error, unboundedExp.Location);
                                        return null;
                                    }

                                    // Every combination of a possible lower and upper parameter
                                    // value yields its own edge, so that within each edge the
                                    // number of outcomes is a concrete constant. Example: lower in
                                    // [0, 1] and upper in [2, 3] produce four edges. Loop
                                    // variables start from the long conversion of each minimum and
                                    // are compared against the Rational maximum.
                                    for (long lowerCand = (long)lowerLow.Value; lowerCand <= lowerHigh.Value; lowerCand++) {
                                        for (long upperCand = (long)upperLow.Value; upperCand <= upperHigh.Value; upperCand++) {
                                            // Underspecified or overspecified parameters are treated
                                            // as an error; a deadlock would be a possibility otherwise.
                                            if (upperCand < lowerCand) {
                                                // Any combination with upper below lower aborts, so
                                                // the largest possible lower value must not exceed
                                                // the smallest possible upper value. Example: lower
                                                // in [0, 5] and upper in [3, 8] reaches the pair (5,
                                                // 3) and fails.
                                                errors(String.Empty, "Possible value ranges for parameters to " +
                                                    "probability distribution sampling expressions must be disjoint.",
                                                    Severity.Error, sampExp.Location);
                                                return null;
                                            }

                                            // Room for the upperCand − lowerCand + 1 new
                                            // destinations plus the other Length − 1 original
                                            // ones, which sums to upperCand − lowerCand + Length;
                                            // the value is clamped before the int cast.
                                            var newDestinations = new List<Destination>((int)Math.Min(int.MaxValue,
                                                upperCand - lowerCand + edge.Destinations.Length));

                                            var loc0 = sampExp.Parameters[0].Location;
                                            var loc1 = sampExp.Parameters[1].Location;
                                            // The guard becomes original guard ∧ (lower parameter
                                            // = lowerCand ∧ upper parameter = upperCand), then
                                            // optimized. This restricts each generated edge to the
                                            // states where the parameters really take these
                                            // values, so the edges for different combinations have
                                            // disjoint guards. The original guard's location and
                                            // comment are kept.
                                            var newGuard = new CommentedExpression(
                                                new BooleanAnd(edge.Guard.Expression, new BooleanAnd(
                                                    new Equal(sampExp.Parameters[0], new NumericValue(
                                                        lowerCand, loc0), loc0),
                                                    new Equal(sampExp.Parameters[1], new NumericValue(
                                                        upperCand, loc1), loc1), edge.Guard.SourceLocation),
                                                    edge.Guard.SourceLocation).Optimize(), edge.Guard.SourceLocation, edge.Guard.Comment);

                                            // Each of the n = upperCand − lowerCand + 1 outcomes
                                            // gets the destination's probability divided by n.
                                            // Example: probability 1/2 with DiscreteUniform(1, 3)
                                            // gives three destinations of 1/6 each. The same
                                            // CommentedExpression instance is shared by all of
                                            // them.
                                            var newProbability = new CommentedExpression(
                                                new Division(destination.Probability.Expression,
                                                    new NumericValue(
                                                        upperCand - lowerCand + 1, destination.Probability.SourceLocation),
                                                    destination.Probability.SourceLocation).Optimize(),
                                                destination.Probability.SourceLocation, destination.Probability.Comment);

                                            // Per outcome the assignment array is shallow-copied
                                            // and only assignment i is rebuilt, with one
                                            // occurrence of the sampling expression replaced by
                                            // the literal value; all other assignments keep their
                                            // original objects.
                                            for (long cand = lowerCand; cand <= upperCand; cand++) {
                                                var newAssignments = new Assignment[destination.Assignments.Length];
                                                Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);

                                                newAssignments[i] = new Assignment(assignment.Left,
                                                    assignment.Right.ReplaceOne(sampExp, new NumericValue(cand, loc1)),
                                                    assignment.Index, assignment.Location, destination.Assignments[i].Comment);
                                                newDestinations.Add(new Destination(destination.TargetNode, newProbability,
                                                    newAssignments, destination.SourceLocation, destination.Comment));
                                            }

                                            // The remaining destinations of the edge are appended
                                            // unchanged. The expanded one is skipped by reference
                                            // comparison only, so a different but equal
                                            // destination object would still be carried over.
                                            foreach (var dest in edge.Destinations) {
                                                if (dest != destination) { // Reference equality
                                                    newDestinations.Add(dest);
                                                }
                                            }

                                            // The new edge keeps label, rate, source location and
                                            // comment, and is queued so that further sampling
                                            // expressions in it are unrolled when it is dequeued;
                                            // the original edge is dropped by the goto below.
                                            edgeQueue.AddLast(new Edge(edge.Label, edge.Rate, newGuard,
                                                newDestinations.ToArray(), edge.SourceLocation, edge.Comment));
                                        }
                                    }
                                } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Bernoulli
                                        && minHigh == null && maxLow == null && !isFloor && !isCeil) {
                                    // Still easy: we can unroll it without problems;
                                    var newDestinations = new List<Destination>(edge.Destinations.Length + 1);
                                    // The expanded destination is replaced in place by two
                                    // destinations, keeping the order of the others. Value 0 gets
                                    // p·(1 − q) and value 1 gets p·q, where p is the old
                                    // probability and q is parameter 0. Example: p = 1 and q = 0.3
                                    // give 0.7 and 0.3. The guard stays unchanged because q
                                    // remains symbolic in the probabilities, and the list capacity
                                    // is Length + 1 for the one extra destination.
                                    foreach (var dest in edge.Destinations) {
                                        if (dest == destination) { // Reference equality
                                            // Create new destination in which p := 0:
                                            var newAssignments = new Assignment[destination.Assignments.Length];
                                            Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);

                                            newAssignments[i] = new Assignment(assignment.Left,
                                                assignment.Right.ReplaceOne(sampExp, new NumericValue(0, sampExp.Location)),
                                                assignment.Index, assignment.Location, assignment.Comment);
                                            // Multiplication.Combine joins the existing
                                            // probability with the factor 1 − q. These
                                            // probabilities are created with a null source
                                            // location, unlike the other branches, which copy the
                                            // destination probability's location.
                                            var newProbability = new CommentedExpression(
                                                Multiplication.Combine(destination.Probability.Expression,
                                                    new Subtraction(new NumericValue(1, sampExp.Location),
                                                        sampExp.Parameters[0], sampExp.Location)),
                                                null, destination.Probability.Comment);
                                            newDestinations.Add(new Destination(destination.TargetNode,
                                                newProbability, newAssignments, destination.SourceLocation, destination.Comment));

                                            // Create new destination in which p := 1:
                                            newAssignments = new Assignment[destination.Assignments.Length];
                                            Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);

                                            newAssignments[i] = new Assignment(assignment.Left,
                                                assignment.Right.ReplaceOne(sampExp, new NumericValue(1, sampExp.Location)),
                                                assignment.Index, assignment.Location, assignment.Comment);
                                            newProbability = new CommentedExpression(
                                                Multiplication.Combine(destination.Probability.Expression, sampExp.Parameters[0]),
                                                null, destination.Probability.Comment);
                                            newDestinations.Add(new Destination(destination.TargetNode,
                                                newProbability, newAssignments, destination.SourceLocation, destination.Comment));
                                        } else {
                                            newDestinations.Add(dest);
                                        }
                                    }

                                    edgeQueue.AddLast(new Edge(edge.Label, edge.Rate, edge.Guard,
                                        newDestinations.ToArray(), edge.SourceLocation, edge.Comment));
                                } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Binomial
                                        && minHigh == null && maxLow == null && !isFloor && !isCeil) {
                                    // Also easy: we can unroll it without problems;
                                    var loc0 = sampExp.Parameters[0].Location;
                                    var loc1 = sampExp.Parameters[1].Location;
                                    var upperLow = sampExp.Parameters[1].GetMinimumValue() as NumericValue;
                                    NumericValue upperHigh;
                                    // Only the trial count has to be bounded; an unbounded count
                                    // is reported at its location and aborts the transformation.
                                    if (upperLow == null || (upperHigh = sampExp.Parameters[1].GetMaximumValue() as NumericValue) == null) {
                                        errors(String.Empty, "Cannot unroll probability distribution sampling expressions " +
                                            "with unbounded parameters.", Severity.Error, loc1);
                                        return null;
                                    }

                                    // One edge per possible trial count k, guarded by parameter 1
                                    // = k. Each edge holds k + 1 outcomes j = 0..k with
                                    // probability p·C(k, j)·q^j·(1 − q)^(k − j), built as Pow
                                    // calls on the symbolic q. Example: k = 2 gives (1 − q)², 2q(1
                                    // − q) and q².
                                    for (long k = (long)upperLow.Value; k <= upperHigh.Value; k++) {
                                        // k + 1 new destinations plus Length − 1 kept ones gives
                                        // the capacity k + Length, clamped before the int cast.
                                        var newDestinations = new List<Destination>((int)Math.Min(int.MaxValue,
                                            k + edge.Destinations.Length));

                                        var newGuard = new CommentedExpression(
                                            (new BooleanAnd(edge.Guard.Expression,
                                                new Equal(sampExp.Parameters[1], new NumericValue(
                                                    k, loc1), loc1), edge.Guard.SourceLocation)).Optimize(),
                                            edge.Guard.SourceLocation, edge.Guard.Comment);

                                        // The binomial coefficient is computed numerically by
                                        // Utilities.Choose and stored as a literal, while the
                                        // powers remain expressions over q so the result stays
                                        // exact for any success probability.
                                        for (int j = 0; j <= k; j++) {
                                            var newProbability = new CommentedExpression(
                                                (new Multiplication(destination.Probability.Expression, new Multiplication(
                                                    new NumericValue(
                                                        Utilities.Choose(k, j),
                                                        loc1),
                                                    new Multiplication(new FunctionCall(
                                                        FunctionSymbol.Pow, new Expression[] {
                                                            sampExp.Parameters[0],
                                                            new NumericValue(j, loc1)
                                                        }, sampExp.Location), new FunctionCall(
                                                        FunctionSymbol.Pow, new Expression[] {
                                                            new Subtraction(new NumericValue(1, loc0), sampExp.Parameters[0], loc0),
                                                            new NumericValue(k - j, loc1)
                                                        }, sampExp.Location), sampExp.Location),
                                                sampExp.Location), sampExp.Location)
                                                ).Optimize(), destination.Probability.SourceLocation, destination.Probability.Comment);

                                            var newAssignments = new Assignment[destination.Assignments.Length];
                                            Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);

                                            newAssignments[i] = new Assignment(assignment.Left, assignment.Right.ReplaceOne(sampExp,
                                                new NumericValue(j, loc1)), assignment.Index, assignment.Location, assignment.Comment);
                                            newDestinations.Add(new Destination(destination.TargetNode, newProbability,
                                                newAssignments, destination.SourceLocation, destination.Comment));
                                        }

                                        foreach (var dest in edge.Destinations) {
                                            if (dest != destination) { // Reference equality
                                                newDestinations.Add(dest);
                                            }
                                        }

                                        edgeQueue.AddLast(new Edge(edge.Label, edge.Rate, newGuard,
                                            newDestinations.ToArray(), edge.SourceLocation, edge.Comment));
                                    }
                                } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Hypergeometric
                                        && minHigh == null && maxLow == null && !isFloor && !isCeil) {
                                    // Also easy: we can unroll it without problems;
                                    var loc0 = sampExp.Parameters[0].Location;
                                    var loc1 = sampExp.Parameters[1].Location;
                                    var loc2 = sampExp.Parameters[2].Location;
                                    NumericValue xLow, xHigh, mLow, mHigh, nLow, nHigh;
                                    if ((xLow = sampExp.Parameters[0].GetMinimumValue() as NumericValue) == null
                                            || (xHigh = sampExp.Parameters[0].GetMaximumValue() as NumericValue) == null
                                            || (mLow = sampExp.Parameters[1].GetMinimumValue() as NumericValue) == null
                                            || (mHigh = sampExp.Parameters[1].GetMaximumValue() as NumericValue) == null
                                            || (nLow = sampExp.Parameters[2].GetMinimumValue() as NumericValue) == null
                                            || (nHigh = sampExp.Parameters[2].GetMaximumValue() as NumericValue) == null) {
                                        // A failure in any of the six bound lookups is reported at
                                        // parameter 1's location.
                                        errors(String.Empty, "Cannot unroll probability distribution sampling expressions " +
                                            "with unbounded parameters.", Severity.Error, loc1);
                                        return null;
                                    }

                                    for (long x = (long)xLow.Value; x <= xHigh.Value; x++) {
                                        for (long m = (long)mLow.Value; m <= mHigh.Value; m++) {
                                            for (long k = (long)nLow.Value; k <= nHigh.Value; k++) {
                                                // No capacity hint is given because the number of
                                                // outcomes depends on the enumerated values.
                                                var newDestinations = new List<Destination>();

                                                // The three equalities are conjoined one at a time
                                                // onto the original guard, and the result is
                                                // optimized once when wrapped in the commented
                                                // guard.
                                                Expression newGuard = new BooleanAnd(edge.Guard.Expression,
                                                    new Equal(sampExp.Parameters[0], new NumericValue(x, loc0), loc0), edge.Guard.SourceLocation);
                                                newGuard = new BooleanAnd(newGuard, new Equal(
                                                    sampExp.Parameters[1], new NumericValue(m, loc1), loc1), newGuard.Location);
                                                newGuard = new BooleanAnd(newGuard, new Equal(
                                                    sampExp.Parameters[2], new NumericValue(k, loc2), loc2), newGuard.Location);
                                                var commentedGuard = new CommentedExpression(
                                                    (newGuard).Optimize(), edge.Guard.SourceLocation, edge.Guard.Comment);

                                                // The denominator C(x, k) does not depend on j, so
                                                // it is built once per combination and shared by all
                                                // outcomes.
                                                var choosekn = new NumericValue(Utilities.Choose(x, k),
                                                    sampExp.Location);
                                                // The range of j keeps both k − j ≤ x − m and j ≤ m,
                                                // so every Choose call below gets arguments that
                                                // describe a possible draw; an empty range adds no
                                                // outcome for that combination.
                                                for (long j = Math.Max(0, k + m - x); j <= Math.Min(k, m); j++) {
                                                    var choosemi = new NumericValue(Utilities.Choose(m, j), sampExp.Location);
                                                    var chooseMinusmkMinusi = new NumericValue(Utilities.Choose(x - m,
                                                        k - j), sampExp.Location);

                                                    var newProbability = new CommentedExpression(
                                                        (new Multiplication(destination.Probability.Expression, new Division(
                                                            new Multiplication(choosemi, chooseMinusmkMinusi, sampExp.Location),
                                                            choosekn,
                                                        sampExp.Location), sampExp.Location)
                                                        ).Optimize(), destination.Probability.SourceLocation,
                                                        destination.Probability.Comment);

                                                    var newAssignments = new Assignment[destination.Assignments.Length];
                                                    Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);

                                                    newAssignments[i] = new Assignment(assignment.Left, assignment.Right.ReplaceOne(sampExp,
                                                        new NumericValue(j, sampExp.Location)), assignment.Index, assignment.Location, assignment.Comment);
                                                    newDestinations.Add(new Destination(destination.TargetNode, newProbability,
                                                        newAssignments, destination.SourceLocation, destination.Comment));
                                                }

                                                foreach (var dest in edge.Destinations) {
                                                    if (dest != destination) { // Reference equality
                                                        newDestinations.Add(dest);
                                                    }
                                                }

                                                edgeQueue.AddLast(new Edge(edge.Label, edge.Rate, commentedGuard,
                                                    newDestinations.ToArray(), edge.SourceLocation, edge.Comment));
                                            }
                                        }
                                    }
                                } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Zipf
                                        && minHigh == null && maxLow == null && !isFloor && !isCeil) {
                                    // Also easy: we can unroll it without problems, although the
                                    // expressions are a bit ugly;
                                    var loc0 = sampExp.Parameters[0].Location;
                                    var loc1 = sampExp.Parameters[1].Location;
                                    var sLit = sampExp.Parameters[0].Optimize() as NumericValue;
                                    if (sLit == null) {
                                        errors(String.Empty, "Cannot determine the concrete value for " +
                                            "the exponent value s to unroll a Zipf distribution sampling expression.",
                                            Severity.Error, loc0);
                                        return null;
                                    }
                                    var sVal = (double)sLit.Value;

                                    var lowerLow = sampExp.Parameters[1].GetMinimumValue() as NumericValue;
                                    NumericValue lowerHigh;
                                    if (lowerLow == null || (lowerHigh = sampExp.Parameters[1].GetMaximumValue() as NumericValue) == null) {
                                        errors(String.Empty, "Cannot unroll probability distribution sampling expressions " +
                                            "with unbounded parameters.", Severity.Error, loc1);
                                        return null;
                                    }

                                    // This warning does not abort; it is issued once for each Zipf
                                    // occurrence being unrolled, before its edges are built.
                                    errors(String.Empty, "Unrolling a Zipf distribution sampling expression. Results " +
                                        "will likely be affected by floating-point errors.", Severity.Warning,
                                        sampExp.Location);

                                    // One edge per possible N, guarded by parameter 1 = N. Value k
                                    // in 1..N gets p · 1/(k^s · H(N, s)), with k^s kept as a Pow
                                    // call over the s expression and H as a literal. Example: N =
                                    // 2 and s = 1 give H = 1.5, so k = 1 receives 2/3 and k = 2
                                    // receives 1/3.
                                    for (long n = (long)lowerLow.Value; n <= lowerHigh.Value; n++) {
                                        var newDestinations = new List<Destination>((int)Math.Min(int.MaxValue,
                                            n + edge.Destinations.Length));
                                        var newGuard = new CommentedExpression(
                                            (new BooleanAnd(edge.Guard.Expression,
                                                new Equal(sampExp.Parameters[1], new NumericValue(
                                                    n, loc1), loc1), edge.Guard.SourceLocation)).Optimize(),
                                            edge.Guard.SourceLocation, edge.Guard.Comment);
                                        // N has to fit in an int because GeneralHarmonic takes an
                                        // int count and the loop index k is an int; larger values
                                        // abort the transformation.
                                        if (n > int.MaxValue || n < int.MinValue) {
                                            errors(String.Empty, "A possible value for the " +
                                                "number of elements N is too large to unroll a " +
                                                "Zipf distribution sampling expression.",
                                                Severity.Error, loc1);
                                            return null;
                                        }
                                        var gHarTerm = new Rational(MathNet.Numerics.SpecialFunctions
                                            .GeneralHarmonic((int)n, sVal));
                                        // For N below 1 this loop adds nothing, so that edge keeps
                                        // only the other destinations.
                                        for (int k = 1; k <= n; k++) {
                                            var curPowk = new FunctionCall(FunctionSymbol.Pow,
                                                new Expression[] {
                                                    new NumericValue(k, loc1),
                                                    sampExp.Parameters[0]
                                                }, sampExp.Location);
                                            var value = new Division(
                                                new NumericValue(1, sampExp.Location),
                                                new Multiplication(curPowk,
                                                new NumericValue(gHarTerm, loc1),
                                                curPowk.Location), sampExp.Location);

                                            var newProbability = new CommentedExpression(
                                                (new Multiplication(destination.Probability.Expression, value,
                                                sampExp.Location)).Optimize(), destination.Probability.SourceLocation,
                                                destination.Probability.Comment);

                                            var newAssignments = new Assignment[destination.Assignments.Length];
                                            Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);

                                            newAssignments[i] = new Assignment(assignment.Left, assignment.Right.ReplaceOne(sampExp,
                                                new NumericValue(k, loc1)), assignment.Index, assignment.Location, assignment.Comment);
                                            newDestinations.Add(new Destination(destination.TargetNode, newProbability,
                                                newAssignments, destination.SourceLocation, destination.Comment));
                                        }

                                        foreach (var dest in edge.Destinations) {
                                            if (dest != destination) { // Reference equality
                                                newDestinations.Add(dest);
                                            }
                                        }

                                        edgeQueue.AddLast(new Edge(edge.Label, edge.Rate, newGuard,
                                            newDestinations.ToArray(), edge.SourceLocation, edge.Comment));
                                    }
                                } else if (!sampExp.Distribution.IsDiscrete && (isFloor || isCeil)) {
                                    // This is the trickier part.
                                    var parameters = new double[sampExp.Parameters.Length];
                                    for (int j = 0; j < sampExp.Parameters.Length; j++) {
                                        var lit = sampExp.Parameters[j].Optimize() as NumericValue;
                                        if (lit == null) {
                                            errors(String.Empty, "Cannot determine the concrete value for a " +
                                                "parameter to unroll a discretised sampling expression.", Severity.Error,
                                                sampExp.Parameters[j].Location);
                                            return null;
                                        }
                                        parameters[j] = (double)lit.Value;
                                    }
                                    Func<double, double> rawcdf;
                                    // Distributions whose support covers the whole real line
                                    // (normal, Cauchy, Laplace, Student's t) need both a Max and a
                                    // Min bound, since otherwise the first and last values would
                                    // be unbounded.
                                    if (sampExp.Distribution == ProbabilityDistributionSymbol.Normal
                                            && minHigh != null && maxLow != null) { // Normal(μ, σ) (truncated)
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The standard deviation parameter σ " +
                                                "of a normal distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        // The lambda captures the parameters array, which is fixed
                                        // by this point, so later rawcdf calls use the values read
                                        // above.
                                        rawcdf = x => MathNet.Numerics.Distributions.Normal.CDF(parameters[0], parameters[1], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.FoldedNormal
                                            && minHigh != null && minHigh.Value >= 0) { // Folded normal with parameters μ, σ
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The standard deviation parameter σ " +
                                                "of a folded normal distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        // The support starts at 0, so a missing or negative Max
                                        // bound is replaced by 0. In that case maxLowLocation
                                        // keeps whatever it held before.
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        // FoldedNormalCDF is the helper further down; MathNet is
                                        // not used for this distribution.
                                        rawcdf = x => FoldedNormalCDF(parameters[0], parameters[1], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.LogNormal
                                            && minHigh != null && minHigh.Value >= 0) { // Log-normal with parameters μ, σ
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The shape parameter σ of a " +
                                                "log-normal distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.LogNormal.CDF(parameters[0], parameters[1], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Cauchy
                                            && maxLow != null && minHigh != null) { // Cauchy(x0, γ)
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The scale parameter γ " +
                                                "of a Cauchy distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.Cauchy.CDF(parameters[0], parameters[1], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Chi
                                            && minHigh != null && minHigh.Value >= 0) { // Chi(k)
                                        if (parameters[0] <= 0) {
                                            errors(String.Empty, "The degrees-of-freedom parameter k " +
                                                "of a chi distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[0].Location);
                                            return null;
                                        }
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.Chi.CDF(parameters[0], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.ChiSquared
                                            && minHigh != null && minHigh.Value >= 0) { // χ²(k)
                                        if (parameters[0] <= 0) {
                                            errors(String.Empty, "The degrees-of-freedom parameter k " +
                                                "of a chi-squared distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[0].Location);
                                            return null;
                                        }
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.ChiSquared.CDF(parameters[0], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Erlang
                                            && minHigh != null && minHigh.Value >= 0) { // Erlang(k, λ)
                                        // The shape must be a whole positive number because it is
                                        // cast to int for Erlang.CDF; a fractional shape such as
                                        // 2.5 is rejected.
                                        if (parameters[0] <= 0 || (int)parameters[0] != parameters[0]) {
                                            errors(String.Empty, "The shape parameter k of an " +
                                                "Erlang distribution must be a positive integer.", Severity.Error,
                                                sampExp.Parameters[0].Location);
                                            return null;
                                        }
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.Erlang.CDF((int)parameters[0], parameters[1], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Exponential
                                            && minHigh != null && minHigh.Value >= 0) { // Exponential(λ)
                                        if (parameters[0] <= 0) {
                                            errors(String.Empty, "The rate parameter λ of an " +
                                                "exponential distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[0].Location);
                                            return null;
                                        }
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.Exponential.CDF(parameters[0], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.FisherSnedecor
                                            && minHigh != null && minHigh.Value >= 0) { // F(d1, d2)
                                        if (parameters[0] <= 0) {
                                            errors(String.Empty, "The degrees-of-freedom parameters of a " +
                                                "Fisher-Snedecor distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[0].Location);
                                            return null;
                                        }
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The degrees-of-freedom parameters of a " +
                                                "Fisher-Snedecor distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.FisherSnedecor.CDF(parameters[0], parameters[1], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Gamma
                                            && minHigh != null && minHigh.Value >= 0) { // Gamma(α, β)
                                        if (parameters[0] <= 0) {
                                            errors(String.Empty, "The shape parameter α of a " +
                                                "gamma distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[0].Location);
                                            return null;
                                        }
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The rate parameter β of a " +
                                                "gamma distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.Gamma.CDF(parameters[0], parameters[1], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.InverseGamma
                                            && minHigh != null && minHigh.Value >= 0) { // InvG(α, β)
                                        if (parameters[0] <= 0) {
                                            errors(String.Empty, "The shape parameter α of a " +
                                                "gamma distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[0].Location);
                                            return null;
                                        }
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The scale parameter β of a " +
                                                "gamma distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.InverseGamma.CDF(parameters[0], parameters[1], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Laplace
                                            && minHigh != null && maxLow != null) { // Laplace(μ, b)
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The scale parameter b of a " +
                                                "Laplace distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.Laplace.CDF(parameters[0], parameters[1], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Pareto
                                            && minHigh != null && minHigh.Value >= 0) { // Pareto(x_0, α)
                                        if (parameters[0] <= 0) {
                                            errors(String.Empty, "The scale parameter of a " +
                                                "Pareto distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[0].Location);
                                            return null;
                                        }
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The shape parameter α of a " +
                                                "Pareto distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        // The Pareto support starts at the scale x0, so a missing
                                        // lower bound, or one below x0, is replaced by x0
                                        // converted from double to Rational.
                                        if (maxLow == null || (double)maxLow.Value < parameters[0]) {
                                            maxLow = new Rational(parameters[0]);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.Pareto.CDF(parameters[0], parameters[1], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Rayleigh
                                            && minHigh != null && minHigh.Value >= 0) { // Rayleigh(σ)
                                        if (parameters[0] <= 0) {
                                            errors(String.Empty, "The scale parameter σ of a " +
                                                "Rayleigh distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[0].Location);
                                            return null;
                                        }
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.Rayleigh.CDF(parameters[0], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.StudentT
                                            && maxLow != null && minHigh != null) { // t(ν, μ, σ)
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The scale parameter σ of a " +
                                                "Student's t-distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        if (parameters[2] <= 0) {
                                            errors(String.Empty, "The degrees-of-freedom parameter ν of a " +
                                                "Student's t-distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[2].Location);
                                            return null;
                                        }
                                        // Arguments are passed as location, scale and degrees of
                                        // freedom, in that order, to MathNet's StudentT.CDF.
                                        rawcdf = x => MathNet.Numerics.Distributions.StudentT.CDF(parameters[0], parameters[1], parameters[2], x);
                                    } else if (sampExp.Distribution == ProbabilityDistributionSymbol.Weibull
                                            && minHigh != null && minHigh.Value >= 0) { // Weibull(k, λ)
                                        if (parameters[0] <= 0) {
                                            errors(String.Empty, "The shape parameter k of a " +
                                                "Weibull distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[0].Location);
                                            return null;
                                        }
                                        if (parameters[1] <= 0) {
                                            errors(String.Empty, "The scale parameter λ of a " +
                                                "Weibull distribution must be positive.", Severity.Error,
                                                sampExp.Parameters[1].Location);
                                            return null;
                                        }
                                        if (maxLow == null || maxLow.Value < 0) {
                                            maxLow = new Rational(0);
                                        }
                                        rawcdf = x => MathNet.Numerics.Distributions.Weibull.CDF(parameters[0], parameters[1], x);
                                    } else {
                                        // Reached for a continuous distribution not listed above,
                                        // or for a listed one whose required truncation bounds are
                                        // missing or negative. It is handled exactly like other
                                        // unsupported patterns.
                                        if (ignoreUnsupportedPatterns) {
                                            ignoreSet.Add(exp);
                                            continue;
                                        } else {
                                            errors(String.Empty, "Unsupported sampling expression pattern with " +
                                                $"distribution \"{sampExp.Distribution.Name}\".", Severity.Error, sampExp.Location);
                                            return null;
                                        }
                                    }

                                    // Both bounds are set here: every accepted branch requires
                                    // minHigh, and maxLow was either required or given a default.
                                    // An empty range, where the lower bound exceeds the upper one,
                                    // is reported at the upper bound.
                                    if (maxLow.Value > minHigh.Value) {
                                        errors(String.Empty, "The lower truncation bound must be smaller than " +
                                            "or equal to the upper truncation bound when unrolling a " +
                                            "discretised sampling expression.", Severity.Error, minHighLocation);
                                        return null;
                                    }

                                    // The lower bound may not go below a fixed limit raised by the
                                    // destination count plus one; outside it the transformation
                                    // aborts.
                                    if (maxLow.Value < -536870912 + edge.Destinations.Length + 1) {
                                        errors(String.Empty, "The lower truncation bound is too small to unroll " +
                                            "a discretised sampling expression.", Severity.Error, maxLowLocation);
                                        return null;
                                    }

                                    // The upper bound is likewise limited by a fixed limit lowered
                                    // by the destination count plus one, so the int conversions
                                    // and the list capacity below operate on these bounded values.
                                    if (minHigh.Value > 536870911 - edge.Destinations.Length - 1) {
                                        errors(String.Empty, "The upper truncation bound is too large to unroll " +
                                            "a discretised sampling expression.", Severity.Error, minHighLocation);
                                        return null;
                                    }

                                    errors(String.Empty, "Unrolling a discretised continuous distribution sampling " +
                                        "expression. Results will likely be affected by floating-point errors.",
                                        Severity.Warning, sampExp.Location);

                                    // Integral bounds are used as they are. Fractional bounds are
                                    // rounded up for ceil and down for floor. Example: bounds 0.5
                                    // and 3.7 give values 0..3 under floor and 1..4 under ceil.
                                    int first = maxLow.Value.IsInteger ? (int)maxLow.Value
                                        : isCeil ? (int)Math.Ceiling((double)maxLow.Value) : (int)Math.Floor((double)maxLow.Value);
                                    int last = minHigh.Value.IsInteger ? (int)minHigh.Value
                                        : isCeil ? (int)Math.Ceiling((double)minHigh.Value) : (int)Math.Floor((double)minHigh.Value);

                                    var newDestinations = new List<Destination>(last - first + edge.Destinations.Length);
                                    // Under floor, value k collects the mass of [k, k + 1), i.e.
                                    // CDF(k + 1) − CDF(k); under ceil it collects (k − 1, k]. The
                                    // first value also absorbs all mass below it and the last all
                                    // mass above it, which is the Max/Min clamping. Example:
                                    // floor(max(0, min(2, Exponential(1)))) gives ≈0.632, ≈0.233
                                    // and ≈0.135 for 0, 1 and 2. With first == last the single
                                    // value gets 1.
                                    for (int k = first; k <= last; k++) {
                                        double val;
                                        if (first == last) {
                                            val = 1;
                                        } else if (k == first) {
                                            val = rawcdf(k + 1 - (isCeil ? 1 : 0));
                                        } else if (k == last) {
                                            val = 1 - rawcdf(k - (isCeil ? 1 : 0));
                                        } else {
                                            val = rawcdf(k + 1 - (isCeil ? 1 : 0)) - rawcdf(k - (isCeil ? 1 : 0));
                                        }

                                        // Zero and negative probabilities, which floating-point
                                        // subtraction can produce, are dropped; a NaN is kept,
                                        // because the comparison with 0 is false for it.
                                        if (!(val <= 0)) { // Skip values that are not positive
                                            // The probability is the old one times a Rational
                                            // built from the double; it is not passed through
                                            // Optimize here.
                                            var newProbability = new CommentedExpression(new Multiplication(
                                                destination.Probability.Expression, new NumericValue(new Rational(val),
                                                sampExp.Location), sampExp.Location), destination.Probability.SourceLocation,
                                                destination.Probability.Comment);

                                            var newAssignments = new Assignment[destination.Assignments.Length];
                                            Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);

                                            newAssignments[i] = new Assignment(assignment.Left, assignment.Right.ReplaceOne(sampExp,
                                                new NumericValue(k, sampExp.Location)), assignment.Index, assignment.Location, assignment.Comment);
                                            newDestinations.Add(new Destination(destination.TargetNode, newProbability,
                                                newAssignments, destination.SourceLocation, destination.Comment));
                                        }
                                    }

                                    foreach (var dest in edge.Destinations) {
                                        if (dest != destination) { // Reference equality
                                            newDestinations.Add(dest);
                                        }
                                    }

                                    // The guard is kept as it is, because all parameters are
                                    // already literal numbers and no case split on them is needed.
                                    edgeQueue.AddLast(new Edge(edge.Label, edge.Rate, edge.Guard,
                                        newDestinations.ToArray(), edge.SourceLocation, edge.Comment));
                                } else {
                                    // Reached for a discrete distribution wrapped in Floor, Ceil,
                                    // Min or Max, for a continuous one without Floor or Ceil, and
                                    // for any other distribution; it follows the same
                                    // ignore-or-abort rule as above.
                                    if (ignoreUnsupportedPatterns) {
                                        ignoreSet.Add(exp);
                                        continue;
                                    }

                                    errors(String.Empty, "Unsupported sampling expression pattern with " +
                                        $"distribution \"{sampExp.Distribution.Name}\".", Severity.Error, curExp.Location);
                                    return null;
                                }
                                
                                // Jumps past the code that keeps the edge, because this edge has
                                // been replaced by the queued edges built above.
                                goto next;
                            }
                        }
                    }

                    // Only edges without any remaining supported pattern get here. Their
                    // destinations are retargeted to the new locations, while probabilities and
                    // assignments are reused as they are.
                    var destinations = Array.ConvertAll(edge.Destinations, dest => new Destination(locMap[dest.TargetNode],
                        dest.Probability, dest.Assignments, dest.SourceLocation, dest.Comment));
                    newEdges.Add(new Edge(edge.Label, edge.Rate, edge.Guard, destinations, edge.SourceLocation, edge.Comment));

                    // Empty labelled statement that a rewritten edge jumps to, so that its dequeue
                    // loop continues with the next queued edge.
                    next:;
                }

                // Each location is finalized exactly once, after its queue is empty and all
                // surviving edges are collected.
                newLocation.Finalize(oldLocation.TimeProgress, oldLocation.TransientValues, newEdges.ToArray());
            }

            // The result reuses variables, the initial-state restriction and functions, and maps
            // the initial locations to their copies through locMap.
            var newAutomaton = new Automaton(automaton.Name, automaton.Variables,
                automaton.InitialStatesRestriction, newLocations, automaton.InitialLocations.SelectArray(il => locMap[il]),
                automaton.Functions, automaton.SourceLocation, automaton.Comment);
            return newAutomaton;
        }
        
        /// <summary>
        /// Collects abstraction intervals for every sampling expression whose distribution lacks
        /// finite support, then rewrites the automaton with them. User intervals are looked up
        /// either by the name of a NamedExpression wrapping the draw or by the distribution's name.
        /// If there are none, equal-probability intervals are computed from intervalProbability.
        /// With only residualProbability given, unit-width intervals are computed by the Residual
        /// helpers. Any failure returns null after reporting.
        /// </summary>
        public static Automaton UnrollContinuousDistributions(this Automaton automaton,
                Dictionary<string, DoubleInterval[]> disjointSortedIntervals,
                double? intervalProbability, double? residualProbability, ComponentErrorHandler ceh) {
            // A null interval table is treated like an empty one, so the named pass is skipped
            // entirely.
            if (disjointSortedIntervals == null) {
                disjointSortedIntervals = new Dictionary<string, DoubleInterval[]>();
            }
            // Keys pair a name (null for an unnamed draw) with the sampling expression. Values
            // pair each interval with its probability expression. A null probability marks
            // user-supplied intervals, whose probability DoUnrollContinuousDistributions computes
            // later from their concrete bounds.
            var dict = new Dictionary<Pair<string, SamplingExpression>, Pair<ExpressionInterval, Expression>[]>();

            // These flags are shared with the local CheckIntervalCoverage so that each
            // informational note about non-standard parameters is emitted at most once per call.
            bool printedNormalInfo = false;
            bool printedFoldedNormalInfo = false;
            bool printedExponentialInfo = false;
            bool printedUniformInfo = false;

            // First, pass over all expressions and make a dictionary of named sampling expressions paired with their intervals/probabilities
            foreach (var location in automaton.Locations) {
                foreach (var edge in location.Edges) {
                    foreach (var destination in edge.Destinations) {
                        foreach (var assignment in destination.Assignments) {
                            var rhs = assignment.Right;

                            // Named pass: each NamedExpression that wraps a non-finite-support
                            // draw whose name has user intervals is checked, registered once per
                            // (name, expression) pair, and coverage-checked on first registration.
                            if (disjointSortedIntervals.Count != 0) {
                                var namedMap = new List<NamedExpression>();
                                foreach (var namedExp in rhs.Descendants.OfType<NamedExpression>()) {
                                    var exp = namedExp.Expression;
                                    if (exp is SamplingExpression sampExp) {
                                        // Draws with finite support are left to
                                        // UnrollFiniteDistributions and are never abstracted here.
                                        if (sampExp.Distribution.IsFiniteSupport) {
                                            continue;
                                        }

                                        var key = Pair.Create(namedExp.Name, sampExp);
                                        if (disjointSortedIntervals.TryGetValue(namedExp.Name, out var doubleIntervals)) {
                                            if (!SetupExpressionAndSanityCheck(sampExp)) {
                                                return null;
                                            }

                                            if (!dict.ContainsKey(key)) {
                                                dict.Add(key, Array.ConvertAll(doubleIntervals, di => Pair.Create(ExpressionIntervalExtensions.ToExpressionInterval(di, sampExp.Location), (Expression)null)));
                                                if (!CheckIntervalCoverage(sampExp, doubleIntervals)) {
                                                    return null;
                                                }
                                            }
                                            namedMap.Add(namedExp);
                                        }
                                    }
                                }

                                // The named draws are replaced by 0 only in the local rhs, so that
                                // the unnamed pass below does not register their inner sampling
                                // expressions a second time; the assignment itself is not changed.
                                if (namedMap.Count != 0) {
                                    var replacement = new NumericValue(0, destination.SourceLocation);
                                    rhs = namedMap.Aggregate(rhs, (cur, next) => cur.ReplaceAll(next, replacement));
                                }
                            }

                            // Unnamed pass: every remaining non-finite-support draw is registered
                            // under a null name, first by looking up its distribution's name in
                            // the user table, otherwise by computing equal-probability intervals.
                            if (disjointSortedIntervals.Count != 0 || intervalProbability.HasValue) {
                                foreach (var sampExp in rhs.Descendants.OfType<SamplingExpression>().Where(sexp => !sexp.Distribution.IsFiniteSupport)) {
                                    var key = Pair.Create(null as string, sampExp);
                                    if (!dict.ContainsKey(key)) {
                                        if (!SetupExpressionAndSanityCheck(sampExp)) {
                                            return null;
                                        }

                                        if (disjointSortedIntervals.TryGetValue(sampExp.Distribution.Name, out var doubleIntervals)) {
                                            dict.Add(key, Array.ConvertAll(doubleIntervals, di => Pair.Create(ExpressionIntervalExtensions.ToExpressionInterval(di, sampExp.Location), (Expression)null)));
                                            if (!CheckIntervalCoverage(sampExp, doubleIntervals)) {
                                                return null;
                                            }
                                        } else if (intervalProbability.HasValue) {
                                            var se = sampExp;
                                            // The four helpers each return null for a distribution
                                            // they do not handle, and the first non-null result is
                                            // used. When residualProbability is null, they use
                                            // intervalProbability as the residual too.
                                            var islist = GetExponentialIntervals(se, intervalProbability.Value, residualProbability)
                                                ?? GetUniformIntervals(se, intervalProbability.Value, residualProbability)
                                                ?? GetNormalIntervals(se, intervalProbability.Value, residualProbability)
                                                ?? GetFoldedNormalIntervals(se, intervalProbability.Value, residualProbability);
                                            if (islist == null) {
                                                ceh(String.Empty, "Unsupported sampling assignment.", Severity.Error, sampExp.Location);
                                                return null;
                                            }
                                            dict.Add(key, islist);
                                        }
                                    }
                                }
                            }

                            // Draws still without an entry can only occur when neither user
                            // intervals nor intervalProbability applied to them.
                            var exps2 = rhs.Descendants.OfType<SamplingExpression>().Where(sexp
                                => !sexp.Distribution.IsFiniteSupport
                                && !dict.ContainsKey(Pair.Create(null as string, sexp))).ToList();
                            if (exps2.Count != 0) {
                                // Residual-only mode accepts exactly one such draw per assignment.
                                // The helpers receive the original assignment.Right rather than
                                // the local rhs, because the exponential variant also accepts a
                                // draw plus an integer-typed term.
                                if (intervalProbability == null && residualProbability != null) {
                                    if (exps2.Count != 1) {
                                        ceh(String.Empty, "Unsupported sampling assignment.", Severity.Error, assignment.Right.Location);
                                        return null;
                                    }
                                    var exp = exps2[0];
                                    var key = Pair.Create(null as string, exp);
                                    if (!dict.ContainsKey(key)) {
                                        var islist = GetExponentialIntervalsResidual(assignment.Right, residualProbability.Value)
                                            ?? GetUniformIntervalsResidual(assignment.Right, residualProbability.Value)
                                            ?? GetNormalIntervalsResidual(assignment.Right, residualProbability.Value)
                                            ?? GetFoldedNormalIntervalsResidual(assignment.Right, residualProbability.Value);
                                        if (islist == null) {
                                            ceh(String.Empty, "Unsupported sampling assignment.", Severity.Error, assignment.Right.Location);
                                            return null;
                                        }
                                        dict.Add(key, islist);
                                    }
                                } else {
                                    // Without intervalProbability and without residualProbability
                                    // an uncovered draw cannot be abstracted, so the first one
                                    // found is reported.
                                    ceh(String.Empty, "No abstraction intervals provided for sampling expression.", Severity.Error, exps2[0].Location);
                                    return null;
                                }
                            }
                        }
                    }
                }
            }

            // Only reached when every assignment has been scanned without an error; the rewrite
            // itself happens in DoUnrollContinuousDistributions.
            return DoUnrollContinuousDistributions(automaton, dict, ceh);

            // Rejects a draw if any of its direct children carries the Sampling expression class.
            bool SetupExpressionAndSanityCheck(SamplingExpression se) {
                if (se.Children.Any(child => child.ExpressionClass.HasFlag(ExpressionClasses.Sampling))) {
                    ceh(String.Empty, "Nested sampling expressions are not supported.", Severity.Error, se.Location);
                    return false;
                }
                return true;
            }

            // For normal, folded normal, exponential and uniform draws, the user intervals must
            // exactly tile the standard support: the whole real line for normal, [0, ∞) for folded
            // normal and exponential, and [0, 1] for uniform. Other distributions pass unchecked.
            bool CheckIntervalCoverage(SamplingExpression se, DoubleInterval[] doubleIntervals) {
                if (se.Distribution == ProbabilityDistributionSymbol.Normal) {
                    if (!printedNormalInfo) {
                        // The note is shown only when the parameters differ from the standard
                        // ones, and at most once per call because the flag is set when it is
                        // emitted.
                        if (!NumericValue.Zero.Equals(se.Parameters[0]) || !NumericValue.One.Equals(se.Parameters[1])) {
                            ceh(String.Empty, "Abstraction intervals for normal distributions are always interpreted relative to " +
                                "the underlying standard normal distribution, i.e. Normal(0, 1).", Severity.Info, se.Location);
                            printedNormalInfo = true;
                        }
                    }
                    if (!DistributionUnrolling.CheckIntervalCoverage(doubleIntervals, DoubleInterval.Universal, ceh.GetLocationErrorHandler(se.Location))) {
                        return false;
                    }
                } else if (se.Distribution == ProbabilityDistributionSymbol.FoldedNormal) {
                    if (!printedFoldedNormalInfo) {
                        if (!NumericValue.Zero.Equals(se.Parameters[0]) || !NumericValue.One.Equals(se.Parameters[1])) {
                            ceh(String.Empty, "Abstraction intervals for folded normal distributions are always interpreted " +
                                "relative to the specified mean and standard deviation.", Severity.Info, se.Location);
                            printedFoldedNormalInfo = true;
                        }
                    }
                    if (!DistributionUnrolling.CheckIntervalCoverage(doubleIntervals, DoubleInterval.ZeroToInfinity, ceh.GetLocationErrorHandler(se.Location))) {
                        return false;
                    }
                } else if (se.Distribution == ProbabilityDistributionSymbol.Exponential) {
                    // An exponential draw has a single parameter, so only a rate other than the
                    // literal 1 triggers the note.
                    if (!printedExponentialInfo && !NumericValue.One.Equals(se.Parameters[0])) {
                        ceh(String.Empty, "Abstraction intervals for exponential distributions are always interpreted relative to " +
                            "the underlying standard exponential distribution, i.e. Exponential(1).", Severity.Info, se.Location);
                        printedExponentialInfo = true;
                    }
                    if (!DistributionUnrolling.CheckIntervalCoverage(doubleIntervals, DoubleInterval.ZeroToInfinity, ceh.GetLocationErrorHandler(se.Location))) {
                        return false;
                    }
                } else if (se.Distribution == ProbabilityDistributionSymbol.Uniform) {
                    if (!printedUniformInfo) {
                        if (!NumericValue.Zero.Equals(se.Parameters[0]) || !NumericValue.One.Equals(se.Parameters[1])) {
                            ceh(String.Empty, "Abstraction intervals for uniform distributions are always interpreted relative to " +
                                "the underlying standard uniform distribution, i.e. Uniform(0, 1).", Severity.Info, se.Location);
                            printedUniformInfo = true;
                        }
                    }
                    var unitInterval = new DoubleInterval(new DoubleLowerBound(0, true), new DoubleUpperBound(1, true));
                    if (!DistributionUnrolling.CheckIntervalCoverage(doubleIntervals, unitInterval, ceh.GetLocationErrorHandler(se.Location))) {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Builds equal-probability intervals for Exponential(1) starting at 0, then divides each
        /// bound by the rate expression unless the rate is the literal 1, because X/λ follows
        /// Exponential(λ) when X follows Exponential(1). Probabilities stay unchanged. Since CDF(0)
        /// = 0, GetIntervals produces only upward intervals here.
        /// </summary>
        private static Pair<ExpressionInterval, Expression>[] GetExponentialIntervals(SamplingExpression se, double intervalProbability, double? residualProbabilityOrNull) {
            if (se.Distribution != ProbabilityDistributionSymbol.Exponential) {
                return null;
            }
            double residualProbability = residualProbabilityOrNull ?? intervalProbability;
            var rate = se.Parameters[0];
            var intervals = GetIntervals(se.Location, intervalProbability, residualProbability, x => MathNet.Numerics.Distributions.Exponential.CDF(1, x), y => MathNet.Numerics.Distributions.Exponential.InvCDF(1, y));
            if (!NumericValue.One.Equals(rate)) {
                for (int i = 0; i < intervals.Length; i++) {
                    var interval = intervals[i].Item1;
                    // The first interval's lower bound is 0, and 0/λ is still 0, so it is left
                    // undivided; an open-ended upper bound (null) stays null.
                    interval = new ExpressionInterval(i == 0 ? interval.Lower : new Division(interval.Lower, rate, interval.Lower.Location),
                        interval.IsLowerInclusive, interval.Upper == null ? null : new Division(interval.Upper, rate, interval.Upper.Location), interval.IsUpperInclusive);
                    intervals[i] = Pair.Create(interval, intervals[i].Item2);
                }
            }
            return intervals;
        }

        /// <remarks>
        /// Distributes as follows:
        /// [0, 1], [1, 2], ..., [n - 2, n - 1], [n - 1, ∞) <br/>
        /// where n = (int)Math.Ceiling(GetExponentialQuantile(rate, residualProbability)) + 1
        /// </remarks>
        private static Pair<ExpressionInterval, Expression>[] GetExponentialIntervalsResidual(Expression rhs, double residualProbability) {
            // Accepts a bare exponential draw, or an addition with the draw on either side and an
            // integer-typed other term; that term is only type-checked and does not change the
            // intervals.
            SamplingExpression se;
            Expression nonse;
            if (rhs is Addition add) {
                se = add.Left as SamplingExpression;
                if (se == null) {
                    se = add.Right as SamplingExpression;
                    nonse = add.Left;
                } else {
                    nonse = add.Right;
                }
            } else {
                se = rhs as SamplingExpression;
                nonse = new NumericValue(0, rhs.Location);
            }
            if (se == null || se.Distribution != ProbabilityDistributionSymbol.Exponential) {
                return null;
            }
            var rate = se.Parameters[0];
            if (!IntegerType.Instance.IsAssignableFrom(nonse.Type)) {
                return null;
            }

            // The rate's smallest possible value must be a positive literal. Using it gives the
            // largest quantile, so the tail interval lies beyond the residual quantile for every
            // rate in range. Example: minimum rate 1 and residual 0.05 give −ln 0.05 ≈ 2.996,
            // hence n = 4 and the intervals [0,1], [1,2], [2,3], [3,∞).
            var rateLowerV = rate.GetMinimumValue() as NumericValue;
            if (rateLowerV == null || rateLowerV.Value <= 0) {
                return null;
            }
            double rateLower = (double)rateLowerV.Value;
            int n = (int)Math.Ceiling(GetExponentialQuantile(rateLower, residualProbability)) + 1;
            var loc = se.Location;

            Expression val;
            ExpressionInterval interval;
            var ret = new Pair<ExpressionInterval, Expression>[n];
            for (int i = 0; i < ret.Length - 1; i++) {
                // Interval probabilities are symbolic in the rate expression, CDF(i + 1) − CDF(i);
                // the tail gets 1 − CDF(n − 1), which is e^(−3·rate) in the example above.
                val = new Subtraction(GetExponentialCDF(rate, i + 1, loc), GetExponentialCDF(rate, i, loc), loc);
                interval = new ExpressionInterval(new NumericValue(i, loc), true, new NumericValue(i + 1, loc), true);
                ret[i] = Pair.Create(interval, val);
            }
            val = new Subtraction(new NumericValue(1, loc), GetExponentialCDF(rate, ret.Length - 1, loc), loc);
            interval = new ExpressionInterval(new NumericValue(ret.Length - 1, loc), true, null, false);
            ret[ret.Length - 1] = Pair.Create(interval, val);
            return ret;
        }

        /// <summary>
        /// Solves 1 − e^(−rate·x) = 1 − oneMinusP for x, giving −ln(oneMinusP)/rate.
        /// </summary>
        private static double GetExponentialQuantile(double rate, double oneMinusP) {
            return -Math.Log(oneMinusP) / rate;
        }

        /// <summary>
        /// Builds the symbolic CDF 1 − e^(−rate·x), with e stored as a Rational approximation of
        /// Math.E. x = 0 short-cuts to the literal 0.
        /// </summary>
        private static Expression GetExponentialCDF(Expression rate, int x, ILocation loc) {
            if (x == 0) {
                return new NumericValue(0, loc);
            }
            var e = new NumericValue(new Rational(Math.E), loc);
            var pow = new Multiplication(new UnaryMinus(rate, rate.Location), new NumericValue(x, loc), loc);
            var fc = new FunctionCall(FunctionSymbol.Pow, new Expression[] { e, pow }, loc);
            return new Subtraction(new NumericValue(1, loc), fc, loc);
        }

        /// <summary>
        /// Splits [lower, upper] into ceil(1/p) pieces of width p·(upper − lower), all symbolic in
        /// the parameters. All pieces but the last are half-open [from, to); the last is closed and
        /// ends at upper with the leftover probability 1 − (count − 1)·p. Example: p = 0.3 gives
        /// cut points at fractions 0.3, 0.6 and 0.9, and the last piece gets 0.1.
        /// </summary>
        private static Pair<ExpressionInterval, Expression>[] GetUniformIntervals(SamplingExpression se, double intervalProbability, double? a) {
            if (se.Distribution != ProbabilityDistributionSymbol.Uniform) {
                return null;
            }
            var lower = se.Parameters[0];
            var upper = se.Parameters[1];
            int intervalCount = (int)Math.Ceiling(1 / intervalProbability);
            var ret = new Pair<ExpressionInterval, Expression>[intervalCount];
            var prob = new NumericValue(new Rational(intervalProbability), se.Location);
            var range = new Subtraction(upper, lower, se.Location);
            Expression from = lower;
            for (int i = 0; i < intervalCount; i++) {
                Expression to = i == intervalCount - 1 ? upper : new Addition(lower, new Multiplication(range,
                    new NumericValue(new Rational((i + 1) * intervalProbability), se.Location), se.Location), se.Location);
                var interval = new ExpressionInterval(from, true, to, i == intervalCount - 1);
                var chanceExp = i == intervalCount - 1 ? new NumericValue(new Rational(1 - (intervalCount - 1) * intervalProbability), se.Location) : prob;
                ret[i] = Pair.Create(interval, (Expression)chanceExp);
                from = to;
            }
            return ret;
        }

        /// <remarks>
        /// Distributes as follows: <br/>
        /// [l, l + 1], [l + 1, l + 2], ..., [u - 1, u] <br/>
        /// where l = (int)Rational.Floor(minimum of the lower bound) and u = (int)Rational.Ceil(maximum of the upper bound)
        /// </remarks>
        private static Pair<ExpressionInterval, Expression>[] GetUniformIntervalsResidual(Expression rhs, double a) {
            if (!(rhs is SamplingExpression se) || se.Distribution != ProbabilityDistributionSymbol.Uniform) {
                return null;
            }
            var lower = se.Parameters[0];
            var upper = se.Parameters[1];
            var lowerLow = lower.GetMinimumValue() as NumericValue;
            if (lowerLow == null) {
                return null;
            }
            var upperHigh = upper.GetMaximumValue() as NumericValue;
            if (upperHigh == null || lowerLow.Value > upperHigh.Value) {
                return null;
            }
            var lowerInt = (int)Rational.Floor(lowerLow.Value);
            var upperInt = (int)Rational.Ceil(upperHigh.Value);
            int n = upperInt - lowerInt;
            var loc = se.Location;
            // When both extremes coincide, the draw is a single point, so one closed point
            // interval with probability 1 is returned.
            if (lowerLow.Value == upperHigh.Value) {
                var ret = new Pair<ExpressionInterval, Expression>[] {
                    Pair.Create(new ExpressionInterval(
                        new NumericValue(lowerLow.Value, loc), true,
                        new NumericValue(upperHigh.Value, loc), true),
                        (Expression)new NumericValue(1, loc))
                };
                return ret;
            }

            Expression val;
            ExpressionInterval interval;
            var ret2 = new Pair<ExpressionInterval, Expression>[n];
            for (int i = lowerInt; i < upperInt; i++) {
                val = new Subtraction(GetUniformCDF(lower, upper, i + 1, loc), GetUniformCDF(lower, upper, i, loc), loc);
                interval = new ExpressionInterval(new NumericValue(i, loc), true, new NumericValue(i + 1, loc), true);
                ret2[i - lowerInt] = Pair.Create(interval, val);
            }
            return ret2;
        }

        /// <summary>
        /// Builds the CDF as nested choices: 0 when x ≤ lower, otherwise 1 when x ≥ upper,
        /// otherwise (x − lower)/(upper − lower). The first test wins when both hold.
        /// </summary>
        private static Choice GetUniformCDF(Expression lower, Expression upper, Rational x, ILocation loc) {
            var xLit = new NumericValue(x, loc);
            var left = new Division(new Subtraction(xLit, lower, loc), new Subtraction(upper, lower, loc), loc);
            var inner = new LessThanOrEqual(xLit, lower, loc);
            var inner2 = new GreaterThanOrEqual(xLit, upper, loc);
            return new Choice(inner, new NumericValue(0, loc), new Choice(inner2, new NumericValue(1, loc), left, loc), loc);
        }

        /// <summary>
        /// The standard deviation must optimize to a positive literal, because the CDF and the
        /// inverse of Normal(0, σ) are evaluated numerically. Intervals are grown from 0, where the
        /// CDF is 0.5, in both directions, then shifted by the mean expression unless the mean is
        /// the literal 0.
        /// </summary>
        private static Pair<ExpressionInterval, Expression>[] GetNormalIntervals(SamplingExpression se, double intervalProbability, double? residualProbabilityOrNull) {
            if (se.Distribution != ProbabilityDistributionSymbol.Normal) {
                return null;
            }
            double residualProbability = residualProbabilityOrNull ?? intervalProbability;
            var loc = se.Location;
            var location = se.Parameters[0];
            var stddev = se.Parameters[1].Optimize() as NumericValue;
            if (stddev == null) {
                return null;
            }
            double sigma = (double)stddev.Value;
            if (sigma <= 0) {
                return null;
            }
            var intervals = GetIntervals(loc, intervalProbability, residualProbability, x => MathNet.Numerics.Distributions.Normal.CDF(0, sigma, x), y => MathNet.Numerics.Distributions.Normal.InvCDF(0, sigma, y));
            if (!NumericValue.Zero.Equals(location)) {
                for (int i = 0; i < intervals.Length; i++) {
                    var interval = intervals[i].Item1;
                    interval = new ExpressionInterval(interval.Lower == null ? null : new Addition(interval.Lower, location, interval.Lower.Location), interval.IsLowerInclusive,
                        interval.Upper == null ? null : new Addition(interval.Upper, location, interval.Upper.Location), interval.IsUpperInclusive);
                    intervals[i] = Pair.Create(interval, intervals[i].Item2);
                }
            }
            return intervals;
        }

        /// <remarks>
        /// Distributes as follows: <br/>
        /// (-∞, μ - (h - 1)], [μ - (h - 1), μ - (h - 2)], ..., [μ - 1, μ], [μ, μ + 1],
        /// ..., [μ + (h - 2), μ + (h - 1)], [μ + (h - 1), ∞) <br/>
        /// where h = n / 2 and n = 2 * (int)Math.Ceiling(InverseCDF of Normal(0, σ) at 1 - residualProbability) + 2
        /// </remarks>
        private static Pair<ExpressionInterval, Expression>[] GetNormalIntervalsResidual(Expression rhs, double residualProbability) {
            if (!(rhs is SamplingExpression se) || se.Distribution != ProbabilityDistributionSymbol.Normal
                    || !IntegerType.Instance.IsAssignableFrom(se.Parameters[0].Type)) {
                return null;
            }
            var loc = se.Location;
            var location = se.Parameters[0];
            double sigma;
            if (!(se.Parameters[1].Optimize() is NumericValue stddev)) {
                return null;
            }
            sigma = (double)stddev.Value;
            if (sigma <= 0) {
                return null;
            }
            var normalDist = new MathNet.Numerics.Distributions.Normal(0, sigma);
            int n = 2 * (int)Math.Ceiling(normalDist.InverseCumulativeDistribution(1 - residualProbability)) + 2;

            Expression val;
            ExpressionInterval interval;
            var ret = new Pair<ExpressionInterval, Expression>[n];
            // The left intervals are filled from the middle outward at index h − i − 1, and the
            // right ones at h + i, so the array stays sorted in ascending order.
            for (int i = 0; i < n / 2 - 1; i++) {
                val = new NumericValue(new Rational(normalDist.CumulativeDistribution(-i)
                    - normalDist.CumulativeDistribution(-(i + 1))), loc);

                interval = new ExpressionInterval((new Subtraction(location,
                    new NumericValue((i + 1), loc), loc)).Optimize(), true,
                    (new Subtraction(location,
                    new NumericValue(i, loc), loc)).Optimize(), true);
                ret[n / 2 - i - 1] = Pair.Create(interval, val);

                interval = new ExpressionInterval((new Addition(location,
                    new NumericValue(i, loc), loc)).Optimize(), true,
                    (new Addition(location,
                    new NumericValue(i + 1, loc), loc)).Optimize(), true);
                ret[n / 2 + i] = Pair.Create(interval, val);
            }
            val = new NumericValue(new Rational(normalDist.CumulativeDistribution(-(n / 2 - 1))), loc);
            interval = new ExpressionInterval(null, false, (new Subtraction(location,
                new NumericValue(n / 2 - 1, loc), loc)).Optimize(), true);
            ret[0] = Pair.Create(interval, val);
            interval = new ExpressionInterval((new Addition(location,
                new NumericValue(n / 2 - 1, loc), loc)).Optimize(), true,
                null, false);
            ret[n - 1] = Pair.Create(interval, val);
            return ret;
        }

        /// <summary>
        /// Location and standard deviation must both be literals, the latter positive. The folded
        /// normal CDF is 0 at 0, so GetIntervals only grows intervals upward, and they are already
        /// in the scale of the drawn variable, with no shift.
        /// </summary>
        private static Pair<ExpressionInterval, Expression>[] GetFoldedNormalIntervals(SamplingExpression se, double intervalProbability, double? residualProbabilityOrNull) {
            if (se.Distribution != ProbabilityDistributionSymbol.FoldedNormal) {
                return null;
            }
            double residualProbability = residualProbabilityOrNull ?? intervalProbability;
            var locationValue = se.Parameters[0].Optimize() as NumericValue;
            if (locationValue == null) {
                return null;
            }
            double location = (double)locationValue.Value;
            var stddevValue = se.Parameters[1].Optimize() as NumericValue;
            if (stddevValue == null) {
                return null;
            }
            double stddev = (double)stddevValue.Value;
            if (stddev <= 0) {
                return null;
            }
            return GetIntervals(se.Location, intervalProbability, residualProbability, x => FoldedNormalCDF(location, stddev, x), y => FoldedNormalInverseCDF(location, stddev, y));
        }

        /// <summary>
        /// Builds n = 2·ceil(Q(1 − residual)) + 1 unit intervals from 0, with the last one
        /// open-ended. Probabilities are numeric CDF differences, carried forward through previous
        /// so each CDF value is computed once. Example: a quantile of 1.2 gives n = 5, i.e.
        /// [0,1]..[3,4] and [4,∞).
        /// </summary>
        private static Pair<ExpressionInterval, Expression>[] GetFoldedNormalIntervalsResidual(Expression rhs, double residualProbability) {
            if (!(rhs is SamplingExpression se) || se.Distribution != ProbabilityDistributionSymbol.FoldedNormal) {
                return null;
            }
            var locationValue = se.Parameters[0].Optimize() as NumericValue;
            if (locationValue == null) {
                return null;
            }
            double location = (double)locationValue.Value;
            var stddevValue = se.Parameters[1].Optimize() as NumericValue;
            if (stddevValue == null) {
                return null;
            }
            double stddev = (double)stddevValue.Value;
            if (stddev <= 0) {
                return null;
            }
            int n = 2 * (int)Math.Ceiling(FoldedNormalInverseCDF(location, stddev, 1 - residualProbability)) + 1;
            var loc = se.Location;

            Expression val;
            ExpressionInterval interval;
            var ret = new Pair<ExpressionInterval, Expression>[n];
            double previous = FoldedNormalCDF(location, stddev, 0);
            for (int i = 0; i < ret.Length - 1; i++) {
                double current = FoldedNormalCDF(location, stddev, i + 1);
                val = new NumericValue(new Rational(current - previous), loc);
                previous = current;
                interval = new ExpressionInterval(new NumericValue(i, loc), true, new NumericValue(i + 1, loc), true);
                ret[i] = Pair.Create(interval, val);
            }
            val = new NumericValue(new Rational(1 - previous), loc);
            interval = new ExpressionInterval(new NumericValue(ret.Length - 1, loc), true, null, false);
            ret[ret.Length - 1] = Pair.Create(interval, val);
            return ret;
        }

        /// <summary>
        /// Generic equal-probability construction around startFrom. Upward, it adds half-open
        /// intervals [from, to), each worth intervalProbability, until the CDF reaches 1 −
        /// residual, then a tail [from, ∞) with the rest. Downward it mirrors this with (to, from].
        /// Example for Exponential(1) with p = r = 0.25: cut points ≈0.288, 0.693 and 1.386, then a
        /// tail from 1.386, four intervals of 0.25 each.
        /// </summary>
        private static Pair<ExpressionInterval, Expression>[] GetIntervals(ILocation loc, double intervalProbability, double residualProbability,
                Func<double, double> cdf, Func<double, double> inverseCdf, double startFrom = 0) {
            var islist = new LinkedList<Pair<ExpressionInterval, Expression>>();
            // One literal instance is shared by all regular intervals; only the tails get their
            // own probability values.
            var chanceExp = new NumericValue(new Rational(intervalProbability), loc);
            // Right/upward
            double cdfStart = cdf(startFrom);
            double cur = cdfStart;
            var from = new NumericValue(new Rational(startFrom), loc);
            for (int n = 1; cur < 1 - residualProbability; n++) {
                cur = cdfStart + n * intervalProbability;
                double to = inverseCdf(cur);
                NumericValue lastFrom = from;
                from = new NumericValue(new Rational(to), loc);
                islist.AddLast(Pair.Create(new ExpressionInterval(lastFrom, true, from, false), (Expression)chanceExp));
            }
            // The upward tail is added only while some mass is left, i.e. when the last CDF step
            // stayed below 1.
            if (cur < 1) {
                islist.AddLast(Pair.Create(new ExpressionInterval(from, true, null, false), (Expression)new NumericValue(new Rational(1 - cur), loc)));
            }

            // Left/downward
            var startTo = startFrom;
            cur = cdfStart;
            from = new NumericValue(new Rational(startTo), loc);
            for (int n = 1; cur > residualProbability; n++) {
                cur = cdfStart - n * intervalProbability;
                double to = inverseCdf(cur);
                NumericValue last = from;
                from = new NumericValue(new Rational(to), loc);
                // AddFirst puts each downward interval in front, so the final array is sorted in
                // ascending order.
                islist.AddFirst(Pair.Create(new ExpressionInterval(from, false, last, true), (Expression)chanceExp));
            }
            // The downward tail (−∞, from) carries the remaining CDF mass below the last cut
            // point, and is omitted when none is left.
            if (cur > 0) {
                islist.AddFirst(Pair.Create(new ExpressionInterval(null, false, from, false), (Expression)new NumericValue(new Rational(cur), loc)));
            }
            return islist.ToArray();
        }

        /// <summary>
        /// Uses the same copy-locations-then-drain-queue scheme as UnrollFiniteDistributions. In
        /// each assignment it finds the first draw that has an interval entry, either unnamed or
        /// under the name of its NamedExpression. It then replaces the draw, once per interval,
        /// with a nondeterministic real variable constrained to that interval, each in its own
        /// destination weighted by the interval's probability.
        /// </summary>
        private static Automaton DoUnrollContinuousDistributions(this Automaton automaton,
                Dictionary<Pair<string, SamplingExpression>, Pair<ExpressionInterval, Expression>[]> disjointSortedIntervals, ComponentErrorHandler errors) {
            if (automaton == null) {
                throw new ArgumentNullException(nameof(automaton));
            }
            if (errors == null) {
                throw new ArgumentNullException(nameof(errors));
            }

            var newLocations = new Location[automaton.Locations.Length];
            var locMap = new Dictionary<Location, Location>();
            for (var locationId = 0; locationId < automaton.Locations.Length; locationId++) {
                var oldLocation = automaton.Locations[locationId];
                var newLocation = new Location(oldLocation.Name, oldLocation.Label, oldLocation.SourceLocation, oldLocation.Comment);
                newLocations[locationId] = newLocation;
                locMap.Add(oldLocation, newLocation);
            }

            // Counts rewritten occurrences across all locations. Together with the interval index
            // j, it makes every generated variable name unique within one call.
            int nondetCounter = 0;
            foreach (var oldLocation in automaton.Locations) {
                var newLocation = locMap[oldLocation];

                var newEdges = new List<Edge>(oldLocation.Edges.Length);
                var edgeQueue = new LinkedList<Edge>(oldLocation.Edges);
                while (edgeQueue.Count != 0) {
                    var edge = edgeQueue.First.Value;
                    edgeQueue.RemoveFirst();

                    foreach (var destination in edge.Destinations) {
                        for (var i = 0; i < destination.Assignments.Length; i++) {
                            var assignment = destination.Assignments[i];
                            Expression exp;
                            // The predicate mirrors the two key forms built by
                            // UnrollContinuousDistributions: (null, draw) for an unnamed draw, and
                            // (name, inner draw) for a named one.
                            if ((exp = assignment.Right.Descendants.FirstOrDefault(dsc => {
                                if (dsc is SamplingExpression sampExpr && disjointSortedIntervals.ContainsKey(Pair.Create(null as string, sampExpr))) {
                                    return true;
                                }
                                if (dsc is NamedExpression namedExp) {
                                    if (namedExp.Expression is SamplingExpression sampExpr2) {
                                        if (disjointSortedIntervals.ContainsKey(Pair.Create(namedExp.Name, sampExpr2))) {
                                            return true;
                                        }
                                    }
                                }
                                return false;
                            })) == null) {
                                continue;
                            }
                            NamedExpression nexp = exp as NamedExpression;
                            // For a named match, the inner draw is what gets replaced below, so
                            // the NamedExpression wrapper stays around the new nondeterministic
                            // value and no longer matches when the edge is rescanned.
                            var drawExp = nexp == null ? (SamplingExpression)exp : (SamplingExpression)nexp.Expression;
                            var islist = disjointSortedIntervals[Pair.Create(nexp?.Name, drawExp)];
                            int ndv = nondetCounter++;
                            // User intervals (null probability) are in standard-normal units and
                            // are mapped to μ + b·σ with the draw's parameter expressions. Their
                            // probability is the standard normal mass minus the parts already
                            // counted for earlier intervals. Example: [−1, 1] for Normal(5, 2)
                            // becomes 3 ≤ v ≤ 7 with probability ≈0.683. Computed intervals are
                            // used as they are.
                            if (drawExp.Distribution == ProbabilityDistributionSymbol.Normal) {
                                var newDestinations = new List<Destination>(islist.Length);
                                var usedIslist = new List<DoubleInterval>(islist.Length);
                                for (int j = 0; j < islist.Length; j++) {
                                    var curIntervalPair = islist[j];
                                    var nondetVar = new VariableReference(new VariableSymbol("__normal_interval_"
                                        + ndv.ToString(CultureInfo.InvariantCulture) + "_" + j.ToString(CultureInfo.InvariantCulture),
                                        RealType.Instance, false, false, drawExp.Location, null), drawExp.Location);

                                    Expression left, right;
                                    Expression prob;
                                    if (curIntervalPair.Item2 == null) {
                                        if (curIntervalPair.Item1.Lower != null) {
                                            left = new Addition(drawExp.Parameters[0], new Multiplication(curIntervalPair.Item1.Lower, drawExp.Parameters[1], drawExp.Location), drawExp.Location);
                                            if (curIntervalPair.Item1.IsLowerInclusive) {
                                                left = new GreaterThanOrEqual(nondetVar, left, drawExp.Location);
                                            } else {
                                                left = new GreaterThan(nondetVar, left, drawExp.Location);
                                            }
                                        } else {
                                            left = null;
                                        }
                                        if (curIntervalPair.Item1.Upper != null) {
                                            right = new Addition(drawExp.Parameters[0], new Multiplication(curIntervalPair.Item1.Upper, drawExp.Parameters[1], drawExp.Location), drawExp.Location);
                                            if (curIntervalPair.Item1.IsUpperInclusive) {
                                                right = new LessThanOrEqual(nondetVar, right, drawExp.Location);
                                            } else {
                                                right = new LessThan(nondetVar, right, drawExp.Location);
                                            }
                                        } else {
                                            right = null;
                                        }
                                        // No need to optimize since we have a variable
                                        var curInterval = ExtractConcreteInterval(curIntervalPair.Item1);
                                        prob = new NumericValue(new Rational(NormalIntervalDist(curInterval, usedIslist)), drawExp.Location);
                                        usedIslist.Add(curInterval);
                                    } else {
                                        prob = curIntervalPair.Item2;
                                        MakeConstraint(curIntervalPair.Item1, nondetVar, drawExp.Location, out left, out right);
                                    }

                                    var newAssignments = new Assignment[destination.Assignments.Length];
                                    Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);
                                    // The constraint is the conjunction of whichever sides exist,
                                    // and a single side is used alone.
                                    var nondetExp = new Nondeterministic(nondetVar, left == null ? right
                                        : right == null ? left : new BooleanAnd(left, right, drawExp.Location), drawExp.Location);
                                    // Only the draw inside assignment i is replaced; the other
                                    // assignments in the copied array keep their original objects.
                                    newAssignments[i] = new Assignment(assignment.Left,
                                        assignment.Right.ReplaceOne(drawExp, nondetExp),
                                        assignment.Index, assignment.Location, assignment.Comment);
                                    var newProbability = new CommentedExpression(
                                        Multiplication.Combine(destination.Probability.Expression, prob),
                                        destination.Probability.SourceLocation, destination.Probability.Comment);
                                    newDestinations.Add(new Destination(destination.TargetNode, newProbability,
                                        newAssignments, destination.SourceLocation, destination.Comment));
                                }

                                foreach (var dest in edge.Destinations) {
                                    if (dest != destination) { // Reference equality
                                        newDestinations.Add(dest);
                                    }
                                }

                                edgeQueue.AddLast(new Edge(edge.Label, edge.Rate, edge.Guard,
                                    newDestinations.ToArray(), edge.SourceLocation, edge.Comment));
                            } else if (drawExp.Distribution == ProbabilityDistributionSymbol.FoldedNormal) {
                                var newDestinations = new List<Destination>(islist.Length);
                                var usedIslist = new List<DoubleInterval>(islist.Length);
                                for (int j = 0; j < islist.Length; j++) {
                                    var curIntervalPair = islist[j];

                                    // Location and standard deviation must be literals so that
                                    // interval probabilities can be computed numerically; the
                                    // check is repeated for every interval.
                                    if (!(drawExp.Parameters[0].Optimize() is NumericValue locationValue)) {
                                        errors(String.Empty, "Cannot abstract folded normal distribution sampling expression: need concrete values for location and standard deviation.", Severity.Error, drawExp.Location);
                                        return null;
                                    }
                                    double location = (double)locationValue.Value;
                                    if (!(drawExp.Parameters[1].Optimize() is NumericValue stddevValue)) {
                                        errors(String.Empty, "Cannot abstract folded normal distribution sampling expression: need concrete values for location and standard deviation.", Severity.Error, drawExp.Location);
                                        return null;
                                    }
                                    double stddev = (double)stddevValue.Value;
                                    if (stddev <= 0) {
                                        errors(String.Empty, "Cannot abstract folded normal distribution sampling expression: need concrete values for location and standard deviation.", Severity.Error, drawExp.Location);
                                        return null;
                                    }

                                    var nondetVar = new VariableReference(new VariableSymbol("__foldednormal_interval_"
                                        + ndv.ToString(CultureInfo.InvariantCulture) + "_" + j.ToString(CultureInfo.InvariantCulture),
                                        RealType.Instance, false, false, drawExp.Location, null), drawExp.Location);

                                    Expression left, right;
                                    Expression prob;
                                    // Folded normal user intervals are applied to the variable
                                    // directly, without rescaling, which matches the note that
                                    // they are read relative to the given mean and deviation.
                                    if (curIntervalPair.Item2 == null) {
                                        if (curIntervalPair.Item1.IsLowerInclusive) {
                                            left = new GreaterThanOrEqual(nondetVar, curIntervalPair.Item1.Lower, drawExp.Location);
                                        } else {
                                            left = new GreaterThan(nondetVar, curIntervalPair.Item1.Lower, drawExp.Location);
                                        }
                                        if (curIntervalPair.Item1.Upper != null) {
                                            if (curIntervalPair.Item1.IsUpperInclusive) {
                                                right = new LessThanOrEqual(nondetVar, curIntervalPair.Item1.Upper, drawExp.Location);
                                            } else {
                                                right = new LessThan(nondetVar, curIntervalPair.Item1.Upper, drawExp.Location);
                                            }
                                        } else {
                                            right = null;
                                        }

                                        var curInterval = ExtractConcreteInterval(curIntervalPair.Item1);
                                        prob = new NumericValue(new Rational(FoldedNormalIntervalDist(curInterval, usedIslist, location, stddev)), drawExp.Location);
                                        usedIslist.Add(curInterval);
                                    } else {
                                        prob = curIntervalPair.Item2;
                                        MakeConstraint(curIntervalPair.Item1, nondetVar, drawExp.Location, out left, out right);
                                    }

                                    var newAssignments = new Assignment[destination.Assignments.Length];
                                    Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);
                                    var nondetExp = new Nondeterministic(nondetVar, right == null ? left
                                        : new BooleanAnd(left, right, drawExp.Location), drawExp.Location);
                                    newAssignments[i] = new Assignment(assignment.Left,
                                        assignment.Right.ReplaceOne(drawExp, nondetExp),
                                        assignment.Index, assignment.Location, assignment.Comment);
                                    var newProbability = new CommentedExpression(
                                        Multiplication.Combine(destination.Probability.Expression, prob),
                                        destination.Probability.SourceLocation, destination.Probability.Comment);
                                    newDestinations.Add(new Destination(destination.TargetNode, newProbability,
                                        newAssignments, destination.SourceLocation, destination.Comment));
                                }

                                foreach (var dest in edge.Destinations) {
                                    if (dest != destination) { // Reference equality
                                        newDestinations.Add(dest);
                                    }
                                }

                                edgeQueue.AddLast(new Edge(edge.Label, edge.Rate, edge.Guard,
                                    newDestinations.ToArray(), edge.SourceLocation, edge.Comment));
                            } else if (drawExp.Distribution == ProbabilityDistributionSymbol.Exponential) {
                                var newDestinations = new List<Destination>(islist.Length);
                                var usedIslist = new List<DoubleInterval>(islist.Length);
                                for (int j = 0; j < islist.Length; j++) {
                                    var curIntervalPair = islist[j];
                                    var nondetVar = new VariableReference(new VariableSymbol("__exp_interval_"
                                        + ndv.ToString(CultureInfo.InvariantCulture) + "_" + j.ToString(CultureInfo.InvariantCulture),
                                        RealType.Instance, false, false, drawExp.Location, null), drawExp.Location);

                                    Expression left, right;
                                    Expression prob;
                                    // User intervals are in Exponential(1) units and are divided
                                    // by the rate expression, with probabilities taken from the
                                    // rate-1 CDF. Example: [0, 1] for Exponential(2) becomes 0 ≤ v
                                    // ≤ 0.5 with probability 1 − e^−1 ≈ 0.632.
                                    if (curIntervalPair.Item2 == null) {
                                        var opExp = new Division(curIntervalPair.Item1.Lower, drawExp.Parameters[0], drawExp.Location);
                                        if (curIntervalPair.Item1.IsLowerInclusive) {
                                            left = new GreaterThanOrEqual(nondetVar, opExp, drawExp.Location);
                                        } else {
                                            left = new GreaterThan(nondetVar, opExp, drawExp.Location);
                                        }
                                        if (curIntervalPair.Item1.Upper != null) {
                                            opExp = new Division(curIntervalPair.Item1.Upper, drawExp.Parameters[0], drawExp.Location);
                                            if (curIntervalPair.Item1.IsUpperInclusive) {
                                                right = new LessThanOrEqual(nondetVar, opExp, drawExp.Location);
                                            } else {
                                                right = new LessThan(nondetVar, opExp, drawExp.Location);
                                            }
                                        } else {
                                            right = null;
                                        }
                                        var curInterval = ExtractConcreteInterval(curIntervalPair.Item1);
                                        prob = new NumericValue(new Rational(ExponentialIntervalDist(curInterval, usedIslist, 1)), drawExp.Location);
                                        usedIslist.Add(curInterval);
                                    } else {
                                        prob = curIntervalPair.Item2;
                                        MakeConstraint(curIntervalPair.Item1, nondetVar, drawExp.Location, out left, out right);
                                    }

                                    var newAssignments = new Assignment[destination.Assignments.Length];
                                    Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);
                                    var nondetExp = new Nondeterministic(nondetVar, right == null ? left
                                        : new BooleanAnd(left, right, drawExp.Location), drawExp.Location);
                                    newAssignments[i] = new Assignment(assignment.Left,
                                        assignment.Right.ReplaceOne(drawExp, nondetExp),
                                        assignment.Index, assignment.Location, assignment.Comment);
                                    var newProbability = new CommentedExpression(
                                        Multiplication.Combine(destination.Probability.Expression, prob),
                                        destination.Probability.SourceLocation, destination.Probability.Comment);
                                    newDestinations.Add(new Destination(destination.TargetNode, newProbability,
                                        newAssignments, destination.SourceLocation, destination.Comment));
                                }

                                foreach (var dest in edge.Destinations) {
                                    if (dest != destination) { // Reference equality
                                        newDestinations.Add(dest);
                                    }
                                }

                                edgeQueue.AddLast(new Edge(edge.Label, edge.Rate, edge.Guard,
                                    newDestinations.ToArray(), edge.SourceLocation, edge.Comment));
                            } else if (drawExp.Distribution == ProbabilityDistributionSymbol.Uniform) { // Like exponential, but sample between variables
                                var newDestinations = new List<Destination>(islist.Length);
                                var usedIslist = new List<DoubleInterval>(islist.Length);
                                for (int j = 0; j < islist.Length; j++) {
                                    var curIntervalPair = islist[j];
                                    var nondetVar = new VariableReference(new VariableSymbol("__uni_interval_"
                                        + ndv.ToString(CultureInfo.InvariantCulture) + "_" + j.ToString(CultureInfo.InvariantCulture),
                                        RealType.Instance, false, false, drawExp.Location, null), drawExp.Location);

                                    Expression left, right;
                                    Expression prob;
                                    // User intervals are fractions of the unit interval, mapped to
                                    // lower + (upper − lower)·b, with probabilities from
                                    // Uniform(0, 1). Example: [0.25, 0.5] for Uniform(2, 6)
                                    // becomes 3 ≤ v ≤ 4 with probability 0.25.
                                    if (curIntervalPair.Item2 == null) {
                                        var lower = (drawExp.Parameters[0]);
                                        var diff = new Subtraction(drawExp.Parameters[1], drawExp.Parameters[0], drawExp.Location);
                                        var opExp = new Addition(lower, new Multiplication(diff, curIntervalPair.Item1.Lower, drawExp.Location), drawExp.Location);
                                        if (curIntervalPair.Item1.IsLowerInclusive) {
                                            left = new GreaterThanOrEqual(nondetVar, opExp, drawExp.Location);
                                        } else {
                                            left = new GreaterThan(nondetVar, opExp, drawExp.Location);
                                        }
                                        lower = (drawExp.Parameters[0]);
                                        diff = new Subtraction(drawExp.Parameters[1], drawExp.Parameters[0], drawExp.Location);
                                        opExp = new Addition(lower, new Multiplication(diff, curIntervalPair.Item1.Upper, drawExp.Location), drawExp.Location);
                                        if (curIntervalPair.Item1.IsUpperInclusive) {
                                            right = new LessThanOrEqual(nondetVar, opExp, drawExp.Location);
                                        } else {
                                            right = new LessThan(nondetVar, opExp, drawExp.Location);
                                        }
                                        var curInterval = ExtractConcreteInterval(curIntervalPair.Item1);
                                        prob = new NumericValue(new Rational(UniformIntervalDist(curInterval, usedIslist, 0, 1)), drawExp.Location);
                                        usedIslist.Add(curInterval);
                                    } else {
                                        prob = curIntervalPair.Item2;
                                        MakeConstraint(curIntervalPair.Item1, nondetVar, drawExp.Location, out left, out right);
                                    }

                                    var newAssignments = new Assignment[destination.Assignments.Length];
                                    Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);
                                    // Unlike the other branches, both sides are always conjoined
                                    // here, because uniform intervals are expected to have both
                                    // bounds.
                                    var nondetExp = new Nondeterministic(nondetVar, new BooleanAnd(left, right, drawExp.Location), drawExp.Location);
                                    newAssignments[i] = new Assignment(assignment.Left,
                                        assignment.Right.ReplaceOne(drawExp, nondetExp),
                                        assignment.Index, assignment.Location, assignment.Comment);
                                    var newProbability = new CommentedExpression(
                                        Multiplication.Combine(destination.Probability.Expression, prob),
                                        destination.Probability.SourceLocation, destination.Probability.Comment);
                                    newDestinations.Add(new Destination(destination.TargetNode, newProbability,
                                        newAssignments, destination.SourceLocation, destination.Comment));
                                }

                                foreach (var dest in edge.Destinations) {
                                    if (dest != destination) { // Reference equality
                                        newDestinations.Add(dest);
                                    }
                                }

                                edgeQueue.AddLast(new Edge(edge.Label, edge.Rate, edge.Guard,
                                    newDestinations.ToArray(), edge.SourceLocation, edge.Comment));
                            } else {
                                // Draws of any other distribution cannot be abstracted and abort
                                // the rewrite.
                                errors(String.Empty, "Cannot abstract " + drawExp.Distribution.Name.ToLowerInvariant() + " distribution sampling expressions.", Severity.Error, drawExp.Location);
                                return null;
                            }

                            goto next;
                        }
                    }

                    var destinations = Array.ConvertAll(edge.Destinations, dest => new Destination(locMap[dest.TargetNode],
                        dest.Probability, dest.Assignments, dest.SourceLocation, dest.Comment));
                    newEdges.Add(new Edge(edge.Label, edge.Rate, edge.Guard, destinations, edge.SourceLocation, edge.Comment));

                    next:;
                }

                newLocation.Finalize(oldLocation.TimeProgress, oldLocation.TransientValues, newEdges.ToArray());
            }

            var newAutomaton = new Automaton(automaton.Name, automaton.Variables,
                automaton.InitialStatesRestriction, newLocations, automaton.InitialLocations.SelectArray(il => locMap[il]),
                automaton.Functions, automaton.SourceLocation, automaton.Comment);
            return newAutomaton;
        }

        /// <summary>
        /// Maps an interval to comparison constraints on the variable: a missing bound yields null,
        /// an inclusive bound yields ≥ or ≤, and an exclusive bound yields &gt; or &lt;.
        /// </summary>
        private static void MakeConstraint(ExpressionInterval curInterval, VariableReference nondetVarRef, ILocation seLocation, out Expression left, out Expression right) {
            if (curInterval.Lower == null) {
                left = null;
            } else if (curInterval.IsLowerInclusive) {
                left = new GreaterThanOrEqual(nondetVarRef, curInterval.Lower, seLocation);
            } else {
                left = new GreaterThan(nondetVarRef, curInterval.Lower, seLocation);
            }
            if (curInterval.Upper == null) {
                right = null;
            } else if (curInterval.IsUpperInclusive) {
                right = new LessThanOrEqual(nondetVarRef, curInterval.Upper, seLocation);
            } else {
                right = new LessThan(nondetVarRef, curInterval.Upper, seLocation);
            }
        }

        /// <summary>
        /// The intervals must be sorted, and each must be adjacent to the union built so far, as
        /// judged by IsAdjacentTo. The final union must equal the target exactly. Example: [0,1)
        /// and [1,∞) cover [0,∞), while [0,1) and [2,∞) fail at the gap. An empty list always
        /// fails.
        /// </summary>
        private static bool CheckIntervalCoverage(DoubleInterval[] sortedIntervals, DoubleInterval target, LocationErrorHandler leh) {
            if (sortedIntervals.Length == 0) {
                leh(String.Empty, "Specified abstraction intervals do not cover the distribution's support (" + target.ToString(CultureInfo.InvariantCulture) + ").", Severity.Error);
                return false;
            }

            DoubleInterval cur = sortedIntervals[0];
            for (int i = 1; i < sortedIntervals.Length; i++) {
                if (!cur.IsAdjacentTo(sortedIntervals[i])) {
                    leh(String.Empty, "Specified abstraction intervals do not exactly cover the distribution's support (" + target.ToString(CultureInfo.InvariantCulture) + ").", Severity.Error);
                    return false;
                }
                cur = cur | sortedIntervals[i];
            }
            if (cur != target) {
                leh(String.Empty, "Specified abstraction intervals do not exactly cover the distribution's support (" + target.ToString(CultureInfo.InvariantCulture) + ").", Severity.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// This is the CDF of |X| for X ~ Normal(location, stddev), valid for x ≥ 0. At x = 0 the
        /// two error-function terms cancel, so the result is 0.
        /// </summary>
        private static double FoldedNormalCDF(double location, double stddev, double x) {
            return 0.5 * (MathNet.Numerics.SpecialFunctions.Erf((x + location) / (stddev * Math.Sqrt(2))) +
                MathNet.Numerics.SpecialFunctions.Erf((x - location) / (stddev * Math.Sqrt(2))));
        }

        /// <summary>
        /// The upper bracket is doubled from 1 until the CDF reaches y, then the bracket
        /// [optToBound, optFromBound] is bisected. The search stops when both ends meet or the CDF
        /// value repeats between steps. The lower end is returned, whose CDF is below y unless it
        /// is still the starting 0.
        /// </summary>
        private static double FoldedNormalInverseCDF(double location, double stddev, double y) {
            double optFromBound = 1, optToBound = 0; // x will be between optToBound and optFromBound
            while (FoldedNormalCDF(location, stddev, optFromBound) < y) {
                optFromBound *= 2;
            }
            double lastX = -1;

            while (optFromBound != optToBound) {
                double optCur = optToBound * 0.5 + optFromBound * 0.5;
                var res = FoldedNormalCDF(location, stddev, optCur);
                if (lastX == res) { // Reached machine precision
                    break;
                }
                lastX = res;
                if (lastX < y) {
                    optToBound = optCur;
                } else {
                    optFromBound = optCur;
                }
            }

            return optToBound;
        }

        /// <summary>
        /// Uses Φ(x) = ½·erfc(−x/√2) for the standard normal mass of cur, minus the mass of its
        /// intersection with each earlier interval. Example: cur [0, 1] after [−1, 0.5] gives 0.341
        /// − 0.191 ≈ 0.150.
        /// </summary>
        private static double NormalIntervalDist(DoubleInterval cur, List<DoubleInterval> alreadyUsed) {
            double tot = 0.5 * NormalCDF.erfc(-cur.UpperBound.Value / Math.Sqrt(2)) - 0.5 * NormalCDF.erfc(-cur.LowerBound.Value / Math.Sqrt(2));
            foreach (var overlap in alreadyUsed) {
                if (cur.Overlaps(overlap)) {
                    var intersect = cur & overlap;
                    tot -= 0.5 * NormalCDF.erfc(-intersect.UpperBound.Value / Math.Sqrt(2)) - 0.5 * NormalCDF.erfc(-intersect.LowerBound.Value / Math.Sqrt(2));
                }
            }
            return tot;
        }

        /// <summary>
        /// Same subtraction of overlaps as NormalIntervalDist, applied to the folded normal CDF
        /// with the given mean and deviation.
        /// </summary>
        private static double FoldedNormalIntervalDist(DoubleInterval cur, List<DoubleInterval> alreadyUsed, double mean, double stddev) {
            double tot = FoldedNormalCDF(mean, stddev, cur.UpperBound.Value) - FoldedNormalCDF(mean, stddev, cur.LowerBound.Value);
            foreach (var overlap in alreadyUsed) {
                if (cur.Overlaps(overlap)) {
                    var intersect = cur & overlap;
                    tot -= FoldedNormalCDF(mean, stddev, intersect.UpperBound.Value) - FoldedNormalCDF(mean, stddev, intersect.LowerBound.Value);
                }
            }
            return tot;
        }

        /// <summary>
        /// The caller always passes λ = 1, because user intervals for exponential draws are
        /// expressed on Exponential(1).
        /// </summary>
        private static double ExponentialIntervalDist(DoubleInterval cur, List<DoubleInterval> alreadyUsed, double lambda) {
            double tot = ExponentialCDF.getCDF(lambda, cur.UpperBound.Value) - ExponentialCDF.getCDF(lambda, cur.LowerBound.Value);
            foreach (var overlap in alreadyUsed) {
                if (cur.Overlaps(overlap)) {
                    var intersect = cur & overlap;
                    tot -= ExponentialCDF.getCDF(lambda, intersect.UpperBound.Value) - ExponentialCDF.getCDF(lambda, intersect.LowerBound.Value);
                }
            }
            return tot;
        }

        /// <summary>
        /// The caller passes the bounds 0 and 1, because user intervals for uniform draws are
        /// fractions of the unit interval.
        /// </summary>
        private static double UniformIntervalDist(DoubleInterval cur, List<DoubleInterval> alreadyUsed, double lower, double upper) {
            double tot = UniformCDF.getCDF(lower, upper, cur.UpperBound.Value) - UniformCDF.getCDF(lower, upper, cur.LowerBound.Value);
            foreach (var overlap in alreadyUsed) {
                if (cur.Overlaps(overlap)) {
                    var intersect = cur & overlap;
                    tot -= UniformCDF.getCDF(lower, upper, intersect.UpperBound.Value) - UniformCDF.getCDF(lower, upper, intersect.LowerBound.Value);
                }
            }
            return tot;
        }

        /// <summary>
        /// Every bound must be a NumericValue literal, otherwise the cast throws; a null lower
        /// bound becomes −∞ and a null upper bound +∞, keeping the inclusiveness flags.
        /// </summary>
        private static DoubleInterval ExtractConcreteInterval(ExpressionInterval cur) {
            var left = new DoubleLowerBound(
                cur.Lower == null ? Double.NegativeInfinity
                : (double)((NumericValue)cur.Lower).Value, cur.IsLowerInclusive);
            var right = new DoubleUpperBound(
                cur.Upper == null ? Double.PositiveInfinity
                : (double)((NumericValue)cur.Upper).Value, cur.IsUpperInclusive);
            return new DoubleInterval(left, right);
        }

        /// <summary>
        /// Matches a sampling expression, or a Floor, Ceil, Min or Max call with a matching
        /// argument at any depth through such calls. Other calls and operators end the recursion:
        /// floor(x + Normal(0, 1)) does not match as a whole, though its inner draw still matches
        /// on its own.
        /// </summary>
        private static bool IsSamplingPattern(Expression exp) {
            if (exp is SamplingExpression) {
                return true;
            } else if (exp is FunctionCall fcExp) {
                if (fcExp.Function == FunctionSymbol.Floor || fcExp.Function == FunctionSymbol.Ceil ||
                        fcExp.Function == FunctionSymbol.Min || fcExp.Function == FunctionSymbol.Max) {
                    return fcExp.Parameters.Any(e => IsSamplingPattern(e));
                } else {
                    return false;
                }
            }
            return false;
        }
    }
}
