using System;
using System.Collections.Generic;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents a <see cref="IModel"/> in the software.  This interface specifies no means of performing an analysis, as these are carried out by <see cref="IAnalysisEngine"/> instances.
    /// </summary>
    /// <remarks>
    /// Every <see cref="IModel"/> is part of a certain \refi{modelling formalism}; this is specified via its <see cref="IModel.ModellingFormalism"/>.  The interface member <see cref="IModel.Restrictions"/> enumerates \refi{model restriction}s that this model fulfils.  Operations for transforming models provided by Pelrifen, such as \refi{model conversion}, \refi{model checking} or \refi{simulation}, require certain restrictions on their input.
    /// <see cref="IModel"/>s may also carry \refi{tags}; these are arbitrary objects that are attached to a top-level model (that has not been composed) or a certain collection of modules (in which case all new members are assumed to inherit all tags).  Tags are preserved under transformations.
    /// </remarks>
    public interface IModel
    {
        /// <summary>
        /// Gets the 128 bit ID of the <see cref="IModellingFormalism"/> of which this <see cref="IModel"/> is an instance.
        /// </summary>
        /// <remarks>
        /// This value must be one of the <see cref="IModellingFormalism"/> implementations that the executing Pelrifen version exposes.  Hence, it may not be specified as <see cref="Guid.Empty"/>.
        /// </remarks>
        Guid ModellingFormalism { get; }

        /// <summary>
        /// Gets the collection of <see cref="IModelRestriction">restrictions</see> this model fulfills.
        /// </summary>
        IEnumerable<Guid> Restrictions { get; }

        /// <summary>
        /// Gets the properties specified within this <see cref="IModel"/>, ordered in the same way that the properties were specified in <see cref="IModel.OriginalDocument"/>.  For some formalisms, this collection always only comprises one <see cref="IProperty"/>.
        /// </summary>
        IEnumerable<IProperty> Properties { get; }

        /// <summary>
        /// Gets the <see cref="IDocument"/> that, to the knowledge of this <see cref="IModel"/>, comprises the original representation of this <see cref="IModel"/>.  Implementors should select an <see cref="IDocumentPart"/> where appropriate, yet an explicit <see cref="IDocumentPart"/> (which is only available for text documents) is optional.
        /// </summary>
        /// <remarks>
        /// As Pelrifen propagates the <see cref="IModel.OriginalDocument"/> through transformations, one can use <c>m.OriginalDocument</c> to access the original <see cref="IDocument"/> induced by any model <c>m</c>.
        /// </remarks>
        IDocument Document { get; }

        /// <summary>
        /// Gets the <see cref="IDocument"/> for editing the model expressed by this <see cref="IModel"/> or, in case the original document comprises more files, the relevant part of the original document.
        /// </summary>
        IDocument OriginalDocument { get; }

        /// <summary>
        /// Gets the collection of tags applied to this model.  This usually only makes sense when specified for non-top level models.
        /// </summary>
        IEnumerable<object> Tags { get; }

        /// <summary>
        /// Converts this <see cref="IModel"/> to an <see cref="IDocument"/> that can be published.
        /// </summary>
        /// <param name="name">The name of the document to produce.</param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        /// <remarks>
        /// The specified <paramref name="operationState"/> and <paramref name="errors"/> arguments are intended for streamlining this process.  There are no guaranteed that the method did not cancel or throw an error, but these method is required to call them appropriately at some point during execution and return <see langword="null"/> if either one happened.
        /// </remarks>
        /// <remarks>The resulting document should be a newly created <see cref="IDocument"/>, which is <i>no</i> copy of <see cref="IModel.Document"/>.  The <see cref="IDocument.Parts"/> property of the resulting document should represent the same model as this <see cref="IModel"/> represents.</remarks>
        IDocument ToDocument(string name, OperationState operationState, IErrorHandler errors);

        /// <summary>
        /// Checks whether this <see cref="IModel"/> conforms to the specified restriction.
        /// </summary>
        /// <param name="restriction">The restriction to check for.</param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        Nullable<bool> Check(IModelRestriction restriction, OperationState operationState, IErrorHandler errors);

        /// <summary>
        /// Removes the specified properties that belong to this model.  Any property that is not present in <see cref="IModel.Properties"/> is ignored.  If there remains at least one property in the result, a clone of this <see cref="IModel"/> is created which restricts <see cref="IModel.Properties"/> to the remaining properties and has everything else equal to this <see cref="IModel"/>.
        /// </summary>
        /// <param name="propertiesToRemove">The properties to remove.</param>
        /// <returns>A clone of this model with the specified properties removed, if there remains at least one.  Otherwise, the original reference is returned.</returns>
        IModel RemoveProperties(IEnumerable<IProperty> propertiesToRemove);
    }
}
