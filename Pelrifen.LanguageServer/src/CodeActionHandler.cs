/*
 * Answers language-server code-action requests for pelrifen documents. Handle copies the selected
 * text out of the document's lines. It returns nothing for an empty selection, a selection inside
 * a block comment, or lines made only of blank or "//" lines. Otherwise it offers surround actions
 * (if, while, block, parentheses) built as text edits, then adds quick fixes that clear tool
 * diagnostics and extract refactorings when the client asks for those kinds. Indentation follows
 * the client's editor.insertSpaces and editor.tabSize settings. These are fetched once per
 * document URI and kept in a static cache shared by all instances, where -1 stands for tabs.
 */
using Pelrifen.Language;
using Pelrifen.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Shared;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;
using System.Collections.Generic;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;
using Position = OmniSharp.Extensions.LanguageServer.Protocol.Models.Position;

namespace Pelrifen.LanguageServer;

public class CodeActionHandler : ICodeActionHandler
{
	private readonly Documents documents;

	/// <summary>
	/// Per-URI indentation cache filled by GetTabSizeAsync: -1 means indent with tabs, any other
	/// value is the number of spaces per level. Being static, it is replaced by every constructor
	/// call, which clears it for all instances.
	/// </summary>
	private static Dictionary<DocumentUri, int> tabConfigurations;

	/// <summary>
	/// GetStartRange compares only the first non-blank character of a line against these, so any
	/// line starting with '/' or '*' counts as a header comment.
	/// </summary>
	private static readonly char[] CommentStartSymbols = new[] { '/', '*' };

	/// <summary>
	/// Shared by CreateCommand to turn command arguments into a JArray.
	/// </summary>
	private static readonly JsonSerializer Serializer = JsonSerializer.CreateDefault();

	public CodeActionHandler(Documents documents)
	{
		this.documents = documents;
		tabConfigurations = new Dictionary<DocumentUri, int>();
	}

