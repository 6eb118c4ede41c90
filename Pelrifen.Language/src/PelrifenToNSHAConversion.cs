/*
 * Converts a Pelrifen process model into an NSHA automata network. Convert picks a name, builds
 * the network, runs the semantic checks and can strip the construct labels from locations. The
 * outer BuildAutomataNetwork creates an instance of the main process and walks its process
 * hierarchy to collect constants, datatypes and edge labels. It also fills a forward map and a
 * reverse map of edge labels, and every later step shares these maps. It then either composes
 * automata recursively over parallel, relabel, restrict and extend constructs, or explores the
 * whole behaviour into one automaton. Deadlines recorded per edge during exploration become
 * invariants, and then the model type is refined. Progress is reported through OperationState
 * sub-states obtained with Bind.
 */
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Pelrifen.Language {
    /// <summary>
    /// The MEF Export attribute publishes the conversion under the IComponent contract.
    /// </summary>
    [System.ComponentModel.Composition.Export(typeof(IComponent))]
    public sealed class PelrifenToNSHAConversion : ModelConversion<PelrifenModel, PelrifenToNSHAConversion.ConversionParams> {
        public PelrifenToNSHAConversion() { }

        public override Guid Id {
            get { return AutomatonComponents.PelrifenToNSHAConversion; }
        }

        public override string Name {
            get { return "Pelrifen → NSHA"; }
        }

        public override Guid SourceFormalism {
            get { return PelrifenComponents.PelrifenModellingFormalism; }
        }

        /// <summary>
        /// Declares the single restriction a source model has to meet before this conversion
        /// applies to it.
        /// </summary>
        public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters) {
            yield return PelrifenComponents.TailRecursiveRestriction;
        }

        public override Guid TargetFormalism {
            get { return AutomatonComponents.NSHAModellingFormalism; }
        }

        /// <summary>
        /// The produced network carries no target restrictions.
        /// </summary>
        public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters) {
            return Enumerable.Empty<Guid>();
        }

        protected override string ConversionStatusString {
            get { return "Converting from Pelrifen to NSHA..."; }
        }

        /// <summary>
        /// FlattenModel is shown in a property grid. KeepLocationConstructLabels is hidden there
        /// (Browsable false) but can still be set in code, and it defaults to false, so labels are
        /// removed unless a caller turns it on.
        /// </summary>
        public sealed class ConversionParams : ParameterObject {
            public ConversionParams() { }

            private bool flattenModel;

            [System.ComponentModel.Description("Flatten the model.")]
            [System.ComponentModel.Category("")]
            [System.ComponentModel.Browsable(true)]
            public bool FlattenModel {
                get { return this.flattenModel; }
                set { this.flattenModel = value; }
            }

            [System.ComponentModel.Description("Keep the language constructs as labels of the locations.")]
            [System.ComponentModel.Category("")]
            [System.ComponentModel.Browsable(false)]
            public bool KeepLocationConstructLabels { get; set; }
        }

        /// <summary>
        /// Copies a network with the construct labels of its locations removed.
        /// </summary>
        private sealed class LocationLabelRemover : AutomatonConverter {
            /// <summary>
            /// Delegates to the converter base class. Only TransformLocation is overridden, so
            /// locations are the only part this class changes.
            /// </summary>
            public AutomataNetwork RemoveLabels(AutomataNetwork network) => TransformNetwork(network);

            /// <summary>
            /// Each location is rebuilt keeping its name, source location and comment, with null
            /// passed as the construct label.
            /// </summary>
            protected override Location TransformLocation(Location location, TransformationState state) =>
                new Location(location.Name, null, location.SourceLocation, location.Comment);
        }

        /// <summary>
        /// Returns null on failure or cancellation and reports errors through the component's
        /// handler. Bind(9, 1) makes two sub-states: the first is handed to network building, and
        /// the second covers the work done here and is completed only after every check has passed.
        /// </summary>
        protected override IModel[] Convert(ConversionParams cParams, PelrifenModel pelrifenModel, OperationState operationState, IErrorHandler errors) {
            ComponentErrorHandler errorHandler = errors.GetComponentErrorHandler(this.Id);
            OperationState[] bound = operationState.Bind(9, 1);
            AutomataNetwork nshaModel = BuildAutomataNetwork(GetName(pelrifenModel), pelrifenModel.Process, cParams.FlattenModel, bound[0], errorHandler);
            if (nshaModel == null)
                return null;
            // A network finished after cancellation was requested is still discarded.
            if (operationState.CancellationToken.IsCancellationRequested)
                return null;
            // Semantics are checked while the construct labels are still present. Labels are
            // removed only afterwards, and only when the caller did not ask to keep them.
            if (!SemanticChecks.CheckSemantics(nshaModel, errorHandler))
                return null;
            if (!cParams.KeepLocationConstructLabels)
                nshaModel = new LocationLabelRemover().RemoveLabels(nshaModel);
            bound[1].Progress = 1f;
            bound[1].MarkCompleted();
            
            // Produces exactly one model, which carries the source document and the source model's
            // tags.
            return new IModel[] { new NSHAModel(nshaModel, null, pelrifenModel.OriginalDocument, Enumerable.Empty<Guid>(), pelrifenModel.Tags) };
        }

        /// <summary>
        /// A document without a name yields "Unnamed model". The suffix test is case-insensitive,
        /// but the original casing of the remaining name is kept.
        /// </summary>
        private static string GetName(PelrifenModel pelrifenModel) {
            string name = pelrifenModel.OriginalDocument.Name;
            if (name == null)
                return "Unnamed model";
            // This strips the ".pelrifen" suffix (9 characters) only from a bare file name. For
            // example "queue.PELRIFEN" becomes "queue", but a name holding a path separator is kept
            // whole.
            if (name.ToLowerInvariant().EndsWith(".pelrifen") && !(name.Contains("\\") || name.Contains("/")))
                return name.Substring(0, name.Length - 9);
            return name;
        }

        /// <summary>
        /// Throws when the process or error handler is null, and throws InvalidOperationException
        /// when the process has no behaviour or no child-process list. Every other failure is
        /// reported through errors and returns null. The outer finally marks operationState
        /// completed on every exit path.
        /// </summary>
        private static AutomataNetwork BuildAutomataNetwork(string name, ProcessSymbol process, bool flatten, OperationState operationState, ComponentErrorHandler errors) {
            if (process == null)
                throw new ArgumentNullException("process");
            if (errors == null)
                throw new ArgumentNullException("errors");
            if (process.Behaviour == null || process.ChildProcesses == null)
                throw new InvalidOperationException();

            try {
                if (operationState.CancellationToken.IsCancellationRequested)
                    return null;

                // Three sub-states with weights 0.85, 0.1 and 0.05: building the automata, turning
                // deadlines into invariants, and determining the model type.
                OperationState[] bound = operationState.Bind(0.85f, 0.1f, 0.05f);

                // create an instance of the main process to create an an unfolded hierarchy
                process = process.CreateInstance(null, null);

                // collect actions, constants, and types
                List<ConstantSymbol> constants = new List<ConstantSymbol>(process.Constants.Length);
                List<Datatype> datatypes = new List<Datatype>(process.Datatypes.Length);

                // The capacity is only a size hint. The dictionary also holds the break and error
                // actions and labels from child processes.
                Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels = new Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping>(process.Actions.Length * 2 + process.Exceptions.Length);
                Dictionary<Pelrifen.Automaton.EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels = new Dictionary<Pelrifen.Automaton.EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>>();

                // add silent and error actions
                var breakMapping = new PelrifenEdgeLabelMapping(ActionSymbol.BreakAction, process.Location);
                // The break and error mappings are added before any process is scanned, so the
                // ContainsKey check in the loop skips these two actions if a process lists them
                // again. Dictionary.Add would throw on such a duplicate.
                edgeLabels.Add(ActionSymbol.BreakAction, breakMapping);
                // Each mapping writes its own reverse entries, so reverseEdgeLabels can turn any
                // automaton label back into its Pelrifen label and sync role.
                breakMapping.GetReverseMapping(reverseEdgeLabels);
                var errorMapping = new PelrifenEdgeLabelMapping(ActionSymbol.ErrorAction, process.Location);
                edgeLabels.Add(ActionSymbol.ErrorAction, errorMapping);
                errorMapping.GetReverseMapping(reverseEdgeLabels);

                // Worklist of processes: each iteration takes the first entry and appends that
                // process's children.
                LinkedList<ProcessSymbol> processQueue = new LinkedList<ProcessSymbol>();
                HashSet<ProcessSymbol> processSet = new HashSet<ProcessSymbol>();
                processQueue.AddFirst(process);
                while (processQueue.Count > 0) {
                    ProcessSymbol entryPoint = processQueue.First.Value;
                    processQueue.RemoveFirst();
                    // processSet is used later to reach the behaviours of every collected process
                    // when computing the assignment index range.
                    processSet.Add(entryPoint);

                    // add constants, datatypes
                    constants.AddRange(entryPoint.Constants);
                    datatypes.AddRange(entryPoint.Datatypes);

                    // add actions, exceptions
                    foreach (PelrifenEdgeLabel edgeLabel in entryPoint.Actions.Concat(entryPoint.Exceptions)) {
                        // The first mapping seen for a label is kept. A label used by several
                        // processes therefore maps to the same automaton labels everywhere.
                        PelrifenEdgeLabelMapping mapping = new PelrifenEdgeLabelMapping(edgeLabel, null);
                        if (!edgeLabels.ContainsKey(edgeLabel)) {
                            edgeLabels.Add(edgeLabel, mapping);
                            mapping.GetReverseMapping(reverseEdgeLabels);
                        }
                    }

                    // add child processes
                    processQueue.AddAll(entryPoint.ChildProcesses);
                }
                // order constants
                IEnumerable<ConstantSymbol> orderedConstants = constants.OrderByConstantReferences();
                // A null result from the ordering is treated as a cycle among constant references
                // and reported as an error at the main process location.
                constants = orderedConstants == null ? null : orderedConstants.ToList();
                if (constants == null) {
                    errors(String.Empty, "Found cyclic references among constants.", Modularity.Severity.Error, process.Location);
                    return null;
                }

                // Functions and global variables come only from the main process instance; child
                // processes contribute only constants, datatypes and labels.
                UserDefinedFunctionSymbol[] functions = process.Functions;
                VariableSymbol[] globalVariables = process.Variables;
                // Each global variable becomes an equation between the variable and its initial
                // value. A variable declared without an initial value is equated to its type's
                // default initial value, so the array has one entry per variable and no nulls.
                Expression[] globalVariableInitialValues = new Expression[process.InitialValues.Length];
                for (int i = 0; i < process.InitialValues.Length; i++)
                    if (process.InitialValues[i] != null)
                        globalVariableInitialValues[i] = new Equal(new VariableReference(process.Variables[i], process.InitialValues[i].Location), process.InitialValues[i], process.InitialValues[i].Location);
                    else
                        globalVariableInitialValues[i] = new Equal(new VariableReference(process.Variables[i], process.Variables[i].Location), process.Variables[i].Type.GetDefaultInitialValue(process.Variables[i].Location), process.Variables[i].Location);

                // Options are checked in the order DTMC, CTMC, CTMDP, and the first match wins.
                // With none of them the type is MA, so the Unknown initialiser is always
                // overwritten.
                var modelType = ModelType.Unknown;
                if (process.Options.Contains(PelrifenDtmcOption.Instance))
                    modelType = ModelType.DTMC;
                else if (process.Options.Contains(PelrifenCtmcOption.Instance))
                    modelType = ModelType.CTMC;
                else if (process.Options.Contains(PelrifenCtmdpOption.Instance))
                    modelType = ModelType.CTMDP;
                else
                    modelType = ModelType.MA;

                // Both bounds start at 0, so the range always includes 0. Receive and send
                // alternatives contribute the Explorer's fixed receive or send index, and other
                // alternatives contribute their assignments' indices. Example: assignments at
                // indices 1 and 3 with no synchronisation give min 0 and max 3.
                int minAssignmentIndex = 0, maxAssignmentIndex = 0;
                foreach (ProbabilisticAlternative alternative in processSet.SelectMany(p => p.Behaviour.Descendants).OfType<ProbabilisticAlternative>()) {
                    if (alternative.Action.SyncRole == SyncRole.Receive) {
                        minAssignmentIndex = Math.Min(minAssignmentIndex, Explorer.ReceiveAssignmentsIndex);
                        maxAssignmentIndex = Math.Max(maxAssignmentIndex, Explorer.ReceiveAssignmentsIndex);
                    }
                    else if (alternative.Action.SyncRole == SyncRole.Send) {
                        minAssignmentIndex = Math.Min(minAssignmentIndex, Explorer.SendAssignmentsIndex);
                        maxAssignmentIndex = Math.Max(maxAssignmentIndex, Explorer.SendAssignmentsIndex);
                    }
                    else {
                        foreach (WeightedAlternative weightedAlternative in alternative.WeightedAlternatives) {
                            foreach (Assignment assignment in weightedAlternative.Assignments) {
                                minAssignmentIndex = Math.Min(minAssignmentIndex, assignment.Index);
                                maxAssignmentIndex = Math.Max(maxAssignmentIndex, assignment.Index);
                            }
                        }
                    }
                }

                if (operationState.CancellationToken.IsCancellationRequested)
                    return null;

                // Filled with per-edge deadlines while behaviours are explored. A weak table keyed
                // by edge attaches values without changing the Edge type.
                ConditionalWeakTable<Edge, Expression> deadlines = new ConditionalWeakTable<Edge, Expression>();

                // build network
                AutomataComposition network;
                // Without flattening, the construct tree becomes a network of several automata.
                // With flattening, the whole behaviour is explored into one automaton named after
                // the process, or "Main" when the process has no name.
                if (!flatten) {
                    network = BuildAutomataNetwork(process.Behaviour, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, bound[0], errors);
                    if (network == null)
                        return null;
                }
                else {
                    network = BuildAutomatonNetwork(String.IsNullOrEmpty(process.Name) ? "Main" : process.Name, process.Behaviour, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, errors,
                        acceptInitialAssignment: (sym, exp) => {
                            for (int i = 0; i < globalVariables.Length; i++)
                                if (globalVariables[i] == sym && ((Equal)globalVariableInitialValues[i]).Right.Equals(exp))
                                    return true;
                            return false;
                        });
                    if (network == null)
                        return null;
                    // Set here because the flattened path calls BuildAutomatonNetwork directly,
                    // and that method never touches progress.
                    bound[0].Progress = 1f;
                }
                bound[0].MarkCompleted();

                // The model's action labels are the union of all automaton alphabets, all
                // synchronisation result labels and all labels in sync vectors. Nulls, which stand
                // for no result, are dropped and duplicates are removed.
                var actionLabels = network.Automata.SelectMany(ar => ar.Automaton.GetAlphabet())
                    .Concat(network.Synchronisations.Select(c => c.Result))
                    .Concat(network.Synchronisations.SelectMany(c => c.Labels)).WhereNotNull().Distinct().ToArray();

                // combine to model
                AutomataNetwork nshaModel = new AutomataNetwork(1, name, new Metadata(), modelType, ModelFeatures.All, actionLabels,
                    constants.ToArray(), globalVariables, new CommentedExpression(NormalForms.ImplodeCNF(globalVariableInitialValues, process.Location)), datatypes.ToArray(),
                    functions, process.Properties, network, process.Location);

                // add deadlines as invariants if required
                bool hasDeadlines = false;
                // Each edge's deadline is optimised and stored. An edge with no recorded deadline
                // still gets a value from GetOrCreateValue. hasDeadlines becomes true as soon as
                // any deadline does not optimise to false.
                Dictionary<Pelrifen.Automaton.Edge, Expression> deadlinesByEdge = new Dictionary<Pelrifen.Automaton.Edge, Expression>();
                foreach (Pelrifen.Automaton.Edge edge in network.Automata.SelectMany(ar => ar.Automaton.Locations.SelectMany(loc => loc.Edges))) {
                    Expression deadline = deadlines.GetOrCreateValue(edge).Optimize();
                    deadlinesByEdge.Add(edge, deadline);
                    hasDeadlines |= !BooleanValue.False.Equals(deadline);
                }
                // The invariant transformation runs only when some edge has a non-false deadline.
                // Otherwise its progress share is closed at once so the overall progress still
                // reaches completion.
                if (hasDeadlines) {
                    nshaModel = DeadlinesToInvariants.TransformDeadlinesToInvariants(nshaModel, deadlinesByEdge, reverseEdgeLabels, bound[1], errors);
                    if (nshaModel == null)
                        return null;
                }
                else {
                    bound[1].Progress = 1f;
                    bound[1].MarkCompleted();
                }

                bound[2].Status = "Determining model type...";
                try {
                    // for Markov Automata, the model type has to be refined manually (due to synchronisation labels)
                    // refine model type
                    if (nshaModel.ModelType != ModelType.DTMC && nshaModel.ModelType != ModelType.CTMC && nshaModel.ModelType != ModelType.CTMDP) {
                        nshaModel = nshaModel.RefineModelTypeAndFeatures();
                    }
                    // check model conformance
                    if (nshaModel.ModelType == ModelType.Unknown) {
                        errors(String.Empty, "The model does not conform to a valid model type.", Modularity.Severity.Error, nshaModel.Location);
                        return null;
                    }
                    bound[2].Progress = 1f;
                }
                catch (ErrorException exception) {
                    exception.RaiseComponentError(errors);
                }
                finally {
                    bound[2].MarkCompleted();
                }

                return nshaModel;
            }
            finally {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Dispatches on the construct type: Parallel, SyncVectorParallel, Relabeling, Extend and
        /// Restrict are handled recursively, and any other construct becomes one automaton.
        /// Relabeling, Extend and Restrict pass their own operationState to the child, so it can be
        /// marked completed both by the child and by this call's finally.
        /// </summary>
        private static AutomataComposition BuildAutomataNetwork(Construct element, ModelType modelType, Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels,
            Dictionary<Pelrifen.Automaton.EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels, ConditionalWeakTable<Edge, Expression> deadlines,
            int minAssignmentIndex, int maxAssignmentIndex, OperationState operationState, ComponentErrorHandler errors) {
            if (operationState.CancellationToken.IsCancellationRequested)
                return null;
            try {
                Parallel parallelSynchronisation = element as Parallel;
                if (parallelSynchronisation != null) {
                    // One sub-state for each operand of the binary parallel composition.
                    OperationState[] bound = operationState.Bind(2);
                    AutomataComposition first = BuildAutomataNetwork(parallelSynchronisation.FirstBehaviour, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, bound[0], errors);
                    if (first == null) return null;
                    AutomataComposition second = BuildAutomataNetwork(parallelSynchronisation.SecondBehaviour, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, bound[1], errors);
                    if (second == null) return null;
                    // The merged network lists the first operand's automata before the second's.
                    // The automaton counts and existing vectors of both operands are passed
                    // together with the construct's synchronisation alphabet.
                    SyncVector[] syncVectors = ParallelHelpers.GetParallelSyncVectors(first.Automata.Length, first.Synchronisations, second.Automata.Length, second.Synchronisations,
                        parallelSynchronisation.SynchronizationAlphabet, edgeLabels, reverseEdgeLabels, parallelSynchronisation.Location);
                    return new AutomataComposition(first.Automata.Concat(second.Automata), syncVectors, parallelSynchronisation.Location);
                }
                SyncVectorParallel synchronizationParallel = element as SyncVectorParallel;
                if (synchronizationParallel != null) {
                    // One sub-state for each behaviour; the automata are concatenated in the order
                    // the behaviours are declared.
                    OperationState[] bound = operationState.Bind(synchronizationParallel.Behaviours.Length);
                    AutomataComposition[] behaviours = new AutomataComposition[synchronizationParallel.Behaviours.Length];
                    for (int i = 0; i < behaviours.Length; i++) {
                        behaviours[i] = BuildAutomataNetwork(synchronizationParallel.Behaviours[i], modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, bound[i], errors);
                        if (behaviours[i] == null)
                            return null;
                    }
                    // Explicit sync vectors refer to the Pelrifen labels and are translated through
                    // edgeLabels. The components' own synchronisations are not carried over.
                    var syncVectors = ParallelHelpers.TransformSyncVectors(synchronizationParallel.SyncVectors, edgeLabels);
                    return new AutomataComposition(behaviours.SelectMany(comp => comp.Automata).ToArray(), syncVectors, synchronizationParallel.Location);
                }
                // Relabeling leaves the automata untouched and rewrites only the result label of
                // each sync vector. The result is mapped back to its Pelrifen label and role, and
                // that label is looked up in the relabel map. A target of Silent makes the result
                // null. Otherwise the target's label for the same role is used. Example: a
                // send-role result of action a under the map a→b becomes b's send-role label.
                Relabeling relabeling = element as Relabeling;
                if (relabeling != null) {
                    AutomataComposition composition = BuildAutomataNetwork(relabeling.Behaviour, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, operationState, errors);
                    if (composition == null) return null;
                    IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> actionMap = relabeling.GetMap();
                    var synchronisations = new SyncVector[composition.Synchronisations.Length];
                    for (int i = 0; i < composition.Synchronisations.Length; i++) {
                        Pelrifen.Automaton.EdgeLabel resultLabel = null;
                        SyncVector syncVector = composition.Synchronisations[i];
                        if (syncVector.Result != null) {
                            Pair<PelrifenEdgeLabel, SyncRole> reverseMapping = reverseEdgeLabels[syncVector.Result];
                            if (actionMap.ContainsKey(reverseMapping.Item1)) {
                                PelrifenEdgeLabel label = actionMap[reverseMapping.Item1];
                                if (label == PelrifenEdgeLabel.Silent) {
                                    resultLabel = null;
                                }
                                else {
                                    // Relabeling must keep the synchronisation mode. A mismatch is
                                    // reported and stops the whole build.
                                    if (label.SyncMode != reverseMapping.Item1.SyncMode) {
                                        errors(string.Empty, string.Format("Cannot relabel from {0} to {1} synchronisation.", PelrifenEdgeLabel.SyncModeToString(reverseMapping.Item1.SyncMode), PelrifenEdgeLabel.SyncModeToString(label.SyncMode)), Modularity.Severity.Error, relabeling.Location);
                                        return null;
                                    }

                                    PelrifenEdgeLabelMapping labelMapping = edgeLabels[label];
                                    resultLabel = labelMapping[reverseMapping.Item2];
                                }
                            }
                            else {
                                resultLabel = syncVector.Result;
                            }
                        }
                        synchronisations[i] = new SyncVector(syncVector.Labels, resultLabel, syncVector.SourceLocation, syncVector.Comment);
                    }
                    return new AutomataComposition(composition.Automata, synchronisations, relabeling.Location);
                }
                // Extend adds no automata or synchronisations; the wrapped behaviour's network is
                // returned unchanged.
                Extend extend = element as Extend;
                if (extend != null) {
                    return BuildAutomataNetwork(extend.Behaviour, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, operationState, errors);
                }
                // Labels and Roles are read pairwise by index. A sync vector is dropped when its
                // result's label and role pair is restricted; vectors with a null result are
                // always kept.
                Restrict restrict = element as Restrict;
                if (restrict != null) {
                    AutomataComposition composition = BuildAutomataNetwork(restrict.Behaviour, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, operationState, errors);
                    if (composition == null) return null;
                    var restrictedActions = new HashSet<Pair<PelrifenEdgeLabel, SyncRole>>(restrict.Labels.Select((l, i) => Pair.Create(l, restrict.Roles[i])));
                    var synchronisations = composition.Synchronisations.Where(sv => sv.Result == null || !restrictedActions.Contains(reverseEdgeLabels[sv.Result])).ToArray();
                    return new AutomataComposition(composition.Automata, synchronisations, restrict.Location);
                }

                // initialise as single automaton
                String name = GetName(element);
                // Named after the called process when the construct is a process call, possibly
                // wrapped in relabel or extend, and "Main" otherwise.
                AutomataComposition network = BuildAutomatonNetwork((String.IsNullOrEmpty(name) ? "Main" : name), element, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, errors);
                operationState.Progress = 1f;
                return network;
            }
            finally {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Wraps a single explored automaton into a composition that carries its own sync vectors
        /// and input-enabled labels, both derived from its alphabet.
        /// </summary>
        private static AutomataComposition BuildAutomatonNetwork(string name, Construct behaviour, ModelType modelType, Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels,
            Dictionary<Pelrifen.Automaton.EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels, ConditionalWeakTable<Edge, Expression> deadlines,
            int minAssignmentIndex, int maxAssignmentIndex, ComponentErrorHandler errors, Func<VariableSymbol, Expression, bool> acceptInitialAssignment = null) {
            Pelrifen.Automaton.Automaton automaton = BuildAutomaton(name, behaviour, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, errors, acceptInitialAssignment);
            if (automaton == null)
                return null;

            HashSet<Pelrifen.Automaton.EdgeLabel> alphabet = automaton.GetAlphabet();
            // Every broadcast label in the alphabet also brings in its action's receive label, so
            // the sync vectors can include the receiving side. ToList materialises the new labels
            // before UnionWith, because changing the set while it is being enumerated would throw.
            alphabet.UnionWith(alphabet
                .Where(label => reverseEdgeLabels[label].Item1.SyncMode == SyncMode.Broadcast && !alphabet.Contains(edgeLabels[reverseEdgeLabels[label].Item1].ReceiveLabel))
                .Select(label => edgeLabels[reverseEdgeLabels[label].Item1].ReceiveLabel)
                .ToList());
            Pair<SyncVector[], Pelrifen.Automaton.EdgeLabel[]> syncInfo = ParallelHelpers.GetSyncVectorsAndInputEnabledLabels(alphabet, reverseEdgeLabels, automaton.SourceLocation);
            return new AutomataComposition(new[] { new AutomataComposition.AutomatonReference(automaton, syncInfo.Item2, automaton.SourceLocation) }, syncInfo.Item1, automaton.SourceLocation);
        }

        /// <summary>
        /// Explorer.Explore unfolds the behaviour into locations and returns the initial location,
        /// or null on failure. For each process it meets, the callback collects its variables, its
        /// parameter variables and its functions in first-seen order without duplicates.
        /// </summary>
        private static Pelrifen.Automaton.Automaton BuildAutomaton(string name, Construct behaviour, ModelType modelType, Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels,
            Dictionary<Pelrifen.Automaton.EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels, ConditionalWeakTable<Edge, Expression> deadlines,
            int minAssignmentIndex, int maxAssignmentIndex, ComponentErrorHandler errors, Func<VariableSymbol, Expression, bool> acceptInitialAssignment = null) {
            List<VariableSymbol> variables = new List<VariableSymbol>();
            List<UserDefinedFunctionSymbol> functions = new List<UserDefinedFunctionSymbol>();
            Location initialLocation = Explorer.Explore(behaviour, new Explorer.Callbacks(
                p => {
                    foreach (VariableSymbol variable in p.Variables.Concat(p.Parameters.Select(np => np.Variable))) {
                        if (!variables.Contains(variable)) {
                            variables.Add(variable);
                        }
                    }
                    foreach (UserDefinedFunctionSymbol function in p.Functions) {
                        if (!functions.Contains(function)) {
                            functions.Add(function);
                        }
                    }
                }), modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, errors);
            if (initialLocation == null)
                return null;

            var variableArray = variables.ToArray();
            Expression[] variableInitialValues = new Expression[variableArray.Length];
            // Initial assignments are keyed by their left side, and ToDictionary throws if two of
            // them share a left side. The lookup below builds a fresh VariableReference, so it
            // matches only if VariableReference equality compares the referenced variable.
            var initialAssignments = behaviour.GetAssignments(0).ToDictionary(assgn => assgn.Left);
            for (int i = 0; i < variableArray.Length; i++) {
                VariableSymbol variable = variableArray[i];
                VariableReference variableReference = new VariableReference(variable, variable.Location);
                if (initialAssignments.ContainsKey(variableReference)) {
                    variableInitialValues[i] = new Equal(initialAssignments[variableReference].Left, initialAssignments[variableReference].Right, initialAssignments[variableReference].Location);
                    // Matched assignments are removed, so only assignments to variables outside
                    // this automaton remain for the checks below.
                    initialAssignments.Remove(variableReference);
                }
                else {
                    variableInitialValues[i] = new Equal(variableReference, variable.Type.GetDefaultInitialValue(variable.Location));
                }
            }
            if (acceptInitialAssignment != null) {
                // Only the first remaining entry is tested each time. The loop stops at the first
                // assignment the callback rejects, and that entry then triggers the error below.
                while (initialAssignments.Count != 0) {
                    var entry = initialAssignments.First();
                    if (entry.Key is VariableReference && acceptInitialAssignment(((VariableReference)entry.Key).Variable, entry.Value.Right))
                        initialAssignments.Remove(entry.Key);
                    else
                        break;
                }
            }
            // Any initial assignment left over is reported at the location of the first one left,
            // and no automaton is built.
            if (initialAssignments.Count != 0) {
                errors(String.Empty, "Unsupported initial assignments.", Modularity.Severity.Error, initialAssignments.First().Key.Location);
                return null; // unsupported initial assignments
            }

            // Depth-first reachability from the initial location over every edge destination. The
            // visited check after popping handles cycles and locations pushed more than once, so
            // only reachable locations end up in the automaton.
            HashSet<Location> locations = new HashSet<Location>();
            Stack<Location> stack = new Stack<Location>();
            stack.Push(initialLocation);
            while (stack.Count != 0) {
                var element = stack.Pop();
                if (locations.Contains(element)) continue;
                locations.Add(element);
                foreach (Edge edge in element.Edges)
                    foreach (Destination destination in edge.Destinations)
                        stack.Push(destination.TargetNode);
            }

            // The automaton has exactly one initial location. Its initial condition is the
            // conjunction of one equation per variable.
            return new Pelrifen.Automaton.Automaton(name, variableArray, new CommentedExpression(NormalForms.ImplodeCNF(variableInitialValues, behaviour.Location)), locations.ToArray(), new[] { initialLocation }, functions.ToArray(), behaviour.Location);
        }

        /// <summary>
        /// Looks through Relabeling and Extend wrappers to a ProcessCall and returns the called
        /// process's name. Any other construct yields an empty string, which callers replace with
        /// "Main".
        /// </summary>
        private static String GetName(Construct element) {
            if (element is Relabeling) {
                return GetName(((Relabeling)element).Behaviour);
            }
            else if (element is Extend) {
                return GetName(((Extend)element).Behaviour);
            }
            else if (element is ProcessCall) {
                return ((ProcessCall)element).Process.Name;
            }
            else {
                return String.Empty;
            }
        }
    }
}
