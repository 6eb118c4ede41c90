/*
 * Runs explicit-state probabilistic model checking over one or more automata networks and merges
 * the per-model results into one data set. Analyze validates the options, copies them into a
 * single MAModelChecker.Parameters object, settles conflicts between scheduler export, state-space
 * export and the native library, and then calls ModelCheck for each model in order. ModelCheck
 * turns the model's properties into ReachabilityPropertyInfo records and gathers every expression
 * they need into one indexed array. It then compiles the network with those expressions and calls
 * ModelCheckGeneric through reflection, because the compiled state type is only known at run time.
 * The parameters object is shared by all models of a run, so changes one model's checks make to it
 * carry over to the later models.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.ModelChecking;
using Pelrifen.Serialization;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Analysis engine that plugs into the AnalysisEngine base with its own AnalysisParams options
    /// class.
    /// </summary>
    public sealed class ModelCheckingAnalysisEngine : AnalysisEngine<ModelCheckingAnalysisEngine.AnalysisParams>
    {
        /// <summary>
        /// Checks each model in order and returns the merged results, or null on a fatal
        /// configuration error or on cancellation. index and isLast give this call's place in a
        /// longer sequence of calls; they decide where scheduler and dtControl file headers open
        /// and close, and whether state-space export is allowed. Non-fatal conflicts are reported
        /// as warnings, and the matching option is switched off instead of aborting.
        /// </summary>
        protected override AnalysisDataSet Analyze(AnalysisParams analysisParameters, NSHAModel[] models,
            int index, bool isLast, bool useDtmcSemantics, bool isContinuousTimeMarkovModel, OperationState operationState, IErrorHandler errors)
        {
            // If the storage location is specified, it must exist
            if (analysisParameters.EnablePartitioning
                && analysisParameters.StorageLocation != null
                && !analysisParameters.StorageLocation.Exists)
            {
                // Only this check reports at the network's location; the later errors point at the
                // model's original document.
                errors.Add(new Error(string.Empty, "The specified folder for data storage on disk does not exist.", Severity.Error, models[0].AutomataNetwork.Location, this.Id));
                return null;
            }
            
            // Data for model checking
            var compilationParams = new CompilationParameters
            {
                GenerateUnsafeCode = analysisParameters.GenerateUnsafeCode,
                DefaultIntegerType
                    = analysisParameters.DefaultIntegerType == IntegerType.Int ? typeof(int) : typeof(short),
            };
            // ThreadCount 0 becomes Environment.ProcessorCount, so 0 on an eight-CPU machine
            // yields 8. ComputeScheduler and ExportStateSpace are on exactly when their file is
            // set. MakeTargetStatesTerminating is the negation of ExhaustiveStateSpace.
            var parameters = new MAModelChecker.Parameters
            {
                AnalysisTechnique = analysisParameters.AnalysisTechnique,
                BoundedTechnique = analysisParameters.RewardBoundedTechnique,
                TimeBoundedTechnique = analysisParameters.TimeBoundedTechnique,
                LongRunTechnique = analysisParameters.LongRunTechnique,
                SccAlgorithm = analysisParameters.SccAlgorithm,
                LPSolver = analysisParameters.LPSolver,
                StopAnalysisPhases = analysisParameters.StopAnalysisPhases,
                CollectDiagnostics = analysisParameters.CollectDiagnostics,
                ConvergenceEpsilon = analysisParameters.ConvergenceEpsilon,
                IsRelativeEpsilon = analysisParameters.IsRelativeEpsilon,
                MaximumIterationCount = analysisParameters.MaximumIterationCount,
                HalfWidth = analysisParameters.HalfWidth,
                IsRelativeWidth = analysisParameters.IsRelativeWidth,
                UnifPlusKappa = analysisParameters.UnifPlusKappa,
                EnableProb0Precomputation = analysisParameters.EnableProb0Precomputation,
                EnableProb1Precomputation = analysisParameters.EnableProb1Precomputation,
                Fpu = analysisParameters.Fpu,
                FpPrecision = analysisParameters.FpPrecision,
                FpRounding = analysisParameters.FpRounding,
                CollapseEndComponents = analysisParameters.CollapseEndComponents,
                UseTopologicalAlgorithm = analysisParameters.UseTopologicalAlgorithm,
                ReduceToEssentialStates = analysisParameters.ReduceToEssentialStates,
                MakeTargetStatesTerminating = !analysisParameters.ExhaustiveStateSpace,
                FixDeadlocks = analysisParameters.FixDeadlocks,
                UseDtmcSemantics = useDtmcSemantics,
                CompressStateChains = analysisParameters.CompressStateChains,
                IsContinuousTimeMarkovModel = isContinuousTimeMarkovModel,
                EnablePartitioning = analysisParameters.EnablePartitioning,
                PartitioningPropertyName = analysisParameters.PartitioningPropertyName,
                StorageLocation = analysisParameters.StorageLocation,
                StorageMode = analysisParameters.StorageMode,
                StorageCompressionMode = analysisParameters.StorageCompressionMode,
                ThreadCount = analysisParameters.ThreadCount == 0 ? Environment.ProcessorCount : analysisParameters.ThreadCount,
                ComputeScheduler = analysisParameters.SchedulerFile != null,
                SchedulerFile = analysisParameters.SchedulerFile,
                SchedulerInformation = analysisParameters.SchedulerInfo,
                DtControlMetadataFile = analysisParameters.DtControlMetadataFile,
                ExportStateSpace = analysisParameters.StateSpaceFile != null,
                StateSpaceFile = analysisParameters.StateSpaceFile,
                StateSpaceExportFormat = analysisParameters.StateSpaceExportFormat,
                StateSpaceExportCompact = analysisParameters.StateSpaceExportCompact,
                ReturnPartialResults = analysisParameters.ReturnPartialResults,
                SchedulerId = analysisParameters.SchedulerId,
                UseDistributedSchedulers = analysisParameters.UseDistributedSchedulers,
                UsePartiallyObservingSchedulers = analysisParameters.UsePartiallyObservingSchedulers,
            };
            
            // The interval iteration algorithms rely on special code in the native support library that must be enabled
            var nativeLibraryEnabled = false;
            // Set only in the native-support branch below and read only when a scheduler is
            // requested.
            var nativeLibraryUnsupported = false;
            var nativeLibraryInconsistent = false;
            // Only the two interval iteration techniques query native support; every other
            // technique must keep the default floating-point settings, as the else-if branch
            // enforces.
            if (parameters.AnalysisTechnique == MDPAnalysisTechnique.IntervalIteration
                || parameters.AnalysisTechnique == MDPAnalysisTechnique.SequentialIntervalIteration
            ) {
                // The second element of the tuple returned by GetSupport is not used.
                var (support, _) = Native.GetSupport();
                // Without basic native support, interval iteration still runs, but only with
                // default floating-point settings, and nativeLibraryEnabled stays false.
                if (!support.HasFlag(NativeSupport.Basic)) {
                    // Default Fpu, default rounding and Double precision together pass; changing
                    // any one of the three is a fatal error when basic support is missing.
                    if (parameters.Fpu != Fpu.Default || parameters.FpRounding != FpRounding.Default || parameters.FpPrecision != FpPrecision.Double) {
                        errors.Add(new Error(string.Empty, "Accelerated algorithms library unavailable: Non-default floating-point precision, instruction sets, and rounding behaviours are not supported.", Severity.Error, new DocumentLocation(models[0].OriginalDocument), this.Id));
                        return null;
                    }
                } else {
                    // Asking for AVX-512 on a CPU that does not report it is fatal, even if basic
                    // support is present.
                    if (!support.HasFlag(NativeSupport.AVX512) && parameters.Fpu == Fpu.AVX512) {
                        errors.Add(new Error(String.Empty, "This system's CPU does not support the required AVX-512 instruction sets.", Severity.Error, new DocumentLocation(models[0].OriginalDocument), this.Id));
                        return null;
                    }

                    // Both flags take a value only when basic native support is present, and they
                    // are read only when nativeLibraryEnabled is true.
                    nativeLibraryInconsistent = parameters.Fpu != Fpu.Default || parameters.FpRounding != FpRounding.Default || parameters.FpPrecision != FpPrecision.Double;
                    // Unsupported covers everything inconsistent covers, plus sequential interval
                    // iteration. For example, default floating-point settings with
                    // SequentialIntervalIteration give unsupported true and inconsistent false,
                    // which selects the "Sequential interval iteration is" wording below.
                    nativeLibraryUnsupported = parameters.Fpu != Fpu.Default || parameters.FpRounding != FpRounding.Default || parameters.FpPrecision != FpPrecision.Double || parameters.AnalysisTechnique == MDPAnalysisTechnique.SequentialIntervalIteration;
                    // Reached only when basic support is present and no AVX-512 error was raised.
                    nativeLibraryEnabled = true;
                }
            } else if (parameters.Fpu != Fpu.Default || parameters.FpRounding != FpRounding.Default || parameters.FpPrecision != FpPrecision.Double) {
                errors.Add(new Error(string.Empty, "Non-default floating-point precision, instruction sets, and rounding behaviours are only available with interval iteration and sequential interval iteration.", Severity.Error, new DocumentLocation(models[0].OriginalDocument), this.Id));
                return null;
            }
            
            // Fatal checks return null; the others are warnings that switch off or replace an
            // option. The native-library check runs even when end-component collapsing has just
            // switched ComputeScheduler off.
            if (parameters.ComputeScheduler)
            {
                // Reward-bounded state elimination is swapped for modified iteration, and the
                // scheduler is still computed.
                if (parameters.BoundedTechnique == RewardBoundedTechnique.StateElimination)
                {
                    errors.Add(new Error(string.Empty, "State elimination for reward-bounded properties is not compatible with computing optimal schedulers, using modified value iteration instead.", Severity.Warning, new DocumentLocation(models[0].OriginalDocument), this.Id));
                    parameters.BoundedTechnique = RewardBoundedTechnique.ModifiedIteration;
                }
                
                // An existing scheduler file is never overwritten; the whole analysis stops
                // instead.
                if (parameters.SchedulerFile.Exists)
                {
                    errors.Add(new Error(string.Empty, "Scheduler file \"" + parameters.SchedulerFile.FullName + "\" already exists.", Severity.Error, new DocumentLocation(models[0].OriginalDocument), this.Id));
                    return null;
                }
                
                // The dtControl file is only checked when one is set, since it is optional next to
                // the scheduler file.
                if (parameters.DtControlMetadataFile != null && parameters.DtControlMetadataFile.Exists)
                {
                    errors.Add(new Error(string.Empty, "dtControl metadata file \"" + parameters.DtControlMetadataFile.FullName + "\" already exists.", Severity.Error, new DocumentLocation(models[0].OriginalDocument), this.Id));
                    return null;
                }
                
                // Clearing SchedulerFile as well as ComputeScheduler keeps the two consistent for
                // later code that reads either of them.
                if (parameters.CollapseEndComponents)
                {
                    errors.Add(new Error(string.Empty, "Collapsing of maximal end components is not compatible with computing optimal schedulers. No schedulers will be computed.", Severity.Warning, new DocumentLocation(models[0].OriginalDocument), this.Id));
                    parameters.ComputeScheduler = false;
                    parameters.SchedulerFile = null;
                }
                
                // When native acceleration is enabled and supported, only a warning is issued here
                // and the parameters stay as they are.
                if (nativeLibraryEnabled) {
                    if (nativeLibraryUnsupported) {
                        // The wording depends on which condition made the native path unsupported:
                        // floating-point settings take priority over sequential interval
                        // iteration.
                        errors.Add(new Error(string.Empty, (nativeLibraryInconsistent ? "Non-default floating-point precision, instruction sets, and rounding behaviours are" : "Sequential interval iteration is") + " not compatible with computing optimal schedulers. No schedulers will be computed.", Severity.Warning, new DocumentLocation(models[0].OriginalDocument), this.Id));
                        parameters.ComputeScheduler = false;
                        parameters.SchedulerFile = null;
                    } else {
                        errors.Add(new Error(string.Empty, "The accelerated algorithms library is not compatible with computing optimal schedulers yet. Using a non-accelerated implementation.", Severity.Warning, new DocumentLocation(models[0].OriginalDocument), this.Id));
                    }
                }
            }
            
            // State-space export must not overwrite an existing file, and it only applies to the
            // first and sole model of a run.
            if (parameters.ExportStateSpace)
            {
                if (parameters.StateSpaceFile.Exists)
                {
                    // The file name comes from analysisParameters, which holds the same FileInfo
                    // copied into parameters above.
                    errors.Add(new Error(string.Empty, "State space file \"" + analysisParameters.StateSpaceFile.FullName + "\" already exists.", Severity.Error, new DocumentLocation(models[0].OriginalDocument), this.Id));
                    return null;
                }
                
                // With index 0 and a single model, export proceeds. With index 1, or two models at
                // index 0, export is switched off with a warning, so at most one state space is
                // ever written.
                if (index != 0 || models.Length != 1)
                {
                    errors.Add(new Error(string.Empty, "Exporting the state space to file is not compatible with performing multiple experiments. No state spaces will be exported.", Severity.Warning, new DocumentLocation(models[0].OriginalDocument), this.Id));
                    parameters.ExportStateSpace = false;
                    parameters.StateSpaceFile = null;
                }
            }
            
            // Check properties
            var opStates = operationState.Bind(models.Length);
            // Holds one result per model checked successfully, in model order.
            var modularAnalysisData = new List<AnalysisDataSet>();
            for (var m = 0; m < models.Length; m++) {
                // Cancellation drops any results already collected for earlier models.
                if (operationState.CancellationToken.IsCancellationRequested) return null;
                
                if (parameters.ComputeScheduler)
                {
                    // Experiment tags are formatted with the invariant culture and joined with
                    // commas, so files do not depend on the machine's locale.
                    var experiments = models[m].Tags.OfType<IExperiment>().Select<IExperiment, string>(experiment => experiment.ToString(CultureInfo.InvariantCulture)).Implode(",");
                    // The header is the first one when this is call 0 and model 0, and the last
                    // one when isLast holds and m is the final model. A write failure switches
                    // scheduler computation off for this model and, since parameters is shared,
                    // for all later ones.
                    if (!Strategy.WriteExperimentHeader(parameters.SchedulerFile, experiments, index == 0 && m == 0, isLast && m == models.Length - 1))
                    {
                        errors.Add(new Error(string.Empty, "Error writing to scheduler file.", Severity.Error, new DocumentLocation(models[m].OriginalDocument), this.Id));
                        parameters.ComputeScheduler = false;
                    }

                    // A dtControl write failure only drops the metadata file; the scheduler file
                    // keeps being written.
                    if (parameters.DtControlMetadataFile != null && !Strategy.WriteDtControlExperimentHeader(parameters.DtControlMetadataFile, experiments, index == 0 && m == 0, isLast && m == models.Length - 1)) {
                        errors.Add(new Error(string.Empty, "Error writing to dtControl metadata file.", Severity.Error, new DocumentLocation(models[m].OriginalDocument), this.Id));
                        parameters.DtControlMetadataFile = null;
                    }
                }
                
                // The same parameters object goes to every model, so the changes ModelCheck makes
                // to it carry over to later iterations.
                var discreteAnalysisData = ModelCheck(models[m], compilationParams, parameters, opStates[m], errors);
                // A failed model ends the loop, but the results of earlier models are still merged
                // and returned.
                if (discreteAnalysisData == null) break;
                modularAnalysisData.Add(discreteAnalysisData);
                
                // The footer is written only while scheduler computation and the dtControl file
                // are both still active. It uses the same first and last flags as the header, so
                // each header has a matching footer.
                if (parameters.ComputeScheduler && parameters.DtControlMetadataFile != null && !Strategy.WriteDtControlExperimentFooter(parameters.DtControlMetadataFile, index == 0 && m == 0, isLast && m == models.Length - 1)) {
                    errors.Add(new Error(string.Empty, "Error writing to dtControl metadata file.", Severity.Error, new DocumentLocation(models[m].OriginalDocument), this.Id));
                    parameters.DtControlMetadataFile = null;
                }
            }

            // The merged data set is named after the first model's original document.
            return modularAnalysisData.Merge(models[0].OriginalDocument.Name);
        }
        
        /// <summary>
        /// Checks one model. It prepares the properties and their expressions, compiles the
        /// network, and hands off to ModelCheckGeneric; it returns null on any error or
        /// cancellation. parametersObj must be an MAModelChecker.Parameters and is changed in
        /// place.
        /// </summary>
        private AnalysisDataSet ModelCheck(NSHAModel model, CompilationParameters compilationParams, object parametersObj,
            OperationState operationState, IErrorHandler errors)
        {
            // Three child states follow, used in order for property preprocessing, compilation and
            // the actual check.
            var opStates = operationState.Bind(0.1f, 0.4f, 99.5f);
            var experiments = model.Tags.OfType<IExperiment>().Select<IExperiment, string>(experiment => experiment.ToString(CultureInfo.InvariantCulture)).Implode(",");
            // For experiments "N=3" this gives " for N=3"; with no experiment tags it is empty, so
            // status texts read naturally in both cases.
            var reference = string.IsNullOrEmpty(experiments) ? string.Empty : " for " + experiments;
            var location = new DocumentLocation(model.OriginalDocument);
            var parameters = (MAModelChecker.Parameters) parametersObj;
            
            // Expressions to evaluate using the model checker
            opStates[0].Status = "Preprocessing properties" + reference + "...";
            // The refined model type decides below which reward kinds and time bounds are accepted
            // and how MaxMin is set.
            var modelType = model.AutomataNetwork.RefineModelTypeAndFeatures().ModelType;
            
            // Stays empty unless a lightweight scheduler identifier is given, so compilation then
            // uses no projections.
            StateProjection[] projections = Array.Empty<StateProjection>();
            // Distributed schedulers take precedence when both scheduler kinds are enabled, since
            // the partially-observing branch is an else-if.
            if (parameters.SchedulerId != null) {
                if (parameters.UseDistributedSchedulers) {
                    // Compute projections in canonical order
                    var stateProjections = StateProjections.Create(model.AutomataNetwork, false, false);
                    projections = stateProjections.AutomataProjections.Select((automata, p) => new StateProjection(automata.Contains, stateProjections.VariableProjections[p].Contains)).ToArray();
                    // Projection 0 is left out of the component list, which holds 1 to n-1; with
                    // four projections it becomes [1, 2, 3].
                    parameters.SchedulerComponentProjections = new int[projections.Length - 1];
                    for (var i = 0; i < projections.Length - 1; i++) parameters.SchedulerComponentProjections[i] = i + 1;
                    
                    // Check projections's observability
                    var vars = model.AutomataNetwork.GlobalVariables.Concat(model.AutomataNetwork.AutomataComposition.Automata.SelectMany(a => a.Automaton.Variables));
                    // Automaton i is matched with projection i + 1, in line with the component
                    // indices built above.
                    for (var i = 0; i < model.AutomataNetwork.AutomataComposition.Automata.Length; i++) {
                        var sha = model.AutomataNetwork.AutomataComposition.Automata[i].Automaton;
                        // An automaton's own location counts as observable only when its
                        // projection contains that automaton; it is listed as "name.location".
                        var observables = vars.Where(v => projections[i + 1].ContainsVariable(v)).Select(v => v.Name).Concat(projections[i + 1].ContainsAutomaton(sha) ? new[] { sha.Name + ".location" } : Enumerable.Empty<string>()).ToArray();
                        // The leading space is added only when there is a name to list, so an
                        // empty list gives "sees no variables." and one name gives "sees variable"
                        // in the singular.
                        var observablesEnumeration = (observables.Length == 0 ? string.Empty : " ") + observables.Implode(", ", string.Empty, "\"", "\"", string.Empty);
                        errors.Add(new Error(string.Empty, $"Distributed scheduler for component \"{sha.Name}\" sees {(observables.Length == 0 ? "no " : string.Empty)}variable{(observables.Length == 1 ? string.Empty : "s")}{observablesEnumeration}.", Severity.Remark, sha.SourceLocation, this.Id));
                    }
                } else if (parameters.UsePartiallyObservingSchedulers) {
                    // Compute projections such that only observable variables are projected, i.e. everything else is considered hidden
                    projections = new StateProjection[] { new StateProjection(sha => false, sym => sym.IsObservable) };
                    // Index 0 is the single projection created just above.
                    parameters.ObservableProjection = 0;
                }
            }
            
            // Distinct supported properties to check, in the order they appear in the model.
            var properties = new List<ReachabilityPropertyInfo>();
            // Normalises an unused or empty partitioning name to null, so later checks need only
            // test for null.
            if (!parameters.EnablePartitioning || string.IsNullOrEmpty(parameters.PartitioningPropertyName)) parameters.PartitioningPropertyName = null;
            Expression partitioningExpression = null;
            // Maps each distinct expression to its position in the compiled expression array;
            // indices are handed out in first-seen order starting at 0.
            var dictionary = new Dictionary<Expression, int>();
            var apset = new HashSet<int>();
            // Remembers name and location pairs already warned about, so an unsupported property
            // is reported once.
            var properties_errors_reported = new HashSet<Pair<string, ILocation>>();
            
            foreach (var prop in model.Properties)
            {
                // Every item in model.Properties is cast to Property, and the cast throws if one
                // is not.
                var property = (Property) prop;
                // The partitioning property is only used to group states into partitions and is
                // never checked itself.
                if (property.Name == parameters.PartitioningPropertyName)
                {
                    var expression = property.Expression;
                    // For a filtered property, only the filter's value expression is used.
                    if (expression is PropertyFilter propertyFilter) {
                        expression = propertyFilter.Values;
                    }
                    // Any expression class flag outside the four allowed ones rejects the
                    // expression. An expression with only ContainsVariable passes, and one that
                    // also carries any other flag fails.
                    if ((expression.ExpressionClass & ~(ExpressionClasses.ContainsVariable | ExpressionClasses.ContainsClockVariable | ExpressionClasses.ContainsFunctionCall | ExpressionClasses.ContainsUserDefinedFunctionCall)) != 0) {
                        errors.Add(new Error(string.Empty, "The property that determines the partitions must be a state property.", Severity.Error, expression.Location, this.Id));
                        return null;
                    }
                    partitioningExpression = expression;
                    continue;
                }
                
                // Check if the property is supported
                var info = MAModelChecker.IsCompatible(property);
                if (info == null)
                {
                    // Pair.Create keys on both name and location, so two different properties with
                    // the same name each get their own warning.
                    if (properties_errors_reported.Add(Pair.Create(property.Name, property.Location)))
                    {
                        errors.Add(new Error(string.Empty, "Skipping unsupported property \"" + property.Name + "\".", Severity.Warning, property.Location, this.Id));
                    }
                    continue;
                }
                
                // Check the model type
                switch (modelType) {
                    case ModelType.MA:
                    case ModelType.CTMC:
                        break;
                    default:
                        if (info.RewardIsRateReward) {
                            errors.Add(new Error(string.Empty, "Rate rewards are only supported for CTMC and MA, skipping property \"" + property.Name + "\".", Severity.Warning, property.Location, this.Id));
                            continue;
                        }
                        break;
                }
                
                // Check the time bound
                if (info.TimeBoundValueExpression != null && modelType != ModelType.CTMC && modelType != ModelType.MA) {
                    if (info.TimeBoundValueExpression is NumericValue nv && nv.Value >= 0) {
                        errors.Add(new Error(string.Empty, "Ignoring time bound in property \"" + property.Name + "\" because the model is untimed.", Severity.Remark, property.Location, this.Id));
                        info.TimeBoundValueExpression = null;
                    } else {
                        errors.Add(new Error(string.Empty, "Skipping property \"" + property.Name + "\" because the model is untimed and the value of the time bound cannot be determined statically.", Severity.Warning, property.Location, this.Id));
                        continue;
                    }
                }
                
                // Avoid duplicate properties
                if (properties.Contains(info)) continue;
                
                // State property atomic propositions and transition filters are detected using evaluations on the state space
                if (info.StateProperty != null) {
                    // The same expression gets one index. For example, state property A gets 0, a
                    // different avoid property B gets 1, and a later property whose state property
                    // is A reuses 0.
                    if (!dictionary.ContainsKey(info.StateProperty)) dictionary.Add(info.StateProperty, dictionary.Count);
                    info.StatePropertyIndex = dictionary[info.StateProperty];
                    apset.Add(info.StatePropertyIndex);
                }
                if (info.AvoidProperty != null) {
                    if (!dictionary.ContainsKey(info.AvoidProperty)) dictionary.Add(info.AvoidProperty, dictionary.Count);
                    info.AvoidPropertyIndex = dictionary[info.AvoidProperty];
                    apset.Add(info.AvoidPropertyIndex);
                }
                // Only properties that passed every check above are added, and each one already
                // has its state and avoid indices set.
                properties.Add(info);

                // The model's type determines whether the task is minimisation or maximisation
                switch (modelType) {
                    // Only DTMC and CTMC, which have no nondeterminism, set the direction: maximise
                    // for reward properties, minimise otherwise. Other model types leave MaxMin as
                    // returned by IsCompatible.
                    case ModelType.DTMC:
                    case ModelType.CTMC:
                        // With no nondeterminism, reward properties are set to Maximum and all
                        // others to Minimum.
                        info.MaxMin = info.RewardExpression != null ? NondeterminismResolution.Maximum : NondeterminismResolution.Minimum;
                        break;
                }
            }
            
            // Reward expressions and branch reward bounds are detected using evaluations on the state space, too
            var rewardset = new HashSet<int>();
            // Indices of expressions evaluated as rate rewards, only ever filled for MA and CTMC
            // models.
            var rateset = new HashSet<int>();
            foreach (var info in properties)
            {
                if (info.RewardExpression != null) {
                    if (!dictionary.ContainsKey(info.RewardExpression)) dictionary.Add(info.RewardExpression, dictionary.Count);
                    (info.RewardIsRateReward ? rateset : rewardset).Add(info.RewardExpressionIndex = dictionary[info.RewardExpression]);
                }
                if (info.BranchRewardBoundRewardExpression != null) {
                    if (!dictionary.ContainsKey(info.BranchRewardBoundRewardExpression)) dictionary.Add(info.BranchRewardBoundRewardExpression, dictionary.Count);
                    // Branch reward bounds share the dictionary, so an expression that is both a
                    // reward and a bound is evaluated once.
                    rewardset.Add(info.BranchRewardBoundRewardExpressionIndex = dictionary[info.BranchRewardBoundRewardExpression]);
                }
            }

            // The missing partitioning property can only be detected after every property has been
            // scanned.
            if (parameters.EnablePartitioning && parameters.PartitioningPropertyName != null && partitioningExpression == null) {
                errors.Add(new Error(string.Empty, "A property named \"" + parameters.PartitioningPropertyName + "\" to determine the partitions could not be found.", Severity.Error, location, this.Id));
                return null;
            }
            // -1 tells the checker that no partitioning expression is used.
            int partitioningExpressionIndex = -1;
            if (partitioningExpression != null) {
                if (!dictionary.ContainsKey(partitioningExpression)) dictionary.Add(partitioningExpression, dictionary.Count);
                partitioningExpressionIndex = dictionary[partitioningExpression];
            }

            // Prepare expressions to evaluate using the model checker and its expression information
            var expressions = dictionary.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key).ToArray();
            // The index arrays tell the checker which entries of the expressions array are
            // propositions, branch rewards and rate rewards.
            var expressionsInfo = new MAModelChecker.ExpressionsInfo
            {
                AtomicPropositionExpressions = apset.ToArray(),
                BranchRewardExpressions = rewardset.ToArray(),
                RateRewardExpressions = rateset.ToArray(),
                PartitioningExpressionIndex = partitioningExpressionIndex,
            };
            // HashSet gives no order, so the index arrays are sorted to make them ascending.
            Array.Sort(expressionsInfo.AtomicPropositionExpressions);
            Array.Sort(expressionsInfo.BranchRewardExpressions);
            Array.Sort(expressionsInfo.RateRewardExpressions);
            // Preprocessing is marked complete before compilation begins.
            opStates[0].Progress = 1.0f;
            opStates[0].MarkCompleted();
            
            // Do we have any properties to compute values for?
            if (properties.Count == 0 && parameters.MakeTargetStatesTerminating)
            {
                errors.Add(new Error(string.Empty, "No properties to check.", Severity.Error, location, this.Id));
                return null;
            }
            
            // Compile the model
            var config = new ExplorationConfiguration(ExplorationSamplingType.None, ExplorationTimeType.Stochastic, compilationParams.DefaultIntegerType, !compilationParams.GenerateUnsafeCode, false);
            try {
                // The expressions are compiled in index order so the checker can refer to them by
                // the indices stored in the property infos.
                var compiledNetwork = NetworkCompilerHelper.Compile(model.AutomataNetwork, config, expressions, Array.Empty<Expression>(), null, projections, opStates[1], reference);
                
                // Invoke the generic model checking algorithm with the state type of the compiled network
                var call = new NetworkGenericMethod(typeof(ModelCheckingAnalysisEngine).GetMethod("ModelCheckGeneric", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic), null, new object[] { expressionsInfo, experiments, properties.ToArray(), parametersObj, location, opStates[2], errors.GetComponentErrorHandler(this.Id) });
                // Binds T to the compiled state type, which is only known at run time.
                call.InstantiateGenericParameters(compiledNetwork.StateType);
                // The instantiated network becomes the first argument to ModelCheckGeneric.
                return (AnalysisDataSet) call.Invoke(compiledNetwork.Instantiate(true));
            } catch (ErrorException ex) {
                // Compilation or checking errors are turned into a single error for this engine,
                // and the model yields no result.
                errors.Add(ex.ToError(this.Id));
                return null;
            } catch (OperationCanceledException) {
                // Cancellation is left for the caller to detect through the operation state.
                return null; // Canceled by the current application worker, use the cancellation mechanism to check
            }
        }
        
        /// <summary>
        /// Called through reflection with the compiled network's state type: evaluates the bounds
        /// and comparison values of the properties, then runs the model checker on the network.
        /// </summary>
        private static AnalysisDataSet ModelCheckGeneric<T>(Network<T> network, MAModelChecker.ExpressionsInfo expressionsInfo, string experiments,
            ReachabilityPropertyInfo[] properties, object parametersObj, ILocation location, OperationState operationState, ComponentErrorHandler ceh)
            where T : struct, IState<T>
        {
            // Properties whose bound and comparison values all evaluate; any other property is
            // skipped.
            var checkable = new List<ReachabilityPropertyInfo>();
            foreach (var info in properties)
            {
                try
                {
                    // Each bound is evaluated from its expression and cast to the type the checker
                    // uses: long for steps, double for time, int for branch rewards.
                    if (info.StepBoundValueExpression != null)
                        info.StepBoundValue = (long)MAModelChecker.EvaluateBound(info.StepBoundValueExpression, true);
                    // -1 means "no step bound", so "[S<0]", answered as "[S<=-1]", is kept as -2.
                    if (info.StepBoundValueExpression != null && info.StepBoundValue == -1)
                        info.StepBoundValue = -2;
                    if (info.TimeBoundValueExpression != null)
                        info.TimeBoundValue = (double)MAModelChecker.EvaluateBound(info.TimeBoundValueExpression);
                    if (info.BranchRewardBoundValueExpression != null)
                        info.BranchRewardBoundValue = (int)MAModelChecker.EvaluateBound(info.BranchRewardBoundValueExpression, true);
                    if (info.ComparisonValueExpression != null)
                        info.ComparisonValue = (double)MAModelChecker.EvaluateBound(info.ComparisonValueExpression);
                    // Added only after every bound of the property has evaluated.
                    checkable.Add(info);
                }
                catch (ErrorException ex)
                {
                    // A failed evaluation skips only this property, and the warning falls back to
                    // the property's location when the exception has none.
                    ceh(string.Empty, ex.Message + " Skipping property \"" + info.Property.Name + "\".", Severity.Warning, ex.Location ?? info.Property.Location);
                }
            }
            // If every property failed evaluation, the operation state is still completed so
            // progress reporting ends.
            if (checkable.Count == 0)
            {
                ceh(string.Empty, "No properties to check.", Severity.Error, location);
                operationState.MarkCompleted();
                return null;
            }
            // The checker gets only the properties whose bounds evaluated.
            var checker = new MAModelChecker<T>(network, expressionsInfo, checkable.ToArray(), (MAModelChecker.Parameters)parametersObj, location);
            return checker.ModelCheck(experiments, operationState, ceh);
        }

        /// <summary>
        /// User-visible options for this engine. The DefaultValue attributes and the property
        /// initialisers carry the same values and must be kept in step. IsValid checks ranges and
        /// dependencies between options before any analysis runs.
        /// </summary>
        public class AnalysisParams : AnalysisParameters
        {
            [Browsable(true), Category("Configuration"), DisplayName("Stop after"), Description("Stop after this analysis phase. Useful for benchmarking specific analysis phases.")]
            [DefaultValue(StopAnalysisPhases.None)]
            public StopAnalysisPhases StopAnalysisPhases { get; set; } = StopAnalysisPhases.None;

            /// <summary>
            /// 0 is replaced by Environment.ProcessorCount in Analyze; negative values are rejected
            /// by IsValid.
            /// </summary>
            [Browsable(true), Category(""), DisplayName("Thread count"), Description("The maximum number of threads to use, or 0 to use one thread per logical CPU (default).")]
            [DefaultValue(0)]
            public int ThreadCount { get; set; } = 0;

            /// <summary>
            /// Only IntervalIteration and SequentialIntervalIteration allow non-default Fpu,
            /// precision or rounding; any other technique with such settings makes Analyze stop.
            /// </summary>
            [Browsable(true), Category("Algorithms"), DisplayName("Algorithm"), Description("The numeric analysis algorithm to use.")]
            [DefaultValue(MDPAnalysisTechnique.ValueIteration)]
            public MDPAnalysisTechnique AnalysisTechnique { get; set; } = MDPAnalysisTechnique.ValueIteration;

            [Browsable(true), Category("Algorithms"), DisplayName("Reward-bounded algorithm"), Description("The analysis algorithm to use for reward-bounded properties in MDP and PTA.")]
            [DefaultValue(RewardBoundedTechnique.ModifiedIteration)]
            public RewardBoundedTechnique RewardBoundedTechnique { get; set; } = RewardBoundedTechnique.ModifiedIteration;

            [Browsable(true), Category("Algorithms"), DisplayName("Time-bounded algorithm"), Description("The analysis algorithm to use for time-bounded properties in MA.")]
            [DefaultValue(TimeBoundedTechnique.UnifPlus)]
            public TimeBoundedTechnique TimeBoundedTechnique { get; set; } = TimeBoundedTechnique.UnifPlus;

            [Browsable(true), Category("Algorithms"), DisplayName("Long-run average algorithm"), Description("The analysis algorithm to use for long-run average reward properties in MA.")]
            [DefaultValue(LongRunTechnique.ValueIteration)]
            public LongRunTechnique LongRunTechnique { get; set; } = LongRunTechnique.ValueIteration;

            [Browsable(true), Category("Algorithms"), DisplayName("Strongly connected components algorithm"), Description("The algorithm to use to find strongly connected components.")]
            [DefaultValue(SccAlgorithm.Tarjan)]
            public SccAlgorithm SccAlgorithm { get; set; } = SccAlgorithm.Tarjan;

            [Browsable(true), Category("Algorithms"), DisplayName("Linear programming solver"), Description("The solver to use when the numeric analysis algorithm is linear programming.")]
            [DefaultValue(LinearProgramming.Solver.Glop)]
            public LinearProgramming.Solver LPSolver { get; set; } = LinearProgramming.Solver.Glop;
            
            [Browsable(true), Category("Algorithms"), DisplayName("Topological"), Description("Use a topological variant of the chosen numeric analysis algorithm, if available.")]
            [DefaultValue(false)]
            public bool UseTopologicalAlgorithm { get; set; } = false;

            [Browsable(true), Category("Algorithms"), DisplayName("Convergence epsilon"), Description("The threshold to use for detecting convergence in value iteration. Default: 1e-6.")]
            [DefaultValue(1e-6)]
            public double ConvergenceEpsilon { get; set; } = 1e-6;

            [Browsable(true), Category("Algorithms"), DisplayName("Use relative epsilon"), Description("Use the relative error to detect convergence in value iteration instead of the absolute error.")]
            [DefaultValue(true)]
            public bool IsRelativeEpsilon { get; set; } = true;

            [Browsable(true), Category("Algorithms"), DisplayName("Use relative width"), Description("Interpret the half-width parameter as a relative width w.r.t. the centre of the interval instead of as an absolute width.")]
            [DefaultValue(false)]
            public bool IsRelativeWidth { get; set; } = false;

            /// <summary>
            /// 0 is passed through unchanged as MaximumIterationCount; negative values are rejected
            /// by IsValid.
            /// </summary>
            [Browsable(true), Category("Algorithms"), DisplayName("Max. iterations"), Description("The maximum number of iterations for value or interval iteration, or 0 for no upper bound (default).")]
            [DefaultValue(0)]
            public int MaximumIterationCount { get; set; } = 0;

            /// <summary>
            /// Must be positive. With IsRelativeWidth it cannot be used together with the
            /// switch-step time-bounded algorithm.
            /// </summary>
            [Browsable(true), Category("Algorithms"), DisplayName("Width"), Description("The maximum half-width of the bounds intervals computed by sound numeric methods. Default: 1e-3.")]
            [DefaultValue(1e-3)]
            public double HalfWidth { get; set; } = 1e-3;
            
            /// <summary>
            /// IsValid requires a value strictly between 0 and 1, so the default 0.1 passes while 0
            /// or 1 fail.
            /// </summary>
            [Browsable(true), Category("Algorithms"), DisplayName("Truncation error ratio"), Description("The truncation error ratio parameter for Unif+. Default: 0.1.")]
            [DefaultValue(0.1)]
            public double UnifPlusKappa { get; set; } = 0.1;

            [Browsable(true), Category("Algorithms"), DisplayName("P0 precomputation"), Description("Enable precomputation of probability 0 states.")]
            [DefaultValue(false)]
            public bool EnableProb0Precomputation { get; set; } = false;

            [Browsable(true), Category("Algorithms"), DisplayName("P1 precomputation"), Description("Enable precomputation of probability 1 states.")]
            [DefaultValue(false)]
            public bool EnableProb1Precomputation { get; set; } = false;

            [Browsable(true), Category("Algorithms"), DisplayName("Floating-point instructions"), Description("The instruction set to use for floating-point calculations.")]
            [DefaultValue(Fpu.Default)]
            public Fpu Fpu { get; set; } = Fpu.Default;

            [Browsable(true), Category("Algorithms"), DisplayName("Floating-point precision"), Description("The precision to use for floating-point numbers. Default: Double.")]
            [DefaultValue(FpPrecision.Double)]
            public FpPrecision FpPrecision { get; set; } = FpPrecision.Double;

            [Browsable(true), Category("Algorithms"), DisplayName("Floating-point rounding"), Description("The rounding behaviour to use for floating-point calculations.")]
            [DefaultValue(FpRounding.Default)]
            public FpRounding FpRounding { get; set; } = FpRounding.Default;

            /// <summary>
            /// Setting this turns off scheduler computation in Analyze, with a warning.
            /// </summary>
            [Browsable(true), Category("State space"), DisplayName("Collapse end components"), Description("Find and collapse all maximal end components.")]
            [DefaultValue(false)]
            public bool CollapseEndComponents { get; set; } = false;

            [Browsable(true), Category("State space"), DisplayName("Essential states reduction"), Description("Reduce to essential states.")]
            [DefaultValue(false)]
            public bool ReduceToEssentialStates { get; set; } = false;

            /// <summary>
            /// Analyze passes the negation of this option as MakeTargetStatesTerminating. It also
            /// decides whether having no properties is an error.
            /// </summary>
            [Browsable(true), Category("State space"), DisplayName("Exhaustive"), Description("Perform an exhaustive exploration of the state space, including irrelevant states such as those only reachable via goal states.")]
            [DefaultValue(false)]
            public bool ExhaustiveStateSpace { get; set; } = false;

            [Browsable(true), Category("State space"), DisplayName("Compress state chains"), Description("Compress linear chains of states.")]
            [DefaultValue(false)]
            public bool CompressStateChains { get; set; } = false;

            /// <summary>
            /// When set, ModelCheck builds state projections for distributed or partially-observing
            /// schedulers; when null, compilation uses no projections.
            /// </summary>
            [Browsable(true), Category("State space"), DisplayName("Lightweight scheduler"), Description("Use the lightweight scheduler with this identifier to resolve nondeterminism during state space exploration.")]
            [DefaultValue(null)]
            public int? SchedulerId { get; set; } = null;

            /// <summary>
            /// Requires SchedulerId, as IsValid checks; if both scheduler kinds are on, this one is
            /// used.
            /// </summary>
            [Browsable(true), Category("State space"), DisplayName("Use distributed schedulers"), Description("Use a distributed scheduler to resolve nondeterminism during state space exploration.")]
            [DefaultValue(false)]
            public bool UseDistributedSchedulers { get; set; } = false;

            [Browsable(true), Category("State space"), DisplayName("Use partially-observing schedulers"), Description("Use a partially-observing scheduler to resolve nondeterminism during state space exploration.")]
            [DefaultValue(false)]
            public bool UsePartiallyObservingSchedulers { get; set; } = false;

            /// <summary>
            /// Also turns on the check that StorageLocation exists and allows
            /// PartitioningPropertyName to be used.
            /// </summary>
            [Browsable(true), Category("Disk-based analysis"), DisplayName("Enable partitioned analysis"), Description("Perform partitioned state space exploration and analysis.")]
            [DefaultValue(false)]
            public bool EnablePartitioning { get; set; } = false;

            /// <summary>
            /// Ignored unless partitioning is enabled. The named property must be a state property,
            /// and it is left out of the checked properties.
            /// </summary>
            [Browsable(true), Category("Disk-based analysis"), DisplayName("Partitioning property"), Description("The name of a state property. Each value of this property determines a partition in the partitioned analysis. If not specified, the partitions are determined automatically.")]
            [DefaultValue(null)]
            public string PartitioningPropertyName { get; set; } = null;

            /// <summary>
            /// When set together with EnablePartitioning, the folder must already exist or Analyze
            /// stops.
            /// </summary>
            [Browsable(true), Category("Disk-based analysis"), DisplayName("Storage location"), Description("Specifies the folder to use for storing data on disk. If not specified, the system's temporary files folder is used.")]
            [DefaultValue(null)]
            public DirectoryInfo StorageLocation { get; set; } = null;

            [Browsable(true), Category("Disk-based analysis"), DisplayName("Storage mode"), Description("Determines which parts of the state space are stored on disk during exploration and analysis. Default: Hybrid.")]
            [DefaultValue(StorageMode.Hybrid)]
            public StorageMode StorageMode { get; set; } = StorageMode.Hybrid;

            [Browsable(true), Category("Disk-based analysis"), DisplayName("Storage compression"), Description("The type of compression to use for data on disk where possible. Default: LZ4.")]
            [DefaultValue(CompressionMode.LZ4)]
            public CompressionMode StorageCompressionMode { get; set; } = CompressionMode.LZ4;
            
            /// <summary>
            /// A non-null value turns on scheduler computation; the file must not exist yet.
            /// </summary>
            [Browsable(true), Category("Output"), DisplayName("Scheduler file"), Description("Specifies the file to write the optimal schedulers computed during model checking to. Increases memory usage.")]
            [DefaultValue(null)]
            public FileInfo SchedulerFile { get; set; } = null;

            [Browsable(true), Category("Output"), DisplayName("Scheduler information"), Description("Specifies the level of information about the optimal scheduler's decisions to write to file.")]
            [DefaultValue(SchedulerInformation.Labels)]
            public SchedulerInformation SchedulerInfo { get; set; } = SchedulerInformation.Labels;
            
            /// <summary>
            /// Only written while a scheduler file is being produced; it must not exist yet either.
            /// </summary>
            [Browsable(true), Category("Output"), DisplayName("dtControl metadata file"), Description("When writing optimal schedulers to file, specifies the file to write additional metadata about the state variables in dtControl .json format to.")]
            [DefaultValue(null)]
            public FileInfo DtControlMetadataFile { get; set; } = null;

            /// <summary>
            /// A non-null value turns on export; the file must not exist, and export only happens
            /// for a single model at index 0.
            /// </summary>
            [Browsable(true), Category("Output"), DisplayName("State space file"), Description("Specifies the file to write the explored state space to. Increases memory usage.")]
            [DefaultValue(null)]
            public FileInfo StateSpaceFile { get; set; } = null;

            [Browsable(true), Category("Output"), DisplayName("State space export format"), Description("Specifies the output format for the explored state space. Default: Text.")]
            [DefaultValue(ExportFormat.Text)]
            public ExportFormat StateSpaceExportFormat { get; set; } = ExportFormat.Text;
            
            [Browsable(true), Category("Output"), DisplayName("Compact exported state space"), Description("Omit probabilistic branching nodes and expand probabilistic transitions into individual edges for every branch in the exported state space.")]
            [DefaultValue(false)]
            public bool StateSpaceExportCompact { get; set; } = false;

            /// <summary>
            /// Runs the base validation first, then checks every rule below without stopping at the
            /// first failure, so all problems are reported at once. It returns true only if the
            /// base check and every rule here pass. ConvergenceEpsilon 0 passes the test below,
            /// while HalfWidth 0 does not.
            /// </summary>
            public override bool IsValid(LocationErrorHandler leh) {
                var ok1 = base.IsValid(leh);

                var ok2 = true;
                
                if (this.ThreadCount < 0) {
                    leh.Invoke(string.Empty, "The maximum number of threads must be non-negative.", Severity.Error);
                    ok2 = false;
                }

                if (this.ConvergenceEpsilon < 0) {
                    leh.Invoke(string.Empty, "The threshold to use for detecting convergence in value iteration must be positive.", Severity.Error);
                    ok2 = false;
                }
                
                if (this.HalfWidth <= 0) {
                    leh.Invoke(string.Empty, "The maximum half-width of the bounds intervals computed by sound numeric methods must be positive.", Severity.Error);
                    ok2 = false;
                }
                
                if (this.MaximumIterationCount < 0) {
                    leh.Invoke(string.Empty, "The maximum number of iterations for value or interval iteration must not be negative.", Severity.Error);
                    ok2 = false;
                }
                
                if (this.UnifPlusKappa <= 0 || this.UnifPlusKappa >= 1) {
                    leh.Invoke(string.Empty, "The truncation error ratio for Unif+ must be in (0, 1).", Severity.Error);
                    ok2 = false;
                }

                if (this.TimeBoundedTechnique == TimeBoundedTechnique.SwitchStep && this.IsRelativeWidth) {
                    leh.Invoke(string.Empty, "The switch-step algorithm for time-bounded properties on MA does not support interpreting the half-width parameter as a relative width.", Severity.Error);
                    ok2 = false;
                }

                if (this.UseDistributedSchedulers) {
                    if (!this.SchedulerId.HasValue) {
                        leh.Invoke(string.Empty, "To use a distributed scheduler to resolve nondeterminism during state space exploration, its lightweight scheduler identifier must be specified.", Severity.Error);
                        ok2 = false;
                    }
                }
                
                if (this.UsePartiallyObservingSchedulers) {
                    if (!this.SchedulerId.HasValue) {
                        leh.Invoke(string.Empty, "To use a partially-observing scheduler to resolve nondeterminism during state space exploration, its lightweight scheduler identifier must be specified.", Severity.Error);
                        ok2 = false;
                    }
                }

                return ok1 && ok2;
            }
        }

        /// <summary>
        /// Fixed identifier from ModelCheckingComponents, which is also attached to every error
        /// this engine reports.
        /// </summary>
        public override Guid Id => ModelCheckingComponents.ModelCheckingAnalysisEngine;

        public override string Description => "Explicit-state probabilistic model checking";
    }
}