	public async Task<CommandOrCodeActionContainer> Handle(
		CodeActionParams request,
		CancellationToken cancellationToken)
	{
		var uri = request.TextDocument.Uri;
		var document = documents.GetDocument(uri);
		var model = document.PelrifenModel;

		// Without a parsed model no action of any kind is offered.
		if (model is null)
		{
			return new CommandOrCodeActionContainer();
		}

		var mainProcess = model.Process;

		var lines = document.SourceText.Lines.ToList();
		var codeActionKinds = request.Context.Only;
		var diagnostics = request.Context.Diagnostics;

		// Builds the selected text: the first line from the start character, middle lines whole,
		// the last line up to the end character. For example, range (1,2)-(2,3) over "abcdef" and
		// "ghijk" gives "cdef\nghi\n".
		string selection = "";
		int i = request.Range.Start.Character;

		for (int j = request.Range.Start.Line; j <= request.Range.End.Line; j++)
		{
			while ((j == request.Range.End.Line && i < request.Range.End.Character) ||
				(j != request.Range.End.Line && i < lines[j].Length))
			{
				selection += lines[j][i];
				i++;
			}

			// A newline is added only once content has started, so empty leading lines are
			// dropped, while the last line always gets a trailing "\n", which the parentheses
			// action relies on.
			if(selection.Length != 0)
			{
				selection += "\n";
			}
			
			i = 0;
		}

		// A bare cursor or a range of only empty text produces no actions.
		if(selection.Length == 0)
		{
			return new CommandOrCodeActionContainer();
		}

		if(GetCommentRanges(lines).Any(range => range.StrictContains(request.Range)))
		{
			return new CommandOrCodeActionContainer();
		}
		
		var onlyCommentRange = true;
		
		// Whole lines are tested, not just the selected part: if every line in the range is blank
		// or starts with "//" after indentation, nothing is offered.
		for(int j = request.Range.Start.Line; j <= request.Range.End.Line; j++)
		{
			if (lines[j].TrimStart().Length != 0 && !lines[j].TrimStart().StartsWith("//"))
			{
				onlyCommentRange = false;
				break;
			}
		}
		
		if(onlyCommentRange)
		{
			return new CommandOrCodeActionContainer();
		}

		var indentCount = Documents.GetIndentation(lines, request.Range.Start.Line);
		var tabSize = await GetTabSizeAsync(uri);
		
		// Indent text for the start line's level: that many tabs, or level times tabSize spaces.
		var indentation = tabSize == -1 ? new string('\t', indentCount) : new string(' ', indentCount * tabSize);
		
		var codeActionsList = new List<CommandOrCodeAction>();

		// The replacement opens on a new line, reformats the body one level deeper through Format,
		// and ends with a newline plus the original indentation so the text after the selection
		// keeps its column.
		var edits = new List<(Range, string)>()
		{
			(request.Range, $"\n{indentation}if (EXPR)\n{indentation}{{\n{Format(selection, tabSize, indentCount)}{indentation}}}\n{indentation}")
		};
		
		codeActionsList.Add(CreateCodeAction("Surround with if", CodeActionKind.RefactorExtract, CreateWorkspaceEdit(edits, uri)));
		
		edits = new List<(Range, string)>()
		{
			(request.Range, $"\n{indentation}while (EXPR)\n{indentation}{{\n{Format(selection, tabSize, indentCount)}{indentation}}}\n{indentation}")
		};
		
		codeActionsList.Add(CreateCodeAction("Surround with while", CodeActionKind.RefactorExtract, CreateWorkspaceEdit(edits, uri)));
		
		edits = new List<(Range, string)>()
		{
			(request.Range, $"\n{indentation}{{\n{Format(selection, tabSize, indentCount)}{indentation}}}\n{indentation}")
		};
		
		codeActionsList.Add(CreateCodeAction("Surround with block", CodeActionKind.RefactorExtract, CreateWorkspaceEdit(edits, uri)));
		
		// Index of the first non-whitespace character of the selection; stays 0 if the selection
		// holds only whitespace.
		int insertPoint = 0;

		for (int j = 0; j < selection.Length; j++)
		{
			if (selection[j] != ' ' && selection[j] != '\t' && selection[j] != '\n')
			{
				insertPoint = j;
				break;
			}
		}
		
		// After "(" is inserted the string is one longer, so Remove(selection.Length) drops its
		// last character, the "\n" added by the selection loop. For example, "  a+b\n" becomes "
		// (a+b\n", then "  (a+b", then "  (a+b)".
		edits = new List<(Range, string)>()
		{
			(request.Range, selection.Insert(insertPoint, "(").Remove(selection.Length) + ")")
		};
		
		codeActionsList.Add(CreateCodeAction("Surround with ()", new CodeActionKind("Surround"), CreateWorkspaceEdit(edits, uri)));

		// With no Only filter from the client, just the four surround actions are returned.
		if (codeActionKinds is null)
		{
			return new CommandOrCodeActionContainer(codeActionsList);
		}

		// Every break in the Refactor branch leaves this loop, so kinds listed after Refactor are
		// not examined.
		foreach (var codeActionKind in codeActionKinds)
		{
			if (codeActionKind == CodeActionKind.QuickFix)
			{
				var hasDiagnostic = false;

				// Diagnostics without a Source are skipped. Each remaining one gets its own clear
				// action, whose command argument is an array holding a one-element FileDiagnostic
				// array.
				foreach (var diagnostic in diagnostics)
				{
					if (diagnostic.Source is null)
					{
						continue;
					}
					
					codeActionsList.Add(
						CreateCodeAction(
							"Clear this tool problem",
							CodeActionKind.QuickFix,
							null,
							CreateCommand("Clear this tool problem", "pelrifen/clearToolProblems", new FileDiagnostic[][] { new[] { new FileDiagnostic{Diagnostic = diagnostic, TextDocument = new TextDocumentIdentifier(uri) }} }),
							new []{diagnostic}
						)
					);

					hasDiagnostic = true;
				}
				
				// The file-wide action passes every entry of document.AdditionalDiagnostics, and
				// the third action passes an empty outer array. Both are added once, and only if
				// at least one sourced diagnostic was seen.
				if(hasDiagnostic)
				{
					codeActionsList.Add(
						CreateCodeAction(
							"Clear all tool problems in this file",
							CodeActionKind.QuickFix,
							null,
							CreateCommand("Clear all tool problems in this file", "pelrifen/clearToolProblems", new []{ document.AdditionalDiagnostics.Select(d => new FileDiagnostic{Diagnostic = d, TextDocument = new TextDocumentIdentifier(uri) }).ToArray()}),
							document.AdditionalDiagnostics.ToArray()
						)
					);
					
					codeActionsList.Add(
						CreateCodeAction(
							"Clear all tool problems",
							CodeActionKind.QuickFix,
							null,
							CreateCommand("Clear all tool problems", "pelrifen/clearToolProblems", new FileDiagnostic[][]{}),
							document.AdditionalDiagnostics.ToArray()
						)
					);
				}
			}
			else if (codeActionKind.Equals(CodeActionKind.Refactor))
			{
				// Both ends of the range must lie in the same process, compared by ToString;
				// otherwise no extract actions are added.
				var startProcess = Documents.GetProcess(request.Range.Start, mainProcess, lines);
				var startProcessString = startProcess.ToString();

				var endProcessString = Documents.GetProcess(request.Range.End, mainProcess, lines).ToString();

				if (!startProcessString.Equals(endProcessString))
				{
					break;
				}

				var processRange = Documents.GetProcessRange(startProcess, lines);
				var processEnd = processRange.End;

				// In Main, declarations go at the first line after the leading comment lines;
				// elsewhere they go at the start of the process range.
				var startRange = startProcessString.Equals("Main") ? GetStartRange(lines).Start : processRange.Start;
				
				// Extracted code sits at level 0 in Main, or one level deeper than the line where
				// the enclosing process's location ends.
				indentCount = startProcessString.Equals("Main") ? 0 : Documents.GetIndentation(lines, startProcess.Location.ToRange().End.Line) + 1;
				indentation = tabSize == -1 ? new string('\t', indentCount) : new string(' ', indentCount * tabSize);

				// The new process is appended at the end of the enclosing process range, while the
				// call replaces the selection.
				codeActionsList.Add(
					CreateCodeAction(
						"Extract to process in enclosing scope",
						CodeActionKind.RefactorExtract,
						CreateWorkspaceEdit(new List<(Range, string)>
						{
							(request.Range, "newProcess()"),
							(new Range(processEnd.Line, processEnd.Character, processEnd.Line, processEnd.Character), $"\n{indentation}process newProcess() \n{indentation}{{\n{Format(selection, tabSize, indentCount)}{indentation}}}\n")
						}, uri)
					)
				);

				codeActionsList.Add(
					CreateCodeAction(
						"Extract to variable in enclosing scope",
						CodeActionKind.RefactorExtract,
						CreateWorkspaceEdit(new List<(Range, string)>
						{
							(request.Range, "varName"),
							(new Range(startRange.Line, startRange.Character, startRange.Line, startRange.Character), $"\n{indentation}TYPE varName = {selection.Trim()};\n")
						}, uri)
					)
				);
				
				codeActionsList.Add(
					CreateCodeAction(
						"Extract to constant in enclosing scope",
						CodeActionKind.RefactorExtract,
						CreateWorkspaceEdit(new List<(Range, string)>
						{
							(request.Range, "CONSTANT"),
							(new Range(startRange.Line, startRange.Character, startRange.Line, startRange.Character), $"\n{indentation}const TYPE CONSTANT = {selection.Trim()};\n")
						}, uri)
					)
				);
				
				codeActionsList.Add(
					CreateCodeAction(
						"Extract to property in enclosing scope",
						CodeActionKind.RefactorExtract,
						CreateWorkspaceEdit(new List<(Range, string)>
						{
							(request.Range, "Property"),
							(new Range(startRange.Line, startRange.Character, startRange.Line, startRange.Character), $"\n{indentation}property Property = {selection.Trim()};\n")
						}, uri)
					)
				);
				
				codeActionsList.Add(
					CreateCodeAction(
						"Extract to function in enclosing scope",
						CodeActionKind.RefactorExtract,
						CreateWorkspaceEdit(new List<(Range, string)>
						{
							(request.Range, "newFunction"),
							(new Range(startRange.Line, startRange.Character, startRange.Line, startRange.Character), $"\n{indentation}function TYPE newFunction() = {Format(selection, tabSize, indentCount).Trim()};")
						}, uri)
					)
				);
				
				// When the enclosing scope is already Main, the main-scope variants are not added.
				if(startProcessString.Equals("Main"))
				{
					break;
				}

				// Position (lines.Count, 0) lies past the last line, so the new process is
				// appended at the end of the document.
				codeActionsList.Add(
					CreateCodeAction(
						"Extract to process in main scope",
						CodeActionKind.RefactorExtract,
						CreateWorkspaceEdit(new List<(Range, string)>
						{
							(request.Range, "newProcess()"),
							(new Range(lines.Count, 0, lines.Count, 0), $"process newProcess() \n{{\n{Format(selection, tabSize, 0)}}}")
						}, uri)
					)
				);

				codeActionsList.Add(
					CreateCodeAction(
						"Extract to variable in main scope",
						CodeActionKind.RefactorExtract,
						CreateWorkspaceEdit(new List<(Range, string)>
						{
							(request.Range, "varName"),
							(GetStartRange(lines), $"TYPE varName = {selection.Trim()};")
						}, uri)
					)
				);

				codeActionsList.Add(
					CreateCodeAction(
						"Extract to constant in main scope",
						CodeActionKind.RefactorExtract,
						CreateWorkspaceEdit(new List<(Range, string)>
						{
							(request.Range, "CONSTANT"),
							(GetStartRange(lines), $"const TYPE CONSTANT = {selection.Trim()};")
						}, uri)
					)
				);

				codeActionsList.Add(
					CreateCodeAction(
						"Extract to property in main scope",
						CodeActionKind.RefactorExtract,
						CreateWorkspaceEdit(new List<(Range, string)>
						{
							(request.Range, "Property"),
							(GetStartRange(lines), $"property Property = {selection.Trim()};")
						}, uri)
					)
				);

				codeActionsList.Add(
					CreateCodeAction(
						"Extract to function in main scope",
						CodeActionKind.RefactorExtract,
						CreateWorkspaceEdit(new List<(Range, string)>
						{
							(request.Range, "newFunction()"),
							(GetStartRange(lines), $"function TYPE newFunction() = {Format(selection, tabSize, 0).Trim()};")
						}, uri)
					)
				);
				
				break;
			}
		}

		return new CommandOrCodeActionContainer(codeActionsList);
	}

