/*
 * Answers highlight requests for "pelrifen" documents. It asks the shared Documents store for the
 * ranges related to the cursor position and wraps each range as a highlight with no kind set.
 */
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace Pelrifen.LanguageServer;

public class DocumentHighlightHandler(Documents documents) : DocumentHighlightHandlerBase
{
	readonly Documents documents = documents;

	public override Task<DocumentHighlightContainer?> Handle(DocumentHighlightParams request, CancellationToken cancellationToken)
	{
		// Finding the occurrences is left wholly to Documents; this handler only converts the
		// result into the protocol type.
		var occurrences = this.documents.FindRelevantOccurrences(request.Position, request.TextDocument.Uri);

		// Each range becomes one highlight, with the kind left at the client's default.
		return Task.FromResult<DocumentHighlightContainer?>(new DocumentHighlightContainer(occurrences.Select(range => new DocumentHighlight()
		{
			Range = range
		})));
	}

	protected override DocumentHighlightRegistrationOptions CreateRegistrationOptions(DocumentHighlightCapability capability, ClientCapabilities clientCapabilities)
	{
		var options = new DocumentHighlightRegistrationOptions();
		// Registers only for the "pelrifen" language, so other documents never reach Handle.
		options.DocumentSelector = TextDocumentSelector.ForLanguage("pelrifen");

		return options;
	}
}
