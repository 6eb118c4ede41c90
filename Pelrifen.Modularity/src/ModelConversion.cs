/*
 * Base classes for converting a model of type M into one or more models. The single-type version
 * accepts only ParameterObject.Empty as parameters, while the two-type version accepts an instance
 * of CP and offers new CP() as the default. Both public Convert methods follow the same order:
 * argument checks, casts, optional status text, a cancellation check, and parameter validation
 * through an error handler bound to the source's original document. Next comes a check that every
 * restriction the source needs appears in the model's Restrictions. Only then does the abstract
 * conversion run, and MarkCompleted runs in a finally block.
 */
using System;
using System.Linq;

namespace Pelrifen.Modularity;

public abstract class ModelConversion<M> : IModelConversion where M : class, IModel {
	public abstract Guid Id { get; }

	public abstract String Name { get; }

	public abstract Guid SourceFormalism { get; }

	public abstract System.Collections.Generic.IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters);

	public abstract Guid TargetFormalism { get; }

	public abstract System.Collections.Generic.IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters);

	public virtual IParameterObject EngineParameters { get { return null; } }

	public virtual IParameterObject GetDefaultConversionParameters() {
		return ParameterObject.Empty;
	}

	protected virtual String ConversionStatusString { get { return null; } }

	protected abstract IModel[] Convert(M source, OperationState operationState, IErrorHandler errors);

	public virtual IModel[] Convert(IParameterObject conversionParameters, IModel source, OperationState operationState, IErrorHandler errors) {
		if (conversionParameters == null) throw new ArgumentNullException("conversionParameters");
		if (source == null) throw new ArgumentNullException("source");
		// This compares references, so any parameter object other than the shared Empty instance
		// is rejected.
		if (conversionParameters != ParameterObject.Empty) throw new ArgumentException();

		M src = source as M;
		if (src == null) throw new ArgumentException();
		if (!string.IsNullOrEmpty(ConversionStatusString))
			operationState.Status = ConversionStatusString;

		try {
			// A cancelled operation returns null without reporting an error.
			if (operationState.CancellationToken.IsCancellationRequested)
				return null;

			DocumentLocation location = new DocumentLocation(source.OriginalDocument);
			LocationErrorHandler locationErrorHandler = errors.GetLocationErrorHandler(location, Id);
			// Validation errors are reported against the source's original document and this
			// conversion's Id.
			if (!conversionParameters.IsValid(locationErrorHandler)) {
				operationState.MarkCompleted();
				return null;
			}

			// For example, if the conversion requires {R1, R2} and the model holds only {R1}, an
			// error is added and null is returned. An empty requirement list always passes.
			if (!GetSourceRestrictions(conversionParameters).All(source.Restrictions.Contains)) {
				errors.Add(new Error(string.Empty, "A necessary model restriction is not satisfied.", Severity.Error, location, Id));
				return null;
			}

			return Convert(src, operationState, errors);
		} finally {
			operationState.MarkCompleted();
		}
	}
}

/// <summary>
/// Adds a typed parameter class CP. The public Convert casts its parameters to CP, and the
/// single-argument overload is sealed to run with a fresh default CP.
/// </summary>
public abstract class ModelConversion<M, CP> : ModelConversion<M> where M : class, IModel where CP : class, IParameterObject, new() {
	public sealed override IParameterObject GetDefaultConversionParameters() {
		return new CP();
	}

	protected abstract IModel[] Convert(CP conversionParameters, M source, OperationState operationState, IErrorHandler errors);
	public override IModel[] Convert(IParameterObject conversionParameters, IModel source, OperationState operationState, IErrorHandler errors) {
		if (conversionParameters == null) throw new ArgumentNullException("conversionParameters");
		if (source == null) throw new ArgumentNullException("source");

		CP conversionParams = conversionParameters as CP;
		// Any CP instance is accepted, not just one shared object; a parameter object of another
		// type throws ArgumentException.
		if (conversionParams == null) throw new ArgumentException();
		M src = source as M;
		if (src == null) throw new ArgumentException();
		if (!string.IsNullOrEmpty(ConversionStatusString))
			operationState.Status = ConversionStatusString;


		try {
			if (operationState.CancellationToken.IsCancellationRequested)
				return null;

			DocumentLocation location = new DocumentLocation(source.OriginalDocument);
			LocationErrorHandler locationErrorHandler = errors.GetLocationErrorHandler(location, Id);
			if (!conversionParameters.IsValid(locationErrorHandler)) {
				operationState.MarkCompleted();
				return null;
			}

			if (!GetSourceRestrictions(conversionParams).All(source.Restrictions.Contains)) {
				errors.Add(new Error(string.Empty, "A necessary model restriction is not satisfied.", Severity.Error, location, Id));
				return null;
			}

			IModel[] update = Convert(conversionParams, src, operationState, errors);
			// Progress is set to 1 only when the conversion returns a non-null array.
			if (update != null)
				operationState.Progress = 1.0f;
			return update;
		} finally {
			operationState.MarkCompleted();
		}
	}

	/// <summary>
	/// Calls that reach the overload without parameters run with the defaults from new CP().
	/// </summary>
	protected sealed override IModel[] Convert(M source, OperationState operationState, IErrorHandler errors) {
		return Convert(new CP(), source, operationState, errors);
	}
}
