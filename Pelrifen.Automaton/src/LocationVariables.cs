/*
 * Finds, in each single-location automaton of a network, one bounded integer variable whose value
 * can be moved into the control structure, and rebuilds that automaton with one location per value
 * the variable takes. DetectLocationVariables gathers candidates: globals written by exactly one
 * automaton, and the automaton's own variables. It drops any candidate whose bounds, initial
 * value, guards or assignments are not plain integer constants. For each survivor it records which
 * edges leave each value and which value each destination leads to. It then picks one variable per
 * automaton and hands the picks to LocationVariableTransformer, which copies the matching edges
 * into each value's location and writes that value in place of the variable.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pelrifen.Automaton
{
    internal static class LocationVariables
    {
        /// <summary>
        /// Per-candidate record; the three maps are filled while scanning the edges and are later
        /// read by the transformer.
        /// </summary>
        private class LocationVariableInfo
        {
            public VariableSymbol Variable;
            public bool IsGlobal;
            public long LowerBound;
            public long UpperBound;
            public long InitialValue;
            /// <summary>
            /// Maps each value the variable can hold to the new location standing for it; its count
            /// is the number of locations the expansion produces.
            /// </summary>
            public Dictionary<long, Location> NewLocationMapping = new Dictionary<long, Location>();
            /// <summary>
            /// Maps a value to the edges whose guard requires the variable to equal that value;
            /// those edges leave that value's location.
            /// </summary>
            public Dictionary<long, List<Edge>> EdgeMapping = new Dictionary<long, List<Edge>>();
            /// <summary>
            /// Maps each original destination to the variable's value after taking it, which
            /// selects the target location.
            /// </summary>
            public Dictionary<Destination, long> DestinationMapping = new Dictionary<Destination, long>();

            /// <summary>
            /// Copies the scalar fields but gives fresh empty maps, so each automaton that examines
            /// a global candidate fills its own mappings.
            /// </summary>
            public LocationVariableInfo Recreate()
            {
                return new LocationVariableInfo() { Variable = Variable, IsGlobal = IsGlobal, LowerBound = LowerBound, UpperBound = UpperBound, InitialValue = InitialValue, NewLocationMapping = new Dictionary<long, Location>(), EdgeMapping = new Dictionary<long, List<Edge>>(), DestinationMapping = new Dictionary<Destination, long>() };
            }
        }

        /// <summary>
        /// Returns the network produced by the transformer; automata without a chosen variable get
        /// only the base transformer's handling.
        /// </summary>
        public static AutomataNetwork DetectLocationVariables(this AutomataNetwork network, OperationState operationState, ComponentErrorHandler ceh)
        {
            // Indexed in step with AutomataComposition.Automata, so infos[i] holds the candidates
            // of automaton i.
            Dictionary<VariableSymbol, LocationVariableInfo>[] infos = new Dictionary<VariableSymbol, LocationVariableInfo>[network.AutomataComposition.Automata.Length];
            Dictionary<VariableSymbol, LocationVariableInfo> globalCandidateInfos = new Dictionary<VariableSymbol, LocationVariableInfo>();
            foreach (VariableSymbol gv in network.GlobalVariables)
            {
                long lower, upper;
                if (IsNonTransientBoundedInteger(gv, out lower, out upper))
                    globalCandidateInfos.Add(gv, new LocationVariableInfo() { Variable = gv, IsGlobal = true, LowerBound = lower, UpperBound = upper });
            }
            // A global whose initial value expression reports errors cannot have a known starting
            // value, so it stops being a candidate.
            Dictionary<VariableSymbol, Expression> globalInits = network.GetGlobalInitialValues(out CommentedExpression errors);
            if (errors != null)
            {
                foreach (VariableSymbol var in errors.Expression.Variables)
                    globalCandidateInfos.Remove(var);
            }
            // Iterates over a copy so entries can be removed inside the loop; only a NumericValue
            // with an integer value, such as 3, is kept as the start value.
            foreach (KeyValuePair<VariableSymbol, LocationVariableInfo> kvp in globalCandidateInfos.ToList())
            {
                if (globalInits[kvp.Key] is NumericValue nv && nv.Value.IsInteger)
                {
                    kvp.Value.InitialValue = (long)nv.Value;
                }
                else
                    globalCandidateInfos.Remove(kvp.Key);
            }
            // Records the sole automaton writing each global candidate; null marks a variable
            // written by two or more different automata.
            Dictionary<VariableSymbol, Automaton> writingAutomaton = new Dictionary<VariableSymbol, Automaton>();
            for (int i = 0; i < network.AutomataComposition.Automata.Length; i++)
            {
                Automaton automaton = network.AutomataComposition.Automata[i].Automaton;
                var writtenVariables = automaton.WrittenVariables.Where(wv => globalCandidateInfos.ContainsKey(wv));
                foreach (VariableSymbol writtenVariable in writtenVariables)
                {
                    if (!writingAutomaton.ContainsKey(writtenVariable))
                        writingAutomaton.Add(writtenVariable, automaton);
                    else
                    {
                        Automaton before = writingAutomaton[writtenVariable];
                        // Once an entry is null it stays null, since the null check keeps a later
                        // writer from replacing it.
                        if (before != null && before != automaton)
                            writingAutomaton[writtenVariable] = null;
                    }
                }
            }
            // Only the sole writer of a global may expand it; each gets a fresh copy of the
            // candidate record.
            for (int i = 0; i < network.AutomataComposition.Automata.Length; i++)
            {
                Automaton automaton = network.AutomataComposition.Automata[i].Automaton;
                List<VariableSymbol> vars = writingAutomaton.Where(kvp => kvp.Value == automaton).Select(kvp => kvp.Key).ToList();
                infos[i] = new Dictionary<VariableSymbol, LocationVariableInfo>(vars.Count);
                foreach (VariableSymbol var in vars)
                {
                    LocationVariableInfo info = globalCandidateInfos[var];
                    LocationVariableInfo newInfo = info.Recreate();
                    infos[i].Add(var, newInfo);
                    long edgelessValue = info.InitialValue;
                    // The location for the initial value is created up front so it exists even if
                    // no guard or assignment mentions that value.
                    newInfo.NewLocationMapping.Add(edgelessValue, new Location(GetLocationName(network.AutomataComposition.Automata[i].Automaton, var, newInfo.InitialValue), null, globalInits[var].Location, null));
                }
            }
            HashSet<VariableSymbol> varSet = new HashSet<VariableSymbol>();
            Dictionary<VariableSymbol, long> guardEquals = new Dictionary<VariableSymbol, long>();
            for (int k = 0; k < network.AutomataComposition.Automata.Length; k++)
            {
                Automaton automaton = network.AutomataComposition.Automata[k].Automaton;
                // Only automata with exactly one location are expanded; others lose all
                // candidates, including the globals added above.
                if (automaton.Locations.Length != 1)
                {
                    infos[k].Clear();
                    continue;
                }
                Location init = automaton.Locations[0];
                Dictionary<VariableSymbol, LocationVariableInfo> autoInfos = infos[k];
                foreach (VariableSymbol sym in automaton.Variables)
                {
                    long lower, upper;
                    if (IsNonTransientBoundedInteger(sym, out lower, out upper))
                        autoInfos.Add(sym, new LocationVariableInfo() { Variable = sym, LowerBound = lower, UpperBound = upper });
                }
                Dictionary<VariableSymbol, Expression> initVals = automaton.GetInitialValues(out CommentedExpression initErrors);
                if (initErrors != null)
                {
                    foreach (VariableSymbol var in initErrors.Expression.Variables)
                        autoInfos.Remove(var);
                }
                // Globals already have their start value and location, so only local candidates
                // are checked here.
                foreach (KeyValuePair<VariableSymbol, LocationVariableInfo> kvp in autoInfos.Where(kvp => !kvp.Value.IsGlobal).ToList())
                {
                    if (initVals[kvp.Key] is NumericValue nv && nv.Value.IsInteger)
                    {
                        long val = (long)nv.Value;
                        kvp.Value.InitialValue = val;
                        kvp.Value.NewLocationMapping.Add(val, new Location(GetLocationName(automaton, kvp.Key, val), null, initVals[kvp.Key].Location, null));
                    }
                    else
                        autoInfos.Remove(kvp.Key);
                }
                // Every edge of the single location must pin each surviving candidate to one
                // constant, or the candidate is dropped.
                foreach (Edge edge in init.Edges)
                {
                    guardEquals.Clear();
                    // Example: guard x == 1 && y > 0 gives the clauses x == 1, which records x as
                    // 1, and y > 0, which drops y.
                    foreach (Expression clause in NormalForms.ToCNFClauses(edge.Guard.Expression, 0))
                    {
                        // Only the form variable == integer is recognised; a reversed form such as
                        // 2 == x, or a second equality on an already recorded variable, falls
                        // through to the removal below.
                        if (clause is Equal eq && eq.Left is VariableReference vr && !guardEquals.ContainsKey(vr.Variable) && eq.Right is NumericValue nv && nv.Value.IsInteger && autoInfos.ContainsKey(vr.Variable))
                        {
                            guardEquals.Add(vr.Variable, (long)nv.Value);
                            if (!autoInfos[vr.Variable].EdgeMapping.ContainsKey((long)nv.Value))
                                autoInfos[vr.Variable].EdgeMapping.Add((long)nv.Value, new List<Edge>());
                            autoInfos[vr.Variable].EdgeMapping[(long)nv.Value].Add(edge);
                            continue;
                        }
                        foreach (VariableSymbol varsToRemove in clause.Variables)
                            autoInfos.Remove(varsToRemove);
                    }
                    // Removes candidates that this edge's guard did not pin, which keeps the
                    // guardEquals lookups further down from missing.
                    foreach (VariableSymbol var in autoInfos.Keys.ToList())
                    {
                        if (!guardEquals.ContainsKey(var))
                            autoInfos.Remove(var);
                    }
                    foreach (Destination destination in edge.Destinations)
                    {
                        // varSet records which candidates this destination has already assigned,
                        // so a second assignment to the same one is rejected.
                        varSet.Clear();
                        foreach (Assignment assignment in destination.Assignments)
                        {
                            VariableSymbol leftSymbol = (assignment.Left as VariableReference)?.Variable;
                            // Any candidate read by an assignment, other than its own target, is
                            // dropped; for example y := x + 1 drops x.
                            foreach (VariableSymbol usedVar in assignment.Variables)
                            {
                                if (usedVar != leftSymbol)
                                    autoInfos.Remove(usedVar);
                            }
                            // Only v := constant or v := v gives a known next value; v := v keeps
                            // the value pinned by the guard.
                            long? dirAssign = null;
                            if (leftSymbol != null && autoInfos.ContainsKey(leftSymbol) && !varSet.Contains(leftSymbol))
                            {
                                varSet.Add(leftSymbol);
                                if (assignment.Right is NumericValue nv && nv.Value.IsInteger)
                                    dirAssign = (long)nv.Value;
                                else if (assignment.Right is VariableReference vr2 && vr2.Variable == leftSymbol)
                                    dirAssign = guardEquals[leftSymbol];
                            }
                            if (dirAssign != null)
                            {
                                LocationVariableInfo info = autoInfos[leftSymbol];
                                if (!info.NewLocationMapping.ContainsKey(dirAssign.Value))
                                    info.NewLocationMapping.Add(dirAssign.Value, new Location(GetLocationName(automaton, leftSymbol, dirAssign.Value), null, assignment.Location, null));
                                info.DestinationMapping.Add(destination, dirAssign.Value);
                            }
                            else
                                autoInfos.Remove(assignment.Left.RootVariable);
                        }
                        // Candidates this destination does not assign keep their guard value; with
                        // guard x == 2 and only y assigned, the destination maps x to 2.
                        foreach (VariableSymbol var in autoInfos.Keys.Except(varSet))
                        {
                            LocationVariableInfo info = autoInfos[var];
                            long val = guardEquals[var];
                            if (!info.NewLocationMapping.ContainsKey(val))
                                info.NewLocationMapping.Add(val, new Location(GetLocationName(automaton, var, val), null, destination.SourceLocation, null));
                            info.DestinationMapping.Add(destination, val);
                        }
                    }
                }
            }
            // varSet is reused here to record variables already chosen, so no variable is expanded
            // in two automata.
            varSet.Clear();
            Dictionary<Automaton, LocationVariableInfo> result = new Dictionary<Automaton, LocationVariableInfo>(infos.Length);
            for (int i = 0; i < infos.Length; i++)
            {
                if (infos[i].Count == 0)
                    continue;
                // Picks the candidate with the most values; the ordering is stable, so ties go to
                // the first candidate in enumeration order.
                LocationVariableInfo closestInfo = infos[i].Values.OrderByDescending(ci => ci.NewLocationMapping.Count).Where(ci => !varSet.Contains(ci.Variable)).FirstOrDefault();
                if (closestInfo != null)
                {
                    result.Add(network.AutomataComposition.Automata[i].Automaton, closestInfo);
                    varSet.Add(closestInfo.Variable);
                }
            }
            // Reports each expansion as a debug message through the error handler.
            foreach (KeyValuePair<Automaton, LocationVariableInfo> kvp in result)
                ceh("", "Expanding variable \"" + kvp.Value.Variable.Name + "\" into " + kvp.Value.NewLocationMapping.Count.ToString(CultureInfo.InvariantCulture) + " locations in automaton \"" + kvp.Key.Name + "\".", Severity.Debug, kvp.Value.Variable.Location);
            return new LocationVariableTransformer().TransformLocationVariables(network, result, operationState, ceh);
        }

        /// <summary>
        /// True only for a non-transient integer-compatible bounded type whose two bounds optimise
        /// to integer NumericValues; every other case outputs 0 for both bounds.
        /// </summary>
        private static bool IsNonTransientBoundedInteger(VariableSymbol sym, out long lower, out long upper)
        {
            if (!sym.IsTransient && IntegerType.Instance.IsAssignableFrom(sym.Type))
            {
                if (sym.Type is BoundedType bt && bt.LowerBound != null && bt.UpperBound != null)
                {
                    if (bt.LowerBound.Optimize() is NumericValue nv1 && nv1.Value.IsInteger)
                    {
                        if (bt.UpperBound.Optimize() is NumericValue nv2 && nv2.Value.IsInteger)
                        {
                            lower = (long)nv1.Value;
                            upper = (long)nv2.Value;
                            return true;
                        }
                    }
                    lower = 0;
                    upper = 0;
                    return false;
                }
                else
                {
                    lower = 0;
                    upper = 0;
                    return false;
                }
            }
            else
            {
                lower = 0;
                upper = 0;
                return false;
            }
        }

        /// <summary>
        /// Example: automaton A, variable x, value -3 gives A_x_-3; the invariant culture keeps the
        /// number's format independent of the machine's culture.
        /// </summary>
        private static string GetLocationName(Automaton automaton, VariableSymbol sym, long value)
        {
            return automaton.Name + "_" + sym.Name + "_" + value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rewrites selected automata while currentInfo is set, and otherwise defers to the base
        /// transformer.
        /// </summary>
        private sealed class LocationVariableTransformer : AutomatonTransformer
        {
            private Dictionary<Automaton, LocationVariableInfo> automatonInfos;
            private Dictionary<VariableSymbol, LocationVariableInfo> variableInfos;
            private LocationVariableInfo currentInfo;
            /// <summary>
            /// The value of the location being filled; null outside FinaliseTransformLocation.
            /// </summary>
            private long? currentValue;

            public LocationVariableTransformer() : base(null, null)
            {
            }

            /// <summary>
            /// Stores the chosen variables before Transform runs, because the overrides read them
            /// during the transformation.
            /// </summary>
            public AutomataNetwork TransformLocationVariables(AutomataNetwork network, Dictionary<Automaton, LocationVariableInfo> infos, OperationState operationState, ComponentErrorHandler ceh)
            {
                this.automatonInfos = infos;
                variableInfos = infos.Values.ToDictionary(lvi => lvi.Variable);
                return Transform(network);
            }

            /// <summary>
            /// Sets currentInfo only for selected automata and clears it afterwards, so later
            /// automata are not rewritten.
            /// </summary>
            protected override Automaton TransformAutomaton(Automaton automaton)
            {
                if (automatonInfos.ContainsKey(automaton))
                {
                    currentInfo = automatonInfos[automaton];
                }
                Automaton result = base.TransformAutomaton(automaton);
                currentInfo = null;
                return result;
            }

            protected override Location[] TransformLocations(Location[] locations, Dictionary<Location, Location> locationMapping, AutomatonConverter.TransformationState state)
            {
                if (currentInfo == null)
                {
                    return base.TransformLocations(locations, locationMapping, state);
                }
                else
                {
                    // The original single location maps to the initial value's location, and each
                    // new location maps to itself so that retargeted destinations resolve.
                    locationMapping.Add(locations[0], currentInfo.NewLocationMapping[currentInfo.InitialValue]);
                    foreach (Location loc in currentInfo.NewLocationMapping.Values)
                        locationMapping.Add(loc, loc);
                    // Returns the new locations sorted by ascending value.
                    return currentInfo.NewLocationMapping.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value).ToArray();
                }
            }

            protected override void FinaliseTransformLocation(Location loc, Location newLoc, AutomatonConverter.TransformationState state)
            {
                if (currentInfo == null)
                {
                    base.FinaliseTransformLocation(loc, newLoc, state);
                    return;
                }
                // The base finalisation runs once per value, with currentValue and state.Location
                // set so edges and expressions are built for that value's location.
                foreach (KeyValuePair<long, Location> kvp in currentInfo.NewLocationMapping)
                {
                    if (kvp.Key != currentInfo.InitialValue)
                    {
                        currentValue = kvp.Key;
                        state.Location = kvp.Value;
                        base.FinaliseTransformLocation(loc, kvp.Value, state);
                    }
                }
                // The initial value's location is handled last, so state.Location is back on
                // newLoc after the call.
                currentValue = currentInfo.InitialValue;
                state.Location = newLoc;
                base.FinaliseTransformLocation(loc, newLoc, state);
                currentValue = null;
            }

            /// <summary>
            /// Keeps only the edges whose guard pinned the variable to currentValue; a value with
            /// no such edges gets none.
            /// </summary>
            protected override Edge[] TransformEdges(Edge[] edges, AutomatonConverter.TransformationState state)
            {
                if (currentInfo == null)
                    return base.TransformEdges(edges, state);
                else
                    return base.TransformEdges(currentInfo.EdgeMapping.ContainsKey(currentValue.Value) ? currentInfo.EdgeMapping[currentValue.Value].ToArray() : new Edge[0], state);
            }

            /// <summary>
            /// Retargets to the location of the value recorded for this original destination; the
            /// lookup needs the untransformed destination as its key.
            /// </summary>
            protected override Destination TransformDestination(Destination destination, AutomatonConverter.TransformationState state)
            {
                if (currentInfo == null)
                    return base.TransformDestination(destination, state);
                else
                    return base.TransformDestination(new Destination(currentInfo.NewLocationMapping[currentInfo.DestinationMapping[destination]], destination.Probability, destination.Assignments, destination.SourceLocation, destination.Comment), state);
            }

            /// <summary>
            /// Suspends the rewrite while assignments are transformed, so the variable keeps its
            /// references there and a left side is never turned into a number.
            /// </summary>
            protected override Assignment[] TransformAssignments(Assignment[] assignments, AutomatonConverter.TransformationState state)
            {
                var ci = currentInfo;
                currentInfo = null;
                var result = base.TransformAssignments(assignments, state);
                currentInfo = ci;
                return result;
            }

            /// <summary>
            /// Replaces each reference to the expanded variable with currentValue, keeping its
            /// source location; in the value-2 location, guard x == 2 becomes 2 == 2.
            /// </summary>
            protected override Expression TransformExpression(Expression element)
            {
                return base.TransformExpression(currentInfo == null ? element : element.Replace(exp =>
                {
                    if (exp is VariableReference vr && vr.Variable == currentInfo.Variable)
                        return new NumericValue(currentValue.Value, exp.Location);
                    else return exp;
                }));
            }
        }
    }
}
