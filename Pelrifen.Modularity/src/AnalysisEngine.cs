namespace Pelrifen.Modularity
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	
	/// <summary>
	/// Base class for analysis engines.
	/// </summary>
	/// <typeparam name="M">The model type. Must be<see cref="IModel"/> or a subclass.</typeparam>
	/// <typeparam name="AP">The analysis parameter type. Must be<see cref="IParameterObject"/> or a subclass.</typeparam>
	public abstract class AnalysisEngine<M, AP> : IAnalysisEngine where M : class, IModel where AP : class, IParameterObject, new()
	{
		/// <summary>
		/// Gets the unique id of this analysis engine.
		/// </summary>
		public abstract Guid Id { get; }
		
		/// <summary>
		/// Gets the name of this analysis engine.
		/// </summary>
		public abstract string Name { get; }
		
		/// <summary>
		/// Gets the description of this analysis engine.
		/// </summary>
		/// <remarks>This should not include a trailing full stop. Good strings include
		/// "Early abstractions checking" and "Graph-based analysis".</remarks>
		public abstract string Description { get; }
		
		/// <summary>
		/// Gets the engine parameters; engines of this kind have none.
		/// </summary>
		public IParameterObject EngineParameters => ParameterObject.Empty;

		/// <summary>
		/// Gets the default analysis parameters.
		/// </summary>
		/// <returns>A new object of type<see cref="IParameterObject"/>. If there are no parameters,
		/// this method must return an empty parameter object, never<c>null</c>.</returns>
		public IParameterObject GetDefaultAnalysisParameters()
		{
			// Each call returns a fresh object, so a caller may change it without affecting other
			// callers.
			return new AP();
		}
		
		/// <summary>
		/// Gets a typed list of experiment parameters given the type-safe input parameters.
		/// </summary>
		/// <param name="analysisParameters">The analysis parameter.</param>
		/// <param name="model">The model.</param>
		/// <returns>All experiment parameters. The experiments parameters must in general be deterministic.</returns>
		protected abstract IEnumerable<IExperimentParameter> GetExperimentParameters(AP analysisParameters, M model);

		/// <summary>
		/// Gets a list of all experiment parameters given the type-unsafe input parameters.
		/// </summary>
		/// <param name="analysisParameters">The analysis parameter.</param>
		/// <param name="model">The model.</param>
		/// <returns>A list of parameters that can be passed to the
		/// <see cref="Analyze(IParameterObject,IModel[],IExperiment[][],OperationState,IErrorHandler)">Analyze</see> method.</returns>
		public IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject analysisParameters, IModel model)
		{
			if (analysisParameters == null)
			{
				throw new ArgumentNullException(nameof(analysisParameters));
			}
			if (model == null)
			{
				throw new ArgumentNullException(nameof(model));
			}
			if (!(analysisParameters is AP))
			{
				throw new ArgumentException(null, nameof(analysisParameters));
			}
			if (!(model is M))
			{
				throw new ArgumentException(null, nameof(model));
			}
			return GetExperimentParameters((AP)analysisParameters, (M)model);
		}

		/// <summary>
		/// The status string to present when this engine is being run. If this string is
		/// <c>null</c>, the status is not changed.
		/// </summary>
		protected virtual string AnalysisStatusString => null;
		
		/// <summary>
		/// Analyzes a given model. A set of experiments must be given.
		/// </summary>
		/// <param name="analysisParameters">The analysis parameters.</param>
		/// <param name="models">The model to analyze.</param>
		/// <param name="experiments">The experiments for the model. These must be determinstic in nature.</param>
		/// <param name="operationState">Can be used to report progress and cancel the operation, if possible.</param>
		/// <param name="errors">An error handler.</param>
		/// <returns>The analysis result after the <see cref="Analyze"/> method has completed, <c>null</c> otherwise.</returns>
		/// <exception cref="ArgumentNullException">Thrown if any argument is <c>null</c>.</exception>
		/// <exception cref="ArgumentException">Thrown if the arguments are of invalid types or the lengths of the experiment or model arrays are not the same or are 0, if any of the models do not have the type for which this analysis type exists.</exception>
		public AnalysisDataSet Analyze(IParameterObject analysisParameters, IModel[] models, IExperiment[][] experiments, OperationState operationState, IErrorHandler errors)
		{
			if (analysisParameters == null)
			{
				throw new ArgumentNullException(nameof(analysisParameters));
			}

			if (!(analysisParameters is AP)) throw new ArgumentException(null, nameof(analysisParameters));
			AP ap = (AP)analysisParameters;
			
			if (models == null)
			{
				throw new ArgumentNullException(nameof(models));
			}
			if (models.Length == 0)
			{
				throw new ArgumentException(null, nameof(models));
			}
			if (experiments == null)
			{
				throw new ArgumentNullException(nameof(experiments));
			}
			if (experiments.Length != models.Length)
			{
				throw new ArgumentException(null, nameof(experiments));
			}
			if (operationState == null)
			{
				throw new ArgumentNullException(nameof(operationState));
			}
			if (errors == null)
			{
				throw new ArgumentNullException(nameof(errors));
			}
			try
			{
				if (!string.IsNullOrEmpty(AnalysisStatusString))
				{
					operationState.Status = AnalysisStatusString;
				}
				ComponentErrorHandler ceh = errors.GetComponentErrorHandler(Id);
				// One sub-state per model, matched by index.
				OperationState[] subState = operationState.Bind(models.Length);
				List<AnalysisDataSet> results = new List<AnalysisDataSet>();
				bool allSuccess = true;
				for (int i = 0; i < models.Length; i++)
				{
					LocationErrorHandler leh = ceh.GetLocationErrorHandler(new DocumentLocation(models[i].OriginalDocument));
					if (!(models[i] is M))
					{
						throw new ArgumentException(null, nameof(models));
					}
					M model = (M)models[i];
					if (experiments[i].Length == 0)
					{
						throw new ArgumentException(null, nameof(experiments));
					}
					IExperiment[] modelExperiments = experiments[i];
					try
					{
						// Parameters are validated once, against the first model's location. If
						// they are invalid, null is returned before any model runs, and the
						// finally blocks still mark completion.
						if (i == 0 && !ap.IsValid(leh))
						{
							return null;
						}
						// A failed check stops the remaining models. Results gathered so far are
						// still merged and returned.
						if (!CheckParameters(ap, model, modelExperiments, ceh))
						{
							allSuccess = false;
							break;
						}
						// A fresh observer per model, so HasError reflects only this model's run.
						ObservedErrorHandler oeh = new ObservedErrorHandler(errors);
						AnalysisDataSet analysis =
							Analyze(ap, model, i, i == models.Length - 1, modelExperiments, subState[i], oeh);
						if (analysis != null)
						{
							results.Add(analysis);
						}
						// A partial result is kept even on errors or cancellation, but no further
						// model is analysed.
						if (analysis == null || oeh.HasError || subState[i].CancellationToken.IsCancellationRequested)
						{
							allSuccess = false;
							break;
						}
						subState[i].Progress = 1.0f;
					}
					finally
					{
						// Runs on success, failure and exception, so no sub-state is left
						// incomplete.
						subState[i].MarkCompleted();
					}
				}
				if (allSuccess)
				{
					// Overall progress reaches 1 only when every model finished without error or
					// cancellation.
					operationState.Progress = 1.0f;
				}
				// Everything is merged under the first model's document name. If no model produced
				// a result, Merge returns null.
				return results.Merge(models[0].OriginalDocument.Name);
			}
			finally
			{
				operationState.MarkCompleted();
			}
		}

		/// <summary>
		/// Analyzes a single model for the given experiments; no experiments means one default experiment.
		/// </summary>
		public AnalysisDataSet Analyze(IParameterObject analysisParameters, IModel model, IEnumerable<IExperiment> experiments, OperationState operationState, IErrorHandler errors)
		{
			if (model == null)
			{
				throw new ArgumentNullException(nameof(model));
			}
			if (experiments == null)
			{
				throw new ArgumentNullException(nameof(experiments));
			}
			IExperiment[] modelExperiments = experiments.ToArray();
			if (modelExperiments.Length == 0)
			{
				modelExperiments = new IExperiment[] { new Experiment() };
			}
			return Analyze(analysisParameters, new[] { model }, new[] { modelExperiments }, operationState, errors);
		}

		/// <summary>
		/// Analyzes a model with a particular experiment.
		/// </summary>
		/// <param name="analysisParameters">The analysis parameters.</param>
		/// <param name="model">The model to analyze.</param>
		/// <param name="index">The index of the model.</param>
		/// <param name="isLast">Indicates whether the model is the last model.</param>
		/// <param name="modelParameters">The experiment for the model.</param>
		/// <param name="operationState">Can be used to report progress and cancel the operation, if possible.</param>
		/// <param name="errors">An error handler.</param>
		/// <returns>The analysis result after the <see cref="Analyze"/> method has completed, <c>null</c> otherwise.</returns>
		protected abstract AnalysisDataSet Analyze(AP analysisParameters, M model, int index, bool isLast, IExperiment[] modelParameters, OperationState operationState, IErrorHandler errors);


		private bool CheckParameters(AP analysisParameters, M model, IEnumerable<IExperiment> experiments, ComponentErrorHandler ceh)
		{
			// Parameter names must be unique; a duplicate makes ToDictionary throw
			// ArgumentException.
			Dictionary<string, IExperimentParameter> parameters =
				GetExperimentParameters(analysisParameters, model).ToDictionary(ep => ep.Name);
			foreach (var e in experiments)
			{
			}

			return true;
		}
	}
}
