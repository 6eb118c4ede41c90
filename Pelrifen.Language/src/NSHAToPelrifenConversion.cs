/*
 * Converts an NSHA automata network into a single Pelrifen model. A top-level process carries the
 * network's labels, constants, datatypes, globals, functions and properties. Each distinct
 * automaton becomes a child process, and each of its locations becomes a grandchild process whose
 * behaviour encodes that location's outgoing edges. The parallel composition is rebuilt as a
 * sync-vector parallel over calls to the automaton processes. Unsupported features throw
 * ErrorException, which Convert reports through the error handler before returning null, and
 * progress is marked complete on every exit path.
 */
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Language
{
    public class NSHAToPelrifenConversion : ModelConversion<NSHAModel>
    {
        public override Guid Id => PelrifenComponents.NSHAToPelrifenConversion;

        public override string Name => "NSHA -> Pelrifen";

        public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

        /// <summary>
        /// No source or target restrictions are declared, whatever the conversion parameters.
        /// </summary>
        public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        public override Guid TargetFormalism => PelrifenComponents.PelrifenModellingFormalism;

        public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        /// <summary>
        /// The steps run in this order because the main process must exist before ConvertAutomaton
        /// can use it as the enclosing process. Its child processes and behaviour are then attached
        /// after all automata are converted.
        /// </summary>
        protected override IModel[] Convert(NSHAModel source, OperationState operationState, IErrorHandler errors)
        {
            var network = source.AutomataNetwork;
            try
            {
                // The labels are paired by index, so pelrifenActions must keep the order of
                // network.EdgeLabels. A label occurring twice makes Add throw.
                var pelrifenActions = Array.ConvertAll(network.EdgeLabels, el => new PelrifenEdgeLabel(el.Name, SyncMode.PelrifenImpatient, el.Location));
                var actionLookup = new Dictionary<EdgeLabel, PelrifenEdgeLabel>();
                for (int i = 0; i < pelrifenActions.Length; i++)
                    actionLookup.Add(network.EdgeLabels[i], pelrifenActions[i]);

                // A non-null commExpr means the initial state is not a plain per-variable
                // assignment, and such input is rejected. After that, each global needs its own
                // value, and a null entry aborts the conversion at that variable's location.
                var initialValueDict = network.GetGlobalInitialValues(out var commExpr);
                if (commExpr != null)
                    throw new ErrorException(string.Empty, "Complex initial value specifications are not supported in Pelrifen.", commExpr.SourceLocation);
                var globalVarInits = Array.ConvertAll(network.GlobalVariables, globalVar =>
                    initialValueDict[globalVar] ?? throw new ErrorException(string.Empty, "Variables with unrestricted initial values are not supported in Pelrifen.", globalVar.Location)
                );

                // Only DTMC, CTMC and CTMDP each map to one model-type option; every other model
                // type gets no option.
                PelrifenOption[] options;
                if (network.ModelType == ModelType.DTMC)
                    options = new[] { PelrifenDtmcOption.Instance };
                else if (network.ModelType == ModelType.CTMC)
                    options = new[] { PelrifenCtmcOption.Instance };
                else if (network.ModelType == ModelType.CTMDP)
                    options = new[] { PelrifenCtmdpOption.Instance };
                else
                    options = Array.Empty<PelrifenOption>();

                var mainProc = new ProcessSymbol("__Main",
                    null,
                    pelrifenActions,
                    Array.Empty<ExceptionSymbol>(),
                    network.Constants,
                    network.Datatypes,
                    Array.Empty<NamedParameter>(),
                    network.GlobalVariables,
                    network.GlobalFunctions,
                    globalVarInits,
                    network.Properties,
                    null,
                    null,
                    options,
                    network.Location);

                // Several automaton references can point at the same Automaton. The lookup ensures
                // each one is converted only once, and later references reuse its process.
                var childProcesses = new List<ProcessSymbol>(network.AutomataComposition.Automata.Length);
                var childProcessLookup = new Dictionary<Automaton.Automaton, ProcessSymbol>(network.AutomataComposition.Automata.Length);

                operationState.Progress = 0.06f;

                for (int a = 0; a < network.AutomataComposition.Automata.Length; a++)
                {
                    var automRef = network.AutomataComposition.Automata[a];
                    // This check runs for every reference, including ones whose automaton was
                    // already converted.
                    if (automRef.InputEnabledLabels.Length > 0)
                        throw new ErrorException(string.Empty, "Input-enabled labels on automata cannot be represented in Pelrifen.", automRef.Location);
                    if (!childProcessLookup.ContainsKey(automRef.Automaton))
                    {
                        ProcessSymbol proc = ConvertAutomaton(automRef.Automaton, mainProc, actionLookup);
                        childProcessLookup.Add(automRef.Automaton, proc);
                        childProcesses.Add(proc);
                    }
                    // Automaton conversion covers progress 0.06 to just under 0.96. For example,
                    // with 4 references, after index 2 the progress is 0.06 + 2/4 × 0.90 = 0.51.
                    // The last loop update is 0.735, and progress then jumps to 1 at the end.
                    operationState.Progress = 0.06f + (float)a / network.AutomataComposition.Automata.Length * 0.90f;
                }
                mainProc.ChildProcesses = childProcesses.ToArray();

                // Each sync-vector slot maps its label to the matching Pelrifen action, and a null
                // slot stays null. Every role is Sync, and a vector without a result label yields
                // the silent action. Labels are resolved through actionLookup, so they must be
                // among network.EdgeLabels.
                var pelrifenSyncVectors = Array.ConvertAll(network.AutomataComposition.Synchronisations,
                    sv => new PelrifenSyncVector(
                        Array.ConvertAll(sv.Labels, l => l == null ? null : actionLookup[l]),
                        Array.ConvertAll(sv.Labels, l => SyncRole.Sync),
                        sv.Result == null ? PelrifenEdgeLabel.Silent : actionLookup[sv.Result],
                        SyncRole.Sync,
                        sv.SourceLocation,
                        sv.Comment));

                // One call is made per reference, in composition order. The per-position entries
                // of each sync vector are kept as given, so they line up with these calls only by
                // index.
                var pelrifenAutomata = Array.ConvertAll(network.AutomataComposition.Automata,
                    a => (Construct)new ProcessCall(childProcessLookup[a.Automaton], Array.Empty<Expression>(), a.Location));

                mainProc.Behaviour = new SyncVectorParallel(pelrifenAutomata, pelrifenSyncVectors, network.AutomataComposition.Location);

                operationState.Progress = 1;
                return new[] { new PelrifenModel(mainProc, null, source.OriginalDocument, Enumerable.Empty<Guid>(), source.Tags) };
            }
            catch (ErrorException e)
            {
                errors.Add(e.ToError(Id));
                // A null result together with the added error signals failure to the caller.
                return null;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Builds the process for one automaton in two passes. The first pass creates an empty
        /// process for every location, so edges can call any location, including ones declared
        /// later. The second pass fills in each location's behaviour, and the last step points the
        /// automaton at its initial location.
        /// </summary>
        private static ProcessSymbol ConvertAutomaton(Automaton.Automaton automaton, ProcessSymbol enclosingProcess, Dictionary<EdgeLabel, PelrifenEdgeLabel> actionLookup)
        {
            var initialValueDict = automaton.GetInitialValues(out var commExpr);
            if (commExpr != null)
                throw new ErrorException(string.Empty, "Complex initial value specifications are not supported in Pelrifen.", commExpr.SourceLocation);
            // This applies the same rule as for globals: only plain per-variable initial values
            // are accepted.
            var localVarInits = Array.ConvertAll(automaton.Variables, localVar =>
                initialValueDict[localVar] ?? throw new ErrorException(string.Empty, "Variables with unrestricted initial values are not supported in Pelrifen.", localVar.Location)
            );

            // The automaton process holds only its own variables, functions and initial values.
            // Labels, constants and datatypes stay on the enclosing process.
            var automatonProcess = new ProcessSymbol(automaton.Name,
                enclosingProcess,
                Array.Empty<PelrifenEdgeLabel>(),
                Array.Empty<ExceptionSymbol>(),
                Array.Empty<ConstantSymbol>(),
                Array.Empty<Datatype>(),
                Array.Empty<NamedParameter>(),
                automaton.Variables,
                automaton.Functions,
                localVarInits,
                Array.Empty<Property>(),
                null,
                null,
                Array.Empty<PelrifenOption>(),
                automaton.SourceLocation);

            automatonProcess.ChildProcesses = new ProcessSymbol[automaton.Locations.Length];
            var childProcessLookup = new Dictionary<Location, ProcessSymbol>();
            for (int l = 0; l < automaton.Locations.Length; l++)
            {
                automatonProcess.ChildProcesses[l] = new ProcessSymbol(
                    automaton.Locations[l].Name,
                    automatonProcess,
                    Array.Empty<PelrifenEdgeLabel>(),
                    Array.Empty<ExceptionSymbol>(),
                    Array.Empty<ConstantSymbol>(),
                    Array.Empty<Datatype>(),
                    Array.Empty<NamedParameter>(),
                    Array.Empty<VariableSymbol>(),
                    Array.Empty<UserDefinedFunctionSymbol>(),
                    Array.Empty<Expression>(),
                    Array.Empty<Property>(),
                    Array.Empty<ProcessSymbol>(),
                    null,
                    Array.Empty<PelrifenOption>(),
                    automaton.Locations[l].SourceLocation);
                childProcessLookup.Add(automaton.Locations[l], automatonProcess.ChildProcesses[l]);
            }

            for (int l = 0; l < automaton.Locations.Length; l++)
            {
                var location = automaton.Locations[l];
                // Each edge becomes an action followed by a probabilistic choice over its
                // destinations, and each destination continues with a call to its target
                // location's process. Wrapping puts the rate inside the guard, so an edge with
                // guard g and rate r becomes Guard(g, Rate(r, ProbabilisticAlternative(...))).
                var pelrifenEdges = Array.ConvertAll(location.Edges, edge =>
                {
                    var destinations = Array.ConvertAll(edge.Destinations, dest => new WeightedAlternative(
                        dest.Probability.Expression,
                        dest.Assignments,
                        new ProcessCall(childProcessLookup[dest.TargetNode], Array.Empty<Expression>(), dest.SourceLocation),
                        dest.SourceLocation));
                    Construct edgeAlt = new ProbabilisticAlternative(
                        new ActionCall(edge.Label == null ? PelrifenEdgeLabel.Silent : actionLookup[edge.Label], SyncRole.Sync, edge.SourceLocation),
                        destinations,
                        edge.SourceLocation);
                    if (edge.Rate != null)
                        edgeAlt = new Rate(edge.Rate.Expression, edgeAlt, edge.Rate.SourceLocation);
                    // A guard is dropped only when it equals the literal true value. Other
                    // expressions that always hold are still wrapped.
                    if (!BooleanValue.True.Equals(edge.Guard.Expression))
                        edgeAlt = new Guard(edge.Guard.Expression, edgeAlt, edge.Guard.SourceLocation);
                    return edgeAlt;
                });

                Construct behaviour;
                // A location with no edges stops, a single edge is used directly, and two or more
                // edges become an alternative.
                if (pelrifenEdges.Length == 0)
                    behaviour = new StopProcess(location.SourceLocation);
                else if (pelrifenEdges.Length == 1)
                    behaviour = pelrifenEdges[0];
                else
                    behaviour = new Alternative(pelrifenEdges, location.SourceLocation);
                // Time progress and transient values wrap the edge behaviour in that order, with
                // the transient constraint outermost. For example, a location with a progress
                // condition and transient values becomes With(c, Invariant(tp, Alternative(...))).
                if (!BooleanValue.True.Equals(location.TimeProgress.Expression))
                    behaviour = new Invariant(location.TimeProgress.Expression, behaviour, location.TimeProgress.SourceLocation);
                if (location.TransientValues.Length != 0)
                {
                    // Each transient assignment becomes an equality between its left and right
                    // sides, and NormalForms.ImplodeCNF combines them into one constraint
                    // expression.
                    var constraintExpr = NormalForms.ImplodeCNF(Array.ConvertAll(location.TransientValues, tv => new Equal(tv.Left, tv.Right, tv.Location)), null);
                    behaviour = new With(constraintExpr, behaviour, constraintExpr.Location);
                }
                automatonProcess.ChildProcesses[l].Behaviour = behaviour;
            }

            // Exactly one initial location is required. With none, the error points at the
            // automaton; with several, it points at the second initial location.
            if (automaton.InitialLocations.Length != 1)
                throw new ErrorException(string.Empty, "Automata with multiple initial locations cannot be represented in Pelrifen.", automaton.InitialLocations.Length > 1 ? automaton.InitialLocations[1].SourceLocation : automaton.SourceLocation);
            // The automaton itself behaves as a call to its single initial location's process.
            automatonProcess.Behaviour = new ProcessCall(childProcessLookup[automaton.InitialLocations[0]], Array.Empty<Expression>(), automaton.SourceLocation);

            return automatonProcess;
        }
    }
}