	/// <summary>
	/// Registers for the "pelrifen" language and advertises the Refactor and QuickFix kinds handled
	/// in Handle.
	/// </summary>
	public CodeActionRegistrationOptions GetRegistrationOptions(
		CodeActionCapability capability,
		ClientCapabilities clientCapabilities) =>
		new()
		{
			DocumentSelector = TextDocumentSelector.ForLanguage("pelrifen"),
			CodeActionKinds = new CodeActionKind[] { CodeActionKind.Refactor, CodeActionKind.QuickFix }
		};

	/// <summary>
	/// Returns an empty range at the first line whose trimmed text does not start with '/' or '*'.
	/// A blank line stops the scan because it has no first character.
	/// </summary>
	private static Range GetStartRange(IReadOnlyList<string> lines)
	{
		int i = 0;
		
		while(CommentStartSymbols.Any(x => lines[i].TrimStart().StartsWith(x)))
		{
			i++;
		}
		
		return new Range(new Position(i, 0), new Position(i, 0));
	}
	
	private static IEnumerable<Range> GetCommentRanges(IEnumerable<string> lines)
	{
		var line = 0;
		var ranges = new List<Range>();
		var commentStart = new Position();
		var inMultiLineComment = false;
		
		foreach (var l in lines)
		{
			int skipCount = 0;
	
			if (inMultiLineComment)
			{
				if (l.Contains("*/"))
				{
					skipCount = l.IndexOf("*/", StringComparison.Ordinal) + 2;
					ranges.Add(new Range(commentStart, new Position(line, skipCount)));
					inMultiLineComment = false;
				}
				else
				{
					line++;
					continue;
				}
			}
                
			var subline = l.Substring(skipCount);
			
			while (subline.Contains("/*"))
			{
				commentStart = new Position(line, subline.IndexOf("/*", StringComparison.Ordinal));
				
				if (subline.Contains("*/"))
				{
					skipCount = subline.IndexOf("*/", StringComparison.Ordinal) + 2;
					ranges.Add(new Range(commentStart, new Position(line, skipCount)));
					subline = subline.Substring(skipCount);
				}
				else
				{
					inMultiLineComment = true;
					break;
				}
			}
			
			line++;
		}

		return ranges;
	}

