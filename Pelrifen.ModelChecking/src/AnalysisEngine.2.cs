/*
 * Prepares a model for model checking and then hands it to a subclass's analysis. The overridden
 * Analyze classifies the model type, rejects unsupported types, and derives four flags from that
 * type. Those flags shape a TransformationGraph of conversion steps and decide which restrictions
 * the converted models must satisfy; they are then passed to the abstract Analyze overload.
 * Progress is split into four sub-operations used in order: classification, conversion,
 * restriction checking and the final analysis. Every failure is reported through the error handler
 * and ends with a null result.
 */
using Pelrifen.Automaton;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System.Runtime.InteropServices;

namespace Pelrifen.ModelChecking
{
  public abstract class AnalysisEngine<AP> : Modularity.AnalysisEngine<NSHAModel, AP> where AP : AnalysisParameters, new()
  {
    /// <summary>
    /// Receives the converted models, which may be more than one, together with the DTMC and
    /// continuous-time flags chosen by the classification and the last of the four sub-operations.
    /// </summary>
    protected abstract AnalysisDataSet Analyze(AP analysisParameters, NSHAModel[] models, int index, bool isLast, bool useDtmcSemantics, bool isContinuousTimeMarkovModel, OperationState operationState, IErrorHandler errors);

    protected override IEnumerable<IExperimentParameter> GetExperimentParameters(AP analysisParameters, NSHAModel model)
    {
      return model.Parameters;
    }

