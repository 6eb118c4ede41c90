/*
 * Holds per-document state: the editable source text plus parse results, tokens, identifier
 * classifications and two diagnostic sets, all filled in and read by other handlers.
 * DocumentContent stores the text as lines split on '\n', patches them in place for ranged edits,
 * and GetText joins them back.
 */
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace Pelrifen.LanguageServer;

public class Document(DocumentContent sourceText)
{
	public DocumentContent SourceText { get; } = sourceText;
	public Language.PelrifenModel? PelrifenModel { get; set; }
	public IEnumerable<Language.PelrifenToken>? Tokens { get; set; }
	public Dictionary<OmniSharp.Extensions.LanguageServer.Protocol.Models.Range, SemanticTokensHandler.IdentifierType>? IdentifierTypes { get; set; }

	public HashSet<Diagnostic> Diagnostics { get; set; } = [];
	public HashSet<Diagnostic> AdditionalDiagnostics { get; } = [];
}

public class DocumentContent(string text)
{
	/// <summary>
	/// Splitting only on '\n' leaves any '\r' at the end of each line.
	/// </summary>
	public List<string> Lines { get; private set; } = text.Split('\n').ToList();

	public void ApplyTextEdit(TextDocumentContentChangeEvent contentChange)
	{
		// A change without a range replaces the whole text.
		if (contentChange.Range == null)
		{
			this.Lines = contentChange.Text.Split('\n').ToList();
		}
		else
		{
			var start = this.Lines[contentChange.Range.Start.Line];
			var end = this.Lines[contentChange.Range.End.Line];

			var linesReplacements = contentChange.Text.Split('\n');

			// Keeps the text before and after the edited range. With lines ["abc","def"], range
			// (0,1)-(1,2) and text "X\nY", the replacements become ["aX","Yf"] and replace both
			// old lines.
			linesReplacements[0] = start[..contentChange.Range.Start.Character] + linesReplacements[0];

			linesReplacements[^1] += end[contentChange.Range.End.Character..];

			this.Lines.RemoveRange(contentChange.Range.Start.Line, contentChange.Range.End.Line - contentChange.Range.Start.Line + 1);
			this.Lines.InsertRange(contentChange.Range.Start.Line, linesReplacements);
		}
	}

	public string GetText()
	{
		return string.Join('\n', this.Lines);
	}
}