	/// <summary>
	/// Returns the cached value if present. Otherwise it asks the client for two settings scoped to
	/// the URI and caches the result, so later setting changes are not seen for that URI.
	/// </summary>
	private async Task<int> GetTabSizeAsync(DocumentUri uri)
	{
		if(tabConfigurations.ContainsKey(uri))
		{
			return tabConfigurations.GetValueOrDefault(uri, -1);
		}
		
		var requestParams = new ConfigurationParams
		{
			Items = new List<ConfigurationItem>
			{
				new(){ ScopeUri = uri, Section = "editor.insertSpaces" }, new(){ ScopeUri = uri, Section = "editor.tabSize" }
			}
		};

		var configuration = await documents.Server.RequestConfiguration(requestParams);

		using var enumerator = configuration.GetEnumerator();
		// The results are read in the order the items were requested: insertSpaces first, then
		// tabSize.
		enumerator.MoveNext();
                
		var insertSpaces = enumerator.Current.Value<bool>();
                
		var size = -1;
                
		// The tab size is read only when spaces are used; otherwise -1 selects tabs.
		if(insertSpaces)
		{
			enumerator.MoveNext();
			size = enumerator.Current.Value<int>();
		}
                
		tabConfigurations.Add(uri, size);

		return size;
	}

	/// <summary>
	/// Splits on "\n", trims each line and prefixes indentationLevel + 1 tabs or tabSize *
	/// (indentationLevel + 1) spaces. For example, "a\n b\n" with tabSize 4 and level 1 gives "
	/// a\n        b\n". TrimEnd removes the whitespace-only line left by the trailing newline
	/// before a single "\n" is added back.
	/// </summary>
	private static string Format(string selection, int tabSize, int indentationLevel)
	{
		var lines = selection.Split("\n");
		
		for(int i = 0; i < lines.Length; ++i)
		{
			if (tabSize == -1)
			{
				lines[i] = lines[i].Trim().Insert(0, new string('\t', indentationLevel + 1));
			}
			else
			{
				lines[i] = lines[i].Trim().Insert(0, new string(' ', tabSize * (indentationLevel + 1) ));
			}
		}
		
		return string.Join("\n", lines).TrimEnd() + "\n";
	}
	