    protected override AnalysisDataSet Analyze(AP analysisParameters, NSHAModel model, int index, bool isLast, IExperiment[] modelParameters, OperationState operationState, IErrorHandler errors)
    {
      // The analysis task will report its progress.
      OperationState[] subOperations = operationState.Bind([0.01f, 0.99f, 0.99f, 98]);
      subOperations[0].Status = "Preparing model checking...";
      // Every switch case that does not return assigns all four, which is what lets them be read
      // after the try block.
      bool requiresRateRestriction, isStochasticTimedAutomaton;
      bool useDtmcSemantics, isContinuousTimeMarkovModel;
      try
      {
        // We first determine whether the model is a non-deterministic, Markov chain, or continuous-time Markov chain model.
        if (model.AutomataNetwork.ModelType != ModelType.DTMC && model.AutomataNetwork.ModelType != ModelType.CTMC && model.AutomataNetwork.ModelType != ModelType.CTMDP)
        {
          // Only models not already typed DTMC, CTMC or CTMDP are refined. The refined network
          // replaces the model, while the document, original document, restrictions and tags carry
          // over.
          try
          {
            model = new NSHAModel(model.AutomataNetwork.RefineModelTypeAndFeatures(), model.Document, model.OriginalDocument, model.Restrictions, model.Tags);
          }
          catch (ErrorException ex)
          {
            // A refinement failure becomes an error tagged with this engine's Id and ends the
            // analysis.
            errors.Add(ex.ToError(Id));
            return null;
          }
        }
        // Refinement can still produce Unknown, which is rejected here before any flag is set.
        if (model.AutomataNetwork.ModelType == ModelType.Unknown)
        {
          errors.Add(new Error(string.Empty, "The model does not conform to a valid model type.", Severity.Error, model.AutomataNetwork.Location, Id));
          return null;
        }
        // Chooses the article for the message below: the listed types take "an", so an MDP model
        // reads "is an" while a DTMC model reads "is a".
        string nPrefix = model.AutomataNetwork.ModelType == ModelType.LTS ||
          model.AutomataNetwork.ModelType == ModelType.MDP ||
          model.AutomataNetwork.ModelType == ModelType.MA ||
          model.AutomataNetwork.ModelType == ModelType.STA ||
          model.AutomataNetwork.ModelType == ModelType.HA ||
          model.AutomataNetwork.ModelType == ModelType.SHA ? "n" : string.Empty;
        // Reported with Message severity, so the classification is shown and the analysis goes on.
        errors.Add(new Error(string.Empty, model.AutomataNetwork.Name + " is a" + nPrefix + " " + ModelTypeHelper.ToString(model.AutomataNetwork.ModelType).ToUpperInvariant() + " model.", Severity.Message, model.AutomataNetwork.Location, Id));
        // TA and PTA need the rate restriction; STA needs it too and also enables interval
        // abstraction; CTMC and MA are continuous-time; DTMC uses DTMC semantics; LTS and MDP set
        // no flag. CTMDP, the hybrid types and any other value are rejected.
        switch (model.AutomataNetwork.ModelType)
        {
          case ModelType.LTS:
          case ModelType.MDP:
            requiresRateRestriction = false;
            isStochasticTimedAutomaton = false;
            useDtmcSemantics = false;
            isContinuousTimeMarkovModel = false;
            break;
          case ModelType.CTMC:
          case ModelType.MA:
            requiresRateRestriction = false;
            isStochasticTimedAutomaton = false;
            useDtmcSemantics = false;
            isContinuousTimeMarkovModel = true;
            break;
          case ModelType.TA:
          case ModelType.PTA:
            requiresRateRestriction = true;
            isStochasticTimedAutomaton = false;
            useDtmcSemantics = false;
            isContinuousTimeMarkovModel = false;
            break;
          case ModelType.STA:
            requiresRateRestriction = true;
            isStochasticTimedAutomaton = true;
            useDtmcSemantics = false;
            isContinuousTimeMarkovModel = false;
            break;
          case ModelType.DTMC:
            requiresRateRestriction = false;
            isStochasticTimedAutomaton = false;
            useDtmcSemantics = true;
            isContinuousTimeMarkovModel = false;
            break;
          case ModelType.CTMDP:
            errors.Add(new Error(string.Empty, "CTMDP models are not supported.", Severity.Error, model.AutomataNetwork.Location, Id));
            return null;
          case ModelType.HA:
          case ModelType.PHA:
          case ModelType.SHA:
            errors.Add(new Error(string.Empty, "Hybrid models are not supported.", Severity.Error, model.AutomataNetwork.Location, Id));
            return null;
          default:
            errors.Add(new Error(string.Empty, "Unexpected model type.", Severity.Error, model.AutomataNetwork.Location, Id));
            return null;
        }
        subOperations[0].Progress = 1;
      }
      finally
      {
        // Also runs on each early return from the try block, so the first sub-operation is
        // completed even when the model is rejected.
        subOperations[0].MarkCompleted();
      }

      // Use the analysis pipeline to prepare the model for model checking.
      Guid modelInstantiationId = new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278");
      // These ids are kept in variables because the parameters of their steps are set by id below;
      // intervalAbstractionId names a step only for STA models.
      Guid automatonConversionId = new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC");
      Guid intervalAbstractionId = isStochasticTimedAutomaton ? new Guid("CAE97978-4436-443A-BE7B-B5B1A1F869D4") : Guid.Empty;
      Guid variableOptimizationId = new Guid("10D9051D-FA26-468F-B138-60F26C729037");
      // Four slots depend on settings or on the classification: location-variable expansion,
      // interval abstraction, flattening, and the last slot, which holds a step only when
      // requiresRateRestriction is set. automatonConversionId is listed twice, and its parameter
      // below is set once, by id.
      TransformationGraph documentConversion = new TransformationGraph(new Guid[]
      {
        modelInstantiationId,
        ((AnalysisParameters)analysisParameters).ExpandLocationVariables ? new Guid("14323163-B374-4AEC-976A-49EBDFE9D458") : Guid.Empty,
        automatonConversionId,
        intervalAbstractionId,
        new Guid("1368A6D0-059C-4268-AA13-D9F6FAF45C0C"),
        new Guid("48CB372F-922C-4637-AC2A-25BD436D2233"),
        automatonConversionId,
        ((AnalysisParameters)analysisParameters).FlattenModel ? new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7") : Guid.Empty,
        new Guid("7889940B-1581-4F79-9EF5-23F080483EAF"),
        new Guid("CBBE1BF4-B8A4-469F-850C-10788D3A8157"),
        variableOptimizationId,
        requiresRateRestriction ? new Guid("874497E4-F535-4EA1-B13E-54B5E59C3F22") : Guid.Empty
      });
      // The fetcher takes a step id and returns that step's parameters, whose values are then set
      // by name.
      var mcConverterParameterFetcher = documentConversion.GetDefaultParameters();
      mcConverterParameterFetcher(modelInstantiationId).SetValue("Experiments", modelParameters);
      mcConverterParameterFetcher(automatonConversionId).SetValue("IgnoreUnsupportedPatterns", true);
      // This uses the same flag that put intervalAbstractionId in the sequence, so the fetcher is
      // asked for that step only when the step is part of the graph.
      if (isStochasticTimedAutomaton)
        mcConverterParameterFetcher(intervalAbstractionId).SetValue<double?>("ResidualProbability", analysisParameters.ResidualProbability);
      mcConverterParameterFetcher(variableOptimizationId).SetValue("OptimizeVariables", analysisParameters.OptimizeVariables);
      // A null result ends the analysis here without adding a further error.
      var convertedModels = documentConversion.Execute(model, mcConverterParameterFetcher, subOperations[1], errors);
      if (convertedModels == null)
        return null;
      // Each converted model is cast to NSHAModel; an element of another type would throw
      // InvalidCastException.
      NSHAModel[] nshaModels = Array.ConvertAll(convertedModels, m => (NSHAModel)m);

      // Ensure that the converted model(s) are suitable for model checking.
      Guid[] restrictions =
      [
        requiresRateRestriction ? AutomatonComponents.NoRatesRestriction : Guid.Empty,
        AutomatonComponents.NoContinuousVariablesRestriction,
        AutomatonComponents.NoInfiniteDistributionsRestriction,
        AutomatonComponents.NoNondeterministicExpressionsRestriction,
        AutomatonComponents.NoClockVariablesRestriction,
        AutomatonComponents.NoInputEnablingsRestriction,
        AutomatonComponents.NoExitRewardsRestriction
      ];
      // The rate restriction applies only to TA, PTA and STA, while the other six are checked for
      // every type that got this far.
      if (!TransformationGraphExtensions.CheckRestrictions(restrictions, nshaModels, subOperations[2], errors))
        return null;

      // Run the analysis engine implementation for the specific input and output formats.
      return Analyze(analysisParameters, nshaModels, index, isLast, useDtmcSemantics, isContinuousTimeMarkovModel, subOperations[3], errors);
    }

    /// <summary>
    /// Code-generation defaults: unsafe code generation off and int as the integer type.
    /// </summary>
    protected sealed class CompilationParameters
    {
      public bool GenerateUnsafeCode = false;
      public Type? DefaultIntegerType = typeof(int);
    }

    /// <summary>
    /// The status string matches the text set on the first sub-operation at the start of Analyze.
    /// </summary>
    public override string Name => "mcsta";
    protected override string AnalysisStatusString => "Preparing model checking...";
  }
}
