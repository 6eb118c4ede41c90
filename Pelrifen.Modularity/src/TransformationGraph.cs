using System;
using System.Collections.Generic;
using System.Linq;


namespace Pelrifen.Modularity
{
	public static class TransformationGraphExtensions
	{
		/// <summary>
		/// Wraps the single model in a one-element array.
		/// </summary>
		public static IModel[]? ConvertChecked(
			this IModelConversion modelConversion,
			IParameterObject parameters,
			IModel input,
			OperationState operationState,
			IErrorHandler errors)
			=> modelConversion.ConvertChecked(parameters, new IModel[] { input }, operationState, errors);


		public static IModel[]? ConvertChecked(
			this IModelConversion modelConversion,
			IParameterObject parameters,
			IModel[] input,
			OperationState operationState,
			IErrorHandler errors)
		{
			// A null input returns null, so a failure in an earlier stage propagates without
			// further work.
			if (input == null)
				return null;

			try
			{
				// Two sub-states are bound: the first is used for the restriction check, and the
				// second is split further per input model.
				var operationStates = operationState.Bind(0.2f, 0.8f);

				if (!CheckRestrictions(modelConversion.GetSourceRestrictions(parameters), input, operationStates[0], errors))
				{
					return null;
				}

				// Cancellation is checked once here, after the checks; it is not checked between
				// conversions of the individual models.
				if (operationState.CancellationToken.IsCancellationRequested)
				{
					return null;
				}

				var innerOperationStates = operationStates[1].Bind(input.Length);

				var output = new List<IModel>();

				for (int i = 0; i < input.Length; ++i)
				{
					var transformed = modelConversion.Convert(parameters, input[i], innerOperationStates[i], errors);

					// One null conversion fails the whole batch, and outputs of earlier models are
					// discarded.
					if (transformed == null)
					{
						return null!;
					}

					// A conversion may yield zero or several models; all outputs are flattened in
					// input order.
					output.AddRange(transformed);
				}

				return output.ToArray();
			}
			finally
			{
				// The state is marked completed on every exit path, including exceptions.
				operationState.MarkCompleted();
			}
		}


		public static bool CheckRestrictions(
			this IEnumerable<Guid> restrictions,
			IModel input,
			OperationState operationState,
			IErrorHandler errors)
			=> CheckRestrictions(restrictions, new IModel[] { input }, operationState, errors);


		public static bool CheckRestrictions(
			this IEnumerable<Guid> restrictions,
			IModel[] input,
			OperationState operationState,
			IErrorHandler errors)
		{
			#pragma warning disable CS8602 // Dereference of a possibly null reference.

			// Empty input passes trivially, without binding sub-states.
			if (input.Length == 0)
			{
				return true;
			}

			var model_op_states = operationState.Bind(input.Length);

			try
			{
				for (int i = 0; i < input.Length; ++i)
				{
					try
					{
						// Null entries are skipped and count as passing.
						if (input[i] == null)
						{
							continue;
						}

						// Only restrictions the model does not already declare are checked.
						// Guid.Empty is always excluded, and Except also drops duplicates.
						var restrictions_ = restrictions.Except(input[i].Restrictions.Concat(new Guid[] { Guid.Empty })).ToArray();
						// Sub-states are bound only when there is something to check.
						var restriction_op_states = restrictions_.Length == 0 ? null! : model_op_states[i].Bind(restrictions_.Length);

						for (int j = 0; j < restrictions_.Length; ++j)
						{
							// Throws MissingComponentException if the restriction is not
							// registered as an IModelRestriction.
							var restriction = Components.GetRequired<IModelRestriction>(restrictions_[j]);
							var result = input[i].Check(restriction, restriction_op_states[j], errors);

							// Only an explicit true passes. False or null (undecided) fail, and so
							// does a pass once cancellation has been requested.
							if (result.HasValue && result.Value)
							{
								if (!operationState.CancellationToken.IsCancellationRequested)
								{
									continue;
								}
							}

							// Stops at the first failing restriction. The finally blocks still
							// mark this model and the overall state completed.
							return false;
						}

						model_op_states[i].Progress = 1.0f;
					}
					finally
					{
						model_op_states[i].MarkCompleted();
					}
				}

				operationState.Progress = 1.0f;

				return true;
			}
			finally
			{
				operationState.MarkCompleted();
			}

			#pragma warning restore CS8602 // Dereference of a possibly null reference.
		}
	}


	/// <summary>
	///   Represents a sequence of transformations from one formalism to another.
	/// </summary>
	public sealed class TransformationGraph
	{
		private readonly IModelConversion[] modelConversions;


