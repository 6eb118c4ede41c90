/*
 * Base model that keeps its document, its original document, its tags and the IDs of restrictions
 * that were checked and satisfied. Work that depends on the formalism is left to subclasses:
 * property removal, converting one experiment binding and naming the formalism. The public
 * wrappers validate arguments and call the abstract overloads. They set progress to 1 only on a
 * non-null result and mark the operation state completed in a finally block. Restrictions grows
 * each time Check succeeds, and FormatTags joins the tag texts into one comma-separated string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pelrifen.Modularity;

public abstract class Model : IModel {
	private readonly object[] tags;
	private readonly IDocument document;
	private readonly IDocument originalDocument;
	private readonly IList<Guid> restrictions;

	public Model(IDocument document, IDocument originalDocument, IEnumerable<Guid> guaranteedRestrictions,
				 IEnumerable<object> tags) {
		if (originalDocument == null) throw new ArgumentNullException("originalDocument");
		if (tags == null) throw new ArgumentNullException("tags");
		this.document = document;
		this.originalDocument = originalDocument;
		// Copies the guaranteed restrictions into a private list, so later additions by Check
		// never touch the caller's sequence. A null argument gives an empty list.
		restrictions = guaranteedRestrictions == null ? new List<Guid>(0) : new List<Guid>(guaranteedRestrictions);
		// An object[] passed in is kept as it is; any other sequence is copied into a new array.
		this.tags = (tags as object[]) ?? tags.ToArray();
	}

	public abstract IDocument ToDocument(string name, OperationState operationState, IErrorHandler errors);

	public abstract Guid ModellingFormalism { get; }

	public System.Boolean? Check(IModelRestriction restriction, OperationState operationState, IErrorHandler errors) {
		if (restriction == null) throw new ArgumentNullException("restriction");
		if (operationState == null) throw new ArgumentNullException("operationState");
		if (errors == null) throw new ArgumentNullException("errors");

		System.Boolean? satisfied = restriction.Check(this, operationState, errors);

		// A null (undecided) or false result leaves the list unchanged. Checking the same
		// restriction twice adds its Id twice.
		if (satisfied.HasValue && satisfied.Value)
			lock (restrictions) { restrictions.Add(restriction.Id); }
		return satisfied;
	}

	protected abstract IModel RemoveProperties(Predicate<IProperty> removeProperty);

	public virtual IModel RemoveProperties(IEnumerable<IProperty> propertiesToRemove) {
		if (propertiesToRemove == null) throw new ArgumentNullException("propertiesToRemove");

		// As IModel specifies: the original reference is returned when no property would remain.
		HashSet<IProperty> remove = new HashSet<IProperty>(propertiesToRemove);
		// Duplicates collapse in the set. For example, properties {a, b} with {a, b} to remove
		// leave nothing, so the predicate overload is never called.
		if (!Properties.Any(p => !remove.Contains(p)))
			return this;
		return RemoveProperties(p => remove.Contains(p));
	}

	public virtual IModel RemoveProperties(Predicate<IProperty> removeProperty, OperationState operationState, IErrorHandler errors) {
		if (removeProperty == null) throw new ArgumentNullException("removeProperty");
		if (operationState == null) throw new ArgumentNullException("operationState");
		if (errors == null) throw new ArgumentNullException("errors");

		try {
			// A null result signals failure; MarkCompleted still runs through the finally block.
			IModel result = RemoveProperties(removeProperty);
			if (result != null)
				operationState.Progress = 1.0f;
			return result;
		} finally {
			operationState.MarkCompleted();
		}
	}

	public abstract IEnumerable<IProperty> Properties { get; }

	public abstract IEnumerable<IExperimentParameter> GetBindingParameters();

	protected abstract IModel ToAutomataNetwork(IExperiment binding, OperationState operationState, IErrorHandler errors);

	public virtual IModel[] ToAutomataNetwork(IExperiment[] bindings, OperationState operationState, IErrorHandler errors) {
		if (bindings == null) throw new ArgumentNullException("bindings");
		if (operationState == null) throw new ArgumentNullException("operationState");
		if (errors == null) throw new ArgumentNullException("errors");
		if (bindings.Length == 0) throw new ArgumentException(null, "bindings");

		try {
			// Bind splits the state into one child per binding, and each conversion reports
			// through the child at the same index.
			OperationState[] partOperationStates = operationState.Bind(bindings.Length);
			IModel[] result = new IModel[bindings.Length];
			for (int i = 0; i < bindings.Length; i++) {
				IModel converted = ToAutomataNetwork(bindings[i], partOperationStates[i], errors);
				// The first null conversion abandons the whole array and returns null; the later
				// bindings are never converted.
				if ((result[i] = converted) == null)
					return null;
			}
			operationState.Progress = 1.0f;
			return result;
		} finally {
			operationState.MarkCompleted();
		}
	}

	public IEnumerable<object> Tags { get { return tags; } }

	public IDocument Document { get { return document; } }
	public IDocument OriginalDocument { get { return originalDocument; } }

	public IEnumerable<Guid> Restrictions { get { return restrictions; } }

	public static string FormatTags(Model model, IFormatProvider provider, System.Boolean modifyTagCapitalisation = true) {
		if (!model.tags.Any())
			return string.Empty;

		StringBuilder tagsString = new StringBuilder();
		foreach (object tag in model.tags) {
			string tagString;
			IExperiment binding = tag as IExperiment;
			// Experiments use their provider-aware ToString, other IFormattable tags use ToString
			// with a null format, and anything else uses plain ToString.
			if (binding != null)
				tagString = binding.ToString(provider);
			else {
				IFormattable formattableTag = tag as IFormattable;
				if (formattableTag != null)
					tagString = formattableTag.ToString(null, provider);
				else
					tagString = tag.ToString();
			}
			// Tags whose text is empty are skipped, and no separator is added for them.
			if (!string.IsNullOrEmpty(tagString)) {
				if (tagsString.Length == 0)
					tagsString.Append(tagString);
				else {
					tagsString.Append(", ");
					// For example, tags "Alpha" and "Beta" give "Alpha, beta". The first tag keeps
					// its case, and later one-character tags are never lowercased.
					if (modifyTagCapitalisation)
						tagsString.Append(
							tagString.Length > 1 ? char.ToLower(tagString[0]) + tagString.Substring(1) : tagString);
					else
						tagsString.Append(tagString);
				}
			}
		}
		return tagsString.ToString();
	}
}
