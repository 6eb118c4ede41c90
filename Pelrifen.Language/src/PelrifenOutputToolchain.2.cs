using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System.ComponentModel.Composition;
using Pelrifen.Automaton;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Language
{
	/// <summary>
	/// A Pelrifen output toolchain, which converts from NSHA models to Pelrifen models.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class PelrifenOutputToolchain : IOutputToolchain
	{
		#region Fields

		/// <summary>
		/// The id of the NSHA to Pelrifen conversion.
		/// </summary>
		private static readonly Guid id = new Guid("1A0AC6E9-9F27-4FA0-A060-CBFC2106F447");

		#endregion

		#region Properties

		/// <summary>
		/// Gets the id of the component.
		/// </summary>
		public Guid Id
		{
			get { return id; }
		}

		/// <summary>
		/// Gets the name of the component.
		/// </summary>
		public string Name
		{
			get { return "Pelrifen"; }
		}

		/// <summary>
		/// Gets the description of the component.
		/// </summary>
		public string Description
		{
			get { return "The Pelrifen language"; }
		}

		/// <summary>
		/// Gets the modelling formalism of this toolchain.
		/// </summary>
		public Guid ModellingFormalism
		{
			get { return PelrifenComponents.PelrifenModellingFormalism; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Gets a new parameter object with parameters set to their default values.
		/// </summary>
		/// <returns>A newly created parameter object with default parameters.</returns>
		public IParameterObject GetDefaultOutputParameters()
		{
			// The conversion takes no options, so callers must pass back this exact parameter
			// type.
			return new EmptyParameterObject();
		}
		
		/// <summary>
		/// Gets the experiment parameters from the specified output parameter set and model.
		/// </summary>
		/// <param name="outputParameters">The output parameters obtained from a call to <see cref="GetDefaultOutputParameters"/>.</param>
		/// <param name="model">The model, for which the experiment parameters should be returned.</param>
		/// <returns>An enumerable collection of experiment parameters which affect the experiment.</returns>
		public IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject outputParameters, IModel model)
		{
			if (outputParameters == null)
			{
				throw new ArgumentNullException("outputParameters");
			}
			if (!(outputParameters is EmptyParameterObject))
			{
				throw new ArgumentException();
			}
			if (model == null)
			{
				throw new ArgumentNullException("model");
			}
			if (!(model is NSHAModel nsha))
			{
				throw new ArgumentException();
			}
			// Experiment parameters come straight from the source network, since the conversion
			// adds none.
			return nsha.Parameters;
		}

		/// <summary>
		/// Gets the restrictions placed on the model, given a set of output parameters.
		/// </summary>
		/// <param name="outputParameters">The output parameters obtained from a call to <see cref="GetDefaultOutputParameters"/>.</param>
		/// <returns>The exhaustive set of restrictions which must be fulfilled by the model.</returns>
		public IEnumerable<Guid> GetRestrictions(IParameterObject outputParameters)
		{
			return Enumerable.Empty<Guid>();
		}

		/// <summary>
		/// Transforms a model into another model based on the specified parameters.
		/// </summary>
		/// <param name="model">The model to transform.</param>
		/// <param name="outputParameters">The output parameter set which was obtained using a call to <see cref="GetDefaultOutputParameters"/>.</param>
		/// <param name="operationState">The operation state of this operation.</param>
		/// <param name="errors">An error handler.</param>
		/// <returns>The transformed model, or null, if an error has occurred.</returns>
		public IModel Convert(IModel model, IParameterObject outputParameters, OperationState operationState, IErrorHandler errors)
		{
			#region Checks

			if (model == null)
			{
				throw new ArgumentNullException("model");
			}
			if (outputParameters == null)
			{
				throw new ArgumentNullException("outputParameters");
			}
			if (operationState == null)
			{
				throw new ArgumentNullException("operationState");
			}
			if (errors == null)
			{
				throw new ArgumentNullException("errors");
			}
			if (model.ModellingFormalism != AutomatonComponents.NSHAModellingFormalism)
			{
				throw new ArgumentException();
			}
			if (!(outputParameters is EmptyParameterObject))
			{
				throw new ArgumentException();
			}

			#endregion

			// Two sub-steps share the progress: the transformation and the restriction check.
			var states = operationState.Bind(2);
			try
			{
				// Create transformation graph for Pelrifen programs.
				var conversionIds = new[]
				{
					PelrifenComponents.NSHAToPelrifenConversion,
				};
				var transformationGraph = new TransformationGraph(conversionIds);
				
				// Get default parameters for components.
				var parameters = transformationGraph.GetDefaultParameters();

				// Execute the transformation.
				var models = transformationGraph.Execute(model, parameters, states[0], errors);

				// Error or cancellation occurred.
				if (models == null || models.Any(m => m == null))
				{
					// A null list or a null entry signals error or cancellation; details are
					// already in the error handler.
					return null;
				}
				model = models[0];

				// Check restrictions.
				if (!this.GetRestrictions(outputParameters).CheckRestrictions(model, states[1], errors))
				{
					// With no restrictions declared this check passes, but a failure returns null.
					return null;
				}

				return model;
			}
			finally
			{
				// Marked completed on every exit path, including exceptions.
				operationState.MarkCompleted();
			}
		}

		#endregion
	}
}
