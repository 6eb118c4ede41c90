using System.Collections.Generic;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents an analysis engine that performs experiments on an <see cref="IModel"/> and yields an <see cref="AnalysisDataSet"/>.
    /// </summary>
    public interface IAnalysisEngine : IComponent
    {
        /// <summary>
        /// Gets a string that describes this analysis engine to the user.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the parameter object used for supplying arguments for the engine.
        /// </summary>
        IParameterObject EngineParameters { get; }

        /// <summary>
        /// Gets an instance of the <see cref="IParameterObject"/> available to <see cref="Analyze"/>.
        /// </summary>
        IParameterObject GetDefaultAnalysisParameters();

        /// <summary>
        /// Gets all experiment parameters the given <paramref name="analysisParameters"/> and <paramref name="model"/> induce on the analysis.
        /// </summary>
        /// <param name="analysisParameters">An instance of the <see cref="IParameterObject"/> used to control the behaviour of the analysis.</param>
        /// <param name="model">The input <see cref="IModel"/>.</param>
        IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject analysisParameters, IModel model);

        /// <summary>
        /// Analyzes the specified <see cref="IModel"/> for the specified experiments.
        /// </summary>
        /// <param name="analysisParameters">An instance of the <see cref="IParameterObject"/> used to control the behaviour of the analysis.</param>
        /// <param name="model">The <see cref="IModel"/> to analyze.</param>
        /// <param name="experiments">The experiments to carry out.</param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        AnalysisDataSet Analyze(IParameterObject analysisParameters, IModel model, IEnumerable<IExperiment> experiments, OperationState operationState, IErrorHandler errors);
    }
}
