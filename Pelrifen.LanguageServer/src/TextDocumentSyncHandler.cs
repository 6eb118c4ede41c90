/*
 * Keeps the shared Documents store in step with the editor for documents of the "pelrifen"
 * language. Open adds a document with its full text, each change applies the edits, and close
 * removes it. Saves need no work.
 */
using MediatR;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;

namespace Pelrifen.LanguageServer
{
    /// <summary>
    /// Keeps Documents in step with the editor; changes arrive as incremental edits, which
    /// DocumentContent applies in order.
    /// </summary>
    public class TextDocumentSyncHandler : TextDocumentSyncHandlerBase
    {
        private readonly Documents documents;

        public TextDocumentSyncHandler(Documents documents)
        {
            this.documents = documents;
        }

        public override TextDocumentAttributes GetTextDocumentAttributes(DocumentUri uri)
        {
            return new TextDocumentAttributes(uri, "pelrifen");
        }

        /// <summary>
        /// The full initial text arrives only here; every later change is relative to it.
        /// </summary>
        public override Task<Unit> Handle(DidOpenTextDocumentParams request, CancellationToken cancellationToken)
        {
            documents.AddDocument(request.TextDocument.Uri, request.TextDocument.Text);
            return Unit.Task;
        }

        public override Task<Unit> Handle(DidChangeTextDocumentParams request, CancellationToken cancellationToken)
        {
            // With Incremental sync, each change holds a range relative to the text left by the
            // previous one, so the changes must be applied in the order given.
            documents.UpdateDocument(request.TextDocument.Uri, request.ContentChanges);
            return Unit.Task;
        }

        public override Task<Unit> Handle(DidSaveTextDocumentParams request, CancellationToken cancellationToken)
        {
            // Nothing is done on save: the text is sent without content, and the model is rebuilt
            // on every change.
            return Unit.Task;
        }

        public override Task<Unit> Handle(DidCloseTextDocumentParams request, CancellationToken cancellationToken)
        {
            // Once the document is removed, tool runs that are still active find no document and
            // stop publishing diagnostics for it.
            documents.RemoveDocument(request.TextDocument.Uri);
            return Unit.Task;
        }

        protected override TextDocumentSyncRegistrationOptions CreateRegistrationOptions(
            TextSynchronizationCapability capability, ClientCapabilities clientCapabilities)
        {
            return new TextDocumentSyncRegistrationOptions()
            {
                DocumentSelector = TextDocumentSelector.ForLanguage("pelrifen"),
                Change = TextDocumentSyncKind.Incremental,
                Save = new SaveOptions() { IncludeText = false },
            };
        }
    }
}
