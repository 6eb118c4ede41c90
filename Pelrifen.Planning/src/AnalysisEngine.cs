/*
 * Prepares a model for planning analysis and then hands it to a subclass. It first refines the
 * model type and rejects every type except LTS and MDP with an error. It then runs a fixed chain
 * of automaton transformations and checks the results against a list of restrictions. Finally it
 * passes the resulting model array to the abstract Analyze that subclasses implement. Progress is
 * reported through four sub-operations bound from the caller's OperationState, and diagnostics go
 * to the shared IErrorHandler. A failing stage records an error and returns null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Exploration;
using Pelrifen.Automaton;

namespace Pelrifen.Planning
{
    /// <summary>
    /// AP must have a parameterless constructor, and the engine works only on NSHAModel inputs.
    /// </summary>
    public abstract class AnalysisEngine<AP> : Pelrifen.Modularity.AnalysisEngine<NSHAModel, AP> where AP : AnalysisParameters, new()
    {
        /// <summary>
        /// Receives the transformed models and does the actual analysis. Under the switch below
        /// only LTS and MDP models reach it, so useDtmcSemantics arrives as false.
        /// </summary>
        protected abstract AnalysisDataSet Analyze(AP analysisParameters, NSHAModel[] models, int index, bool useDtmcSemantics, OperationState operationState, IErrorHandler errors);

        /// <summary>
        /// Experiment parameters come straight from the model's own Parameters collection.
        /// </summary>
        protected override IEnumerable<IExperimentParameter> GetExperimentParameters(AP analysisParameters, NSHAModel model)
        {
            return model.Parameters;
        }

        /// <summary>
        /// Runs the preparation, transformation, restriction and analysis stages in that order.
        /// Each stage can end the call with null after adding an error.
        /// </summary>
        protected override AnalysisDataSet Analyze(AP analysisParameters, NSHAModel model, int index, bool isLast, IExperiment[] modelParameters, OperationState operationState, IErrorHandler errors)
        {
            // perform model transformations
            var subops = operationState.Bind(new float[] { 0.01f, 0.99f, 0.99f, 98f });
            // Bind splits progress into four sub-operations weighted 0.01, 0.99, 0.99 and 98.
            // Index 0 is this preparation, 1 the transformations, 2 the restriction check and 3
            // the final analysis.
            subops[0].Status = $"Preparing model for analysis...";
            // Both flags are assigned only in the LTS/MDP branch of the switch; every other branch
            // returns first.
            bool usesRates;
            bool useDtmcSemantics;
            try
            {
                // refine the model type and features
                if (model.AutomataNetwork.ModelType != ModelType.DTMC &&
                    model.AutomataNetwork.ModelType != ModelType.CTMC &&
                    model.AutomataNetwork.ModelType != ModelType.CTMDP
                    )
                {
                    // Runs only for types other than DTMC, CTMC and CTMDP. The model is rebuilt
                    // around the refined network and keeps its documents, restrictions and tags.
                    try
                    {
                        model = new NSHAModel(
                                model.AutomataNetwork.RefineModelTypeAndFeatures(),
                                model.Document,
                                model.OriginalDocument,
                                model.Restrictions,
                                model.Tags
                            );
                    }
                    catch (ErrorException ee)
                    {
                        // The exception becomes an error tagged with this engine's Id. The finally
                        // block below still marks subops[0] complete.
                        errors.Add(ee.ToError(this.Id));
                        return null;
                    }
                }
                // no valid model type found:
                if (model.AutomataNetwork.ModelType == ModelType.None)
                {
                    // None means refinement found no type that fits the model.
                    errors.Add(new Error(String.Empty, "The model does not conform to a valid model type.", Severity.Error, model.AutomataNetwork.Location, this.Id));
                    return null;
                }
                // report the model type and reject unsupported ones:
                var n = (model.AutomataNetwork.ModelType == ModelType.LTS || model.AutomataNetwork.ModelType == ModelType.MDP || model.AutomataNetwork.ModelType == ModelType.MA || model.AutomataNetwork.ModelType == ModelType.STA || model.AutomataNetwork.ModelType == ModelType.HA || model.AutomataNetwork.ModelType == ModelType.SHA) ? "n" : string.Empty;
                // Reported at Info severity. For example, a network named Net of type MDP gives
                // "Net is an MDP model.", with the "n" chosen by the list above.
                errors.Add(new Error(String.Empty, $"{model.AutomataNetwork.Name} is a{n} {ModelTypeHelper.ToString(model.AutomataNetwork.ModelType).ToUpperInvariant()} model.", Severity.Info, model.AutomataNetwork.Location, this.Id));
                // LTS and MDP continue; every other type, including unexpected values, ends the
                // call with an error.
                switch (model.AutomataNetwork.ModelType)
                {
                    case ModelType.LTS:
                    case ModelType.MDP:
                        usesRates = false;
                        useDtmcSemantics = false;
                        break;
                    case ModelType.CTMC:
                    case ModelType.MA:
                        errors.Add(new Error(String.Empty, "MA or CTMC models are not supported.", Severity.Error, model.AutomataNetwork.Location, this.Id));
                        return null;
                    case ModelType.TA:
                    case ModelType.PTA:
                        errors.Add(new Error(String.Empty, "TA or PTA models are not supported.", Severity.Error, model.AutomataNetwork.Location, this.Id));
                        return null;
                    case ModelType.STA:
                        errors.Add(new Error(String.Empty, "STA models are not supported.", Severity.Error, model.AutomataNetwork.Location, this.Id));
                        return null;
                    case ModelType.DTMC:
                        errors.Add(new Error(String.Empty, "DTMC models are not supported.", Severity.Error, model.AutomataNetwork.Location, this.Id));
                        return null;
                    case ModelType.CTMDP:
                        errors.Add(new Error(String.Empty, "CTMDP models are not supported.", Severity.Error, model.AutomataNetwork.Location, this.Id));
                        return null;
                    case ModelType.HA:
                    case ModelType.PHA:
                    case ModelType.SHA:
                        errors.Add(new Error(String.Empty, "Hybrid models are not supported.", Severity.Error, model.AutomataNetwork.Location, this.Id));
                        return null;
                    default:
                        errors.Add(new Error(String.Empty, "Unexpected model type.", Severity.Error, model.AutomataNetwork.Location, this.Id));
                        return null;
                }
                // Reached only on the LTS/MDP path.
                subops[0].Progress = 1f;
            }
            finally
            {
                // Runs on every exit, early returns included.
                subops[0].MarkCompleted();
            }
            // pipeline of transformations
            // The order matters: distribution unrolling runs twice, once before and once after the
            // two nondeterminism removals, and the optimization runs last over the final variable set.
            var graph = new TransformationGraph(new Guid[]
            {
                AutomatonComponents.ExperimentInstantiationConversion,
                analysisParameters.ExpandLocationVariables ? AutomatonComponents.VariablesToLocationsConversion : Guid.Empty,
                AutomatonComponents.UnrollDistributionsConversion,
                AutomatonComponents.RemoveDiscreteNondeterministicExpressionsConversion,
                AutomatonComponents.RemoveContinuousNondeterministicExpressionsConversion,
                AutomatonComponents.UnrollDistributionsConversion,
                AutomatonComponents.RemoveInputEnablingsConversion,
                AutomatonComponents.RemoveExitRewardsConversion,
                AutomatonComponents.NSHAOptimizationConversion
            });
            // defaultParameters maps a component Guid to that component's parameter object.
            var defaultParameters = graph.GetDefaultParameters();
            // The experiment assignments supplied by the base class go to the first transformation
            // in the chain.
            defaultParameters(AutomatonComponents.ExperimentInstantiationConversion).SetValue("Experiments", modelParameters);
            defaultParameters(AutomatonComponents.UnrollDistributionsConversion).SetValue("IgnoreUnsupportedPatterns", true);
            defaultParameters(AutomatonComponents.NSHAOptimizationConversion).SetValue("OptimizeVariables", analysisParameters.OptimizeVariables);
            // Execute may yield several models; it returns null when a step fails, and its errors
            // have already gone to the handler.
            var transformed = graph.Execute(model, defaultParameters, subops[1], errors);
            if (transformed == null) return null;
            // Each result is cast back to NSHAModel, and the cast throws if a result is of another
            // type.
            var models = Array.ConvertAll(transformed, m => (NSHAModel)m);
            // check model restrictions
            var restrictions = new Guid[]
            {
                usesRates ? AutomatonComponents.NoRatesRestriction : Guid.Empty,
                AutomatonComponents.NoContinuousVariablesRestriction,
                AutomatonComponents.NoInfiniteDistributionsRestriction,
                AutomatonComponents.NoNondeterministicExpressionsRestriction,
                AutomatonComponents.NoClockVariablesRestriction,
                AutomatonComponents.NoInputEnablingsRestriction,
                AutomatonComponents.NoExitRewardsRestriction
            };
            // A false result means at least one restriction was violated; the details are in
            // errors.
            if (!restrictions.CheckRestrictions(models, subops[2], errors)) return null;
            // compile and analyze
            return Analyze(analysisParameters, models, index, useDtmcSemantics, subops[3], errors);
        }

        /// <summary>
        /// Display name reported for this engine.
        /// </summary>
        public override string Name => "Modysh";

        protected override string AnalysisStatusString => "Preparing model checking...";

        /// <summary>
        /// Holds a flag for unsafe code generation and an integer type that defaults to
        /// typeof(int).
        /// </summary>
        protected sealed class CompilationParameters
        {
            public bool GenerateUnsafeCode;
            public Type DefaultIntegerType = typeof(int);
        }
    }
}
