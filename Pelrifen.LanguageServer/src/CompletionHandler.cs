/*
 * Builds keyword completion items once, from the lexer's two reserved-word lists, and on each
 * request combines them with items made by walking the document's parsed process tree. Handle gets
 * the document from the shared Documents store and answers with an empty list when no model is
 * attached. GetProcessChildren recurses depth-first into child processes, so nested names come
 * before the parent's own functions, properties and other members. Every item is built by
 * MakeCompletionItem, which marks child processes and functions as snippets.
 */
using MediatR;

using Pelrifen.Expressions;
using Pelrifen.Language;

using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace Pelrifen.LanguageServer;

/// <summary>
/// Serves completion for "pelrifen" documents: a fixed list of keywords plus the names declared in
/// the parsed model, with no filtering by cursor position.
/// </summary>
public class CompletionHandler : AbstractHandlers.Request<CompletionParams, CompletionList, CompletionRegistrationOptions, CompletionCapability>, ICompletionHandler
{
	readonly Documents documents;
	/// <summary>
	/// Keyword items shared by all requests; Handle copies them into a fresh list so this list
	/// never picks up model names.
	/// </summary>
	readonly List<CompletionItem> completionItems;

	public CompletionHandler(Documents documents)
	{
		this.documents = documents;

		this.completionItems = [];

		foreach (var reservedWord in PelrifenLexer.ReservedWords)
		{
			// For a keyword, label, detail, documentation and insert text are all the word itself,
			// inserted as plain text.
			var item = MakeCompletionItem(reservedWord, reservedWord, reservedWord, reservedWord, CompletionItemKind.Keyword);
			this.completionItems.Add(item);
		}

		foreach (var reservedWord in PelrifenLexer.ExtraPropertyReservedWords)
		{
			var item = MakeCompletionItem(reservedWord, reservedWord, reservedWord, reservedWord, CompletionItemKind.Keyword);
			this.completionItems.Add(item);
		}
	}

	public override Task<CompletionList> Handle(CompletionParams request, CancellationToken cancellationToken)
	{
		var document = this.documents.GetDocument(request.TextDocument.Uri);

		var model = document.PelrifenModel;

		// With no model, even the cached keywords are withheld and the client receives an empty
		// list.
		if (model == null)
		{
			return Task.FromResult(new CompletionList());
		}

		var process = model.Process;

		var completionItems = new List<CompletionItem>();

		// Adding to a new local list rather than to this.completionItems keeps names from one
		// request from leaking into the next.
		completionItems.AddAll(this.completionItems);

		completionItems.AddAll(GetProcessChildren(process));

		return Task.FromResult(new CompletionList(completionItems));
	}

	/// <summary>
	/// Walks children before members: for process A with child B holding function f, the order is
	/// B, f, then A's own functions, properties and so on. The process passed in gets no item of
	/// its own.
	/// </summary>
	static IEnumerable<CompletionItem> GetProcessChildren(ProcessSymbol process)
	{
		var completionItems = new List<CompletionItem>();

		foreach (var childProcess in process.ChildProcesses)
		{
			// In snippet syntax $0 is the final cursor stop, so accepting child "Run" inserts
			// Run() with the cursor between the parentheses.
			var item = MakeCompletionItem(childProcess.Name, childProcess.Name, childProcess.Name, $"{childProcess.Name}($0)", CompletionItemKind.Method, true);
			completionItems.Add(item);

			completionItems.AddAll(GetProcessChildren(childProcess));
		}

		completionItems.AddRange(process.Functions.Select(function =>
		{
			return MakeCompletionItem(function.Name, function.Name, function.Name, $"{function.Name}($0)", CompletionItemKind.Function, true);
		}));

		completionItems.AddRange(process.Properties.Select(property =>
		{
			return MakeCompletionItem(property.Name, property.Name, property.Name, property.Name, CompletionItemKind.Property);
		}));

		completionItems.AddRange(process.Variables.Select(variable =>
		{
			// Only variables and constants carry extra information: their type as detail and their
			// comment as documentation.
			return MakeCompletionItem(variable.Name, $"{variable.Type}", variable.Comment, variable.Name, CompletionItemKind.Variable);
		}));

		completionItems.AddRange(process.Constants.Select(constant =>
		{
			return MakeCompletionItem(constant.Name, $"{constant.Type}", constant.Comment, constant.Name, CompletionItemKind.Constant);
		}));

		completionItems.AddRange(process.Actions.Select(action =>
		{
			return MakeCompletionItem(action.Name, action.Name, action.Name, action.Name, CompletionItemKind.Event);
		}));

		completionItems.AddRange(process.Exceptions.Select(exception =>
		{
			return MakeCompletionItem(exception.Name, exception.Name, exception.Name, exception.Name, CompletionItemKind.Class);
		}));

		completionItems.AddRange(process.Parameters.Select(parameter =>
		{
			return MakeCompletionItem(parameter.Name, parameter.Name, parameter.Name, parameter.Name, CompletionItemKind.TypeParameter);
		}));

		return completionItems;
	}

	// https://github.com/microsoft/language-server-protocol/blob/gh-pages/_specifications/lsp/3.17/specification.md#completion-request-leftwards_arrow_with_hook
	static CompletionItem MakeCompletionItem(string label, string detail, string description, string insertText, CompletionItemKind kind, bool isSnippet = false)
	{
		// InsertTextFormat tells the client whether to expand $0 as a tab stop or insert it
		// literally, so only callers passing isSnippet get Snippet.
		return new CompletionItem()
		{
			Label = label,
			Detail = detail,
			Documentation = description,
			InsertText = insertText,
			Kind = kind,
			InsertTextFormat = isSnippet ? InsertTextFormat.Snippet : InsertTextFormat.PlainText,
		};
	}

	protected override CompletionRegistrationOptions CreateRegistrationOptions(CompletionCapability capability, ClientCapabilities clientCapabilities)
	{
		var options = new CompletionRegistrationOptions();
		options.DocumentSelector = TextDocumentSelector.ForLanguage(["pelrifen"]);
		// Items are complete as returned, so the client is told not to send resolve requests.
		options.ResolveProvider = false;
		// Typing "." opens completion, but the list returned does not depend on the text before
		// the dot.
		options.TriggerCharacters = new Container<string>(".");

		return options;
	}
}
