/*
 * Simplifies an automata network in phases, each switched by a flag, and each phase works on the
 * network the previous one returned. Input-enabled labels that no synchronisation vector uses are
 * pruned first. Next, a local-variable merger and a variable-and-expression optimiser alternate
 * until neither reports a change. Then syntactically equal locations and edges are merged to a
 * fixpoint, and assignment indices are collapsed last. Each phase object keeps per-pass state in
 * fields, resets it in its entry call, and reports progress through a public Changed flag that
 * drives the loops here.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Automaton
{
    public static class Optimizer
    {
        /// <summary>
        /// Phases always run in the order below, and each receives the network produced by the one
        /// before. Only inlineFunctions defaults to false. A null network throws
        /// ArgumentNullException before any phase runs.
        /// </summary>
        public static AutomataNetwork Optimize(
            this AutomataNetwork network,
            bool optimizeVariables = true,
            bool optimizeLocations = true,
            bool optimiseInputEnabledness = true,
            bool optimiseAssignmentIndices = true,
            bool inlineFunctions = false)
        {
            if (network == null) { throw new ArgumentNullException(nameof(network)); }

            if (optimiseInputEnabledness)
            {
                // Only the composition changes here; every other member of the network is passed
                // to the new instance as it was.
                network = new AutomataNetwork(
                    network.JaniVersion,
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

            // Perform optimisation procedures until they no longer make any changes
            var merger = new LocalVariableMerger(new Dictionary<VariableSymbol, VariableSymbol>());
            // The merger owns the replacement dictionary that its expression-rewriting delegate
            // reads, so one instance is reused and cleared by MergeLocalVariables each round.
            // Removing or retyping variables can make more locals mergeable and merging can leave
            // more to optimise, hence the loop.
            var optimizer = new AutomatonOptimizer(optimizeVariables, inlineFunctions);

            do
            {
                // When optimizeVariables is false the merger never runs and its Changed stays
                // false, so only the optimiser's flag keeps the loop going.
                if (optimizeVariables) { network = merger.MergeLocalVariables(network); }

                network = optimizer.Transform(network);
            }
            while (merger.Changed || optimizer.Changed);

            // Optimize locations & edges (last because automaton transformations may produce syntactically equivalent locations)
            if (optimizeLocations)
            {
                var locOpt = new LocationOptimiser();
                var comp = network.AutomataComposition;

                do
                {
                    // OptimiseLocations only ever sets Changed to true, so it is reset before each
                    // sweep. One sweep need not find every merge, so sweeps repeat until one finds
                    // nothing.
                    locOpt.Changed = false;
                    // Edge merging is requested for every model type except DTMC. The variable
                    // network is not reassigned inside this loop, so the lambda sees a fixed model
                    // type.
                    comp = comp.Transform((Automaton a) => locOpt.OptimiseLocations(a, network.ModelType != ModelType.DTMC));
                }
                while (locOpt.Changed);

                network = new AutomataNetwork(
                    network.JaniVersion,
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

            // Optimize assignment indices
            if (optimiseAssignmentIndices)
            {
                // Runs on the final network. ReduceAssignmentIndices hands back the network it was
                // given when the conversion throws an ErrorException.
                network = new AssignmentIndexReducer().ReduceAssignmentIndices(network);
            }

            return network;
        }

        /// <summary>
        /// For each automaton, keeps only those input-enabled labels that appear at that
        /// automaton's position in at least one synchronisation vector. Example: automaton 0
        /// declares input-enabled labels a and b, and the only vector is (a, null); the rebuilt
        /// reference for automaton 0 lists just a. The vectors themselves are passed on unchanged.
        /// </summary>
        private static AutomataComposition OptimiseComposition(AutomataComposition comp)
        {
            var IEs = new HashSet<EdgeLabel>[comp.Automata.Length];
            var necessaryInputEnable = new HashSet<EdgeLabel>[comp.Automata.Length];
            for (int i = 0; i < comp.Automata.Length; i++)
            {
                IEs[i] = new HashSet<EdgeLabel>(comp.Automata[i].InputEnabledLabels);
                necessaryInputEnable[i] = new HashSet<EdgeLabel>();
            }

            // Position i of a vector's label array pairs with automaton i, so IEs and
            // necessaryInputEnable are indexed by the same position. A null label means that
            // automaton takes no part in the vector.
            foreach (var vec in comp.Synchronisations)
            {
                for (int i = 0; i < vec.Labels.Length; i++)
                {
                    if (vec.Labels[i] is not null && IEs[i].Contains(vec.Labels[i]))
                    {
                        necessaryInputEnable[i].Add(vec.Labels[i]);
                    }
                }
            }

            // Each AutomatonReference is recreated with the same automaton, location and comment;
            // only its label array is replaced.
            return new AutomataComposition(
                comp.Automata.SelectArray((ar, i) => new AutomataComposition.AutomatonReference(ar.Automaton, necessaryInputEnable[i].ToArray(), ar.Location, ar.Comment)),
                comp.Synchronisations,
                comp.Location,
                comp.Comment);
        }

        /// <summary>
        /// Converter that renumbers the assignment indices of every destination, collapsing groups
        /// where it can. It keeps two pieces of per-call state: the labels each automaton uses in
        /// real synchronisations, filled before conversion and cleared afterwards, and the local
        /// variables of the automaton currently being converted.
        /// </summary>
        private sealed class AssignmentIndexReducer : AutomatonConverter
        {
            /// <summary>
            /// Keyed by the automaton instances of the composition. TransformAssignments looks up
            /// state.Automaton here, so it relies on conversion presenting those same instances.
            /// </summary>
            private readonly Dictionary<Automaton, HashSet<EdgeLabel>> synchronisingLabels = new();
            private readonly HashSet<VariableSymbol> localVariables = new();

            public AutomataNetwork ReduceAssignmentIndices(AutomataNetwork network)
            {
                foreach (var aRef in network.AutomataComposition.Automata)
                {
                    synchronisingLabels.Add(aRef.Automaton, new HashSet<EdgeLabel>());
                }

                foreach (var vec in network.AutomataComposition.Synchronisations)
                {
                    // A vector with at most one non-null label makes no automaton wait for
                    // another, so its label is not counted as synchronising.
                    if (vec.Labels.Count(l => l is not null) <= 1) { continue; }

                    for (int i = 0; i < vec.Labels.Length; i++)
                    {
                        if (vec.Labels[i] is not null)
                        {
                            synchronisingLabels[network.AutomataComposition.Automata[i].Automaton].Add(vec.Labels[i]);
                        }
                    }
                }

                try
                {
                    // The finally block empties the label table whether conversion succeeds or
                    // throws, so no labels carry over into a later call.
                    return TransformNetwork(network);
                }
                catch (ErrorException)
                {
                    return network; // Does not work in this case
                }
                finally
                {
                    synchronisingLabels.Clear();
                }
            }

            protected override Automaton TransformAutomaton(Automaton automaton)
            {
                // localVariables holds this automaton's own variables only while it is being
                // converted, and is emptied in finally before the next automaton.
                localVariables.UnionWith(automaton.Variables);

                try
                {
                    return base.TransformAutomaton(automaton);
                }
                finally
                {
                    localVariables.Clear();
                }
            }

            /// <summary>
            /// Uses one of two strategies. When no other automaton can observe the intermediate
            /// steps of this edge, consecutive index groups are sequenced into as few groups as
            /// possible and renumbered from 0. Otherwise, only single assignments whose variables
            /// are all local are moved towards index 0, and this repeats until nothing changes.
            /// </summary>
            protected override Assignment[] TransformAssignments(Assignment[] assignments, TransformationState state)
            {
                // There is nothing to reduce when every assignment already sits at index 0, so the
                // same array is returned.
                if (assignments.All(assgn => assgn.Index == 0))
                {
                    return assignments;
                }

                // Assignments groups the array by index: AssignsO[i] yields the group at index i,
                // and MinIndex and MaxIndex give the range.
                var AssignsO = new Assignments(assignments);

                // We always need this one
                var orgAssignmentVars = new Dictionary<Assignment, HashSet<VariableSymbol>>(ReferenceEqualityComparer.Instance);
                // Keyed by reference, so two structurally equal assignments still get separate
                // entries. Each set is computed once per round because the inner loops query it
                // repeatedly.
                foreach (var assgn in assignments)
                {
                    orgAssignmentVars.Add(assgn, assgn.Variables);
                }

                // Full collapsing is allowed in three cases: the edge has no label, its label
                // never occurs in a vector with another automaton, or every assignment writes a
                // local root variable and mentions only local variables.
                if (state.Edge.Label is null || !synchronisingLabels[state.Automaton].Contains(state.Edge.Label)
                    || assignments.All(assgn => orgAssignmentVars[assgn].All(sym => localVariables.Contains(sym)) && localVariables.Contains(assgn.Left.RootVariable))
                )
                {
                    var fixedAssignments = new List<Assignment[]>();

                    if (AssignsO.MinIndex == AssignsO.MaxIndex)
                    {
                        fixedAssignments.Add(AssignsO[AssignsO.MinIndex]);
                    }
                    else
                    {
                        // Sequencing is greedy, from MinIndex upward: current accumulates groups,
                        // and when Sequence throws, current is emitted as a finished group and the
                        // failing group starts the next one. Example: groups at 0, 1 and 2, where
                        // 0 and 1 combine but their combination rejects 2; the output is two
                        // groups, the combined one and group 2.
                        var current = AssignsO[AssignsO.MinIndex];

                        for (int i = AssignsO.MinIndex + 1; i <= AssignsO.MaxIndex; i++)
                        {
                            Assignment[] merged;
                            try
                            {
                                merged = current.Sequence(AssignsO[i]);
                            }
                            catch
                            {
                                merged = null;

                                fixedAssignments.Add(current);

                                // At the last index nothing follows, so both the pending group and
                                // the one that could not be joined are emitted.
                                if (i == AssignsO.MaxIndex)
                                {
                                    fixedAssignments.Add(AssignsO[i]);
                                }
                                else
                                {
                                    current = AssignsO[i];
                                }
                            }

                            if (merged != null)
                            {
                                // On success the combination becomes the pending group, or is
                                // emitted when this was the last index.
                                if (i == AssignsO.MaxIndex)
                                {
                                    fixedAssignments.Add(merged);
                                }
                                else
                                {
                                    current = merged;
                                }
                            }
                        }
                    }

                    // Groups are renumbered by their position in the list, so indices start at 0
                    // even when the input had negative ones. In the example above, the two groups
                    // get indices 0 and 1.
                    return fixedAssignments.SelectMany((aSet, index) => aSet.SelectArray(assgn => new Assignment(assgn.Left, assgn.Right, index, assgn.Location, assgn.Comment))).ToArray();
                }

                bool changed;

                // Each round picks a target index for every assignment, regroups, then rebuilds
                // the assignments and their variable sets so the next round sees the new layout.
                // Rounds stop once no group was merged and no assignment moved by more than one
                // index.
                do
                {
                    changed = false;

                    // Every assignment defaults to its own index; only the moves decided below
                    // overwrite that entry.
                    var indices = new Dictionary<Assignment, int?>(ReferenceEqualityComparer.Instance);

                    foreach (var assgn in assignments)
                    {
                        indices.Add(assgn, assgn.Index);

                        var sym = assgn.Left.RootVariable;
                        // Only assignments with a nonzero index move, and only when their root
                        // variable and every variable they mention are local to this automaton.
                        if (assgn.Index == 0 || !localVariables.Contains(sym) || !assgn.Variables.All(asym => localVariables.Contains(asym)))
                        {
                            continue;
                        }

                        // A negative-index assignment scans upward and stops at the first group
                        // that writes or mentions its variable, or at 0 itself; that group's index
                        // becomes its target. Example: x is assigned at index -2 and a group at -1
                        // reads x, so the target is -1.
                        if (assgn.Index < 0)
                        {
                            // < 0: See if we can raise index
                            for (int i = assgn.Index + 1; i <= Math.Min(0, AssignsO.MaxIndex); i++)
                            {
                                bool dependsOnSym = false;
                                foreach (var assgn2 in AssignsO[i])
                                {
                                    if (assgn2.Left.RootVariable == sym || orgAssignmentVars[assgn2].Contains(sym))
                                    {
                                        dependsOnSym = true;
                                        break;
                                    }
                                }

                                if (dependsOnSym || i == 0)
                                {
                                    indices[assgn] = i;
                                    break;
                                }
                            }
                        }
                        else if (AssignsO[assgn.Index].All(assgn2 => !orgAssignmentVars[assgn2].Contains(sym)))
                        {
                            // > 0: See if we can lower index
                            for (int i = assgn.Index - 1; i >= Math.Max(0, AssignsO.MinIndex); i--)
                            {
                                // This mirrors the upward scan and is entered only when no
                                // assignment in the same group mentions the variable. A
                                // positive-index assignment scans downward and stops at the first
                                // group that writes or mentions the variable, or at 0.
                                bool dependsOnSym = false;
                                foreach (var assgn2 in AssignsO[i])
                                {
                                    if (assgn2.Left.RootVariable == sym || orgAssignmentVars[assgn2].Contains(sym))
                                    {
                                        dependsOnSym = true;
                                        break;
                                    }
                                }

                                if (dependsOnSym || i == 0)
                                {
                                    indices[assgn] = i;
                                    break;
                                }
                            }
                        }
                    }

                    // The range always includes 0, even when every index lies on one side of it,
                    // so both passes below can start there. Indices outside the input range begin
                    // empty.
                    var fixedAssignments = new Dictionary<int, Assignment[]>();

                    for (int i = Math.Min(0, AssignsO.MinIndex); i <= Math.Max(0, AssignsO.MaxIndex); i++)
                    {
                        if (i < AssignsO.MinIndex || i > AssignsO.MaxIndex)
                        {
                            fixedAssignments.Add(i, Array.Empty<Assignment>());
                        }
                        else
                        {
                            fixedAssignments.Add(i, AssignsO[i].Where(assgn => indices[assgn] == i).ToArray());
                        }
                    }

                    // Positive side: assignments pulled down from index j to target i are
                    // sequenced after the group at i. Example: group 0 is g := y, and x := 5 from
                    // index 1 targets 0. If Sequence accepts [g := y] followed by [x := 5], index
                    // 0 now holds both and the round counts as changed.
                    for (int i = 0; i <= Math.Max(0, AssignsO.MaxIndex); i++)
                    {
                        for (int j = i + 1; j <= AssignsO.MaxIndex; j++)
                        {
                            if (j < AssignsO.MinIndex)
                            {
                                continue;
                            }

                            var shift = AssignsO[j].Where(assgn => indices[assgn] == i).ToList();
                            if (shift.Count == 0)
                            {
                                continue;
                            }

                            Assignment[] fixedSeq;
                            try
                            {
                                fixedSeq = fixedAssignments[i].Sequence(shift);

                                fixedAssignments[i] = fixedSeq;

                                changed = true;
                            }
                            catch
                            {
                                // When Sequence throws, the shifted assignments land at i + 1
                                // instead. That counts as progress only when they came from higher
                                // than i + 1.
                                fixedAssignments[i + 1] = fixedAssignments[i + 1].Concat(shift);

                                changed |= (j != i + 1);
                            }
                        }
                    }

                    // Negative side, walking down from 0: assignments raised from index j to
                    // target i are sequenced before the group at i. When Sequence throws, they
                    // fall back to i - 1.
                    for (int i = 0; i >= Math.Min(0, AssignsO.MinIndex); i--)
                    {
                        for (int j = i - 1; j >= AssignsO.MinIndex; j--)
                        {
                            if (j > AssignsO.MaxIndex)
                            {
                                continue;
                            }

                            var shift = AssignsO[j].Where(assgn => indices[assgn] == i).ToList();
                            if (shift.Count == 0)
                            {
                                continue;
                            }

                            Assignment[] fixedSeq;
                            try
                            {
                                fixedSeq = shift.Sequence(fixedAssignments[i]);

                                fixedAssignments[i] = fixedSeq;

                                changed = true;
                            }
                            catch
                            {
                                fixedAssignments[i - 1] = fixedAssignments[i - 1].Concat(shift);

                                changed |= (j != i - 1);
                            }
                        }
                    }

                    var newAssignmentList = new List<Assignment>();

                    for (int i = Math.Min(0, AssignsO.MinIndex); i <= Math.Max(0, AssignsO.MaxIndex); i++)
                    {
                        // AddRange enumerates the Select at once, so each assignment of the group
                        // gets the current value of i as its index before being passed through
                        // Optimize.
                        newAssignmentList.AddRange(fixedAssignments[i].Select(assgn => new Assignment(assgn.Left, assgn.Right, i, assgn.Location, assgn.Comment).Optimize()));
                    }

                    // The rebuilt array replaces the input for the next round. The grouping and
                    // variable sets are recomputed from it, because the target choices depend on
                    // them.
                    assignments = newAssignmentList.ToArray();
                    AssignsO = new Assignments(assignments);
                    orgAssignmentVars.Clear();
                    foreach (var assgn in assignments)
                    {
                        orgAssignmentVars.Add(assgn, assgn.Variables);
                    }
                }
                while (changed);

                return assignments;
            }
        }

        /// <summary>
        /// Transformer with several jobs. It removes variables the collection pass never sees
        /// referenced and replaces constant non-observable variables by their value. Real variables
        /// that only ever hold integers become integers, bounded ones where possible. It can also
        /// inline parameterless functions, and it drops dead assignments and edges guarded by
        /// false. Changed reports whether the last TransformNetwork call did any of this.
        /// </summary>
        private sealed class AutomatonOptimizer : AutomatonTransformer
        {
            public bool Changed;
            private readonly bool optimizeVariables;
            private readonly bool inlineFunctions;
            /// <summary>
            /// Stays null when variable optimisation is off, and the variable filters below treat
            /// null as keeping everything.
            /// </summary>
            private Dictionary<VariableSymbol, UsedVariableInfo> usedVariablesInfo;
            /// <summary>
            /// A null value marks a variable for removal; a non-null value is its retyped
            /// replacement symbol.
            /// </summary>
            private Dictionary<VariableSymbol, VariableSymbol> variableReplacement;
            private Dictionary<VariableSymbol, Expression> variableReferenceReplacement;
            private VariableSymbol[] newGlobalVariables;
            /// <summary>
            /// Per-location sets of active variables for the automaton currently being transformed;
            /// null when variable optimisation is off.
            /// </summary>
            private Dictionary<Location, HashSet<VariableSymbol>> activeVariables;
            private VariableSymbol[] newLocalVariables;

            public AutomatonOptimizer(bool optimizeVariables, bool inlineFunctions) : base(element => element.Optimize())
            {
                this.optimizeVariables = optimizeVariables;
                this.inlineFunctions = inlineFunctions;
            }

            /// <summary>
            /// References to constant-valued variables are swapped for their value before the base
            /// class runs. Example: a boolean flag found to be false everywhere turns a guard flag
            /// &amp;&amp; b into false &amp;&amp; b.
            /// </summary>
            protected override Expression TransformExpression(Expression element)
            {
                element = element.Replace(exp =>
                {
                    if (exp is VariableReference vRef && variableReferenceReplacement.TryGetValue(vRef.Variable, out var refExp))
                    {
                        return refExp;
                    }

                    // Inlining is limited to user-defined functions with no parameters whose body
                    // is not of the Distribution class. The body can then stand in for the call
                    // without substituting any arguments.
                    if (inlineFunctions && exp is FunctionCall functionCall && functionCall.Function is UserDefinedFunctionSymbol userDefFunc
                        && userDefFunc.Parameters.Length == 0 && !userDefFunc.Body.ExpressionClass.HasFlag(ExpressionClasses.Distribution))
                    {
                        return userDefFunc.Body;
                    }

                    return exp;
                });

                return base.TransformExpression(element);
            }

            protected override AutomataNetwork TransformNetwork(AutomataNetwork network)
            {
                // All per-network state is rebuilt here, so one instance can be reused across the
                // rounds of the loop in Optimize.
                Changed = false;
                usedVariablesInfo = null;
                variableReplacement = new();
                variableReferenceReplacement = new();

                if (optimizeVariables)
                {
                    // The out value initialises Changed. If any declared variable never shows up
                    // in the used set, it will be dropped, and that already counts as a change.
                    usedVariablesInfo = VariableInfoCollector.GetUsedVariablesInfo(network, out Changed);

                    foreach (var (v, u) in usedVariablesInfo)
                    {
                        var type = v.Type;
                        
                        // Rate-type variables cannot be changed
                        if (ClockType.Instance.Equals(v.Type) || ContinuousType.Instance.Equals(v.Type))
                        {
                            // Clock and continuous variables are never replaced or retyped here.
                            continue;
                        }

                        // Requires both bounds to be present and equal. Example: a boolean
                        // initialised to false and only ever assigned false gets false as both
                        // bounds, so its declaration is dropped and its references become false.
                        if (!v.IsObservable && u.LowerBound is not null && u.LowerBound.Equals(u.UpperBound))
                        {
                            // If this non-observable variable always has the same value, we can replace its references by that value
                            variableReplacement.Add(v, null);
                            variableReferenceReplacement.Add(v, u.LowerBound);

                            Changed = true;
                        }
                        else if (RealType.Instance.IsAssignableFrom(type) && !u.IsUsedAsReal)
                        {
                            // If we can represent a real-typed variable as an integer one, then we do so
                            if (!IntegerType.Instance.IsAssignableFrom(type))
                            {
                                // A real-typed variable never seen holding a non-integer value is
                                // demoted to a plain integer.
                                type = IntegerType.Instance;
                            }

                            if (u.LowerBound is not null && u.UpperBound is not null)
                            {
                                // A variable whose type is already bounded keeps its declared type
                                // rather than the collected bounds.
                                if (type is BoundedType)
                                {
                                    continue;
                                }

                                // With both bounds known, the new type is a bounded integer over
                                // the aggregated bound expressions. It is located at the
                                // variable's declaration, or else at the network.
                                type = new BoundedType(IntegerType.Instance, u.LowerBound, u.UpperBound, v.Location ?? network.Location);
                            }

                            // This is a reference comparison: a new symbol is created only when
                            // the type was actually replaced above. An unbounded integer with
                            // unknown bounds keeps its type and its symbol.
                            if (!ReferenceEquals(type, v.Type))
                            {
                                variableReplacement.Add(v, new VariableSymbol(v.Name, type, v.IsTransient, v.IsObservable, v.Location, v.Comment));
                                Changed = true;
                            }
                        }
                    }
                }

                // A global survives when no usage info was collected, or when it is used and not
                // marked for removal. Retyped globals are kept in this list; DoTransformVariable
                // supplies their replacement symbol.
                newGlobalVariables = new VariableSymbol[network.GlobalVariables.Length];
                var count = 0;
                foreach (var v in network.GlobalVariables)
                {
                    if (usedVariablesInfo is null || (usedVariablesInfo.ContainsKey(v) && (!variableReplacement.ContainsKey(v) || variableReplacement[v] is not null)))
                    {
                        newGlobalVariables[count] = v;
                        count++;
                    }
                }
                Array.Resize(ref newGlobalVariables, count);

                return base.TransformNetwork(network);
            }

            protected override ConstantSymbol[] TransformConstants(ConstantSymbol[] originalConstants)
            {
                return base.TransformConstants(originalConstants).OrderByConstantReferences().ToArray();
            }
            
            protected override VariableSymbol[] TransformVariables(VariableSymbol[] variables, Automaton automaton)
            {
                // variables parameter will always be network.GlobalVariables and automaton.Variables, but we do not want to override base.TransformNetwork and base.TransformAutomaton just for this
                return base.TransformVariables(automaton is null ? newGlobalVariables : newLocalVariables, automaton);
            }

            protected override Automaton TransformAutomaton(Automaton automaton)
            {
                // Active-variable sets are needed only by the assignment filters, which run only
                // when optimizeVariables is set.
                activeVariables = optimizeVariables ? ActiveVariables.GetActiveVariables(automaton) : null;

                // Locals are filtered by the same rule as globals.
                newLocalVariables = new VariableSymbol[automaton.Variables.Length];
                var count = 0;
                for (int i = 0; i < automaton.Variables.Length; i++)
                {
                    var v = automaton.Variables[i];
                    if (usedVariablesInfo is null || (usedVariablesInfo.ContainsKey(v) && (!variableReplacement.ContainsKey(v) || variableReplacement[v] is not null)))
                    {
                        newLocalVariables[count] = v;
                        count++;
                    }
                }
                Array.Resize(ref newLocalVariables, count);

                var automatonO = base.TransformAutomaton(automaton);

                newLocalVariables = null; // Free memory

                return automatonO;
            }

            /// <summary>
            /// Each edge is transformed before its guard is tested, so the check sees the rewritten
            /// guard. Only a guard equal to the literal false removes the edge.
            /// </summary>
            protected override Edge[] TransformEdges(Edge[] edges, TransformationState state)
            {
                var newEdges = new List<Edge>();
                foreach (var edge in edges)
                {
                    var newEdge = TransformEdge(edge, state);
                    if (!newEdge.Guard.Expression.Equals(BooleanValue.False))
                    {
                        // If an edge is never enabled, remove it
                        newEdges.Add(newEdge);
                    }
                }
                return newEdges.ToArray();
            }

            protected override VariableSymbol TransformVariable(VariableSymbol variable, Automaton automaton)
            {
                return DoTransformVariable(variable, automaton);
            }
            
            /// <summary>
            /// For a replaced variable, the mapping is also recorded in the base's symbolRelabeling
            /// before the replacement is returned; the replacement is null for removed variables.
            /// </summary>
            private VariableSymbol DoTransformVariable(VariableSymbol variable, Automaton automaton)
            {
                if (!variableReplacement.ContainsKey(variable))
                {
                    return base.TransformVariable(variable, automaton);
                }

                var replacement = variableReplacement[variable];
                symbolRelabeling.Add(variable, replacement);
                return replacement;
            }

            protected override Assignment[] TransformAssignments(Assignment[] assignments, TransformationState state)
            {
                // An assignment whose left side equals its right side, such as x := x, is dropped.
                var assignList = assignments.Where(assgn => !assgn.Left.Equals(assgn.Right)).ToList(); // Remove tautological assignments

                if (optimizeVariables)
                {
                    // This applies only to this automaton's own non-clock, non-continuous
                    // variables. An assignment is dropped when its root variable is active neither
                    // in the source location nor in the target.
                    assignList.RemoveAll(assgn =>
                        // Local variables that are not active in the source location or the destination location do not need to be assigned
                        !ClockType.Instance.Equals(assgn.Left.RootVariable.Type) && !ContinuousType.Instance.Equals(assgn.Left.RootVariable.Type)
                        && state.Automaton.Variables.Contains(assgn.Left.RootVariable)
                        && !activeVariables[state.Location].Contains(assgn.Left.RootVariable) && !activeVariables[state.Destination.TargetNode].Contains(assgn.Left.RootVariable));

                    // Assignments to variables not seen as used, or marked for removal, are
                    // dropped; the filters in TransformNetwork and TransformAutomaton drop the
                    // declarations by the same rule.
                    assignList.RemoveAll(assgn =>
                    {
                        var sym = assgn.Left.RootVariable;
                        return !usedVariablesInfo.ContainsKey(sym) || (variableReplacement.ContainsKey(sym) && variableReplacement[sym] is null);
                    });

                    // Local variables should be assigned their (deterministic) default value when they get activated (in edges that point to the locations for which they are active, or in the initial location -- it is the same thing as if the variables are active in both the source and destination locations  ->
                    //      this is automatically attained because any extraneous assignments to local variables that are not active are removed by the condition above.
                    var missingAssignmentsNotInEnabledness = state.Automaton.Variables.Where(v => !ClockType.Instance.Equals(v.Type) && !ContinuousType.Instance.Equals(v.Type) && activeVariables[state.Location].Contains(v) && !activeVariables[state.Destination.TargetNode].Contains(v)
                        && usedVariablesInfo.ContainsKey(v) && (!variableReplacement.ContainsKey(v) || variableReplacement[v] is not null)).ToList();
                    // These are locals active at the source but not at the target. For each, every
                    // assignment to it at or above the highest index of another assignment
                    // mentioning it is removed, repeating while removals happen. One assignment of
                    // the type's default initial value is then appended, so after the edge the
                    // variable holds that value. Example: x := 3 at index 0 with nothing
                    // mentioning x is removed, and x := default is added at index 0.
                    if (missingAssignmentsNotInEnabledness.Count > 0)
                    {
                        HashSet<VariableSymbol>[] assignVars;

                        bool changed;

                        do
                        {
                            changed = false;

                            assignVars = assignList.SelectArray(assgn => assgn.Variables);

                            foreach (var vtd in missingAssignmentsNotInEnabledness)
                            {
                                // Evaluates to int.MinValue when no other assignment mentions vtd,
                                // which makes every assignment to vtd removable.
                                var maxIndex = assignList.Where((assgn, i) => assgn is not null && assgn.Left.RootVariable != vtd && assignVars[i].Contains(vtd)).Max(assgn => (int?)assgn.Index) ?? int.MinValue;
                                for (int j = 0; j < assignList.Count; j++)
                                {
                                    if (assignList[j] is not null && assignList[j].Index >= maxIndex && assignList[j].Left.RootVariable == vtd)
                                    {
                                        assignList[j] = null;
                                        assignVars[j] = null;

                                        changed = true;
                                    }
                                }
                            }

                            if (changed)
                            {
                                assignList.RemoveAll(assgn => assgn is null);
                            }
                        }
                        while (changed);

                        // assignVars still lines up with assignList here, because the last round
                        // removed nothing. The length check skips the reset assignments appended
                        // by this loop.
                        foreach (var vtd in missingAssignmentsNotInEnabledness)
                        {
                            // The reset goes at the highest index of any remaining assignment that
                            // mentions vtd, or at 0 when there is none. Its location falls back to
                            // the automaton's when the variable has none.
                            var maxIndex = assignList.Where((assgn, i) => i < assignVars.Length && assignVars[i].Contains(vtd)).Max(assgn => (int?)assgn.Index) ?? 0;

                            var sourceLoc = vtd.Location ?? state.Automaton.SourceLocation;
                            assignList.Add(new Assignment(new VariableReference(vtd, sourceLoc), vtd.Type.GetDefaultInitialValue(sourceLoc), maxIndex, vtd.Location, null));
                        }
                    }
                }

                // The comparison is by count, so a list that lost one assignment and gained one
                // reset leaves Changed as it was.
                Changed |= assignList.Count != assignments.Length;

                return base.TransformAssignments(assignList.ToArray(), state);
            }

            protected override Assignment[] TransformTransientValues(Assignment[] transientValues, TransformationState state)
            {
                var newTransientValues = new List<Assignment>(transientValues.Length);
                newTransientValues.AddRange(transientValues);
                if (optimizeVariables)
                {
                    // Transient values follow the same rule as assignments: those of unused or
                    // removed variables are dropped.
                    newTransientValues.RemoveAll(tv =>
                    {
                        var sym = tv.Left.RootVariable;
                        return !usedVariablesInfo.ContainsKey(sym) || (variableReplacement.ContainsKey(sym) && variableReplacement[sym] is null);
                    });
                }

                Changed |= newTransientValues.Count != transientValues.Length;

                return base.TransformTransientValues(newTransientValues.ToArray(), state);
            }

            /// <summary>
            /// The bounds are expressions rather than numbers, and either may be null when unknown.
            /// For a boolean that never changes, both hold the same BooleanValue.
            /// </summary>
            public class UsedVariableInfo
            {
                public bool IsUsedAsReal { get; set; }
                public Expression LowerBound { get; set; }
                public Expression UpperBound { get; set; }
            }

            private static class VariableInfoCollector
            {
                /// <summary>
                /// Walks the whole network into a State, then builds one info record per variable
                /// referenced in some expression. Variables that are only declared or only written
                /// get no record, and that is what marks them for removal.
                /// </summary>
                public static Dictionary<VariableSymbol, UsedVariableInfo> GetUsedVariablesInfo(AutomataNetwork network, out bool hasUnusedVariables)
                {
                    var state = new State();
                    VisitNetwork(network, state);

                    var finalInfo = new Dictionary<VariableSymbol, UsedVariableInfo>();

                    foreach (var v in state.UsedVariables)
                    {
                        // Whatever remains in UnusedVariables after this loop was declared but
                        // never referenced.
                        state.UnusedVariables.Remove(v);

                        var vInfo = new UsedVariableInfo();
                        vInfo.IsUsedAsReal = state.RealsUsedAsReals.Contains(v);
                        finalInfo.Add(v, vInfo);

                        // Check if this a bool variable with always same value
                        if (state.BooleanVariableValues.TryGetValue(v, out var bVal) && bVal.HasValue)
                        {
                            // A boolean whose every recorded value was the same literal gets that
                            // literal as both bounds and skips the numeric step.
                            vInfo.UpperBound = vInfo.LowerBound = new BooleanValue(bVal.Value, v.Location);
                            continue;
                        }

                        // Check if this is a numeric variable with statically known bounds
                        Expression computeMin(Expression e1, Expression e2)
                        {
                            // Min and Max calls are passed through Optimize right away, which may
                            // fold constant arguments into one value.
                            return new FunctionCall(FunctionSymbol.Min, new Expression[] { e1, e2 }, e1.Location.Merge(e2.Location)).Optimize();
                        }
                        Expression computeMax(Expression e1, Expression e2)
                        {
                            return new FunctionCall(FunctionSymbol.Max, new Expression[] { e1, e2 }, e1.Location.Merge(e2.Location)).Optimize();
                        }
                        if (state.NumericVariableBounds.TryGetValue(v, out var bounds))
                        {
                            // A bound is known only when its list is non-null and non-empty, and
                            // one unknown contribution nulls the list. The fold follows the
                            // recorded order: contributions a, b, c give a lower bound of
                            // Min(Min(a, b), c) and an upper bound of Max(Max(a, b), c).
                            vInfo.LowerBound = bounds.Item1 is not null && bounds.Item1.Count > 0 ? (bounds.Item1.Aggregate(computeMin)) : null;
                            vInfo.UpperBound = bounds.Item2 is not null && bounds.Item2.Count > 0 ? (bounds.Item2.Aggregate(computeMax)) : null;
                        }
                    }

                    hasUnusedVariables = state.UnusedVariables.Count > 0;

                    return finalInfo;
                }

                /// <summary>
                /// Globals are first registered as unused. Initial values and the states
                /// restriction feed the value facts, while expressions and function parameters feed
                /// usage. Each automaton is then visited the same way.
                /// </summary>
                private static void VisitNetwork(AutomataNetwork network, State state)
                {
                    state.UnusedVariables.AddAll(network.GlobalVariables);

                    var initialValues = network.GetGlobalInitialValues(out var statesRestriction);
                    foreach (var (v, e) in initialValues)
                    {
                        CollectVariableValueInfo(v, e, state);
                    }

                    if (statesRestriction is not null)
                    {
                        foreach (var v in statesRestriction.Expression.Variables)
                        {
                            // A variable constrained by the restriction has no single initial
                            // value, so it is recorded with a null expression. That makes a
                            // boolean non-constant, and a numeric variable counts as used as a
                            // real with both bounds unknown.
                            CollectVariableValueInfo(v, null, state);
                        }
                    }

                    foreach (var e in network.GlobalExpressions)
                    {
                        VisitExpression(e, state);
                    }

                    foreach (var f in network.GlobalFunctions)
                    {
                        VisitFunction(f, state);
                    }

                    foreach (var aRef in network.AutomataComposition.Automata)
                    {
                        VisitAutomaton(aRef.Automaton, state);
                    }
                }

                private static void VisitAutomaton(Automaton automaton, State state)
                {
                    state.UnusedVariables.AddAll(automaton.Variables);

                    var initialValues = automaton.GetInitialValues(out var statesRestriction);
                    foreach (var (v, e) in initialValues)
                    {
                        CollectVariableValueInfo(v, e, state);
                    }

                    if (statesRestriction is not null)
                    {
                        foreach (var v in statesRestriction.Expression.Variables)
                        {
                            CollectVariableValueInfo(v, null, state);
                        }
                    }

                    foreach (var e in automaton.LocalExpressions)
                    {
                        VisitExpression(e, state);
                    }

                    foreach (var f in automaton.Functions)
                    {
                        VisitFunction(f, state);
                    }

                    foreach (var l in automaton.Locations)
                    {
                        VisitLocation(l, state);
                    }
                }

                private static void VisitLocation(Location location, State state)
                {
                    // The time-progress condition, the transient values and all edges of the
                    // location are visited.
                    VisitExpression(location.TimeProgress.Expression, state);

                    foreach (var assgn in location.TransientValues)
                    {
                        VisitAssignment(assgn, state);
                    }

                    foreach (var edge in location.Edges)
                    {
                        VisitEdge(edge, state);
                    }
                }

                private static void VisitEdge(Edge edge, State state)
                {
                    VisitExpression(edge.Guard.Expression, state);

                    if (edge.Rate is not null)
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

                private static void VisitFunction(UserDefinedFunctionSymbol functionSymbol, State state)
                {
                    // We assume any free variables implicitly in real function code or as arguments to real functions
                    // will be used as real-typed variables; and that external parameters will generally be used as numeric variables
                    foreach (var param in functionSymbol.Parameters)
                    {
                        if (RealType.Instance.IsAssignableFrom(param.Type))
                        {
                            if (!IntegerType.Instance.IsAssignableFrom(param.Type))
                            {
                                state.RealsUsedAsReals.Add(param.Variable);
                            }
                            else
                            {
                                // For an integer-compatible parameter, a bounded type supplies its
                                // declared bounds, while an unbounded type makes both bounds
                                // unknown.
                                var boundedType = param.Type as BoundedType;
                                if (boundedType is null)
                                {
                                    CollectVariableBounds(param.Variable, () => null, () => null, state);
                                }
                                else
                                {
                                    CollectVariableBounds(param.Variable, () => boundedType.LowerBound, () => boundedType.UpperBound, state);
                                }
                            }
                        }
                    }
                }

                private static void VisitAssignment(Assignment assignment, State state)
                {
                    // Only a plain variable on the left records a value. The left side itself is
                    // never passed to VisitExpression, so a variable that is only written never
                    // becomes used. Sub-expressions of the left side, reached through
                    // RValueChildren, are reads and do count.
                    if (assignment.Left is VariableReference leftVRef)
                    {
                        CollectVariableValueInfo(leftVRef.Variable, assignment.Right, state);
                    }

                    foreach (var e in assignment.Left.RValueChildren)
                    {
                        VisitExpression(e, state);
                    }

                    VisitExpression(assignment.Right, state);
                }

                private static void VisitExpression(Expression expression, State state)
                {
                    // A variable counts as used when a VariableReference to it occurs anywhere
                    // inside the expression.
                    state.UsedVariables.UnionWith(expression.Descendants.OfType<VariableReference>().Select(vr => vr.Variable));

                    // Variables in array constructors and pseudo-random number generators are used "internally" so we must remove them again
                    state.UsedVariables.ExceptWith(expression.Descendants.OfType<ArrayConstructor>().Select(ac => ac.Variable.Variable));
                    state.UsedVariables.ExceptWith(expression.Descendants.OfType<Nondeterministic>().Select(nondet => nondet.Variable.Variable));
                }

                private static void CollectVariableValueInfo(VariableSymbol sym, Expression exp, State state)
                {
                    // Booleans track a single literal value, and real-compatible types track
                    // bounds and real usage; any other type is ignored here.
                    if (BooleanType.Instance.IsAssignableFrom(sym.Type))
                    {
                        var boolExp = exp as BooleanValue;

                        // The first observation is stored as it is, which is null when the
                        // expression is not a literal. Any later observation that differs turns it
                        // into null, and null then stays null. Example: false then false gives
                        // false; false then true gives null.
                        if (!state.BooleanVariableValues.TryGetValue(sym, out var val))
                        {
                            state.BooleanVariableValues.Add(sym, boolExp?.Value);
                        }
                        else if (val != boolExp?.Value)
                        {
                            state.BooleanVariableValues[sym] = null;
                        }
                    }
                    else if (RealType.Instance.IsAssignableFrom(sym.Type))
                    {
                        // A null expression, or one whose type is not integer-compatible, marks
                        // the variable as used as a real, which blocks its conversion to an
                        // integer.
                        if (exp is null || !IntegerType.Instance.IsAssignableFrom(exp.Type))
                        {
                            state.RealsUsedAsReals.Add(sym);
                        }

                        CollectVariableBounds(sym, exp, state);
                    }
                }

                private static void CollectVariableBounds(VariableSymbol sym, Expression exp, State state)
                {
                    // The minimum and maximum are requested lazily, so neither is computed once
                    // its side is already unknown.
                    CollectVariableBounds(sym, () => exp?.GetMinimumValue(), () => exp?.GetMaximumValue(), state);
                }

                private static void CollectVariableBounds(VariableSymbol sym, Func<Expression> getMinValue, Func<Expression> getMaxValue, State state)
                {
                    // Both lists start empty the first time a variable is seen. A null list means
                    // unknown for good: once a contribution has no minimum or maximum, that side
                    // becomes null and later getters for it are never called.
                    if (!state.NumericVariableBounds.ContainsKey(sym))
                    {
                        state.NumericVariableBounds.Add(sym, Pair.Create(new LinkedList<Expression>(), new LinkedList<Expression>()));
                    }

                    if (state.NumericVariableBounds[sym].Item1 is not null)
                    {
                        var currentMin = getMinValue();
                        if (currentMin is null)
                        {
                            state.NumericVariableBounds[sym] = Pair.Create<LinkedList<Expression>, LinkedList<Expression>>(null, state.NumericVariableBounds[sym].Item2);
                        }
                        else
                        {
                            state.NumericVariableBounds[sym].Item1.AddLast(currentMin);
                        }
                    }

                    if (state.NumericVariableBounds[sym].Item2 is not null)
                    {
                        var currentMax = getMaxValue();
                        if (currentMax is null)
                        {
                            state.NumericVariableBounds[sym] = Pair.Create<LinkedList<Expression>, LinkedList<Expression>>(state.NumericVariableBounds[sym].Item1, null);
                        }
                        else
                        {
                            state.NumericVariableBounds[sym].Item2.AddLast(currentMax);
                        }
                    }
                }

                /// <summary>
                /// Holds the facts accumulated by one collection pass; each GetUsedVariablesInfo
                /// call makes a fresh instance.
                /// </summary>
                private sealed class State
                {
                    public HashSet<VariableSymbol> UsedVariables { get; } = new();
                    public HashSet<VariableSymbol> UnusedVariables { get; } = new();
                    public HashSet<VariableSymbol> RealsUsedAsReals { get; } = new();
                    public Dictionary<VariableSymbol, Pair<LinkedList<Expression>, LinkedList<Expression>>> NumericVariableBounds { get; } = new();
                    public Dictionary<VariableSymbol, bool?> BooleanVariableValues { get; } = new();
                }
            }
        }

        /// <summary>
        /// Merges pairs of local variables of one automaton into a single variable. A pair
        /// qualifies when the types are compatible, the initial values are equal and non-null, the
        /// two are never active in the same location, and no destination marks them as conflicting.
        /// While precomputing conflicts it also drops assignments to variables inactive at the
        /// target, unless a later assignment reads them.
        /// </summary>
        private sealed class LocalVariableMerger : AutomatonTransformer
        {
            /// <summary>
            /// Filled for every destination of an automaton before conversion, then consumed entry
            /// by entry in TransformAssignments.
            /// </summary>
            private readonly Dictionary<Destination, Assignment[]> assignmentCache = new();
            /// <summary>
            /// Pairs of variables that must not be merged, stored in both orders so either lookup
            /// order finds them.
            /// </summary>
            private readonly HashSet<Pair<VariableSymbol, VariableSymbol>> variableConflicts = new();
            private readonly Dictionary<VariableSymbol, VariableSymbol> variableReplacement;
            private Dictionary<Location, HashSet<VariableSymbol>> activeVariables;
            public bool Changed;

            public LocalVariableMerger(Dictionary<VariableSymbol, VariableSymbol> variableReplacement) : base(
                exp => exp.Replace(descExp => descExp is VariableReference vRef && variableReplacement.TryGetValue(vRef.Variable, out var newSym) ? new VariableReference(newSym, vRef.Location) : descExp))
            {
                this.variableReplacement = variableReplacement;
            }

            public AutomataNetwork MergeLocalVariables(AutomataNetwork network)
            {
                Changed = false;
                variableReplacement.Clear();
                var networkO = Transform(network);
                // Returns the input instance when nothing was merged, so the assignment filtering
                // done during that pass is discarded as well.
                return Changed ? networkO : network;
            }

            protected override Automaton TransformAutomaton(Automaton automaton)
            {
                // Two types merge only when they are equal, or when both are bounded over the same
                // base type instance, in which case the union of the ranges is used. Anything else
                // returns null, which blocks the merge.
                ValueSymbolType GetMostGeneralType(ValueSymbolType type1, ValueSymbolType type2)
                {
                    if (type1.Equals(type2))
                    {
                        return type1;
                    }
                    if (type1 is BoundedType boundType1 && type2 is BoundedType boundType2)
                    {
                        if (!ReferenceEquals(boundType1.BaseType, boundType2.BaseType))
                        {
                            return null;
                        }
                        else
                        {
                            return boundType1.GetUnion(boundType2);
                        }
                    }

                    return null;
                }

                activeVariables = ActiveVariables.GetActiveVariables(automaton);

                // The initial-value mapping is edited below as pairs merge, and its entries become
                // the equalities of the new initial restriction.
                var initialValueMapping = automaton.GetInitialValues(out var initialExp);
                // Also fills assignmentCache for this automaton, so it must run after
                // activeVariables has been set.
                PrecomputeAssignmentFilterAndVariableConflicts(automaton);

                var newLocalVariableList = new List<VariableSymbol>();
                var replaced = new bool[automaton.Variables.Length];
                for (int i = 0; i < automaton.Variables.Length; i++)
                {
                    var sym1 = automaton.Variables[i];
                    // Transient and observable variables are never merged. replaced marks
                    // variables already merged in this call, so each variable joins at most one
                    // merge per call; longer chains can form over the repeated rounds in Optimize.
                    if (replaced[i] || sym1.IsTransient || sym1.IsObservable)
                    {
                        continue; // Nothing to do
                    }

                    for (int j = i + 1; j < automaton.Variables.Length; j++)
                    {
                        var sym2 = automaton.Variables[j];
                        if (replaced[j] || sym2.IsTransient || sym2.IsObservable)
                        {
                            continue; // Nothing to do
                        }

                        var type = GetMostGeneralType(sym1.Type, sym2.Type);

                        if (type is not null && initialValueMapping[sym1] is not null && initialValueMapping[sym2] is not null
                            && initialValueMapping[sym1].Equals(initialValueMapping[sym2])) // We merge variables only if they are the same in all aspects except its type
                        {
                            if (!activeVariables.Values.Any(av => av.Contains(sym1) && av.Contains(sym2)) // The variables should not be used at the same time in any location
                                && !variableConflicts.Contains(Pair.Create(sym1, sym2))) // The variables should not be both assigned at the same time in any transition
                            {
                                Changed = true;

                                // The merged name joins both names with an underscore: a and b
                                // become a_b, and a later round may merge that with c into a_b_c.
                                // The new symbol is neither transient nor observable, and both
                                // comments are kept, joined by a slash.
                                var newName = sym1.Name + "_" + sym2.Name;
                                var newSym = new VariableSymbol(newName, type, false, false, new AggregateLocation(sym1.Location, sym2.Location), sym1.Comment + " / " + sym2.Comment);
                                
                                newLocalVariableList.Add(newSym);
                                variableReplacement.Add(sym1, newSym);
                                variableReplacement.Add(sym2, newSym);
                                // The merged variable inherits the shared initial value. The
                                // entries for the two old variables are removed, so no equality in
                                // the new restriction mentions them.
                                initialValueMapping.Add(newSym, initialValueMapping[sym1]);
                                initialValueMapping.Remove(sym1);
                                initialValueMapping.Remove(sym2);
                                replaced[i] = replaced[j] = true;
                                // The first valid partner for sym1 is taken.
                                break;
                            }
                        }
                    }
                }

                // Conflicts matter only for the merge decisions above and are cleared before the
                // next automaton.
                variableConflicts.Clear();

                for (int i = 0; i < automaton.Variables.Length; i++)
                {
                    if (!replaced[i])
                    {
                        newLocalVariableList.Add(automaton.Variables[i]);
                    }
                }

                // The restriction that GetInitialValues returned, or true when there is none, is
                // combined by ImplodeCNF with one equality per remaining variable whose initial
                // value is known.
                var newInitialRestriction = new CommentedExpression(
                    new Expression[] { initialExp?.Expression ?? new BooleanValue(true, automaton.InitialStatesRestriction.SourceLocation) }
                    .Concat(initialValueMapping.Where(kvp => kvp.Value is not null).Select(kvp => new Equal(new VariableReference(kvp.Key, kvp.Value.Location), kvp.Value, kvp.Value.Location)))
                    .ImplodeCNF(),
                    automaton.InitialStatesRestriction.SourceLocation,
                    automaton.InitialStatesRestriction.Comment);

                // Convert to new automaton
                var automatonO = new Automaton(automaton.Name, newLocalVariableList.ToArray(), newInitialRestriction, automaton.Locations, automaton.InitialLocations, automaton.Functions, automaton.SourceLocation, automaton.Comment);

                try
                {
                    // The new automaton reuses the original Location objects. The destinations the
                    // base visits are therefore the same instances that key assignmentCache.
                    return base.TransformAutomaton(automatonO);
                }
                finally
                {
                    activeVariables = null; // Free memory
                }
            }

            /// <summary>
            /// Walks each destination's assignments from the highest index down. An assignment is
            /// kept if its root variable is active in the target location or is not one of the
            /// automaton's variables, or if a kept assignment at a higher index mentions that
            /// variable.
            /// </summary>
            private void PrecomputeAssignmentFilterAndVariableConflicts(Automaton automaton)
            {
                foreach (var loc in automaton.Locations)
                {
                    foreach (var edge in loc.Edges)
                    {
                        foreach (var dest in edge.Destinations)
                        {
                            // Assignments to local variables that are not active in the target location are dropped,
                            // unless a later assignment of the same destination reads the variable.

                            var activeVars = new HashSet<VariableSymbol>(automaton.Variables);
                            // activeVars ends up holding the automaton's variables that are not
                            // active in the target location.
                            activeVars.ExceptWith(activeVariables[dest.TargetNode]);

                            var newAssignmentList = new List<Assignment>();
                            var assignedVariables = new Dictionary<VariableSymbol, int>();
                            var assgns = new Assignments(dest.Assignments);
                            // Example: the target has x inactive and y active, with x := 1 at
                            // index 0 and y := x at index 1. Index 1 keeps y := x and records x.
                            // Index 0 then keeps x := 1 because x was recorded, and records
                            // conflicts between x and y.
                            for (int time = assgns.MaxIndex; time >= assgns.MinIndex; time--)
                            {
                                var initialCnt = newAssignmentList.Count;

                                for (int i = assgns[time].Length - 1; i >= 0; i--)
                                {
                                    var assgnVar = assgns[time][i].Left.RootVariable;
                                    if (!activeVars.Contains(assgnVar) || assignedVariables.ContainsKey(assgnVar))
                                    {
                                        newAssignmentList.Add(assgns[time][i]);

                                        if (activeVars.Contains(assgnVar) && assignedVariables.ContainsKey(assgnVar))
                                        {
                                            // The inactive variable is kept, so it must not be merged with any variable active in the target location
                                            foreach (var vVar in activeVariables[dest.TargetNode])
                                            {
                                                variableConflicts.Add(Pair.Create(assgnVar, vVar));
                                                variableConflicts.Add(Pair.Create(vVar, assgnVar));
                                            }
                                        }
                                    }
                                }

                                // Adjust current assigned variables set
                                for (int i = initialCnt; i < newAssignmentList.Count; i++)
                                {
                                    // Variables are recorded only once an index is finished, so a
                                    // read at the same index does not keep an assignment. TryAdd
                                    // keeps the highest index at which a variable was recorded.
                                    foreach (var sym in newAssignmentList[i].Variables)
                                    {
                                        assignedVariables.TryAdd(sym, time);
                                    }
                                }
                            }

                            // The list was built back to front, so it is reversed to restore the
                            // original order before caching.
                            newAssignmentList.Reverse();
                            assignmentCache.Add(dest, newAssignmentList.ToArray());
                        }
                    }
                }
            }

            protected override Assignment[] TransformAssignments(Assignment[] assignments, TransformationState state)
            {
                // Swaps in the filtered list computed for this destination and removes its cache
                // entry.
                assignments = assignmentCache[state.Destination];
                assignmentCache.Remove(state.Destination); // Free memory
                return base.TransformAssignments(assignments, state);
            }
        }

        // Merges syntactically equivalent locations
        private sealed class LocationOptimiser
        {
            /// <summary>
            /// Set to true whenever a call merges locations or edges; this class never resets it.
            /// </summary>
            public bool Changed;

            public Automaton OptimiseLocations(Automaton automaton, bool optimiseEdges)
            {
                // Find equivalent locs
                bool allUnique = true;
                // Groups locations by SyntacticalEquality. The first member of each group gets a
                // fresh, unfinished Location with its name, label, source location and comment,
                // and later members map to that same shell.
                var mapping = new Dictionary<Location, Location>(Location.SyntacticalEquality);
                var equivalentLocs = new Dictionary<Location, Pair<bool, Location>>();
                foreach (var loc in automaton.Locations)
                {
                    if (!mapping.ContainsKey(loc))
                    {
                        var newLoc = new Location(loc.Name, loc.Label, loc.SourceLocation, loc.Comment);
                        mapping.Add(loc, newLoc);
                        // The bool marks the group's first member, whose edges, time progress and
                        // transient values fill the shell; the content of later members is
                        // dropped.
                        equivalentLocs.Add(loc, Pair.Create(true, newLoc));
                    }
                    else
                    {
                        allUnique = false;

                        // Notes in equivalentLocs for all but one the equivalent locations that it is equivalent
                        equivalentLocs.Add(loc, Pair.Create(false, mapping[loc]));
                    }
                }

                if (allUnique)
                {
                    // optimiseEdges comes from Optimize and is false for DTMC models.
                    if (!optimiseEdges)
                    {
                        return automaton; // Nothing to do!
                    }

                    // If each location is unique, then there are no equivalent locations.
                    // However, we may contain equivalent edges within locations, which can be unified!
                    return OptimiseEdges(automaton);
                }
                else
                {
                    Changed = true;

                    // Unify equivalent locations
                    foreach (var (loc, locInfo) in equivalentLocs.Where(locEq => locEq.Value.Item1))
                    {
                        var newEdges = new Edge[loc.Edges.Length];
                        for (int i = 0; i < newEdges.Length; i++)
                        {
                            var edge = loc.Edges[i];

                            var newDests = new Destination[edge.Destinations.Length];
                            for (int j = 0; j < newDests.Length; j++)
                            {
                                var dest = edge.Destinations[j];

                                // Destinations are retargeted to the shell of their target's
                                // group, so every edge of the result points only at shells.
                                newDests[j] = new Destination(
                                    equivalentLocs[dest.TargetNode].Item2,
                                    dest.Probability,
                                    dest.Assignments,
                                    dest.SourceLocation,
                                    dest.Comment);
                            }

                            newEdges[i] = new Edge(
                                edge.Label,
                                edge.Rate,
                                edge.Guard,
                                newDests,
                                edge.SourceLocation,
                                edge.Comment);
                        }

                        // Finalize supplies the content of a shell that was created empty above.
                        locInfo.Item2.Finalize(
                            loc.TimeProgress,
                            loc.TransientValues,
                            newEdges);
                    }

                    // Initial locations
                    var newInitialLocs = automaton.InitialLocations.Select(il => equivalentLocs[il].Item2).Distinct().ToArray();

                    // Initial locations map to shells with duplicates removed, and the location
                    // list holds one shell per group.
                    return new Automaton(automaton.Name, automaton.Variables, automaton.InitialStatesRestriction, mapping.Values.ToArray(), newInitialLocs, automaton.Functions, automaton.SourceLocation, automaton.Comment);
                }
            }

            // Condenses syntactically equivalent edges into one with a disjoint-normal form guard
            private Automaton OptimiseEdges(Automaton automaton)
            {
                // Groups the edges within each location by SyntacticalCompatibility, and each
                // group becomes a single edge. If no location has duplicates, the automaton is
                // returned as it is.
                bool allUnique = true;
                var newLocs = new Dictionary<Location, Pair<Location, Dictionary<Edge, List<Edge>>>>();
                foreach (var loc in automaton.Locations)
                {
                    var newLoc = new Location(loc.Name, loc.Label, loc.SourceLocation, loc.Comment);

                    var mapping = new Dictionary<Edge, List<Edge>>(Edge.SyntacticalCompatibility);
                    foreach (var edge in loc.Edges)
                    {
                        if (!mapping.ContainsKey(edge))
                        {
                            mapping.Add(edge, new());
                        }
                        else
                        {
                            // This is a duplicate edge
                            allUnique = false;
                        }

                        // The first edge of a group is both the dictionary key and the first list
                        // element; its label, rate and destinations are kept for the merged edge.
                        mapping[edge].Add(edge);
                    }

                    newLocs.Add(loc, Pair.Create(newLoc, mapping));
                }

                if (allUnique)
                {
                    return automaton;
                }

                // Once any duplicate exists, every location is rebuilt, including those without
                // duplicates, because all destinations must point at the new locations.
                Changed = true;

                foreach (var loc in automaton.Locations)
                {
                    var eL = newLocs[loc].Item2.ToList();

                    var newEdges = new Edge[eL.Count];
                    for (int i = 0; i < newEdges.Length; i++)
                    {
                        // Syntactically equivalent edges are merged by disjoining their guards

                        var newGuard = eL[i].Value.Select(e => e.Guard.Expression).ImplodeDNF().Optimize();

                        // The combined guard is built from every member's guard with ImplodeDNF
                        // and then simplified by Optimize.
                        var edge = eL[i].Value[0];

                        var newDests = new Destination[edge.Destinations.Length];
                        for (int j = 0; j < newDests.Length; j++)
                        {
                            var dest = eL[i].Value[0].Destinations[j];

                            newDests[j] = new Destination(
                                newLocs[dest.TargetNode].Item1,
                                dest.Probability,
                                dest.Assignments,
                                dest.SourceLocation,
                                dest.Comment);
                        }

                        // The merged guard is wrapped with a null location and comment, so
                        // comments on the original guards are not carried over.
                        newEdges[i] = new Edge(
                            edge.Label,
                            edge.Rate,
                            new CommentedExpression(newGuard, null, null),
                            newDests,
                            edge.SourceLocation,
                            edge.Comment);
                    }

                    newLocs[loc].Item1.Finalize(
                        loc.TimeProgress,
                        loc.TransientValues,
                        newEdges);
                }

                // Initial locations and the location list map to the new instances, while the
                // variables, initial restriction and functions are reused as they are.
                return new Automaton(automaton.Name, automaton.Variables, automaton.InitialStatesRestriction, newLocs.Values.SelectArray(v => v.Item1), automaton.InitialLocations.SelectArray(il => newLocs[il].Item1), automaton.Functions, automaton.SourceLocation, automaton.Comment);
            }
        }
    }
}
