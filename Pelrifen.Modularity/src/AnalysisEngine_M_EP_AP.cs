using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Pelrifen.Modularity {
  /// <summary>
  /// Describes an engine that can analyses the result of a model.
  /// </summary>
  public abstract class AnalysisEngine<M, EP, AP> : IAnalysisEngine, IComponent where M : class, IModel where EP : class, IParameterObject, new() where AP : class, IParameterObject, new() {
    /// <summary>
    /// Engine parameters.
    /// </summary>
    private readonly EP engineParameters = new EP();

    /// <summary>
    /// Gets a globally unique ID for the analysis engine.
    /// </summary>
    public abstract Guid Id { get; }

    /// <summary>
    /// Gets the logically short (human-readable) name for the analysis engine.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Gets a more detailed description of the analysis engine.
    /// </summary>
    public abstract string Description { get; }

    IParameterObject IAnalysisEngine.EngineParameters => this.EngineParameters;

    /// <summary>
    /// Gets the parameters of the model analysis engine.
    /// </summary>
    /// <value>The parameters.</value>
    public virtual EP EngineParameters => this.engineParameters;

    /// <summary>
    /// Gets the default analysis parameters for the analysis engine.
    /// </summary>
    /// <returns>Returns a <see cref="IParameterObject" /> representing the
    /// default parameters for the engine and any of the provided experiments.</returns>
    public IParameterObject GetDefaultAnalysisParameters() {
      return new AP();
    }

    /// <summary>
    /// Gets a sequence of <see cref="IExperimentParameter" /> for the given model.
    /// </summary>
    /// <returns>
    /// Returns a sequence of
    /// <see cref="IExperimentParameter" /> that can be the
    /// <paramref name="analysisParameters">analysisParameters</paramref>.
    /// </returns>
    public IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject analysisParameters, IModel model) {
      if (analysisParameters == null) throw new ArgumentNullException(nameof(analysisParameters));
      if (model == null) throw new ArgumentNullException(nameof(model));
      var aps = analysisParameters as AP;
      if (aps == null) throw new ArgumentException();
      var mod = model as M;
      if (mod == null) throw new ArgumentException();
      return this.GetExperimentParameters(aps, mod);
    }

    /// <summary>
    /// Gets a sequence of <see cref="IExperimentParameter" /> for the given model.
    /// </summary>
    /// <returns>
    /// Returns a sequence of
    /// <see cref="IExperimentParameter" /> that can be
    /// <paramref name="analysisParameters">analysisParameters</paramref>.
    /// </returns>
    protected abstract IEnumerable<IExperimentParameter> GetExperimentParameters(AP analysisParameters, M model);

    /// <summary>
    /// Gets the analysis status prefix.
    /// </summary>
    protected virtual string AnalysisStatusString => null;

    /// <summary>
    /// Analyses the given model.
    /// </summary>
    /// <returns>
    /// Returns an instance of <see cref="AnalysisDataSet"/> describing
    /// the result of the analysis, or <c>null</c> if the analysis
    /// engine could not perform the analysis.
    /// </returns>
    public AnalysisDataSet Analyze(IParameterObject analysisParameters, IModel model, IEnumerable<IExperiment> experiments, OperationState operationState, IErrorHandler errors) {
      if (analysisParameters == null) throw new ArgumentNullException(nameof(analysisParameters));
      if (model == null) throw new ArgumentNullException(nameof(model));
      if (experiments == null) throw new ArgumentNullException(nameof(experiments));
      if (operationState == null) throw new ArgumentNullException(nameof(operationState));
      if (errors == null) throw new ArgumentNullException(nameof(errors));
      // An empty experiment list is replaced by a single default experiment, so the engine always
      // runs at least once.
      if (!experiments.Any())
        experiments = new IExperiment[] { new Experiment() };
      var aps = analysisParameters as AP;
      if (aps == null) throw new ArgumentException();
      var mod = model as M;
      if (mod == null) throw new ArgumentException();

      // MarkCompleted in the finally block runs on every exit path, including the early null
      // returns and any exceptions.
      try {
        if (!string.IsNullOrEmpty(this.AnalysisStatusString))
          operationState.Status = this.AnalysisStatusString;

        var ceh = errors.GetComponentErrorHandler(this.Id);
        var leh = ceh.GetLocationErrorHandler(new DocumentLocation(model.OriginalDocument));
        // Engine parameters, then analysis parameters, then the cross-check are validated in that
        // order. Errors go to the location handler for the model's document, and the first failure
        // returns null.
        if (!this.engineParameters.IsValid(leh))
          return null;
        if (!aps.IsValid(leh))
          return null;
        if (!this.CheckParameters(aps, mod, experiments, ceh))
          return null;

        // Errors are routed through an observer so that progress is only set to 1 when the run
        // produced results, reported no error, and was not cancelled.
        var observed = new ObservedErrorHandler(errors);
        var results = this.Analyze(aps, mod, experiments, operationState, observed);
        if (results != null && !observed.HasError) {
          if (!operationState.CancellationToken.IsCancellationRequested)
            operationState.Progress = 1.0f;
        }
        return results;
      }
      finally {
        operationState.MarkCompleted();
      }
    }

    /// <summary>
    /// Analyses the given model.
    /// </summary>
    /// <returns>
    /// Returns an instance of <see cref="AnalysisDataSet"/> describing
    /// the result of the analysis.
    /// </returns>
    protected abstract AnalysisDataSet Analyze(AP analysisParameters, M model, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors);

    private bool CheckParameters(AP analysisParameters, M model, IEnumerable<IExperiment> experiments, ComponentErrorHandler ceh) {
      var parameters = GetExperimentParameters(analysisParameters, model);
      // ToDictionary throws if two experiment parameters share a name.
      var parameterDict = parameters.ToDictionary(ep => ep.Name);
      foreach (var e in experiments) {
      }

      return true;
    }
  }
}
