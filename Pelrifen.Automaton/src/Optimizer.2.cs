/*
 * Simplifies an automata network through a chain of rewriting passes, each of which builds new
 * network, automaton, location or assignment objects. Optimize can first narrow each automaton's
 * input-enabled labels to those its synchronisation vectors name. It then alternates
 * local-variable merging with the variable and assignment optimizer until neither reports a
 * change. Next it merges syntactically equal locations, or for non-DTMC models combines compatible
 * edges, again repeating until nothing changes, and last it reduces assignment indices. Each pass
 * exposes a public Changed flag, and the do-while loops in Optimize read it to decide whether
 * another round is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    public static class Optimizer
    {
        /// <summary>
        /// Runs the enabled passes in a fixed order and returns the final network. The variable
        /// loop is a do-while, so it runs at least once even with every flag false. With
        /// optimizeVariables off, the merger is skipped, but AutomatonOptimizer still drops
        /// self-assignments and edges whose guard is the literal false.
        /// </summary>
        public static AutomataNetwork Optimize(this AutomataNetwork network, bool optimizeVariables = true, bool optimizeLocations = true, bool optimiseInputEnabledness = true, bool optimiseAssignmentIndices = true)
        {
            // A null network is rejected before any pass reads its members.
            if (network == null)
            {
                throw new ArgumentNullException(nameof(network));
            }

            // Only the composition is replaced here; every other network member is passed through
            // unchanged to the new AutomataNetwork.
            if (optimiseInputEnabledness)
            {
                network = new AutomataNetwork(network.JaniVersion,
                                              network.Name,
                                              network.Metadata,
                                              network.ModelType,
                                              network.Features,
                                              network.EdgeLabels,
                                              network.Constants,
                                              network.GlobalVariables,
                                              network.InitialStatesRestriction,
                                              network.Datatypes,
                                              network.GlobalFunctions,
                                              network.Properties,
                                              OptimiseComposition(network.AutomataComposition),
                                              network.Location);
            }

            // The dictionary handed in is the same object that the merger's expression-rewriting
            // lambda reads. The merger clears and refills it on each call, so the lambda always
            // sees the current pass's replacements.
            var localVariableMerger = new LocalVariableMerger(new Dictionary<VariableSymbol, VariableSymbol>());

            // A single optimizer instance is reused across rounds; TransformNetwork resets its
            // per-pass state at the start of each round.
            var optimizer = new AutomatonOptimizer(optimizeVariables);
            // Merging can leave variables unused, and removing or narrowing variables can enable
            // further merges, so the two passes repeat until both report no change.
            do
            {
                if (optimizeVariables)
                {
                    network = localVariableMerger.MergeLocalVariables(network);
                }

                network = optimizer.Transform(network);
            } while (localVariableMerger.Changed || optimizer.Changed);

            if (optimizeLocations)
            {
                // One optimiser instance serves every automaton; its Changed flag is set by
                // whichever automaton changes during a round.
                var locationOptimizer = new LocationOptimiser();
                AutomataComposition comp = network.AutomataComposition;
                do
                {
                    // The flag must be cleared before each round, because OptimiseLocations only
                    // ever sets it to true.
                    locationOptimizer.Changed = false;
                    // Edge merging is turned off for DTMC models. The lambda reads
                    // network.ModelType, which does not change inside this loop because network is
                    // reassigned only after it.
                    comp = comp.Transform(a => locationOptimizer.OptimiseLocations(a, network.ModelType != ModelType.DTMC));
                } while(locationOptimizer.Changed);

                // The network is rebuilt once, after the location loop settles, with the final
                // composition in place of the old one.
                network = new AutomataNetwork(network.JaniVersion,
                                              network.Name,
                                              network.Metadata,
                                              network.ModelType,
                                              network.Features,
                                              network.EdgeLabels,
                                              network.Constants,
                                              network.GlobalVariables,
                                              network.InitialStatesRestriction,
                                              network.Datatypes,
                                              network.GlobalFunctions,
                                              network.Properties,
                                              comp,
                                              network.Location);
            }

            // A new reducer is created here, so its label and variable sets start empty.
            if (optimiseAssignmentIndices)
            {
                network = new AssignmentIndexReducer().ReduceAssignmentIndices(network);
            }

            return network;
        }

        /// <summary>
        /// For each automaton, keeps only those input-enabled labels that appear at its position in
        /// some synchronisation vector. Example: automaton 0 is input-enabled on {a, b}, and the
        /// vectors are (a, c) and (null, b). Position 0 names only a, so automaton 0 keeps {a}, and
        /// b is no longer input-enabled.
        /// </summary>
        private static AutomataComposition OptimiseComposition(AutomataComposition comp)
        {
            // Both arrays are indexed by automaton position, which is also the position of that
            // automaton's label inside each vector.
            var inputEnabledLabels = new HashSet<EdgeLabel>[comp.Automata.Length];
            var necessaryInputEnable = new HashSet<EdgeLabel>[comp.Automata.Length];
            for (var i = 0; i < comp.Automata.Length; i++)
            {
                inputEnabledLabels[i] = new HashSet<EdgeLabel>(comp.Automata[i].InputEnabledLabels);
                necessaryInputEnable[i] = new HashSet<EdgeLabel>();
            }

            // Every vector is scanned, and a label found at position i is recorded only if
            // automaton i already lists it as input-enabled.
            foreach (var vector in comp.Synchronisations)
            {
                for (var i = 0; i < vector.Labels.Length; i++)
                {
                    // A null entry means automaton i does not take part in this vector.
                    if (vector.Labels[i] != null && inputEnabledLabels[i].Contains(vector.Labels[i]))
                    {
                        necessaryInputEnable[i].Add(vector.Labels[i]);
                    }
                }
            }

            // The synchronisation vectors, location and comment are reused. Only each automaton
            // reference is rebuilt, with its reduced label array.
            return new AutomataComposition(comp.Automata.SelectArray((ar, i) =>
                new AutomataComposition.AutomatonReference(ar.Automaton, necessaryInputEnable[i].ToArray(), ar.Location, ar.Comment)),
                comp.Synchronisations,
                comp.Location,
                comp.Comment);
        }

        /// <summary>
        /// Renumbers the index levels of assignments on each destination so that fewer levels
        /// remain, either by collapsing levels or by moving single assignments between levels.
        /// </summary>
        private sealed class AssignmentIndexReducer : AutomatonConverter
        {
            /// <summary>
            /// Holds, per automaton, the labels that occur in a vector with at least two
            /// participants. It is filled at the start of ReduceAssignmentIndices and cleared at
            /// its end.
            /// </summary>
            private readonly Dictionary<Automaton, HashSet<EdgeLabel>> synchronisingLabels = new Dictionary<Automaton, HashSet<EdgeLabel>>();
            /// <summary>
            /// Holds the variables of the automaton currently being converted. It is empty outside
            /// TransformAutomaton.
            /// </summary>
            private readonly HashSet<VariableSymbol> localVariables = new HashSet<VariableSymbol>();

            /// <summary>
            /// Fills synchronisingLabels, then converts the whole network. An ErrorException, which
            /// TransformAssignments throws for inconsistent assignments, makes the method return
            /// the input network unchanged instead of a partly reduced one.
            /// </summary>
            public AutomataNetwork ReduceAssignmentIndices(AutomataNetwork network)
            {
                foreach (var aut in network.AutomataComposition.Automata)
                {
                    this.synchronisingLabels.Add(aut.Automaton, new HashSet<EdgeLabel>());
                }

                foreach (var vector in network.AutomataComposition.Synchronisations)
                {
                    // A vector with only one non-null label synchronises with nobody, so its label
                    // is treated like a local action.
                    if (vector.Labels.Count(l => l != null) > 1)
                    {
                        for (var i = 0; i < vector.Labels.Length; i++)
                        {
                            if (vector.Labels[i] != null)
                            {
                                this.synchronisingLabels[network.AutomataComposition.Automata[i].Automaton].Add(vector.Labels[i]);
                            }
                        }
                    }
                }

                try
                {
                    return this.TransformNetwork(network);
                }
                catch (ErrorException)
                {
                    return network;
                }
                finally
                {
                    // The set is cleared even when the conversion throws, so the instance holds no
                    // stale labels afterwards.
                    this.synchronisingLabels.Clear();
                }
            }

            /// <summary>
            /// Loads the automaton's variables for use by TransformAssignments and clears them
            /// again in finally, even if the base conversion throws.
            /// </summary>
            protected override Automaton TransformAutomaton(Automaton automaton)
            {
                this.localVariables.UnionWith(automaton.Variables);
                try
                {
                    return base.TransformAutomaton(automaton);
                }
                finally
                {
                    this.localVariables.Clear();
                }
            }

            /// <summary>
            /// Two strategies apply. If the edge is local (no label, a label that never
            /// synchronises, or only local variables read and written), the levels are collapsed by
            /// sequencing neighbours. Otherwise, single local assignments are moved towards level 0
            /// in repeated rounds until no round changes anything.
            /// </summary>
            protected override Assignment[] TransformAssignments(Assignment[] assignments, TransformationState state)
            {
                // When every assignment is at index 0, there is only one level and nothing to
                // reduce.
                if (assignments.All(assgn => assgn.Index == 0))
                {
                    return assignments;
                }

                // The assignments are grouped by index; the code reads MinIndex, MaxIndex and one
                // assignment array per level from this grouping.
                var assignmentSets = new Assignments(assignments);
                // The map is keyed by object identity, so two assignments that compare equal still
                // keep separate entries, each holding the variables it reads.
                var aVars = new Dictionary<Assignment, HashSet<VariableSymbol>>(ReferenceEqualityComparer.Instance);
                foreach (var ass in assignments)
                {
                    aVars.Add(ass, ass.Variables);
                }

                // Local edge
                if (state.Edge.Label == null || !this.synchronisingLabels[state.Automaton].Contains(state.Edge.Label) ||
                    assignments.All(assgn =>
                                        aVars[assgn].All(sym => this.localVariables.Contains(sym))
                                        && this.localVariables.Contains(assgn.Left.RootVariable)))
                {
                    // Collapsing folds consecutive levels with Sequence while it succeeds. Example
                    // with levels 0, 1 and 2, where 0 and 1 sequence but 2 does not: seq = L0,
                    // then seq = L0;L1, then Sequence throws at i = 2, so L0;L1 and L2 are stored,
                    // and they become indices 0 and 1.
                    var newAssignments = new List<Assignment[]>();

                    // With a single level, that level is kept as it is and only renumbered.
                    if (assignmentSets.MinIndex == assignmentSets.MaxIndex)
                    {
                        newAssignments.Add(assignmentSets[assignmentSets.MinIndex]);
                    }
                    else
                    {
                        Assignment[] seq = assignmentSets[assignmentSets.MinIndex];
                        for (var i = assignmentSets.MinIndex + 1; i <= assignmentSets.MaxIndex; i++)
                        {
                            Assignment[] newSeq;
                            try
                            {
                                // Sequence throws when the two levels cannot be combined; the
                                // catch then closes the current group.
                                newSeq = seq.Sequence(assignmentSets[i]);
                            }
                            catch // Not the same target variable in sequence.
                            {
                                // The group built so far is stored. At the last level, that level
                                // is also stored on its own; otherwise it starts the next group.
                                newSeq = null;
                                newAssignments.Add(seq);
                                if (i == assignmentSets.MaxIndex)
                                {
                                    newAssignments.Add(assignmentSets[i]);
                                }
                                else
                                {
                                    seq = assignmentSets[i];
                                }
                            }

                            if (newSeq != null)
                            {
                                if (i == assignmentSets.MaxIndex)
                                {
                                    newAssignments.Add(newSeq);
                                }
                                else
                                {
                                    seq = newSeq;
                                }
                            }
                        }
                    }

                    // Indices are reassigned from each group's position in the list. The result
                    // therefore always starts at 0 and has no gaps, even when the original indices
                    // were negative.
                    return newAssignments.SelectMany((aSet, index) => aSet.SelectArray(assgn => new Assignment(assgn.Left, assgn.Right, index, assgn.Location, assgn.Comment))).ToArray();
                }

                // For synchronising edges, each round picks a target level for every movable
                // assignment, regroups the assignments, and tries to merge moved assignments into
                // their target level. It repeats while a round moves anything.
                bool changed;
                do
                {
                    changed = false;

                    // Potentially multi-sync
                    Dictionary<Assignment, int?> indices = new Dictionary<Assignment, int?>(ReferenceEqualityComparer.Instance);

                    // Every assignment starts with its own index as its target. Only assignments
                    // with a non-zero index whose target and every variable they read are local
                    // may get a different target.
                    foreach (var assgn in assignments)
                    {
                        indices.Add(assgn, assgn.Index);
                        var sym = assgn.Left.RootVariable;
                        if (assgn.Index == 0 || !this.localVariables.Contains(sym))
                        {
                            continue;
                        }

                        if (assgn.Variables.All(asym => this.localVariables.Contains(asym)))
                        {
                            // For a negative index, later levels up to 0 are scanned, and the
                            // assignment is aimed at the level just before the first one that
                            // reads its variable or writes into it. Example: x := 1 at -3, and
                            // level -1 reads x, gives target -2. If no level reads x, the index is
                            // kept.
                            if (assgn.Index < 0)
                            {
                                for (var i = assgn.Index + 1; i <= Math.Min(0, assignmentSets.MaxIndex); i++)
                                {
                                    var writes = false;
                                    var reads = false;
                                    foreach (var checkAssign in assignmentSets[i])
                                    {
                                        // A write whose root is sym also counts as a read. Within
                                        // one level, a plain write to sym followed by a write into
                                        // part of sym is reported as inconsistent.
                                        if (checkAssign.Left.RootVariable == sym)
                                        {
                                            reads = true;
                                            VariableReference vr = checkAssign.Left as VariableReference;
                                            if (vr != null && vr.Variable == sym)
                                            {
                                                writes = true;
                                            }
                                            else if (writes)
                                            {
                                                // This exception ends the whole reduction;
                                                // ReduceAssignmentIndices catches it and returns the
                                                // network as it was.
                                                throw new ErrorException(string.Empty, "Inconsistent assignments.", new Pelrifen.Modularity.AggregateLocation(assgn.Location, checkAssign.Location));
                                            }
                                        }
                                        else if (aVars[checkAssign].Contains(sym))
                                        {
                                            reads = true;
                                        }
                                    }

                                    if (reads)
                                    {
                                        indices[assgn] = i - 1;
                                        break;
                                    }

                                    if (writes)
                                    {
                                        indices[assgn] = null;
                                        changed = true;
                                        break;
                                    }
                                }
                            }
                            else if (assignmentSets[assgn.Index].All(assgn2 => !aVars[assgn2].Contains(sym)))
                            {
                                // Reached only when no assignment in the assignment's own level
                                // reads sym. Earlier levels are then scanned down to 0: a level
                                // writing sym gives target i + 1, and a level only reading sym
                                // gives target i. Example: y := 2 at 3, where level 1 reads y and
                                // level 2 does not touch it, gives target 1.
                                for (var i = assgn.Index - 1; i >= Math.Max(0, assignmentSets.MinIndex); i--)
                                {
                                    var anyWrite = false;
                                    var anyRead = false;

                                    foreach (var checkAssign in assignmentSets[i])
                                    {
                                        if (checkAssign.Left.RootVariable == sym)
                                        {
                                            anyWrite = true;
                                            break;
                                        }

                                        if (aVars[checkAssign].Contains(sym))
                                        {
                                            anyRead = true;
                                        }
                                    }
                                    // A write must stay ordered after the earlier write, so the
                                    // assignment lands one level above it.
                                    if (anyWrite)
                                    {
                                        indices[assgn] = i + 1;
                                        break;
                                    }

                                    // Assignments in the same level are placed together with a
                                    // reader of sym, so the reading level itself becomes the
                                    // target.
                                    if (anyRead)
                                    {
                                        indices[assgn] = i;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // The table covers every level from min(0, MinIndex) to max(0, MaxIndex), so
                    // level 0 always exists as a destination. Each level starts with those of its
                    // assignments whose target is that level.
                    Dictionary<int, Assignment[]> newAssignments = new Dictionary<int, Assignment[]>();
                    for (int i = Math.Min(0, assignmentSets.MinIndex); i <= Math.Max(0, assignmentSets.MaxIndex); i++)
                    {
                        // Handle null as index.
                        if (i < assignmentSets.MinIndex || i > assignmentSets.MaxIndex)
                        {
                            newAssignments.Add(i, Assignments.None);
                            continue;
                        }

                        newAssignments.Add(i, assignmentSets[i].Where(assgn => indices[assgn] == i).ToArray());
                    }

                    // Assignments at a higher level dest that target a lower level src are
                    // appended after src via Sequence. If Sequence throws, they are kept at dest
                    // instead, and they do not count as a change.
                    for (var src = 0; src <= Math.Max(0, assignmentSets.MaxIndex); src++)
                    {
                        // Move assignments forward
                        for (var dest = src + 1; dest <= assignmentSets.MaxIndex; dest++)
                        {
                            // Levels below MinIndex have no original assignments, so there is
                            // nothing to move from them.
                            if (dest < assignmentSets.MinIndex)
                            {
                                continue;
                            }

                            // This lazy query is enumerated again by Sequence, Concat and Any. The
                            // indices map is not changed in between, so each enumeration gives the
                            // same assignments.
                            var assignmentsAtIndex = assignmentSets[dest].Where(assgn => indices[assgn] == src);
                            Assignment[] concat;
                            try
                            {
                                concat = newAssignments[src].Sequence(assignmentsAtIndex);
                            }
                            catch // Not the same target variable in sequence.
                            {
                                concat = null;
                                newAssignments[dest] = newAssignments[dest].Concat(assignmentsAtIndex).ToArray();
                            }

                            if (concat != null)
                            {
                                newAssignments[src] = concat;
                                changed |= assignmentsAtIndex.Any();
                            }
                        }
                    }

                    // Mirrors the forward pass for negative levels. Assignments at a lower level
                    // targeting a higher src are sequenced before src's assignments, and on
                    // failure they stay at dest.
                    for (var src = 0; src >= Math.Min(0, assignmentSets.MinIndex); src--)
                    {
                        // Move assignments backward
                        for (var dest = src - 1; dest >= assignmentSets.MinIndex; dest--)
                        {
                            // When MaxIndex is negative, levels above it hold no assignments to
                            // move.
                            if (dest > assignmentSets.MaxIndex)
                            {
                                continue;
                            }

                            var assignmentsAtIndex = assignmentSets[dest].Where(assgn => indices[assgn] == src);
                            Assignment[] concat;
                            try
                            {
                                concat = assignmentsAtIndex.Sequence(newAssignments[src]);
                            }
                            catch // Not the same target variable in sequence.
                            {
                                concat = null;
                                newAssignments[dest] = newAssignments[dest].Concat(assignmentsAtIndex).ToArray();
                            }

                            if (concat != null)
                            {
                                newAssignments[src] = concat;
                                changed |= assignmentsAtIndex.Any();
                            }
                        }
                    }

                    // Newly created indices must be created
                    var newAs = new List<Assignment>();
                    // Every assignment is rebuilt with the number of the level it now sits in.
                    // AddRange enumerates the Select at once, so each one gets the current value
                    // of i.
                    for (int i = Math.Min(0, assignmentSets.MinIndex); i <= Math.Max(0, assignmentSets.MaxIndex); i++)
                    {
                        newAs.AddRange(newAssignments[i].Select(assgn => new Assignment(assgn.Left, assgn.Right, i, assgn.Location, assgn.Comment)));
                    }

                    // The per-assignment variable sets are rebuilt for the new objects, because
                    // the identity-keyed map would not find them otherwise.
                    assignments = newAs.ToArray();
                    assignmentSets = new Assignments(assignments);
                    aVars.Clear();
                    foreach (var ass in assignments)
                    {
                        aVars.Add(ass, ass.Variables);
                    }
                }
                while (changed);

                return assignments;
            }
        }

        /// <summary>
        /// Simplifies a network by using facts about how variables are read and assigned. It
        /// replaces constant variables with their value, turns real-typed variables that only ever
        /// hold integers into integer or bounded integer variables, drops variables that are never
        /// read along with writes to them, and drops edges whose guard becomes false. Expressions
        /// are simplified with Optimize through the base constructor.
        /// </summary>
        private sealed class AutomatonOptimizer : AutomatonTransformer
        {
            /// <summary>
            /// Usage facts for one read variable. For a boolean with a single known value, both
            /// bounds hold that same value.
            /// </summary>
            public class UsedVariableInfo
            {
                public bool IsUsedAsReal { get; set; }

                public Expression LowerBound { get; set; }

                public Expression UpperBound { get; set; }
            }

            /// <summary>
            /// Set when a pass changes anything; Optimize reads it to decide whether to run another
            /// round.
            /// </summary>
            public bool Changed;

            private readonly bool optimizeVariables;

            /// <summary>
            /// Null when variable optimisation is off. Otherwise it holds only variables that are
            /// read somewhere, so a missing key means the variable is never read.
            /// </summary>
            private Dictionary<VariableSymbol, UsedVariableInfo> usedVariablesInfo;

            /// <summary>
            /// Maps a variable either to a retyped replacement symbol or to null, which marks the
            /// variable for removal.
            /// </summary>
            private Dictionary<VariableSymbol, VariableSymbol> variableReplacement;

            /// <summary>
            /// Maps removed constant variables to the expression that replaces every reference to
            /// them.
            /// </summary>
            private Dictionary<VariableSymbol, Expression> variableReferenceReplacement;

            /// <summary>
            /// The global variables that survive this pass, in their original order.
            /// </summary>
            private VariableSymbol[] newGlobalVariables;

            /// <summary>
            /// Per location, the variables considered active there. Filled per automaton only when
            /// optimising variables.
            /// </summary>
            private Dictionary<Location, HashSet<VariableSymbol>> activeVariables;

            /// <summary>
            /// The local variables of the automaton being transformed; it is null between automata.
            /// </summary>
            private VariableSymbol[] newLocalVariables;

            public AutomatonOptimizer(bool optimizeVariables)
                : base(element => element.Optimize())
            {
                this.optimizeVariables = optimizeVariables;
            }

            /// <summary>
            /// References are replaced before the base simplification runs, so a guard that
            /// mentions a constant variable can fold to false and is then removed by
            /// TransformEdges.
            /// </summary>
            protected override Expression TransformExpression(Expression element)
            {
                element = element.Replace(exp =>
                {
                    if (exp is VariableReference vr && this.variableReferenceReplacement.ContainsKey(vr.Variable))
                    {
                        return this.variableReferenceReplacement[vr.Variable];
                    }

                    return exp;
                });
                return base.TransformExpression(element);
            }

            /// <summary>
            /// Resets all per-pass state, so one instance can be reused by the loop in Optimize.
            /// Changed starts as the collector's report of whether any declared variable is never
            /// read.
            /// </summary>
            protected override AutomataNetwork TransformNetwork(AutomataNetwork network)
            {
                this.Changed = false;
                this.usedVariablesInfo = null;
                this.variableReplacement = new Dictionary<VariableSymbol, VariableSymbol>();
                this.variableReferenceReplacement = new Dictionary<VariableSymbol, Expression>();
                if (this.optimizeVariables)
                {
                    this.usedVariablesInfo = VariableInfoCollector.GetUsedVariablesInfo(network, out this.Changed);
                    foreach (var kvp in this.usedVariablesInfo)
                    {
                        VariableSymbol variable = kvp.Key;
                        UsedVariableInfo info = kvp.Value;

                        var type = variable.Type;
                        // Clocks and continuous variables are never replaced or retyped.
                        if (type.Equals(ClockType.Instance) ||
                            type.Equals(ContinuousType.Instance))
                        {
                            continue;
                        }

                        // Equal lower and upper bounds mean the variable only ever holds one
                        // value. Example: an integer whose initial value and every assignment are
                        // 3 gets bounds 3 and 3, so it is removed and each reference becomes 3.
                        if (info.LowerBound != null && info.LowerBound.Equals(info.UpperBound))
                        {
                            this.variableReplacement.Add(variable, null);
                            this.variableReferenceReplacement.Add(variable, info.LowerBound);
                            this.Changed = true;
                            continue;
                        }

                        // A real-compatible variable that never receives a non-integer value is
                        // narrowed. A plain real becomes an integer, and with both bounds known it
                        // becomes a bounded integer over them.
                        if (RealType.Instance.IsAssignableFrom(type) && !info.IsUsedAsReal)
                        {
                            if (!IntegerType.Instance.IsAssignableFrom(type))
                            {
                                type = IntegerType.Instance;
                            }

                            if (info.LowerBound != null && info.UpperBound != null)
                            {
                                // A type that is already bounded is left as it is, even if the
                                // collected bounds are tighter.
                                if (type is BoundedType)
                                {
                                    continue;
                                }

                                type = new BoundedType(IntegerType.Instance, info.LowerBound, info.UpperBound);
                            }

                            // A replacement is recorded only when a type other than the declared
                            // one was chosen.
                            if (type != variable.Type)
                            {
                                this.variableReplacement.Add(variable, new VariableSymbol(variable.Name, type, variable.IsTransient, variable.Location, variable.Comment));
                                this.Changed = true;
                            }
                        }
                    }
                }

                this.newGlobalVariables = new VariableSymbol[network.GlobalVariables.Length];
                var ngv = 0;
                for (var i = 0; i < network.GlobalVariables.Length; i++)
                {
                    var variable = network.GlobalVariables[i];
                    // A global variable is kept when optimisation is off, or when it is read and
                    // not marked for removal. A retyped variable stays in the list and is swapped
                    // for its new symbol by TransformVariable.
                    if (this.usedVariablesInfo == null || (this.usedVariablesInfo.ContainsKey(variable)
                                                           && (!this.variableReplacement.ContainsKey(variable)
                                                               || this.variableReplacement[variable] != null)))
                    {
                        this.newGlobalVariables[ngv] = variable;
                        ngv++;
                    }
                }

                // The array was sized for all variables and is trimmed to the number kept.
                Array.Resize(ref this.newGlobalVariables, ngv);

                return base.TransformNetwork(network);
            }

            protected override ConstantSymbol[] TransformConstants(ConstantSymbol[] originalConstants)
            {
                return base.TransformConstants(originalConstants).OrderByConstantReferences().ToArray();
            }

            /// <summary>
            /// The incoming array is ignored in favour of the filtered list; a null automaton means
            /// the global variables are being transformed.
            /// </summary>
            protected override VariableSymbol[] TransformVariables(VariableSymbol[] variables, Automaton automaton)
            {
                return base.TransformVariables(automaton == null ? this.newGlobalVariables : this.newLocalVariables, automaton);
            }

            protected override Automaton TransformAutomaton(Automaton automaton)
            {
                // Active-variable information is only needed by the variable optimisations, so it
                // is not computed when they are off.
                this.activeVariables = this.optimizeVariables ? ActiveVariables.GetActiveVariables(automaton) : null;
                this.newLocalVariables = new VariableSymbol[automaton.Variables.Length];
                var nlv = 0;
                for (var i = 0; i < automaton.Variables.Length; i++)
                {
                    var variable = automaton.Variables[i];
                    if (this.usedVariablesInfo == null || (this.usedVariablesInfo.ContainsKey(variable)
                                                           && (!this.variableReplacement.ContainsKey(variable)
                                                               || this.variableReplacement[variable] != null)))
                    {
                        this.newLocalVariables[nlv] = variable;
                        nlv++;
                    }
                }

                // The same filtering rule as for globals applies here.
                Array.Resize(ref this.newLocalVariables, nlv);

                var res = base.TransformAutomaton(automaton);

                // Cleared so that the filtered list of one automaton is never used for another.
                this.newLocalVariables = null;

                return res;
            }

            /// <summary>
            /// Each edge is transformed first, and it is dropped only when its transformed guard
            /// equals the literal false.
            /// </summary>
            protected override Edge[] TransformEdges(Edge[] edges, TransformationState state)
            {
                List<Edge> newEdges = new List<Edge>();
                foreach (var edg in edges)
                {
                    var newE = this.TransformEdge(edg, state);
                    if (!newE.Guard.Expression.Equals(BooleanValue.False))
                    {
                        newEdges.Add(newE);
                    }
                }

                return newEdges.ToArray();
            }

            protected override VariableSymbol TransformVariable(VariableSymbol variable, Automaton automaton)
            {
                return this.DoTransformVariable(variable, automaton);
            }

            /// <summary>
            /// Records the mapping in symbolRelabeling so that later references to the old symbol
            /// resolve to the new one, or to null for removed variables.
            /// </summary>
            private VariableSymbol DoTransformVariable(VariableSymbol variable, Automaton automaton)
            {
                if (!this.variableReplacement.ContainsKey(variable))
                {
                    return base.TransformVariable(variable, automaton);
                }

                var r = this.variableReplacement[variable];
                this.symbolRelabeling.Add(variable, r);
                return r;
            }

            protected override Assignment[] TransformAssignments(Assignment[] assignments, TransformationState state)
            {
                // Remove obvious non-writes.
                List<Assignment> newAssignments = assignments.Where(assgn => !assgn.Left.Equals(assgn.Right)).ToList();

                // The removals below need usedVariablesInfo and activeVariables, which exist only
                // in this mode.
                if (this.optimizeVariables)
                {
                    // Keep clock and continuous assignments since they are needed for the transition system even if they are not read. Remove writes to local variables that are active neither in the source nor in the target location.
                    newAssignments.RemoveAll(assgn => !assgn.Left.RootVariable.Type.Equals(ClockType.Instance) &&
                                                      !assgn.Left.RootVariable.Type.Equals(ContinuousType.Instance) &&
                                                      state.Automaton.Variables.Contains(assgn.Left.RootVariable) &&
                                                      !this.activeVariables[state.Location].Contains(assgn.Left.RootVariable) &&
                                                      !this.activeVariables[state.Destination.TargetNode].Contains(assgn.Left.RootVariable));

                    // Update all remaining assignments
                    newAssignments.RemoveAll(assgn =>
                    {
                        // Writes to variables that are never read, or that were replaced by a
                        // constant, have no effect and are removed.
                        var target = assgn.Left.RootVariable;
                        return !this.usedVariablesInfo.ContainsKey(target) ||
                             (this.variableReplacement.ContainsKey(target) &&
                             this.variableReplacement[target] == null);
                    });

                    // Even if an action is not mentioned (afterwards), it may be possible that we still wrote to a local variable.
                    // If this variable is active in the current location but not in the destination, it is important to overwrite the variable for 
                    // all other values that may be stored. This situation can only be handled by leaving at least one dummy transient assignment.
                    // However, if not all assignments contain a certain variable, we must insert a transient assignment at the beginning as the overwrite
                    // for all other assignments.
                    var vartodefault = state.Automaton.Variables.Where(v =>
                        !v.Type.Equals(ClockType.Instance)
                        && !v.Type.Equals(ContinuousType.Instance)
                        && this.activeVariables[state.Location].Contains(v)
                        && !this.activeVariables[state.Destination.TargetNode].Contains(v)
                        && this.usedVariablesInfo.ContainsKey(v)
                        && (!this.variableReplacement.ContainsKey(v) || this.variableReplacement[v] != null)).ToList();
                    // A variable of the current automaton that is active in the source location,
                    // inactive in the target, read, kept, and not a clock or continuous variable,
                    // gets a reset to its default value.
                    if (vartodefault.Count != 0)
                    {
                        HashSet<VariableSymbol>[] assignmentVars;
                        bool anyChange;
                        // Each round removes writes to these variables that the reset would
                        // overwrite anyway. Removing an assignment can also remove the reads it
                        // held of another such variable, so rounds repeat until nothing is
                        // removed.
                        do
                        {
                            anyChange = false;
                            assignmentVars = newAssignments.SelectArray(assgn => assgn.Variables);
                            foreach (var vartd in vartodefault)
                            {
                                // This is the highest index of any other assignment that reads
                                // vartd, or int.MinValue when none does. In that case every write
                                // to vartd is removed.
                                int maxWriteIndex = newAssignments.Where((assgn, i) => assgn != null && assgn.Left.RootVariable != vartd && assignmentVars[i].Contains(vartd)).Max(assgn => (int?)assgn.Index) ?? int.MinValue;
                                for (var i = 0; i < newAssignments.Count; i++)
                                {
                                    if (newAssignments[i] == null)
                                    {
                                        continue;
                                    }

                                    // A write to vartd at or after the last level that reads it is
                                    // never seen before the reset replaces it.
                                    if (newAssignments[i].Index >= maxWriteIndex && newAssignments[i].Left.RootVariable == vartd)
                                    {
                                        // Always overwritten.
                                        newAssignments[i] = null;
                                        assignmentVars[i] = null;
                                        anyChange = true;
                                    }
                                }
                            }

                            if (anyChange)
                            {
                                // Removed entries are nulled during the round to keep positions
                                // aligned with assignmentVars, and they are compacted only at the
                                // end of the round.
                                newAssignments.RemoveAll(assgn => assgn == null);
                            }
                        }
                        while (anyChange);

                        // Careful with the transient:
                        foreach (var vartd in vartodefault)
                        {
                            // The reset goes to the highest index of any remaining assignment that
                            // reads vartd, or 0 if none does. The length check keeps the resets
                            // added in earlier iterations out of the scan.
                            int maxWriteIndex = newAssignments.Where((assgn, i) => i < assignmentVars.Length && assignmentVars[i].Contains(vartd)).Max(assgn => (int?)assgn.Index) ?? 0;
                            // Falls back to the automaton's source location when the variable has
                            // none.
                            ILocation loc = vartd.Location ?? state.Automaton.SourceLocation;
                            newAssignments.Add(new Assignment(
                                new VariableReference(vartd, loc),
                                vartd.Type.GetDefaultInitialValue(loc),
                                maxWriteIndex, vartd.Location, null));
                        }
                    }
                }

                // The change flag compares counts only.
                this.Changed |= (newAssignments.Count != assignments.Length);
                return base.TransformAssignments(newAssignments.ToArray(), state);
            }

            /// <summary>
            /// Transient values are filtered by the same rule as assignments: targets never read,
            /// or replaced by a constant, are dropped.
            /// </summary>
            protected override Assignment[] TransformTransientValues(Assignment[] transientValues, TransformationState state)
            {
                List<Assignment> keepTransients = new List<Assignment>(transientValues.Length);
                keepTransients.AddRange(transientValues);

                if (this.optimizeVariables)
                {
                    keepTransients.RemoveAll(tv =>
                    {
                        var target = tv.Left.RootVariable;
                        return !this.usedVariablesInfo.ContainsKey(target) ||
                             (this.variableReplacement.ContainsKey(target) &&
                             this.variableReplacement[target] == null);
                    });
                }

                this.Changed |= (keepTransients.Count != transientValues.Length);
                return base.TransformTransientValues(keepTransients.ToArray(), state);
            }

            /// <summary>
            /// Walks a network once and gathers, per variable, whether it is read, whether it ever
            /// receives a non-integer value, the candidate bounds of the values it receives, and
            /// for booleans a single known value.
            /// </summary>
            private static class VariableInfoCollector
            {
                /// <summary>
                /// Mutable accumulator shared by all visit methods during one collection.
                /// </summary>
                private sealed class State
                {
                    public HashSet<VariableSymbol> UsedVariables { get; } = new HashSet<VariableSymbol>();

                    public HashSet<VariableSymbol> UnusedVariables { get; } = new HashSet<VariableSymbol>();

                    public HashSet<VariableSymbol> RealsUsedAsReals { get; } = new HashSet<VariableSymbol>();

                    /// <summary>
                    /// Item1 collects candidate lower bounds and Item2 candidate upper bounds. A
                    /// side becomes null once an unbounded value is seen and then stays null.
                    /// </summary>
                    public Dictionary<VariableSymbol, Pair<LinkedList<Expression>, LinkedList<Expression>>> NumericVariableBounds { get; } = new Dictionary<VariableSymbol, Pair<LinkedList<Expression>, LinkedList<Expression>>>();

                    /// <summary>
                    /// A null value means the boolean was seen with two different values or with an
                    /// expression that is not a literal.
                    /// </summary>
                    public Dictionary<VariableSymbol, bool?> BooleanVariableValues { get; } = new Dictionary<VariableSymbol, bool?>();
                }

                /// <summary>
                /// Builds facts only for variables that are read. Declared variables that are never
                /// read get no entry, and their presence is reported through hasUnusedVariables.
                /// </summary>
                public static Dictionary<VariableSymbol, UsedVariableInfo> GetUsedVariablesInfo(AutomataNetwork network, out bool hasUnusedVariables)
                {
                    // Bounds are combined as nested Min or Max calls that Optimize simplifies,
                    // with the source locations of both sides merged.
                    Expression computeMin(Expression e1, Expression e2) => new FunctionCall(FunctionSymbol.Min, new[] { e1, e2 }, e1.Location.Merge(e2.Location)).Optimize();
                    Expression computeMax(Expression e1, Expression e2) => new FunctionCall(FunctionSymbol.Max, new[] { e1, e2 }, e1.Location.Merge(e2.Location)).Optimize();

                    State state = new State();

                    VisitNetwork(network, state);

                    var info = new Dictionary<VariableSymbol, UsedVariableInfo>();
                    foreach (var variable in state.UsedVariables)
                    {
                        state.UnusedVariables.Remove(variable);
                        UsedVariableInfo usedInfo = new UsedVariableInfo { IsUsedAsReal = state.RealsUsedAsReals.Contains(variable) };
                        if (state.BooleanVariableValues.ContainsKey(variable) && state.BooleanVariableValues[variable] != null)
                        {
                            // A boolean that only ever holds one value gets equal bounds, which
                            // the optimizer then treats as a constant.
                            usedInfo.UpperBound = usedInfo.LowerBound = new BooleanValue(state.BooleanVariableValues[variable].Value, variable.Location);
                        }
                        else if (state.NumericVariableBounds.ContainsKey(variable))
                        {
                            // An empty or null list yields no bound. Example: received values 0
                            // and 2 give a lower bound of the simplified Min(0, 2).
                            usedInfo.LowerBound = state.NumericVariableBounds[variable].Item1 == null || state.NumericVariableBounds[variable].Item1.Count == 0 ? null : state.NumericVariableBounds[variable].Item1.Aggregate(computeMin);
                            usedInfo.UpperBound = state.NumericVariableBounds[variable].Item2 == null || state.NumericVariableBounds[variable].Item2.Count == 0 ? null : state.NumericVariableBounds[variable].Item2.Aggregate(computeMax);
                        }

                        info.Add(variable, usedInfo);
                    }

                    // Every read variable was removed from UnusedVariables above, so anything left
                    // was declared but never read.
                    hasUnusedVariables = state.UnusedVariables.Count != 0;

                    return info;
                }

                /// <summary>
                /// Global variables are registered first, then initial values, global expressions,
                /// functions and every automaton. Values assigned anywhere count towards bounds,
                /// while reads only come from visited expressions.
                /// </summary>
                private static void VisitNetwork(AutomataNetwork network, State state)
                {
                    // Add all global variables as potentially unused.
                    state.UnusedVariables.AddAll(network.GlobalVariables);

                    // Collect all information in global variables.
                    foreach (var kvp in network.GetGlobalInitialValues(out CommentedExpression origExp))
                    {
                        CollectVariableValueInfo(kvp.Key, kvp.Value, state);
                    }

                    // Variables in the remaining initial restriction expression are given a null
                    // value, which marks a boolean as non-constant and a real as unbounded and
                    // used as a real.
                    if (origExp != null)
                    {
                        foreach (var gvar in origExp.Expression.Variables)
                        {
                            CollectVariableValueInfo(gvar, null, state);
                        }
                    }

                    // Global expressions are only scanned for reads.
                    foreach (var gexp in network.GlobalExpressions)
                    {
                        VisitExpression(gexp, state);
                    }

                    // All global functions.
                    foreach (var fun in network.GlobalFunctions)
                    {
                        VisitFunction(fun, state);
                    }

                    // All automata.
                    foreach (var ar in network.AutomataComposition.Automata)
                    {
                        VisitAutomaton(ar.Automaton, state);
                    }
                }

                /// <summary>
                /// Does for one automaton what VisitNetwork does for the globals, then visits every
                /// location.
                /// </summary>
                private static void VisitAutomaton(Automaton automaton, State state)
                {
                    // Add all variables in this automaton as potentially unused.
                    state.UnusedVariables.AddAll(automaton.Variables);

                    // Collect all information in initial values.
                    foreach (var kvp in automaton.GetInitialValues(out var origExp))
                    {
                        CollectVariableValueInfo(kvp.Key, kvp.Value, state);
                    }

                    // As for the globals, variables named in the leftover initial restriction get
                    // an unknown value.
                    if (origExp != null)
                    {
                        foreach (var gvar in origExp.Expression.Variables)
                        {
                            CollectVariableValueInfo(gvar, null, state);
                        }
                    }

                    // Visit local expressions.
                    foreach (var lexp in automaton.LocalExpressions)
                    {
                        VisitExpression(lexp, state);
                    }

                    // All local functions.
                    foreach (var fun in automaton.Functions)
                    {
                        VisitFunction(fun, state);
                    }

                    // All locations.
                    foreach (var loc in automaton.Locations)
                    {
                        VisitLocation(loc, state);
                    }
                }

                /// <summary>
                /// The time-progress condition counts as a read. Transient values are handled like
                /// assignments, and edges are visited in turn.
                /// </summary>
                private static void VisitLocation(Location location, State state)
                {
                    VisitExpression(location.TimeProgress.Expression, state);

                    foreach (var transient in location.TransientValues)
                    {
                        VisitAssignment(transient, state);
                    }

                    foreach (var edge in location.Edges)
                    {
                        VisitEdge(edge, state);
                    }
                }

                /// <summary>
                /// The guard, the rate if present, and each destination's probability and
                /// assignments are all visited.
                /// </summary>
                private static void VisitEdge(Edge edge, State state)
                {
                    VisitExpression(edge.Guard.Expression, state);

                    if (edge.Rate != null)
                    {
                        VisitExpression(edge.Rate.Expression, state);
                    }

                    foreach (var dest in edge.Destinations)
                    {
                        VisitDestination(dest, state);
                    }
                }

                private static void VisitDestination(Destination destination, State state)
                {
                    VisitExpression(destination.Probability.Expression, state);

                    foreach (var assgn in destination.Assignments)
                    {
                        VisitAssignment(assgn, state);
                    }
                }

                /// <summary>
                /// Only parameters with real-compatible types are recorded. A non-integer parameter
                /// counts as used as a real, and an integer one contributes the bounds of its
                /// bounded type, or no bound at all.
                /// </summary>
                private static void VisitFunction(UserDefinedFunctionSymbol functionSymbol, State state)
                {
                    foreach (var param in functionSymbol.Parameters)
                    {
                        if (!RealType.Instance.IsAssignableFrom(param.Type))
                        {
                            continue;
                        }

                        if (!IntegerType.Instance.IsAssignableFrom(param.Type))
                        {
                            state.RealsUsedAsReals.Add(param.Variable);
                        }
                        else
                        {
                            if (!(param.Type is BoundedType biType))
                            {
                                CollectVariableBounds(param.Variable, () => null, () => null, state);
                            }
                            else
                            {
                                CollectVariableBounds(param.Variable, () => biType.LowerBound, () => biType.UpperBound, state);
                            }
                        }
                    }
                }

                /// <summary>
                /// A plain variable target records the assigned value. The index expressions on the
                /// left and the whole right side count as reads, while the assigned variable itself
                /// does not.
                /// </summary>
                private static void VisitAssignment(Assignment assignment, State state)
                {
                    if (assignment.Left is VariableReference vr)
                    {
                        CollectVariableValueInfo(vr.Variable, assignment.Right, state);
                    }

                    // Sub-expressions of the target, such as index expressions, are read when the
                    // assignment runs.
                    foreach (var expr in assignment.Left.RValueChildren)
                    {
                        VisitExpression(expr, state);
                    }
                    VisitExpression(assignment.Right, state);
                }

                /// <summary>
                /// Every referenced variable is marked as read. The variables bound inside
                /// ArrayConstructor and Nondeterministic expressions are then taken out of the read
                /// set again.
                /// </summary>
                private static void VisitExpression(Expression expression, State state)
                {
                    state.UsedVariables.UnionWith(expression.Descendants.OfType<VariableReference>().Select(vr => vr.Variable));
                    state.UsedVariables.ExceptWith(expression.Descendants.OfType<ArrayConstructor>().Select(ac => ac.Variable.Variable));
                    state.UsedVariables.ExceptWith(expression.Descendants.OfType<Nondeterministic>().Select(nondet => nondet.Variable.Variable));
                }

                /// <summary>
                /// Booleans keep a value only while every assignment uses the same literal.
                /// Example: true then true keeps true, while true then false, or a non-literal,
                /// gives null. Reals receiving a null value or a non-integer expression are marked
                /// as used as reals, and bounds come from the expression's minimum and maximum.
                /// </summary>
                private static void CollectVariableValueInfo(VariableSymbol sym, Expression exp, State state)
                {
                    // Collect constant information.
                    if (BooleanType.Instance.IsAssignableFrom(sym.Type))
                    {
                        var boolValue = exp as BooleanValue;
                        if (!state.BooleanVariableValues.ContainsKey(sym))
                        {
                            state.BooleanVariableValues.Add(sym, boolValue?.Value);
                        }
                        else if (state.BooleanVariableValues[sym] != boolValue?.Value)
                        {
                            // The nullable comparison also treats a non-literal value after a
                            // known one as a mismatch.
                            state.BooleanVariableValues[sym] = null;
                        }
                    }
                    else if (RealType.Instance.IsAssignableFrom(sym.Type))
                    {
                        if (exp == null || !IntegerType.Instance.IsAssignableFrom(exp.Type))
                        {
                            state.RealsUsedAsReals.Add(sym);
                        }

                        CollectVariableBounds(sym, exp, state);
                    }
                }

                /// <summary>
                /// A null expression yields null for both sides, which drops both bounds for good.
                /// </summary>
                private static void CollectVariableBounds(VariableSymbol sym, Expression exp, State state)
                {
                    CollectVariableBounds(
                        sym, 
                        () => exp?.GetMinimumValue(),
                        () => exp?.GetMaximumValue(), 
                        state);
                }

                /// <summary>
                /// Each getter is called only while its side is still a list, so a side that is
                /// already unbounded is never evaluated again.
                /// </summary>
                private static void CollectVariableBounds(VariableSymbol sym, Func<Expression> getMinValue, Func<Expression> getMaxValue, State state)
                {
                    if (!state.NumericVariableBounds.ContainsKey(sym))
                    {
                        state.NumericVariableBounds.Add(sym, Pair.Create(new LinkedList<Expression>(), new LinkedList<Expression>()));
                    }

                    if (state.NumericVariableBounds[sym].Item1 != null)
                    {
                        Expression min = getMinValue();
                        if (min == null)
                        {
                            // Replacing the list with null records that no finite bound exists on
                            // this side.
                            state.NumericVariableBounds[sym] = Pair.Create(null as LinkedList<Expression>, state.NumericVariableBounds[sym].Item2);
                        }
                        else
                        {
                            state.NumericVariableBounds[sym].Item1.AddLast(min);
                        }
                    }

                    if (state.NumericVariableBounds[sym].Item2 != null)
                    {
                        Expression max = getMaxValue();
                        if (max == null)
                        {
                            state.NumericVariableBounds[sym] = Pair.Create(state.NumericVariableBounds[sym].Item1, null as LinkedList<Expression>);
                        }
                        else
                        {
                            state.NumericVariableBounds[sym].Item2.AddLast(max);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges pairs of non-transient local variables that are never active in the same
        /// location, have equal fixed initial values, compatible types and no recorded conflict,
        /// into one new variable. References are redirected by the expression lambda given to the
        /// base class, and each destination's assignments are filtered at the same time.
        /// </summary>
        private sealed class LocalVariableMerger : AutomatonTransformer
        {
            /// <summary>
            /// Shared with the constructor's lambda, so every entry added here redirects references
            /// during the base transformation.
            /// </summary>
            private readonly Dictionary<VariableSymbol, VariableSymbol> variableReplacement;
            private Dictionary<Location, HashSet<VariableSymbol>> activeVariables;
            public bool Changed;
            /// <summary>
            /// Filtered assignments per destination, filled by the precomputation and consumed once
            /// by TransformAssignments.
            /// </summary>
            private readonly Dictionary<Destination, Assignment[]> assignmentCache = new Dictionary<Destination, Assignment[]>();
            /// <summary>
            /// Pairs that must not be merged. Both orders of each pair are added, so a lookup in
            /// either order works.
            /// </summary>
            private readonly HashSet<Pair<VariableSymbol, VariableSymbol>> variableConflicts = new HashSet<Pair<VariableSymbol, VariableSymbol>>();

            /// <summary>
            /// The lambda captures the dictionary argument rather than the field; both refer to the
            /// same object.
            /// </summary>
            public LocalVariableMerger(Dictionary<VariableSymbol, VariableSymbol> variableReplacement) : base(exp => exp.Replace(descExp =>
                {
                    if (descExp is VariableReference vr && variableReplacement.ContainsKey(vr.Variable))
                    {
                        return new VariableReference(variableReplacement[vr.Variable], vr.Location);
                    }

                    return descExp;
                }))
            {
                this.variableReplacement = variableReplacement;
            }

            /// <summary>
            /// Clears previous replacements and transforms the network. If nothing was merged, the
            /// input network is returned and the transformed one, with its filtered assignments, is
            /// discarded.
            /// </summary>
            public AutomataNetwork MergeLocalVariables(AutomataNetwork network)
            {
                this.Changed = false;
                this.variableReplacement.Clear();
                var newNetwork = this.Transform(network);
                if (!this.Changed)
                {
                    return network;
                }

                return newNetwork;
            }

            protected override Automaton TransformAutomaton(Automaton automaton)
            {
                // Gives the type a merged variable would have: the type itself when both are
                // equal, the union when both are bounded types over the same base type, and null
                // otherwise, which blocks the merge.
                ValueSymbolType GetMostGeneralType(ValueSymbolType type1, ValueSymbolType type2)
                {
                    if (type1.Equals(type2))
                    {
                        return type1;
                    }

                    if (type1 is BoundedType bit)
                    {
                        if (type2 is BoundedType bit2)
                        {
                            if (bit.BaseType != bit2.BaseType)
                            {
                                return null;
                            }

                            return bit.GetUnion(bit2);
                        }
                    }

                    return null;
                }

                // The active-variable map must exist before the precomputation, which reads it.
                this.activeVariables = ActiveVariables.GetActiveVariables(automaton);

                // Initial values keyed by variable; a null value means the variable has no single
                // fixed initial value.
                var initValues = automaton.GetInitialValues(out var origExp);
                this.PrecomputeAssignmentFilterAndVariableConflicts(automaton);

                var newVariables = new List<VariableSymbol>();
                var handled = new bool[automaton.Variables.Length];

                for (var index = 0; index < automaton.Variables.Length; index++)
                {
                    var sym1 = automaton.Variables[index];
                    // Each variable is merged at most once per pass, so merging three or more
                    // variables happens over repeated passes of the loop in Optimize, giving names
                    // such as a_b_c.
                    if (handled[index] || sym1.IsTransient)
                    {
                        continue;
                    }

                    for (var j = index + 1; j < automaton.Variables.Length; j++)
                    {
                        var sym2 = automaton.Variables[j];
                        if (handled[j] || sym2.IsTransient)
                        {
                            continue;
                        }

                        var type = GetMostGeneralType(sym1.Type, sym2.Type);
                        // A merge needs a compatible type, equal non-null initial values, no
                        // location where both are active, and no recorded conflict.
                        if (type == null || initValues[sym1] == null || initValues[sym2] == null ||
                            !initValues[sym1].Equals(initValues[sym2]) ||
                            this.activeVariables.Values.Any(av => av.Contains(sym1) && av.Contains(sym2)) ||
                            this.variableConflicts.Contains(Pair.Create(sym1, sym2)))
                        {
                            continue;
                        }

                        this.Changed = true;
                        // The new variable is named from both old names joined by an underscore,
                        // for example x and y give x_y, and the two comments are joined with " /
                        // ".
                        var newVar = new VariableSymbol(sym1.Name + "_" + sym2.Name, type, false, new AggregateLocation(sym1.Location, sym2.Location), sym1.Comment + " / " + sym2.Comment);
                        newVariables.Add(newVar);

                        this.variableReplacement.Add(sym1, newVar);
                        this.variableReplacement.Add(sym2, newVar);

                        // The merged variable takes over the shared initial value, and the entries
                        // of the two old variables are removed.
                        initValues.Add(newVar, initValues[sym1]);
                        initValues.Remove(sym1);
                        initValues.Remove(sym2);

                        handled[index] = true;
                        handled[j] = true;
                        break;
                    }
                }

                // Conflicts are only valid within one automaton, so they are cleared before the
                // next one.
                this.variableConflicts.Clear();

                // Unmerged variables are added after the merged ones, so the declaration order can
                // change.
                for (var i = 0; i < automaton.Variables.Length; i++)
                {
                    if (!handled[i])
                    {
                        newVariables.Add(automaton.Variables[i]);
                    }
                }

                // Rebuilds the initial restriction as a conjunction of the leftover restriction,
                // or true, and one equality per fixed initial value, such as x_y = 0.
                var newInitStates = new CommentedExpression(NormalForms.ImplodeCNF(
                    new Expression[] { origExp?.Expression ?? new BooleanValue(true, automaton.InitialStatesRestriction.SourceLocation) }
                        .Concat(initValues.Where(kvp => kvp.Value != null)
                                          .Select(kvp => new Equal(new VariableReference(kvp.Key, kvp.Value.Location), kvp.Value, kvp.Value.Location))), null),
                    automaton.InitialStatesRestriction.SourceLocation, automaton.InitialStatesRestriction.Comment);

                // Locations and edges are reused as they are; the base transformation rewrites
                // their references and assignments.
                var newAutomaton = new Automaton(automaton.Name, newVariables.ToArray(), newInitStates, automaton.Locations, automaton.InitialLocations, automaton.Functions, automaton.SourceLocation, automaton.Comment);
                try
                {
                    return base.TransformAutomaton(newAutomaton);
                }
                finally
                {
                    this.activeVariables = null;
                }
            }

            /// <summary>
            /// For each destination, walks levels from the highest index down and assignments from
            /// last to first. A write to a variable that is inactive in the target location is
            /// dropped unless a kept assignment at a higher level reads it.
            /// </summary>
            private void PrecomputeAssignmentFilterAndVariableConflicts(Automaton automaton)
            {
                foreach (var l in automaton.Locations)
                {
                    foreach (var edg in l.Edges)
                    {
                        foreach (var dest in edg.Destinations)
                        {
                            // Relevant variables are the automaton's variables that are not active
                            // in the target location.
                            HashSet<VariableSymbol> relevant = new HashSet<VariableSymbol>(automaton.Variables);
                            relevant.ExceptWith(this.activeVariables[dest.TargetNode]);

                            List<Assignment> filteredAssignments = new List<Assignment>();
                            // Maps each variable to the highest level at which a kept assignment
                            // reads it. Only levels already processed, which are higher ones, are
                            // present.
                            Dictionary<VariableSymbol, int> usedIndices = new Dictionary<VariableSymbol, int>();
                            var assignments = new Assignments(dest.Assignments);
                            // Example: level 1 holds y := t and level 0 holds t := 5, with t
                            // inactive at the target. y is kept and records t as read at level 1,
                            // so t := 5 is kept too and t gains conflicts with every variable
                            // active at the target.
                            for (var i = assignments.MaxIndex; i >= assignments.MinIndex; i--)
                            {
                                var start = filteredAssignments.Count;
                                for (var j = assignments[i].Length - 1; j >= 0; j--)
                                {
                                    var target = assignments[i][j].Left.RootVariable;
                                    if (relevant.Contains(target) && !usedIndices.ContainsKey(target))
                                    {
                                        continue;
                                    }

                                    filteredAssignments.Add(assignments[i][j]);
                                    // A kept write to an inactive variable must not be merged with
                                    // any active variable, because the merged storage would be
                                    // overwritten.
                                    if (relevant.Contains(target) && usedIndices.ContainsKey(target))
                                    {
                                        foreach (var sym in this.activeVariables[dest.TargetNode])
                                        {
                                            // We cannot move the reset-action so there are no edges from the targetNode that use the variable.
                                            this.variableConflicts.Add(Pair.Create(target, sym));
                                            this.variableConflicts.Add(Pair.Create(sym, target));
                                        }
                                    }
                                }

                                // Reads are recorded only after the whole level is processed, so
                                // assignments in the same level do not keep each other alive.
                                for (var j = start; j < filteredAssignments.Count; j++)
                                {
                                    foreach (var sym in filteredAssignments[j].Variables)
                                    {
                                        if (!usedIndices.ContainsKey(sym))
                                        {
                                            usedIndices.Add(sym, i);
                                        }
                                    }
                                }
                            }

                            // The filtered list was built back to front, so it is reversed to
                            // restore the original order.
                            filteredAssignments.Reverse();
                            this.assignmentCache.Add(dest, filteredAssignments.ToArray());
                        }
                    }
                }
            }

            protected override Assignment[] TransformAssignments(Assignment[] assignments, TransformationState state)
            {
                assignments = this.assignmentCache[state.Destination];
                // Each cache entry is used once and then removed, so the cache is empty after the
                // automaton is transformed.
                this.assignmentCache.Remove(state.Destination);
                return base.TransformAssignments(assignments, state);
            }
        }

        /// <summary>
        /// Removes duplicate locations of an automaton, and when there are none, can merge
        /// compatible edges within each location instead.
        /// </summary>
        private sealed class LocationOptimiser
        {
            public bool Changed;

            /// <summary>
            /// Locations that are equal under Location.SyntacticalEquality collapse into the first
            /// of their group, and all destinations are retargeted to that representative's copy.
            /// Edges are only merged when no locations collapse and optimiseEdges is set.
            /// </summary>
            public Automaton OptimiseLocations(Automaton automaton, bool optimiseEdges)
            {
                var isOptimal = true;

                // Maps each syntactic class of locations to the fresh copy made for its first
                // member.
                var newLocs = new Dictionary<Location, Location>(Location.SyntacticalEquality);
                // Maps every original location to whether it is the representative of its class,
                // and to the copy that stands for it.
                Dictionary<Location, Pair<bool, Location>> equivalentLocs = new Dictionary<Location, Pair<bool, Location>>();
                foreach (var l in automaton.Locations)
                {
                    if (!newLocs.ContainsKey(l))
                    {
                        var newLoc = new Location(l.Name, l.Label, l.SourceLocation, l.Comment);
                        newLocs.Add(l, newLoc);
                        equivalentLocs.Add(l, Pair.Create(true, newLoc));
                    }
                    else
                    {
                        // A second member of a class means locations can be merged.
                        isOptimal = false;
                        equivalentLocs.Add(l, Pair.Create(false, newLocs[l]));
                    }
                }

                // Without duplicate locations, the edge pass runs instead; it returns the
                // automaton as it is if nothing merges either.
                if (isOptimal)
                {
                    return optimiseEdges ? this.OptimiseEdges(automaton) : automaton;
                }

                this.Changed = true;

                // Only representatives copy their edges and data into the new location. Other
                // members are just mapped to it.
                foreach (var loc in automaton.Locations.Where(l => equivalentLocs[l].Item1))
                {
                    // Copy over all edges.
                    var newEdges = new Edge[loc.Edges.Length];
                    for (var i = 0; i < newEdges.Length; i++)
                    {
                        var currentEdge = loc.Edges[i];
                        var newDestinations = new Destination[currentEdge.Destinations.Length];
                        for (var j = 0; j < newDestinations.Length; j++)
                        {
                            var currentDest = currentEdge.Destinations[j];
                            newDestinations[j] = new Destination(
                                equivalentLocs[currentDest.TargetNode].Item2,
                                currentDest.Probability,
                                currentDest.Assignments,
                                currentDest.SourceLocation,
                                currentDest.Comment);
                        }

                        newEdges[i] = new Edge(
                            currentEdge.Label,
                            currentEdge.Rate,
                            currentEdge.Guard,
                            newDestinations,
                            currentEdge.SourceLocation,
                            currentEdge.Comment);
                    }

                    // Finalize the new location
                    equivalentLocs[loc].Item2.Finalize(
                        loc.TimeProgress,
                        loc.TransientValues,
                        newEdges);
                }

                // Initial locations that were merged away are mapped to their representative,
                // which stands in for them.
                var initialLocations = automaton.InitialLocations.Select(il => equivalentLocs[il].Item2).Distinct().ToArray();

                // The new automaton holds only the copies, one per syntactic class, and keeps
                // variables, restriction and functions as they were.
                return new Automaton(
                    automaton.Name,
                    automaton.Variables,
                    automaton.InitialStatesRestriction,
                    newLocs.Values.ToArray(), initialLocations,
                    automaton.Functions,
                    automaton.SourceLocation,
                    automaton.Comment);
            }

            /// <summary>
            /// Groups the edges of each location by Edge.SyntacticalCompatibility and turns each
            /// group into one edge whose guard is the disjunction of the group's guards. Example:
            /// two compatible edges with guards x &lt; 1 and x &gt; 3 become one edge with guard x
            /// &lt; 1 or x &gt; 3, after Optimize.
            /// </summary>
            private Automaton OptimiseEdges(Automaton automaton)
            {
                bool noEdgeOptimisation = true;

                Dictionary<Location, Pair<Location, Dictionary<Edge, List<Edge>>>> newLocs = new Dictionary<Location, Pair<Location, Dictionary<Edge, List<Edge>>>>();
                foreach (Location l in automaton.Locations)
                {
                    Location newLoc = new Location(l.Name, l.Label, l.SourceLocation, l.Comment);

                    // Each group keeps its edges in their original order, and its first edge
                    // supplies the label, rate and destinations.
                    Dictionary<Edge, List<Edge>> compatibleEdges = new Dictionary<Edge, List<Edge>>(Edge.SyntacticalCompatibility);
                    foreach (Edge e in l.Edges)
                    {
                        if (!compatibleEdges.ContainsKey(e))
                        {
                            compatibleEdges.Add(e, new List<Edge>());
                        }
                        else
                        {
                            // A second compatible edge means at least one merge will happen.
                            noEdgeOptimisation = false;
                        }

                        compatibleEdges[e].Add(e);
                    }

                    newLocs.Add(l, Pair.Create(newLoc, compatibleEdges));
                }

                // With nothing to merge, the original automaton is returned and no new locations
                // are used.
                if (noEdgeOptimisation)
                {
                    return automaton;
                }

                this.Changed = true;

                foreach (Location l in automaton.Locations)
                {
                    var compatibleEdges = newLocs[l].Item2.ToList();
                    Edge[] newEdges = new Edge[compatibleEdges.Count];
                    for (var i = 0; i < newEdges.Length; i++)
                    {
                        Edge firstEdge = compatibleEdges[i].Value[0];

                        // The guards of the group are joined into one disjunction and simplified.
                        Expression guard = NormalForms.ImplodeDNF(compatibleEdges[i].Value.Select(e => e.Guard.Expression), null).Optimize();

                        // Destinations are copied from the first edge of the group and retargeted
                        // to the new location copies.
                        Destination[] newDestinations = new Destination[firstEdge.Destinations.Length];
                        for (var j = 0; j < newDestinations.Length; j++)
                        {
                            Destination currentDest = compatibleEdges[i].Value[0].Destinations[j];
                            newDestinations[j] = new Destination(
                                newLocs[currentDest.TargetNode].Item1,
                                currentDest.Probability,
                                currentDest.Assignments,
                                currentDest.SourceLocation,
                                currentDest.Comment);
                        }

                        newEdges[i] = new Edge(
                            firstEdge.Label,
                            firstEdge.Rate, // No DTMC, so no rate.
                            new CommentedExpression(guard, null, null),
                            newDestinations,
                            firstEdge.SourceLocation,
                            firstEdge.Comment);
                    }

                    // Finalize the new location
                    newLocs[l].Item1.Finalize(
                        l.TimeProgress,
                        l.TransientValues,
                        newEdges);
                }

                // Every location is rebuilt, because destinations must point at the new copies
                // even for locations whose edges did not merge.
                return new Automaton(
                    automaton.Name,
                    automaton.Variables,
                    automaton.InitialStatesRestriction,
                    newLocs.Values.SelectArray(v => v.Item1),
                    automaton.InitialLocations.SelectArray(il => newLocs[il].Item1),
                    automaton.Functions,
                    automaton.SourceLocation,
                    automaton.Comment);
            }
        }
    }
}