		/// <summary>
		///   Initialises a new <see cref="TransformationGraph" />.
		/// </summary>
		/// <param name="modelConversions">
		///   An array with the GUIDs identifying the model conversions making up the new <see cref="TransformationGraph" />.
		/// </param>
		/// <exception cref="ArgumentNullException">
		///   <paramref name="modelConversions" /> is <see langword="null" />.
		/// </exception>
		/// <exception cref="ArgumentException">
		///   <paramref name="modelConversions" /> is empty.
		/// </exception>
		/// <exception cref="MissingComponentException">
		///   A component identified by any of the GUIDs in <paramref name="modelConversions" /> is not available or is not an <see cref="IModelConversion" />.
		/// </exception>
		public TransformationGraph(params Guid[] modelConversions)
		{
			if (modelConversions == null)
				throw new ArgumentNullException(nameof(modelConversions));
			if (modelConversions.Length == 0)
				throw new ArgumentException(null, nameof(modelConversions));

			// Filter out the (virtual) identity conversions:

			var list = new List<IModelConversion>(modelConversions.Length);

			for (int i = 0; i < modelConversions.Length; ++i)
			{
				// Guid.Empty stands for the identity conversion. A graph made only of these holds
				// no conversions, and Execute then returns its input unchanged.
				if (modelConversions[i] == Guid.Empty)
				{
					// Identity conversion; no-op.
					continue;
				}
				else
				{
					var mc = Components.GetRequired<IModelConversion>(modelConversions[i]);

					if (mc == null)
						throw new MissingComponentException(modelConversions[i]);

					list.Add(mc);
				}
			}

			this.modelConversions = list.ToArray();
		}


		/// <summary>
		/// Snapshots each conversion's defaults, keyed by ID. Looking up an ID not in this graph
		/// throws KeyNotFoundException, and a conversion that appears twice keeps the defaults
		/// fetched last.
		/// </summary>
		public Func<Guid, IParameterObject> GetDefaultParameters()
		{
			var defaultParameters = new Dictionary<Guid, IParameterObject>();

			foreach (var modelConversion in modelConversions)
			{
				defaultParameters[modelConversion.Id] = modelConversion.GetDefaultConversionParameters();
			}

			return key => defaultParameters[key];
		}


		public IModel[]? Execute(IModel model, Func<Guid, IParameterObject> parameters, OperationState operationState, IErrorHandler errors)
		{
			if (model == null)
				throw new ArgumentNullException(nameof(model));

			return Execute(new IModel[] { model }, parameters, operationState, errors);
		}


		/// <summary>
		///   Transforms an array of models according to this <see cref="TransformationGraph" />.
		/// </summary>
		/// <param name="models">
		///   The initial input models.
		/// </param>
		/// <param name="parameters">
		///   An object mapping <see cref="IModelConversion" /> IDs to <see cref="IParameterObject" />s containing the parameters for conversions concerned.
		/// </param>
		/// <param name="operationState">
		///   An object that allows inspecting and cancelling the operation.
		/// </param>
		/// <param name="errors">
		///   An <see cref="IErrorHandler" /> that receives any warnings or errors during the transformation.
		/// </param>
		/// <returns>
		///   An <see cref="IModel" />[] containing the transformation result.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		///   <paramref name="models" />, <paramref name="parameters" />, <paramref name="operationState" />, or <paramref name="errors" /> are <see langword="null" />.
		/// </exception>
		public IModel[]? Execute(IModel[] models, Func<Guid, IParameterObject> parameters, OperationState operationState, IErrorHandler errors)
		{
			if (models == null)
				throw new ArgumentNullException(nameof(models));
			if (parameters == null)
				throw new ArgumentNullException(nameof(parameters));
			if (operationState == null)
				throw new ArgumentNullException(nameof(operationState));
			if (errors == null)
				throw new ArgumentNullException(nameof(errors));
			// An identity graph returns the same input array and leaves operationState untouched.
			if (modelConversions.Length == 0)
				return models;

			try
			{
				var stageOperationStates = operationState.Bind(modelConversions.Length);

				for (int i = 0; i < modelConversions.Length; ++i)
				{
					// Cancellation is checked before each stage.
					if (operationState.CancellationToken.IsCancellationRequested)
					{
						return null;
					}

					// Each stage's output becomes the next stage's input, with parameters looked
					// up by conversion ID.
					models = modelConversions[i].ConvertChecked(parameters(modelConversions[i].Id), models, stageOperationStates[i], errors);

					if (models == null)
						return null;
				}

				// An empty final result is treated as failure: null is returned and progress is
				// not set to 1.
				if (models.Length == 0)
					models = null;

				if (models != null)
					operationState.Progress = 1.0f;

				return models;
			}
			finally
			{
				operationState.MarkCompleted();
			}
		}


		/// <summary>
		///   Gets the modelling formalism that this <see cref="TransformationGraph" /> takes as input.
		/// </summary>
		/// <value>
		///   The GUID of the modelling formalism that this <see cref="TransformationGraph" /> takes as input, or <see cref="Guid.Empty" /> if this <see cref="TransformationGraph" /> describes the identity transformation.
		/// </value>
		public Guid InputFormalism
			=> modelConversions.Length == 0 ? Guid.Empty : modelConversions[0].SourceFormalism;


		/// <summary>
		///   Gets the modelling formalism that this <see cref="TransformationGraph" /> produces as output.
		/// </summary>
		/// <value>
		///   The GUID of the modelling formalism that this <see cref="TransformationGraph" /> produces as output, or <see cref="Guid.Empty" /> if this <see cref="TransformationGraph" /> describes the identity transformation.
		/// </value>
		public Guid OutputFormalism
			=> modelConversions.Length == 0 ? Guid.Empty : modelConversions[modelConversions.Length - 1].TargetFormalism;
	}
}
