using System.Text;
using Pelrifen.Expressions;
using Pelrifen.Language;
using Pelrifen.Modularity;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace Pelrifen.LanguageServer;

public partial class Documents
{
    /// <summary>
    /// Derives everything from the current text: the tokens, the model (null when loading or
    /// checking fails), the identifier types, and the diagnostics, which are published together
    /// with the tool diagnostics of the document.
    /// </summary>
    private void UpdateModel(DocumentUri uri)
    {
        var document = GetDocument(uri);
        var text = document.SourceText.GetText();
        var errors = new CollectingErrorHandler();
        var operationState = new OperationState(default);
        var textDocument = (ITextDocument)inputFormalism.LoadDocument(
            new[] { new MemoryStream(Encoding.UTF8.GetBytes(text)) }, new[] { uri.GetFileSystemPath() },
            operationState, errors);

        // Lexing errors are left to the parse below, which reports them once.
        var part = textDocument.Parts.First();
        var lexer = new PelrifenLexer(text,
            span => new TextLocation(part, span.StartLine, span.StartColumn, span.EndLine, span.EndColumn),
            (_, _, _, _) => { });
        var tokens = new List<PelrifenToken>();
        do
        {
            lexer.Next();
            tokens.Add(lexer.Current);
        } while (lexer.Current.Type != TokenType.EOF);

        var model = textDocument.Parse(new OperationState(default), errors) as PelrifenModel;
        document.Tokens = tokens;
        document.PelrifenModel = model;
        document.IdentifierTypes = SemanticTokensHandler.CreateIdentifierTypes(tokens, model);
        document.Diagnostics = errors.Errors.Select(error => new Diagnostic
        {
            // Errors without a text location (such as the whole document) are shown on the first
            // character.
            Range = error.Location is ITextLocation location ? location.ToRange() : new Range(0, 0, 0, 0),
            Severity = error.Severity.ToDiagnosticSeverity(),
            Message = error.Message,
        }).ToHashSet();

        Server.PublishDiagnostics(new PublishDiagnosticsParams()
        {
            Uri = uri,
            Diagnostics = document.Diagnostics.Union(document.AdditionalDiagnostics).ToList()
        });
    }
}
