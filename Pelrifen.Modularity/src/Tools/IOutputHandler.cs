using System;

namespace Pelrifen.Modularity.Tools
{
    /// <summary>
    /// A generic progress interface implemented by all output panels in the application.
    /// </summary>
    public interface IOutputHandler : IErrorHandler
    {
        /// <summary>
        /// Indicates how often the update interface on operations events.
        /// </summary>
        /// <value>The update period.</value>
        /// <remarks>I.e. if this value is 100, the view will be synchronized with the "operation.Progress" value
        /// every hundred milliseconds.</remarks>
        int UpdatePeriod { get; }

        /// <summary>
        /// Allows you to bind the resulting dataset to an output area inside the host.
        /// </summary>
        /// <param name="state">The progress status object.</param>
        /// <returns>A cookie that is to be disposed when the operation has completed.</returns>
        IDisposable BindToOutput(OperationState state);

        /// <summary>
        /// Writes an error message to the output panel.
        /// </summary>
        /// <param name="identifier">An identifier used to sort multiple messages of the same type.</param>
        /// <param name="message">The message.</param>
        /// <param name="severity">The severity.</param>
        /// <param name="location">The error location.</param>
        void WriteErrorMessage(string identifier, string message, Severity severity, string location);

        /// <summary>
        /// A formatting string to write to the output stream.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The format arguments.</param>
        void WriteMessage(string format, params object[] args);

        /// <summary>
        /// Writes results to the output.
        /// </summary>
        void WriteResults(string results, string prefixLine = null);

        /// <summary>
        /// Writes a dataset to the output.
        /// </summary>
        void WriteResults(AnalysisDataSet results, string prefixLine = null);
    }
}
