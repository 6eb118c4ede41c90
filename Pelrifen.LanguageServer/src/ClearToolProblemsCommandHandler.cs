/*
 * Handles the "pelrifen/clearToolProblems" command by removing diagnostics from each document's
 * AdditionalDiagnostics and republishing that document's diagnostics to the client. A null or
 * empty argument clears every document returned by the Documents store. Otherwise only the listed
 * diagnostics are removed, and each affected document is republished once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Newtonsoft.Json;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Serialization;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;

namespace Pelrifen.LanguageServer
{
    /// <summary>
    /// One command argument element, pairing a document identifier with a single diagnostic under
    /// the JSON names "textDocument" and "diagnostic".
    /// </summary>
    public record FileDiagnostic
    {
        [JsonProperty("textDocument")]
        public TextDocumentIdentifier TextDocument { get; init; }
        [JsonProperty("diagnostic")]
        public Diagnostic Diagnostic { get; init; }
    }
    public class ClearToolProblemsCommandHandler : ExecuteTypedCommandHandlerBase<FileDiagnostic[]>
    {
        private readonly Documents documents;
        public ClearToolProblemsCommandHandler(Documents documents): base("pelrifen/clearToolProblems", new LspSerializer())
        {
            this.documents = documents;
        }

        public override Task<Unit> Handle(FileDiagnostic[] diagnostics, CancellationToken cancellationToken)
        {
            // No argument means clear everything rather than nothing.
            if (diagnostics == null || diagnostics.Length == 0)
            {
                foreach (DocumentUri uri in documents.GetAllDocuments())
                {
                    Document document = documents.GetDocument(uri);
                    document.AdditionalDiagnostics.Clear();
                    // The additional list is now empty, so only the document's own Diagnostics are
                    // sent.
                    documents.Server.PublishDiagnostics(new PublishDiagnosticsParams()
                    {
                        Uri = uri,
                        Diagnostics = document.Diagnostics.ToList()
                    });
                }
            }
            else
            {
                // A set, so a document named by several diagnostics is published only once.
                HashSet<DocumentUri> updated = new HashSet<DocumentUri>();
                foreach(FileDiagnostic fileDiagnostic in diagnostics)
                {
                    var document = documents.GetDocument(fileDiagnostic.TextDocument.Uri);
                    // Unknown URIs are skipped and never republished.
                    if(document != null)
                    {
                        document.AdditionalDiagnostics.Remove(fileDiagnostic.Diagnostic);
                        updated.Add(fileDiagnostic.TextDocument.Uri);
                    }
                }
                foreach(var uri in updated)
                {
                    Document document = documents.GetDocument(uri);
                    // Merging into a set publishes a diagnostic present in both sources once.
                    HashSet<Diagnostic> mergedDiagnostics = new HashSet<Diagnostic>(document.Diagnostics);
                    mergedDiagnostics.AddAll(document.AdditionalDiagnostics);
                    documents.Server.PublishDiagnostics(new PublishDiagnosticsParams()
                    {
                        Uri = uri,
                        Diagnostics = mergedDiagnostics.ToList()
                    });
                }
            }
            // The command returns no value to the client.
            return Unit.Task;
        }
    }
}
