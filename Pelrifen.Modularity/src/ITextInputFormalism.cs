using System.Collections.Generic;
using System.IO;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Extends the normal <see cref="IInputFormalism"/> with the ability to produce syntax highlighted <see cref="ITextDocument"/>s.  Most commonly, this interface will be implemented with respect to specific classes of textual languages.
    /// </summary>
    public interface ITextInputFormalism : IInputFormalism
    {
        /// <summary>
        /// Gets the collection of <see cref="SyntaxSpan">syntax spans</see> that are applied to documents created with respect to this formalism.
        /// </summary>
        IEnumerable<IEnumerable<SyntaxSpan>> SyntaxInformation { get; }

        /// <summary>
        /// Loads an <see cref="ITextDocument"/> from the streams contained in <paramref name="streams"/>.
        /// </summary>
        /// <param name="streams">Streams which are assumed to be open and positioned at their start, the caller is responsible for closing these streams.</param>
        /// <param name="fileNames">Filenames which are only relevant if <paramref name="streams"/> is <see langword="null"/>.</param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        /// <remarks>
        /// The specified <paramref name="operationState"/> and <paramref name="errors"/> arguments are intended for streamlining this process.  There are no guaranteed that the method itself did not cancel or throw an error, but this method is required to call them appropriately at some point during execution and return <see langword="null"/> if either one happened.
        /// </remarks>
        ITextDocument LoadDocument(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors);
    }
}
