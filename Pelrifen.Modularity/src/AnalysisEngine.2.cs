using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Serialization;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Analysis engines process a model, using a given set of parameters.
    /// </summary>
    /// <typeparam name="M">An implementor of the <see cref="T:IModel"/> interface.</typeparam>
    /// <typeparam name="AP">An <see cref="T:IParameterObject"/> implementor that defines the analysis parameters.</typeparam>
    /// <remarks>Each analysis engine defines its own parameter object type.</remarks>
    public abstract class AnalysisEngine<M, AP> : IAnalysisEngine
        where AP : class,IParameterObject, new()
        where M : class, IModel
    {
        /// <summary>
        /// An id to uniquely identify the analysis engine.
        /// </summary>
        public abstract Guid Id { get; }

        /// <summary>
        /// The friendly name of the analysis engine.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// A friendly description of the analysis engine.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// Returns the default analysis parameters.
        /// </summary>
        /// <returns>A parameter object.</returns>
        /// <remarks>There are several ways to obtain default parameters. This function is meant to fetch defaults in cases
        /// where they will be modified in place
        /// rather than loaded as a set of runtime values.</remarks>
        public IParameterObject GetDefaultAnalysisParameters()
        {
            // Each call returns a new instance, so the caller may modify it without affecting
            // other callers.
            return new AP();
        }

        /// <summary>
        /// Retrieves the experiment parameters for the specified model.
        /// </summary>
        /// <param name="analysisParameters">The analysis parameters to use.</param>
        /// <param name="model">The model from which to retrieve the parameters.</param>
        /// <returns>An enumeration of <see cref="T:IExperimentParameter"/> objects.</returns>
        public IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject analysisParameters,
                                                                                              IModel model)
        {
            if (analysisParameters == null)
            {
                throw new ArgumentNullException("analysisParameters");
            }
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }
            // The parameter object must be of this engine's own type; any other implementor is
            // rejected rather than converted.
            var analysisParameters2 = analysisParameters as AP;
            if (analysisParameters2 == null)
            {
                throw new ArgumentException(null, "analysisParameters");
            }
            var model2 = model as M;
            if (model2 == null)
            {
                throw new ArgumentException(null, "model");
            }
            return GetExperimentParameters(analysisParameters2, model2);
        }

        /// <summary>
        /// Analyzes a set of models, using a given set of analysis parameters and experiments.
        /// </summary>
        /// <param name="analysisParameters">An <see cref="T:IParameterObject"/> implementor that defines the
        /// analysis parameters to use.</param>
        /// <param name="models">An array of <see cref="T:IModel"/> objects to analyze. Only one-element arrays are
        /// currently supported.</param>
        /// <param name="experiments">An array of enumerations of <see cref="T:IExperiment"/> objects. Each array
        /// corresponds to a particular model.
        /// Only one-element arrays are currently supported.</param>
        /// <param name="operationState">An <see cref="T:Operation"/> object through which the analysis is monitored.</param>
        /// <param name="errors">An <see cref="T:IErrorHandler"/> implementor that is bound to the specific err or
        /// out streams.</param>
        /// <returns>The resulting dataset.</returns>
        public AnalysisDataSet? Analyze(IParameterObject analysisParameters,
                                                         IModel[] models,
                                                         IExperiment[][] experiments,
                                                         OperationState operationState,
                                                         IErrorHandler errors)
        {
            if (analysisParameters == null)
            {
                throw new ArgumentNullException("analysisParameters");
            }

            var analysisParameters2 = analysisParameters as AP;
            if (analysisParameters2 == null)
            {
                throw new ArgumentException(null, "analysisParameters");
            }

            if (models == null)
            {
                throw new ArgumentNullException("models");
            }

            if (models.Length == 0)
            {
                throw new ArgumentException(null, "models");
            }

            if (experiments == null)
            {
                throw new ArgumentNullException("experiments");
            }

            // Experiments are indexed in step with models, so both arrays must have the same
            // length; a model with no experiments is rejected later, inside the loop.
            if (experiments.Length != models.Length)
            {
                throw new ArgumentException(null, "experiments");
            }

            if (operationState == null)
            {
                throw new ArgumentNullException("operationState");
            }

            if (errors == null)
            {
                throw new ArgumentNullException("errors");
            }

            try
            {
                // Status is left unchanged when the engine supplies no text, which is the default.
                if (!string.IsNullOrEmpty(AnalysisStatusString))
                {
                    operationState.Status = AnalysisStatusString;
                }

                var ceh = errors.GetComponentErrorHandler(Id);

                // One child operation per model; each is marked completed in the inner finally
                // even when the loop breaks or throws, so no child is left open.
                var subOS = operationState.Bind(models.Length);
                var datasets = new List<AnalysisDataSet?>();
                var ok = true;
                for (var i = 0; i < models.Length; i++)
                {
                    // The location handler is created before the model's type is checked, so it
                    // needs only the base model's document.
                    var leh = ceh.GetLocationErrorHandler(new DocumentLocation(models[i].OriginalDocument));
                    var model = models[i] as M;
                    if (model == null)
                    {
                        throw new ArgumentException(null, "models");
                    }
                    if (experiments[i].Length == 0)
                    {
                        throw new ArgumentException(null, "experiments");
                    }

                    var exp = experiments[i];

                    try
                    {
                        // Parameter validity is checked once, against the first model's location,
                        // since the same parameter object is used for every model. An invalid set
                        // returns null without merging anything.
                        if (i == 0 && !analysisParameters2.IsValid(leh))
                        {
                            return null;
                        }

                        if (!CheckParameters(analysisParameters2, model, exp, ceh))
                        {
                            ok = false;
                            break;
                        }

                        // A fresh observer per model, so an error reported while analyzing one
                        // model does not stop the loop at a later one.
                        var oeh = new ObservedErrorHandler(errors);
                        // The last argument lets the engine know when it is handling the final
                        // model; with a single model, index 0 is also the last, so both flags
                        // hold.
                        var dataset = Analyze(analysisParameters2, model, i, i == models.Length - 1, exp, subOS[i], oeh);
                        if (dataset != null)
                        {
                            datasets.Add(dataset);
                        }

                        // Any of a null dataset, an error seen by the observed handler, or a
                        // cancelled child stops the loop; models after it are not analyzed, and
                        // the overall progress is then not set to complete.
                        if (dataset == null || oeh.HasError || subOS[i].CancellationToken.IsCancellationRequested)
                        {
                            ok = false;
                            break;
                        }

                        // Progress is forced to full only for a model that finished without error
                        // or cancellation.
                        subOS[i].Progress = 1.0f;
                    }
                    finally
                    {
                        subOS[i].MarkCompleted();
                    }
                }

                if (ok)
                {
                    operationState.Progress = 1.0f;
                }

                // Datasets gathered so far are merged even when the loop stopped early, so a
                // partial result may be returned. The merged set is named after the first model's
                // document.
                return AnalysisDataSetExtensions.Merge(datasets, models[0].OriginalDocument.Name);
            }
            finally
            {
                // The parent operation is always marked completed, including on the argument
                // exceptions thrown inside the loop and on the early null return.
                operationState.MarkCompleted();
            }
        }

        private bool CheckParameters(AP analysisParameters,
                                     M model, IEnumerable<IExperiment> experiments,
                                     ComponentErrorHandler ceh)
        {
            // Experiment parameters are keyed by name; two parameters sharing a name make the
            // dictionary construction throw.
            var parameterValues =
                GetExperimentParameters(analysisParameters, model).ToDictionary(ep => ep.Name);

            foreach (var experiment in experiments)
            {
            }

            return true;
        }

        /// <summary>
        /// Performs the actual analysis.
        /// </summary>
        /// <param name="analysisParameters">The analysis parameters to use.</param>
        /// <param name="model">The model being analyzed.</param>
        /// <param name="index">The index of the model being analyzed.</param>
        /// <param name="isLast">Indicates if this is the last model of the sequence being analyzed. This value is also
        /// true when the sequence has only one model.</param>
        /// <param name="modelParameters">The experiments.</param>
        /// <param name="operationState">The <see cref="T:Operation"/> representing the progress of the operation.</param>
        /// <param name="errors">The error stream.</param>
        /// <returns>An <see cref="AnalysisDataSet"/>.</returns>
        /// <remarks>Remember to set the <see cref="OperationState.Progress"/> on the operation.</remarks>
        protected abstract AnalysisDataSet Analyze(AP analysisParameters,
                                                   M model,
                                                   int index,
                                                   bool isLast,
                                                   IExperiment[] modelParameters,
                                                   OperationState operationState,
                                                   IErrorHandler errors);

        /// <summary>
        /// Returns a string to show in the status field.
        /// </summary>
        protected virtual string AnalysisStatusString
        {
            // Null means no status text is set before analysis.
            get { return null; }
        }

        /// <summary>
        /// Any experiment parameters this analysis engine needs running a given model with given parameters.
        /// </summary>
        /// <param name="analysisParameters">The analysis parameters in use.</param>
        /// <param name="model">The model.</param>
        /// <returns>An enumeration of parameters.</returns>
        protected abstract IEnumerable<IExperimentParameter> GetExperimentParameters(AP analysisParameters, M model);
    }
}
