using System.Collections.Generic;
using System.IO;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents an input formalism for Pelrifen.  Instances construct new empty <see cref="IDocument"/>s of a specific format.  The user can use this document for editing the input files.
    /// </summary>
    public interface IInputFormalism : IComponent
    {
        /// <summary>
        /// Gets the collection of legal <see cref="FileType">file types</see> for this <see cref="IInputFormalism"/>, ordered by decreasing preference.
        /// </summary>
        /// <remarks>
        /// To avoid confusing overload with base cases, this property postulates that one of the file types must be passed; in particular this enumeration is non-empty.  However, the <see cref="FileType.Extensions">list of accepted file extensions</see> of each <see cref="FileType"/> may be empty.  This enables users to save to a specific file type without giving a file extension; implementors should interpret the respective lack of a file extension as a command to not use any file extension at all.  Note that every method argument that specifies a file type still always require a non-empty string.
        /// </remarks>
        IEnumerable<IEnumerable<FileType>> FileTypes { get; }

        /// <summary>
        /// Gets the collection of descriptions of input files this <see cref="IInputFormalism"/> loads and/or saves.
        /// </summary>
        IEnumerable<string> FileDescriptions { get; }

        /// <summary>
        /// Gets the 128 bit ID of the <see cref="IModellingFormalism"/> this <see cref="IInputFormalism"/> Will attempt to parse loaded files into.
        /// </summary>
        System.Guid ModellingFormalism { get; }

        /// <summary>
        /// Loads a document from the streams contained in <paramref name="streams"/>.
        /// </summary>
        /// <param name="streams">Streams which are assumed to be open and positioned at their start, the caller is responsible for closing these streams.</param>
        /// <param name="fileNames">Filenames which are only relevant if <paramref name="streams"/> is <see langword="null"/>.</param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        /// <remarks>
        /// The specified <paramref name="operationState"/> and <paramref name="errors"/> arguments are intended for streamlining this process.  There are no guaranteed that the method itself did not cancel or throw an error, but this method is required to call them appropriately at some point during execution and return <see langword="null"/> if either one happened.
        /// </remarks>
        IDocument LoadDocument(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors);
    }
}
