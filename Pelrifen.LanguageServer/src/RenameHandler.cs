/*
 * Answers rename requests by asking the shared Documents object for the ranges to change, then
 * returning a workspace edit that replaces each range with the new name, all under the requesting
 * document's URI alone.
 */
using MediatR;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrifen.LanguageServer
{
    public class RenameHandler : IRenameHandler
    {
        private readonly Documents documents;

        public RenameHandler(Documents documents)
        {
            this.documents = documents;
        }

        public Task<WorkspaceEdit> Handle(RenameParams request, CancellationToken cancellationToken)
        {
            // The cursor position and document URI are passed on unchanged, so which ranges count
            // as occurrences is decided entirely by FindRelevantOccurrences.
            var occurrences = documents.FindRelevantOccurrences(request.Position, request.TextDocument.Uri);

            List<TextEdit> textEdits = new();
            // If no occurrences come back, the list stays empty and the returned edit changes
            // nothing.
            textEdits.AddRange(occurrences.Select(range => new TextEdit
            {
                NewText = request.NewName,
                Range = range
            }));

            // The work is synchronous, so the result is wrapped in an already completed task.
            return Task.FromResult(new WorkspaceEdit()
            {
                Changes = new Dictionary<DocumentUri, IEnumerable<TextEdit>>()
                {
                    {
                        request.TextDocument.Uri, textEdits
                    }
                }
            });
        }

        /// <summary>
        /// Only documents whose language id is "pelrifen" get this feature.
        /// </summary>
        public RenameRegistrationOptions GetRegistrationOptions(RenameCapability capability, ClientCapabilities clientCapabilities)
        {
            // The capability arguments are not consulted.
            return new RenameRegistrationOptions()
            {
                DocumentSelector = TextDocumentSelector.ForLanguage("pelrifen")
            };
        }
    }
}
