using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Exploration;
using Pelrifen.Automaton;

namespace Pelrifen.Planning
{
    /// <summary>
    /// Planning engine: checks the model type, runs the transformation pipeline and restriction
    /// checks, then delegates to the abstract Analyze overload with the prepared models.
    /// </summary>
    public abstract class AnalysisEngine<AP> : Pelrifen.Modularity.AnalysisEngine<NSHAModel, AP> where AP : AnalysisParameters, new()
    {
        /// <summary>
        /// Receives the models after transformation; index and the semantics flag come from the
        /// preparing overload.
        /// </summary>
        protected abstract AnalysisDataSet Analyze(AP analysisParameters, NSHAModel[] models, int index, bool useDtmcSemantics, OperationState operationState, IErrorHandler errors);

        /// <summary>
        /// Experiment parameters are taken straight from the model's declared parameters.
        /// </summary>
        protected override IEnumerable<IExperimentParameter> GetExperimentParameters(AP analysisParameters, NSHAModel model)
        {
            return model.Parameters;
        }

        /// <summary>
        /// Returns null whenever an error was recorded, so callers must treat null as failure
        /// rather than an empty result.
        /// </summary>
        protected override AnalysisDataSet Analyze(AP analysisParameters, NSHAModel model, int index, bool isLast, IExperiment[] modelParameters, OperationState operationState, IErrorHandler errors)
        {
            // perform model transformations
            var subops = operationState.Bind(new float[] { 0.01f, 0.99f, 0.99f, 98f });
            subops[0].Status = $"Preparing model for analysis...";
            bool usesRates;
            bool useDtmcSemantics;
            // Only LTS and MDP reach the end of this block; every other type returns, so both
            // flags are assigned before use.
            try
            {
                // refine the model type and features
                if (model.AutomataNetwork.ModelType != ModelType.DTMC &&
                    model.AutomataNetwork.ModelType != ModelType.CTMC &&
                    model.AutomataNetwork.ModelType != ModelType.CTMDP
                    )
                {
                    try
                    {
                        // Rebuilds the model around the refined network while keeping documents,
                        // restrictions and tags unchanged.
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
                        errors.Add(ee.ToError(this.Id));
                        return null;
                    }
                }
                // no valid model type found:
                if (model.AutomataNetwork.ModelType == ModelType.None)
                {
                    errors.Add(new Error(String.Empty, "The model does not conform to a valid model type.", Severity.Error, model.AutomataNetwork.Location, this.Id));
                    return null;
                }
                // report the model type and reject unsupported ones:
                var n = (model.AutomataNetwork.ModelType == ModelType.LTS || model.AutomataNetwork.ModelType == ModelType.MDP || model.AutomataNetwork.ModelType == ModelType.MA || model.AutomataNetwork.ModelType == ModelType.STA || model.AutomataNetwork.ModelType == ModelType.HA || model.AutomataNetwork.ModelType == ModelType.SHA) ? "n" : string.Empty;
                errors.Add(new Error(String.Empty, $"{model.AutomataNetwork.Name} is a{n} {ModelTypeHelper.ToString(model.AutomataNetwork.ModelType).ToUpperInvariant()} model.", Severity.Info, model.AutomataNetwork.Location, this.Id));
                switch (model.AutomataNetwork.ModelType)
                {
                    case ModelType.LTS:
                    case ModelType.MDP:
                        // Neither supported type uses rates, so the no-rates restriction below is
                        // never added.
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
                subops[0].Progress = 1f;
            }
            finally
            {
                // Marked completed even on an early return, so progress reporting stays
                // consistent.
                subops[0].MarkCompleted();
            }
            // pipeline of transformations
            var queryInputEliminationTool = new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278");
            var variableReductionTool = new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC");
            var variableRemapTool = new Guid("10D9051D-FA26-468F-B138-60F26C729037");
            // The order matters: variable reduction runs twice, once before and once after the two
            // middle tools, and remapping runs last over the final variable set.
            var graph = new TransformationGraph(new Guid[]
            {
                queryInputEliminationTool,
                analysisParameters.ExpandLocationVariables ? new Guid("14323163-B374-4AEC-976A-49EBDFE9D458") : Guid.Empty,
                variableReductionTool,
                new Guid("1368A6D0-059C-4268-AA13-D9F6FAF45C0C"),
                new Guid("48CB372F-922C-4637-AC2A-25BD436D2233"),
                variableReductionTool,
                new Guid("7889940B-1581-4F79-9EF5-23F080483EAF"),
                new Guid("CBBE1BF4-B8A4-469F-850C-10788D3A8157"),
                variableRemapTool
            });
            var lib = graph.GetDefaultParameters();
            // Experiment values are handed to the first tool so it can substitute them into the
            // model.
            lib(queryInputEliminationTool).SetValue("Experiments", modelParameters);
            lib(variableReductionTool).SetValue("IgnoreUnsupportedPatterns", true);
            lib(variableRemapTool).SetValue("OptimizeVariables", analysisParameters.OptimizeVariables);
            var transformed = graph.Execute(model, lib, subops[1], errors);
            // A null result means the pipeline failed and has already recorded its errors.
            if (transformed == null) return null;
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
            if (!restrictions.CheckRestrictions(models, subops[2], errors)) return null;
            // compile and analyze
            return Analyze(analysisParameters, models, index, useDtmcSemantics, subops[3], errors);
        }

        /// <summary>
        /// Engine name shown to users.
        /// </summary>
        public override string Name => "Modysh";

        protected override string AnalysisStatusString => "Preparing model checking...";

        /// <summary>
        /// Options for code generation; the integer type defaults to 32-bit int, matching the
        /// parameter default.
        /// </summary>
        protected sealed class CompilationParameters
        {
            public bool GenerateUnsafeCode;
            public Type DefaultIntegerType = typeof(int);
        }
    }
}
