using System.Collections.Generic;
using System.IO;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents an input toolchain for Pelrifen.  Instances load <see cref="IModel"/>s directly from disk files, or from a given <see cref="IDocument"/>.
    /// </summary>
    /// <remarks>
    /// These can be seen as a combination of <see cref="IInputFormalism"/> and respective parsing functionality.
    /// </remarks>
    public interface IInputToolchain : IComponent
    {
        /// <summary>
        /// Gets a string that describes this input toolchain to the user.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the 128 bit ID of the <see cref="IInputFormalism"/> that this <see cref="IInputToolchain"/> accepts as input.
        /// </summary>
        System.Guid InputFormalism { get; }

        /// <summary>
        /// Gets an instance of the <see cref="IParameterObject"/> available to <see cref="Load"/> and through the <paramref name="inputParameters"/> argument.  Usually this will be taken from the toolchain's converter.
        /// </summary>
        IParameterObject GetDefaultInputParameters();

        /// <summary>
        /// Parses a <see cref="IModel"/> from the raw input.
        /// </summary>
        /// <param name="inputParameters">An instance of the <see cref="IParameterObject"/>.  The type  should be equal to the implementation returned by <see cref="IInputToolchain.GetDefaultInputParameters()"/>.</param>
        /// <param name="streams">Streams which are assumed to be open and positioned at their start, the caller is responsible for closing these streams.</param>
        /// <param name="fileNames">Filenames which are only relevant if <paramref name="streams"/> is <see langword="null"/>.</param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        /// <remarks>
        /// Implementations specify whether a mixture of streams and filenames may be specified.
        /// The specified <paramref name="operationState"/> and <paramref name="errors"/> arguments are intended for streamlining this process.  There are no guaranteed that the method itself did not cancel or throw an error, but this method is required to call them appropriately at some point during execution and return <see langword="null"/> if either one happened.
        /// </remarks>
        IModel Load(IParameterObject inputParameters, IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors);

        /// <summary>
        /// Parses a <see cref="IModel"/> from the raw input.
        /// </summary>
        /// <param name="inputParameters">An instance of the <see cref="IParameterObject"/>.  The type  should be equal to the implementation returned by <see cref="IInputToolchain.GetDefaultInputParameters()"/>.</param>
        /// <param name="document">A pre-loaded <see cref="IDocument"/>.</param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        /// <remarks>
        /// The specified <paramref name="operationState"/> and <paramref name="errors"/> arguments are intended for streamlining this process.  There are no guaranteed that the method itself did not cancel or throw an error, but this method is required to call them appropriately at some point during execution and return <see langword="null"/> if either one happened.
        /// </remarks>
        IModel Load(IParameterObject inputParameters, IDocument document, OperationState operationState, IErrorHandler errors);
    }
}
