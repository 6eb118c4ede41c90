/*
 * Runs symblicit model checking over one or more models. Analyze builds compilation and checker
 * parameters once, then calls ModelCheck for each model in order. It stops on cancellation or a
 * null result, and merges the data sets it collected. ModelCheck filters and deduplicates the
 * properties and gives each distinct state, avoid and reward expression a dense index. It then
 * compiles the network with those expressions in index order and invokes ModelCheckGeneric on the
 * compiled state type. An ErrorException or OperationCanceledException raised there yields null
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Security;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pair = Pelrifen.Pair;

namespace Pelrifen.ModelChecking.Symblicit
{
    public sealed partial class SymblicitAnalysisEngine : AnalysisEngine<SymblicitAnalysisParameters>
    {
        /// <summary>
        /// Component identifier.
        /// </summary>
        public override Guid Id => ModelCheckingComponents.SymblicitAnalysisEngine;

        /// <summary>
        /// Name of the engine.
        /// </summary>
        public override string Name => base.Name + "/symblicit";

        /// <summary>
        /// Description of the engine.
        /// </summary>
        public override string Description => "Symblicit probabilistic model checking using state elimination";

        protected override AnalysisDataSet Analyze(SymblicitAnalysisParameters analysisParameters, NSHAModel[] models, int index, bool isLast, bool useDtmcSemantics, bool isContinuousTimeMarkovModel, OperationState operationState, IErrorHandler errors)
        {
            // Set up parameters
            var compilationParams = new CompilationParameters
            {
                GenerateUnsafeCode = analysisParameters.GenerateUnsafeCode,
                DefaultIntegerType = analysisParameters.DefaultIntegerType == IntegerType.Int ? typeof(int) : typeof(short)
            };
            // This one parameters object is passed to every model in the loop; DTMC semantics come
            // from the caller's argument, not from the analysis parameters.
            var checkerParams = new SymblicitModelChecker.Parameters
            {
                CollectDiagnostics = analysisParameters.CollectDiagnostics,
                FixDeadlocks = analysisParameters.FixDeadlocks,
                UseDtmcSemantics = useDtmcSemantics,
                ReturnPartialResults = analysisParameters.ReturnPartialResults
            };

            // Process all models
            var multiOperationState = operationState.Bind(models.Length);
            var analysisDataSets = new List<AnalysisDataSet>();
            // Slot index2 of multiOperationState tracks the progress of model index2.
            for (int index2 = 0; index2 < models.Length; index2++)
            {
                // Cancellation returns null at once and discards any data sets already gathered.
                if (operationState.CancellationToken.IsCancellationRequested) return null;
                var analysisDataSet = ModelCheck(models[index2], compilationParams, checkerParams, multiOperationState[index2], errors);
                // A null result skips all remaining models, but the sets gathered so far are still
                // merged.
                if (analysisDataSet == null) break;
                analysisDataSets.Add(analysisDataSet);
            }

            // Merge data sets if necessary
            return analysisDataSets.Merge(models[0].OriginalDocument.Name);
        }

        /// <summary>
        /// Model-check a network.
        /// </summary>
        /// <param name="model">Model.</param>
        /// <param name="compilationParams">Compilation parameters.</param>
        /// <param name="parameters">Model checking parameters.</param>
        /// <param name="operationState">Operation state.</param>
        /// <param name="errors">Error stream.</param>
        /// <returns>Analysis data.</returns>
        private AnalysisDataSet ModelCheck(NSHAModel model, CompilationParameters compilationParams, SymblicitModelChecker.Parameters parameters, OperationState operationState, IErrorHandler errors)
        {
            // Show status message
            var subtaskStates = operationState.Bind(0.1f, 0.4f, 99.5f);
            // Joins the model's experiment tags with commas in invariant culture; with tags "a"
            // and "b", experimentString2 becomes " for a,b", and with no tags both strings are
            // empty.
            string experimentString = model.Tags.OfType<IExperiment>().Select(experiment => experiment.ToString(CultureInfo.InvariantCulture)).Implode(",");
            string experimentString2 = string.IsNullOrEmpty(experimentString) ? string.Empty : " for " + experimentString;
            var location = new DocumentLocation(model.OriginalDocument);
            // Subtask 0 covers property preprocessing, subtask 1 network compilation and subtask 2
            // the checking itself.
            subtaskStates[0].Status = "Preprocessing properties" + experimentString2 + "...";

            // Refine model type
            var modelType = model.AutomataNetwork.RefineModelTypeAndFeatures().ModelType;

            // Get property and queue state expressions
            var properties = new List<SymblicitPropertyInfo>();
            // Maps each distinct expression to its evaluation index, using Count as the next index
            // so indices run densely from 0. For example, state property A, then avoid property B,
            // then another property with state A gives A=0, B=1, and A reuses 0.
            var propertiesIndices = new Dictionary<Expression, int>();
            var stateExpressions = new HashSet<int>();
            // Keeps the unsupported-property message to one per name and location pair.
            var shownErrors = new HashSet<Pair<string, ILocation>>();
            foreach (var property in model.Properties)
            {

                var originalProperty = (Property)property;
                // A null result means the checker cannot handle this property.
                var info = SymblicitModelChecker.IsCompatible(originalProperty);
                if (info == null)
                {
                    // Unsupported property
                    var pair = Pair.Create(originalProperty.Name, originalProperty.Location);
                    if (shownErrors.Add(pair)) errors.Add(new Error(string.Empty, "Skipping unsupported property \"" + originalProperty.Name + "\".", Severity.Informational, originalProperty.Location, Id));
                    continue;
                }
                // Skip rate rewards for restricted model types
                switch (modelType)
                {
                    case ModelType.Ctmc:
                    case ModelType.MarkovAutomaton:
                        // Okay
                        break;
                    // Every model type other than CTMC and MA drops properties with rate rewards,
                    // and it reports each one without deduplication.
                    default:
                        if (info.RewardIsRateReward)
                        {
                            errors.Add(new Error(string.Empty, "Rate rewards are only supported for CTMC and MA, skipping property \"" + originalProperty.Name + "\".", Severity.Informational, originalProperty.Location, Id));
                            continue;
                        }
                        break;
                }

                // Store property and compute state expression indices
                if (!properties.Contains(info))
                {
                    // Equal infos are stored and indexed only once, because properties.Contains
                    // compares by value through SymblicitPropertyInfo.Equals.
                    if (info.StateProperty != null)
                    {
                        if (!propertiesIndices.ContainsKey(info.StateProperty)) propertiesIndices.Add(info.StateProperty, propertiesIndices.Count);
                        stateExpressions.Add(info.StatePropertyIndex = propertiesIndices[info.StateProperty]);
                    }
                    if (info.AvoidProperty != null)
                    {
                        if (!propertiesIndices.ContainsKey(info.AvoidProperty)) propertiesIndices.Add(info.AvoidProperty, propertiesIndices.Count);
                        stateExpressions.Add(info.AvoidPropertyIndex = propertiesIndices[info.AvoidProperty]);
                    }
                    properties.Add(info);
                }

                // For DTMC and CTMC models, MaxMin is set from the reward: Maximize when there is
                // no reward expression, Minimize when there is one.
                if (modelType == ModelType.Dtmc || modelType == ModelType.Ctmc)
                    info.MaxMin = info.RewardExpression == null ? NondeterminismResolution.Maximize : NondeterminismResolution.Minimize;
            }
            // Reward expressions are indexed only after every state and avoid expression.
            // Continuing the example, reward R would get 2, while a reward equal to A would reuse
            // 0.
            var rewardExpressions = new HashSet<int>();
            var rateRewardExpressions = new HashSet<int>();
            foreach (var property in properties)
            {
                if (property.RewardExpression == null) continue;
                if (!propertiesIndices.ContainsKey(property.RewardExpression)) propertiesIndices.Add(property.RewardExpression, propertiesIndices.Count);
                (property.RewardIsRateReward ? rateRewardExpressions : rewardExpressions).Add(property.RewardExpressionIndex = propertiesIndices[property.RewardExpression]);
            }
            // Lists the expressions in index order, so position i of the compiled expression array
            // matches index i; the query is evaluated lazily at ToArray in the compile call.
            var orderedProperties = propertiesIndices.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key);
            subtaskStates[0].Progress = 1;
            subtaskStates[0].MarkCompleted();

            // No properties?
            if (properties.Count == 0)
            {
                // Returning null here makes Analyze stop before the later models.
                errors.Add(new Error(string.Empty, "No properties to check.", Pelrifen.Modularity.Severity.Warning, location, Id));
                return null;
            }

            // Set up exploration configuration
            var configurationParams = new ExplorationConfiguration(ExplorationSamplingType.None, ExplorationTimeType.RealTime, integerType: compilationParams.DefaultIntegerType, onlySafeCode: !compilationParams.GenerateUnsafeCode);

            // Set up model checking algorithm to use on the state space
            var analysisMethod = new NetworkGenericMethod(
                typeof(SymblicitAnalysisEngine).GetMethod(nameof(ModelCheckGeneric), BindingFlags.Static | BindingFlags.NonPublic),
                null, properties.ToArray(), parameters, experimentString, location, subtaskStates[2], errors.GetComponentErrorHandler(Id));
            // The try covers compilation, generic instantiation and invocation of the checking
            // method.
            try
            {
                // Passes only the indexed property expressions, with no extra expressions or state
                // projections.
                var compiledNetwork = NetworkCompilerHelper.Compile(model.AutomataNetwork, configurationParams, orderedProperties.ToArray(), Array.Empty<Expression>(), null, Array.Empty<StateProjection>(), subtaskStates[1], experimentString2);

                // Instantiate state type
                analysisMethod.InstantiateGenericParameters(compiledNetwork.StateType);

                // Run
                return (AnalysisDataSet)analysisMethod.Invoke(compiledNetwork.Instantiate(true));
            }
            catch (ErrorException exc)
            {
                // Converts the exception into an error tagged with this engine's Id and returns no
                // data.
                errors.Add(exc.ToError(Id));
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation during compilation or checking ends this model silently with null.
                return null;
            }
        }
    }
}
