using System.Collections.Generic;
using System.IO;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents a textual representation of a <see cref="IModel"/> which is offered for export.
    /// </summary>
    /// <remarks>
    /// The difference to <see cref="IOutputToolchain"/> is that instances do not define a modelling formalism nor restrictions on said formalism.
    /// </remarks>
    public interface IExportConversion : IComponent
    {
        /// <summary>
        /// Gets the file extension preferentially used by this export conversion.
        /// </summary>
        string FileExtension { get; }

        /// <summary>
        /// Gets an empty <see cref="IParameterObject"/> used for specifying engine parameters.  This <see cref="IParameterObject"/> must not specify any parameters involving state.
        /// </summary>
        IParameterObject EngineParameters { get; }

        /// <summary>
        /// Gets an instance of the <see cref="IParameterObject"/> available to <see cref="Export"/> through the <paramref name="conversionParameters" />.  The possible <see cref="IParameterObject"/>s from <see cref="IExportConversion"/>s and <see cref="IOutputToolchain"/>s may differ.
        /// </summary>
        IParameterObject GetDefaultConversionParameters();

        /// <summary>
        /// Gets all experiments the given <paramref name="conversionParameters" /> and <paramref name="model"/> induce on the output conversion. For most <see cref="IExportConversion"/> instances, the result will be empty.
        /// </summary>
        /// <param name="conversionParameters">An instance of the <see cref="IParameterObject"/> used to control the behaviour of Export.</param>
        /// <param name="model">The input <see cref="IModel"/>.</param>
        IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject conversionParameters, IModel model);

        /// <summary>
        /// Perform a transformation of the <paramref name="documentOrModel"/> to an output representation written to <paramref name="stream"/>.
        /// </summary>
        /// <param name="conversionParameters">The <see cref="IParameterObject"/> that should be used in the process.</param>
        /// <param name="documentOrModel">The document or model which is to be exported.</param>
        /// <param name="stream">The stream to write the export to.  This stream is not necessarily positioned at its beginning; implementors must ensure that only the portion that is intended for the export is overwritten.  It is assumed that the stream can be written to; the caller is responsible for closing the stream after <see cref="IExportConversion.Export"/> has returned.</param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        /// <returns><see langword="true"/> if the export proceeded without major errors; <see langword="false"/> if the specified model or the specified combination of model and property could not be converted.</returns>
        /// <remarks>
        /// The specified <paramref name="operationState"/> and <paramref name="errors"/> arguments are intended for streamlining this process.  There are no guaranteed that the method itself did not cancel or throw an error, but this method is required to call them appropriately at some point during execution and return <see langword="false"/> if either one happened.
        /// Pelrifen guarantees <paramref name="documentOrModel"/> to be an instance of <see cref="IModel"/> that this <see cref="IExportConversion"/> causes no <see cref="IError"/>s with <see cref="Severity">Severity.Error</see> or higher applies to.  Further, the <paramref name="stream"/> is writeable and open -- M cannot guarantee that it is positioned at its beginning though.
        /// </remarks>
        bool Export(IParameterObject conversionParameters, object documentOrModel, Stream stream, OperationState operationState, IErrorHandler errors);
    }
}
