/*
 * Formats a whole document by rebuilding its text and returning one edit that replaces the entire
 * file. First, braces are moved onto their own lines. When a model exists, each nested process's
 * location end line has its '{' pushed to a new line, and two regular expressions split statements
 * off lines that open or close a brace. One pass then sets indentation from the previous and
 * current lines, counting braces and colon-led lines, and finally applies the client's whitespace
 * and newline options.
 */
using Pelrifen.Expressions;
using Pelrifen.Language;

using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System.Text.RegularExpressions;

using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace Pelrifen.LanguageServer;

public class DocumentFormattingHandler(Documents documents) : DocumentFormattingHandlerBase
{
	readonly Documents documents = documents;

	/// <summary>
	/// Token spellings come from Token.TypeToString so the formatter matches the lexer's text for
	/// these tokens.
	/// </summary>
	readonly string LEFT_CURLY = Token.TypeToString(TokenType.LeftCurly);
	readonly string RIGHT_CURLY = Token.TypeToString(TokenType.RightCurly);
	readonly string COLON = Token.TypeToString(TokenType.Colon);

	public override Task<TextEditContainer?> Handle(DocumentFormattingParams request, CancellationToken cancellationToken)
	{
		var document = this.documents.GetDocument(request.TextDocument.Uri);

		var process = document.PelrifenModel?.Process;

		// Works on a copy, so the stored document text is left unchanged and only the returned
		// edit carries the result.
		var lines = document.SourceText.Lines.ToList();

		// Spans the text before formatting; for example, 3 lines whose last line has 5 characters
		// give (0,0)-(2,5).
		var wholeFileRange = new Range(0, 0, lines.Count - 1, lines.Last().Length);

		var tabSize = request.Options.TabSize;
		var useSpace = request.Options.InsertSpaces;
		var trimTrailingWhitespaceOption = request.Options.TrimTrailingWhitespace;
		var insertFinalNewlineOption = request.Options.InsertFinalNewline;
		var trimFinalNewlinesOption = request.Options.TrimFinalNewlines;

		if (process != null)
		{
			foreach (var childProcess in GetProcesses(new List<ProcessSymbol>(), process))
			{
				// The "\n" inserted on this line becomes a real line break only when the regex
				// step below joins the list and splits it again.
				var range = childProcess.Location.ToRange();
				var i = range.End.Line;

				//detect same line of opening curly braces
				lines[i] = lines[i].Replace(LEFT_CURLY, "\n" + LEFT_CURLY);
			}
		}

		//detect statement after opening curly braces (not the braces of {= =})
		lines = Regex.Replace(Regex.Replace(string.Join("\n", lines), @"^\s*{(?!=)(.*\S.*)$", "{\n$1", RegexOptions.Multiline), @"^([^{\n]*\w[^{\n]*)(?<!=)}", "$1\n}", RegexOptions.Multiline).Split("\n").ToList();

		var tabCount = 0;
		for (var i = 0; i < lines.Count; i++)
		{
			if (i == 0)
			{
				tabCount = 0;
			}
			else
			{
				var prevText = Documents.TrimComments(lines[i - 1]);
				var currentText = Documents.TrimComments(lines[i]);

				//detect closing curly braces
				if (prevText.EndsWith(this.LEFT_CURLY))
				{
					// A '{' ending the previous line puts this line one level deeper.
					tabCount++;
				}
				if (currentText.Equals(this.RIGHT_CURLY) || currentText.Equals(this.RIGHT_CURLY + ";"))
				{
					// A line holding only "}" or "};" steps back before it is indented. So "{",
					// "x", "}" indent x by one and the brace by none.
					tabCount--;
				}

				//detect section top
				if (prevText.StartsWith(this.COLON) && !currentText.StartsWith(this.COLON))
				{
					// Leaving a run of colon-led lines indents the following body one level, and
					// entering such a run steps back out.
					tabCount++;
				}

				if (!prevText.StartsWith(this.COLON) && currentText.StartsWith(this.COLON))
				{
					tabCount--;
				}
			}

			// A count of zero or below gives no indentation at all.
			if (tabCount > 0)
			{
				// For example, depth 2 with tab size 4 gives 8 spaces, or 2 tabs when spaces are
				// off.
				var tabString = useSpace ? new string(' ', tabCount * tabSize) : new string('\t', tabCount);

				lines[i] = tabString + lines[i].TrimStart();
			}
			else
			{
				lines[i] = lines[i].TrimStart();
			}

			lines[i] = trimTrailingWhitespaceOption ? lines[i].TrimEnd() : lines[i];
		}

		var text = string.Join("\n", lines);

		// Every trailing CR and LF is removed first, so with both options set the text ends in
		// exactly one '\n'.
		text = trimFinalNewlinesOption ? text.TrimEnd('\r', '\n') : text;

		if (insertFinalNewlineOption && !text.EndsWith("\n"))
		{
			text += "\n";
		}

		var textEdit = new TextEdit
		{
			Range = wholeFileRange,
			NewText = text
		};

		return Task.FromResult<TextEditContainer?>(new TextEditContainer([textEdit]));
	}

	/// <summary>
	/// Collects all descendants in pre-order, each child added before its own children. The root is
	/// left out, and a null list starts a new one.
	/// </summary>
	static List<ProcessSymbol> GetProcesses(List<ProcessSymbol>? list, ProcessSymbol process)
	{
		list ??= [];

		foreach (var childProcess in process.ChildProcesses)
		{
			list.Add(childProcess);

			if (childProcess.ChildProcesses.Length > 0)
			{
				GetProcesses(list, childProcess);
			}
		}

		return list;
	}

	protected override DocumentFormattingRegistrationOptions CreateRegistrationOptions(DocumentFormattingCapability capability, ClientCapabilities clientCapabilities)
	{
		var options = new DocumentFormattingRegistrationOptions();
		options.DocumentSelector = TextDocumentSelector.ForLanguage("pelrifen");

		return options;
	}
}
