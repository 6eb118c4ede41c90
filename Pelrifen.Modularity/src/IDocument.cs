using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents a document that is visible to the user.
    /// </summary>
    /// <remarks>
    /// An instance is always associated to a specific <see cref="IInputFormalism"/> through <see cref="IDocument.InputFormalism"/>.  Instances also expose a collection of <see cref="IDocumentPart"/>s via <see cref="IDocument.Parts"/>.  Whether these parts are exposed as individual editors is implementation-specific.
    /// </remarks>
    public interface IDocument : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the 128 bit ID of the <see cref="IInputFormalism"/> for this <see cref="IDocument"/>.
        /// </summary>
        Guid InputFormalism { get; }

        /// <summary>
        /// Gets the name of this <see cref="IDocument"/> as it is displayed to the end user.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets a list of <see cref="IDocumentPart"/>s that compose this <see cref="IDocument"/>.
        /// </summary>
        IEnumerable<IDocumentPart> Parts { get; }

        /// <summary>
        /// Parses a <see cref="IModel"/> from the raw information available.
        /// </summary>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        /// <remarks>
        /// The specified <paramref name="operationState"/> and <paramref name="errors"/> arguments are intended for streamlining this process.  There are no guaranteed that the method itself did not cancel or throw an error, but this method is required to call them appropriately at some point during execution and return null if either one happened.
        /// </remarks>
        IModel Parse(OperationState operationState, IErrorHandler errors);

        /// <summary>
        /// Overwrite the i'th output stream in <paramref name="streams"/> with a textual representation of the document part whose <see cref="IDocumentPart.Name"/> is the i'th entry in <paramref name="fileNames"/>.
        /// </summary>
        /// <param name="streams">Streams which are assumed to be open and truncated, the caller is responsible for closing these streams.</param>
        /// <param name="fileNames">Filenames which are only relevant if <paramref name="streams"/> is <see langword="null"/>.</param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        /// <returns>True if the document was successfully saved.</returns>
        /// <remarks>
        /// The specified <paramref name="operationState"/> and <paramref name="errors"/> arguments are intended for streamlining this process.  There are no guaranteed that the method itself did not cancel or throw an error, but this method is required to call them appropriately at some point during execution and return <see langword="false"/> if either one happened.
        /// </remarks>
        bool Save(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors);
    }
}