	/// <summary>
	/// Quick fixes pass a null edit with a command; surround and extract actions pass an edit with
	/// no command or diagnostics.
	/// </summary>
	private static CodeAction CreateCodeAction(string title, CodeActionKind codeActionKind, WorkspaceEdit workspaceEdit, Command command = null, Container<Diagnostic> diagnostics = null)
	{
		return new CodeAction
		{
			Title = title,
			Kind = codeActionKind,
			Edit = workspaceEdit,
			Command = command,
			Diagnostics = diagnostics
		};
	}

	/// <summary>
	/// Each element of arguments becomes one element of the JArray, so a FileDiagnostic[][] gives
	/// an array of diagnostic arrays.
	/// </summary>
	private static Command CreateCommand<T>(string title, string identifier, params T[] arguments)
	{
		return new Command()
		{
			Title = title,
			Name = identifier,
			Arguments = JArray.FromObject(arguments, Serializer)
		};
	}

	/// <summary>
	/// All edits target the one URI and use positions in the unedited document, so an extract
	/// action's replacement and insertion both refer to the original text.
	/// </summary>
	private static WorkspaceEdit CreateWorkspaceEdit(IEnumerable<(Range, string)> edits, DocumentUri uri)
	{
		var textEdits = new List<TextEdit>();

		foreach (var (range, newText) in edits)
		{
			textEdits.Add(new TextEdit{ Range = range, NewText = newText });
		}

		var changes = new Dictionary<DocumentUri, IEnumerable<TextEdit>>();
		
		changes.Add(uri, textEdits);

		return new WorkspaceEdit
		{
			Changes = changes
		};
	}
}
