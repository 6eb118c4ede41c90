/*
 * Converts an NSHA model into a single Pelrifen model. The network becomes a root process named
 * "__Main" that holds the global declarations. Each distinct automaton becomes a child process,
 * and each location becomes a grandchild process whose behaviour encodes its outgoing edges. The
 * automata are composed in parallel through converted synchronisation vectors. The edge-label and
 * automaton lookup tables built in Convert are shared with ConvertAutomaton, so every reference to
 * a label or automaton resolves to the same Pelrifen object. The first unsupported construct
 * aborts the whole conversion with a reported error.
 */
using Pelrifen.Expressions;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
  /// <summary>
  /// Converter from NSHA to Pelrifen.
  /// </summary>
  [Export(typeof(IComponent))]
  public class NSHAToPelrifenConversion : ModelConversion<NSHAModel>
  {
    public override Guid Id => PelrifenComponents.NSHAToPelrifenConversion;

    public override string Name => "NSHA -> Pelrifen";

    public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

    /// <summary>
    /// Returns no restrictions, whatever parameters are given.
    /// </summary>
    public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
      => Enumerable.Empty<Guid>();

    public override Guid TargetFormalism => PelrifenComponents.PelrifenModellingFormalism;

    public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
      => Enumerable.Empty<Guid>();


    /// <summary>
    /// Any construct Pelrifen cannot express is raised as an ErrorException, caught below and
    /// reported through errors; the caller then gets null rather than a partial model.
    /// </summary>
    protected override IModel[] Convert (NSHAModel source,
                                         OperationState operationState,
                                         IErrorHandler errors)
    {
      // Every part of the result comes from this network. The NSHAModel wrapper supplies only the
      // original document and the tags.
      AutomataNetwork sourceType = source.AutomataNetwork;
      try {
        // Convert edge labels to action labels.
        var actionLabels = Array.ConvertAll(sourceType.EdgeLabels, el => new PelrifenEdgeLabel(el.Name, SyncMode.PelrifenImpatient, el.Location));
        // Indexes i match between EdgeLabels and actionLabels, so each source label maps to the
        // Pelrifen label built from it; a duplicate source label would make Add throw.
        var actionLookup = new Dictionary<EdgeLabel, PelrifenEdgeLabel>();
        for (int i = 0; i < actionLabels.Length; ++i)
          actionLookup.Add(sourceType.EdgeLabels[i], actionLabels[i]);
        // Convert global variables including their initial values.
        var globalInitialValueDict = sourceType.GetGlobalInitialValues(out var commentAssignment);
        // A non-null commentAssignment means the initial values could not be reduced to one plain
        // value per variable, which Pelrifen has no way to express.
        if (commentAssignment != null)
          throw new ErrorException(string.Empty, "Complex initial value specifications are not supported in Pelrifen.", commentAssignment.SourceLocation);
        var globalInitialValues = Array.ConvertAll(sourceType.GlobalVariables,
                                                    globalVar => globalInitialValueDict[globalVar]
                                                                  ?? throw new ErrorException(string.Empty, "Variables with unrestricted initial values are not supported in Pelrifen.", ((Symbol)globalVar).Location));
        // Convert options.
        PelrifenOption[] processOptions;
        // Model types other than the three Markov kinds get no option, leaving Pelrifen's default
        // interpretation.
        if (sourceType.ModelType == ModelType.DiscreteTimeMarkovChain)
          processOptions = new PelrifenOption[] { PelrifenDtmcOption.Instance };
        else if (sourceType.ModelType == ModelType.ContinuousTimeMarkovChain)
          processOptions = new PelrifenOption[] { PelrifenCtmcOption.Instance };
        else if (sourceType.ModelType == ModelType.ContinuousTimeMarkovDecisionProcess)
          processOptions = new PelrifenOption[] { PelrifenCtmdpOption.Instance };
        else
          processOptions = new PelrifenOption[] { };
        // Create root process.
        var pelrifenProcess = new ProcessSymbol("__Main",
                                              null,
                                              actionLabels,
                                              new ExceptionSymbol[] { },
                                              sourceType.Constants,
                                              sourceType.Datatypes,
                                              new NamedParameter[] { },
                                              sourceType.GlobalVariables,
                                              sourceType.GlobalFunctions,
                                              globalInitialValues,
                                              sourceType.Properties,
                                              null,
                                              null,
                                              processOptions,
                                              sourceType.Location);
        // Convert child processes.
        var pelrifenChildren = new List<ProcessSymbol>(sourceType.AutomataComposition.Automata.Length);
        // Keyed by automaton, so several references to one automaton share a single ProcessSymbol,
        // and pelrifenChildren holds each distinct automaton only once.
        var processLookup = new Dictionary<Automaton.Automaton, ProcessSymbol>(sourceType.AutomataComposition.Automata.Length);
        // Progress is reported as a fraction: 0.06 after the label and variable setup, then up to
        // 0.9 spread over the automaton loop, and 1 once the model is assembled.
        operationState.Progress = 0.06f;
        for (int i = 0; i < sourceType.AutomataComposition.Automata.Length; ++i) {
          var automatonRef = sourceType.AutomataComposition.Automata[i];
          // Checked on every reference to an automaton, including later references to an already
          // converted automaton.
          if (automatonRef.InputEnabledLabels.Length != 0)
            throw new ErrorException(string.Empty, "Input-enabled labels on automata cannot be represented in Pelrifen.", automatonRef.Location);
          // Only the first reference to an automaton triggers its conversion.
          if (!processLookup.ContainsKey(automatonRef.Automaton)) {
            // actionLookup is passed down so that edge labels inside the automaton resolve to the
            // same PelrifenEdgeLabel objects that the root process declares.
            var process = ConvertAutomaton(automatonRef.Automaton, pelrifenProcess, actionLookup);
            processLookup.Add(automatonRef.Automaton, process);
            pelrifenChildren.Add(process);
          }
          // Uses i rather than i + 1, so with 4 references the last step reports 0.06 + 3/4 * 0.9
          // = 0.735. The value jumps to 1 only after the composition is built.
          operationState.Progress = 0.06f + ((float)i / sourceType.AutomataComposition.Automata.Length) * 0.9f;
        }
        // Assigned once after the loop, so the array lists each distinct automaton in order of its
        // first reference.
        pelrifenProcess.ChildProcesses = pelrifenChildren.ToArray();
        // Convert synchronisation vectors.
        var pelrifenSyncVectors = Array.ConvertAll(sourceType.AutomataComposition.Synchronisations,
                                                sv => new PelrifenSyncVector(Array.ConvertAll(sv.Labels, l => l is null ? null : actionLookup[l]),
                                                                            Array.ConvertAll(sv.Labels, l => SyncRole.Sync),
                                                                            sv.Result is null ? PelrifenEdgeLabel.Silent : actionLookup[sv.Result],
                                                                            SyncRole.Sync,
                                                                            sv.SourceLocation,
                                                                            sv.Comment));
        // Convert process calls.
        var pelrifenProcessCalls = Array.ConvertAll(sourceType.AutomataComposition.Automata,
                                                  a => new ProcessCall(processLookup[a.Automaton],
                                                                        new Expression[] { },
                                                                        a.Location));
        // One ProcessCall is made per entry of Automata, with duplicates kept and no arguments, in
        // the same order as Automata. In each vector, a null entry in Labels stays null, every
        // participant gets SyncRole.Sync, and a missing result becomes the silent label.
        pelrifenProcess.Behaviour = new SyncVectorParallel(pelrifenProcessCalls, pelrifenSyncVectors, sourceType.AutomataComposition.Location);
        // Set only on success. The error path leaves the progress wherever the loop stopped.
        operationState.Progress = 1f;
        return new IModel[] { new PelrifenModel(pelrifenProcess,
                                              default(Uri),
                                              source.OriginalDocument,
                                              Enumerable.Empty<Guid>(),
                                              source.Tags)};
      }
      catch (ErrorException ex) {
        // The error is tagged with this converter's Id, and null is returned instead of a model
        // array.
        errors.Add(ex.ToError(Id));
        return null;
      }
      finally {
        // Runs on success, on reported errors and on any other exception, so the operation is
        // always marked completed.
        operationState.MarkCompleted();
      }
    }


    /// <summary>
    /// Builds one process for an automaton, nested under the root, with one child process per
    /// location. It works in two passes because an edge may lead to any location, including a later
    /// one or itself. All location processes must exist in processLookup before any destination
    /// call can refer to them. It throws ErrorException on unsupported initial values and unless
    /// there is exactly one initial location.
    /// </summary>
    static ProcessSymbol ConvertAutomaton (Automaton.Automaton automaton,
                                            ProcessSymbol enclosingProcess,
                                            Dictionary<EdgeLabel, PelrifenEdgeLabel> actionLookup)
    {
      // Convert variables including their initial values.
      var localInitialValueDict = automaton.GetInitialValues(out var commentAssignment);
      // Same rule as for the global variables, applied to the automaton's own variables.
      if (commentAssignment != null)
        throw new ErrorException(string.Empty, "Complex initial value specifications are not supported in Pelrifen.", commentAssignment.SourceLocation);
      // Built in the order of automaton.Variables, so position k holds the initial value of
      // variable k. A null entry means the variable has no fixed start value and is rejected.
      var initialValues = Array.ConvertAll(automaton.Variables,
                                            localVar => localInitialValueDict[localVar]
                                                        ?? throw new ErrorException(string.Empty, "Variables with unrestricted initial values are not supported in Pelrifen.", ((Symbol)localVar).Location));
      // Convert process without child processes, but with link to enclosing process.
      var pelrifenProcess = new ProcessSymbol(automaton.Name,
                                            enclosingProcess,
                                            new PelrifenEdgeLabel[] { },
                                            new ExceptionSymbol[] { },
                                            new ConstantSymbol[] { },
                                            new Datatype[] { },
                                            new NamedParameter[] { },
                                            automaton.Variables,
                                            automaton.Functions,
                                            initialValues,
                                            new Property[] { },
                                            null,
                                            null,
                                            new PelrifenOption[] { },
                                            automaton.SourceLocation);
      // Convert child processes with names of the locations, but not with their behaviours yet.
      pelrifenProcess.ChildProcesses = new ProcessSymbol[automaton.Locations.Length];
      // Maps each location to its process. Both edge destinations and the initial-location call
      // resolve through this table.
      var processLookup = new Dictionary<Location, ProcessSymbol>();
      for (int i = 0; i < automaton.Locations.Length; ++i) {
        // Location processes declare nothing of their own and take no parameters, which is why
        // every call to them passes an empty argument list.
        pelrifenProcess.ChildProcesses[i] = new ProcessSymbol(automaton.Locations[i].Name,
                                                            pelrifenProcess,
                                                            new PelrifenEdgeLabel[] { },
                                                            new ExceptionSymbol[] { },
                                                            new ConstantSymbol[] { },
                                                            new Datatype[] { },
                                                            new NamedParameter[] { },
                                                            new VariableSymbol[] { },
                                                            new UserDefinedFunctionSymbol[] { },
                                                            new Expression[] { },
                                                            new Property[] { },
                                                            new ProcessSymbol[] { },
                                                            null,
                                                            new PelrifenOption[] { },
                                                            automaton.Locations[i].SourceLocation);
        // Dictionary.Add throws if the same Location object appears twice in Locations.
        processLookup.Add(automaton.Locations[i], pelrifenProcess.ChildProcesses[i]);
      }
      // Now convert the behaviours of the newly-created child processes.
      for (int i = 0; i < automaton.Locations.Length; ++i) {
        // Second pass: every location process now exists, so destinations can be resolved.
        var location = automaton.Locations[i];
        // Convert the edges as behaviours separated by a Pelrifen alternative construct.
        var pelrifenEdges = Array.ConvertAll(location.Edges,
                                           edge => {
                                             // Each destination becomes a weighted branch: its
                                             // probability expression is the weight, followed by
                                             // its assignments and then a call to the target
                                             // location's process.
                                             var pelrifenDestinations = Array.ConvertAll(edge.Destinations,
                                                                               dest => new WeightedAlternative(dest.Probability.Expression,
                                                                                                              dest.Assignments,
                                                                                                              new ProcessCall(processLookup[dest.TargetNode], new Expression[] { }, dest.SourceLocation),
                                                                                                              dest.SourceLocation));
                                             // The edge label becomes the action, with the silent
                                             // label when the edge has none. The wrappers nest
                                             // from the inside out: the probabilistic choice, then
                                             // Rate, then Guard. For example, an edge with guard x
                                             // > 0 and rate 2 becomes Guard(x > 0, Rate(2,
                                             // ProbabilisticAlternative(...))).
                                             Construct pelrifenBehaviour = new ProbabilisticAlternative(new ActionCall(edge.Label is null ? PelrifenEdgeLabel.Silent : actionLookup[edge.Label],
                                                                                                                SyncRole.Sync,
                                                                                                                edge.SourceLocation),
                                                                                        pelrifenDestinations,
                                                                                        edge.SourceLocation);
                                             // Rate is optional: a null rate leaves the behaviour
                                             // unwrapped.
                                             if (!(edge.Rate is null))
                                               pelrifenBehaviour = new Rate(edge.Rate.Expression,
                                                                          pelrifenBehaviour,
                                                                          edge.Rate.SourceLocation);
                                             // The guard is dropped only when its expression
                                             // equals the literal true value. Any other
                                             // expression, even one that always evaluates to true,
                                             // is kept.
                                             if (!BooleanValue.True.Equals(edge.Guard.Expression))
                                               pelrifenBehaviour = new Guard(edge.Guard.Expression,
                                                                            pelrifenBehaviour,
                                                                            edge.Guard.SourceLocation);
                                             return pelrifenBehaviour;
                                           });
        Construct behaviour;
        // A location with no edges becomes a stop. A single edge is used directly, without an
        // Alternative around it.
        if (pelrifenEdges.Length == 0)
          behaviour = new StopProcess(location.SourceLocation);
        else if (pelrifenEdges.Length == 1)
          behaviour = pelrifenEdges[0];
        else
          behaviour = new Alternative(pelrifenEdges, location.SourceLocation);
        // Add time progress condition around the alternative, but only if it is not "true".
        if (!BooleanValue.True.Equals(location.TimeProgress.Expression))
          behaviour = new Invariant(location.TimeProgress.Expression,
                                    behaviour,
                                    location.TimeProgress.SourceLocation);
        // Add transient values, if present, by making them the state condition in a Pelrifen "with" construct.
        if (location.TransientValues.Length > 0) {
          // Each transient value Left := Right becomes the equation Left == Right, and
          // NormalForms.ImplodeCNF combines all of them into one condition. The With is applied
          // after the Invariant, so a location with both becomes With(condition,
          // Invariant(progress, edges)).
          var stateCondition = NormalForms.ImplodeCNF(Array.ConvertAll(location.TransientValues, tv => new Equal(tv.Left, tv.Right, tv.Location)), null);
          behaviour = new With(stateCondition, behaviour, stateCondition.Location);
        }
        // Index i matches the ChildProcesses array filled in the first pass.
        pelrifenProcess.ChildProcesses[i].Behaviour = behaviour;
      }
      // Designate the process for the initial location as process behaviour, including calling arguments representing the initial values.
      if (automaton.InitialLocations.Length == 0)
        throw new ErrorException(string.Empty, "Automata without an initial location cannot be represented in Pelrifen.", automaton.SourceLocation);
      // The error is reported at the second initial location, which is always present here because
      // the length is at least 2.
      if (automaton.InitialLocations.Length != 1)
        throw new ErrorException(string.Empty, "Automata with multiple initial locations cannot be represented in Pelrifen.", automaton.InitialLocations[1].SourceLocation);
      // The argument list is empty; initial values are carried by the process's initialValues
      // array, not passed to the location call.
      pelrifenProcess.Behaviour = new ProcessCall(processLookup[automaton.InitialLocations[0]], new Expression[] { }, automaton.SourceLocation);
      // Return complete converted process.
      return pelrifenProcess;
    }
  }
}
