/*
 * Collects everything one tool run reports. Plain messages and results are appended to Results.
 * Each error is also appended there, then stored as a diagnostic on the run's document and
 * republished at once. BindToOutput starts a timer that sends the bound operation's progress to
 * the client until the returned handle is disposed.
 */
using System.Text;
using Newtonsoft.Json;
using Pelrifen.Modularity;
using Pelrifen.Modularity.Tools;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace Pelrifen.LanguageServer.LSPExtensions
{
    /// <summary>
    /// The output of one tool run: text goes to Results, errors become diagnostics of the run's
    /// document with the tool name as their source, and a bound operation's state is sent as
    /// progress under the run's token.
    /// </summary>
    public sealed class CapturedOutputHandler : IOutputHandler
    {
        private readonly Documents documents;
        private readonly ProgressToken runToken;
        private readonly DocumentUri uri;
        private readonly string toolName;

        public CapturedOutputHandler(Documents documents, ProgressToken runToken, DocumentUri uri, string toolName)
        {
            this.documents = documents;
            this.runToken = runToken;
            this.uri = uri;
            this.toolName = toolName;
        }

        public StringBuilder Results { get; } = new();

        /// <summary>
        /// In milliseconds: this is the progress timer's interval, and the model tools also pass it
        /// to their OperationState.
        /// </summary>
        public int UpdatePeriod => 500;

        public IDisposable BindToOutput(OperationState state)
        {
            // With a due time of 0, the first report is sent at once and then one every 500 ms.
            // Each tick reads Status and Progress again. Disposing the returned Timer stops the
            // reports.
            return new Timer(_ => documents.Server.SendProgress(ProgressParams.Create(runToken, new ProgressIndication
            {
                Message = state.Status,
                Progress = state.Progress,
            }, JsonSerializer.CreateDefault())), null, 0, UpdatePeriod);
        }

        public void Add(IError error)
        {
            // Errors with no text location are placed on the first character, as UpdateModel also
            // does.
            AddDiagnostic(error.Message, error.Severity,
                error.Location is ITextLocation location ? location.ToRange() : new Range(0, 0, 0, 0));
        }

        public void WriteErrorMessage(string identifier, string message, Severity severity, string location)
        {
            // The location string has no range, so it goes into the text instead: location "a" and
            // message "b" give "a: b".
            AddDiagnostic(string.IsNullOrEmpty(location) ? message : location + ": " + message, severity, new Range(0, 0, 0, 0));
        }

        public void WriteMessage(string format, params object[] args)
        {
            // With no arguments the text is used as it stands, so braces in a message are not read
            // as format items by string.Format.
            Results.AppendLine(args.Length == 0 ? format : string.Format(format, args));
        }

        public void WriteResults(string results, string prefixLine = null)
        {
            if (prefixLine != null)
                Results.AppendLine(prefixLine);
            Results.AppendLine(results);
        }

        public void WriteResults(AnalysisDataSet results, string prefixLine = null)
        {
            if (prefixLine != null)
                Results.AppendLine(prefixLine);
            results.Format(new StringBuilderTextStream(Results));
        }

        /// <summary>
        /// The message is also kept in Results; the diagnostic is published at once, with the
        /// document's own diagnostics, unless the document was closed during the run.
        /// </summary>
        private void AddDiagnostic(string message, Severity severity, Range range)
        {
            Results.AppendLine(severity + ": " + message);
            var document = documents.GetDocument(uri);
            // A document closed during the run yields null here, so the message is kept only in
            // Results.
            if (document == null)
                return;
            document.AdditionalDiagnostics.Add(new Diagnostic
            {
                Range = range,
                Severity = severity.ToDiagnosticSeverity(),
                Message = message,
                Source = toolName,
            });
            // The published list replaces the client's list for this uri, so the document's own
            // diagnostics must be sent along or they would disappear.
            documents.Server.PublishDiagnostics(new PublishDiagnosticsParams()
            {
                Uri = uri,
                Diagnostics = document.Diagnostics.Union(document.AdditionalDiagnostics).ToList()
            });
        }
    }
}
