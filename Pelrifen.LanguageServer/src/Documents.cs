/*
 * Keeps the server's open documents keyed by URI, applies client text changes to them and answers
 * position-based questions about each document's tree of ProcessSymbol scopes. Every instance
 * method reads or changes the shared documentDictionary, so a URI must be added with AddDocument
 * before it is updated or searched. To collect occurrences of a name, FindRelevantOccurrences
 * takes the word under the cursor and finds the innermost process at that position. It walks
 * outward to the process that declares the word, cuts out nested processes that redeclare it, and
 * keeps only whole-word matches with the same semantic type. The static helpers also work out
 * brace-based process bodies and line indentation from the raw text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Language;
using Pelrifen.Modularity;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace Pelrifen.LanguageServer;

public partial class Documents
{
    /// <summary>
    /// One Document per URI; Dictionary.Add means adding a URI that is already present throws
    /// ArgumentException.
    /// </summary>
    private readonly Dictionary<DocumentUri, Document> documentDictionary;
    private readonly IInputFormalism inputFormalism;
    public readonly Dictionary<string, CancellationTokenSource> Tokens;
    /// <summary>
    /// Must be assigned before RemoveDocument is called, which publishes through it.
    /// </summary>
    public OmniSharp.Extensions.LanguageServer.Server.LanguageServer Server { get; set; }

    public Documents()
    {
        documentDictionary = new Dictionary<DocumentUri, Document>();
        Tokens = new Dictionary<string, CancellationTokenSource>();
        inputFormalism =
            (IInputFormalism)Pelrifen.Modularity.Components.Get(PelrifenComponents.PelrifenInputFormalism);
    }

    public void AddDocument(DocumentUri uri, string text)
    {
        documentDictionary.Add(uri, new Document(new DocumentContent(text)));
        // Runs only after the entry exists, because UpdateModel receives just the URI.
        UpdateModel(uri);
    }

    public void UpdateDocument(DocumentUri uri, Container<TextDocumentContentChangeEvent> contentContainer)
    {
        // The text object is edited in place, so the dictionary entry needs no replacing.
        var content = GetDocument(uri).SourceText;
        // Changes are applied in the order received because, under the protocol, each change's
        // range refers to the text produced by the changes before it.
        foreach (var contentChange in contentContainer)
        {
            content.ApplyTextEdit(contentChange);
        }
        
        UpdateModel(uri);
    }

    public void RemoveDocument(DocumentUri uri)
    {
        documentDictionary.Remove(uri);
        // Sending an empty diagnostic list for the URI tells the client to clear the markers it
        // showed for the closed document.
        Server.PublishDiagnostics(new PublishDiagnosticsParams()
        {
            Uri = uri,
            Diagnostics = new List<Diagnostic>()
        });
    }

    /// <summary>
    /// Returns null for an unknown URI instead of throwing.
    /// </summary>
    public Document GetDocument(DocumentUri uri)
    {
        if (!documentDictionary.ContainsKey(uri))
            return null;
        return documentDictionary[uri];
    }

    public IEnumerable<DocumentUri> GetAllDocuments()
    {
        // This is the live key collection, so adding or removing a document while a caller
        // enumerates it throws InvalidOperationException.
        return documentDictionary.Keys;
    }
    
    public static Range GetProcessRange(ProcessSymbol process, List<string> lines)
    {
        // The root process has no enclosing scope, so its range is the whole text, ending after
        // the last character of the last line.
        if (process.EnclosingProcess == null)
            return new Range(new Position(0, 0), new Position(lines.Count - 1, lines[lines.Count - 1].Length));
        
        
        // Scanning starts where the process's location ends, so braces before the declaration are
        // ignored. Every '{' and '}' character on the lines is counted.
        var startPos = process.Location.ToRange().End;
        var bodyStart = process.Location.ToRange().Start;
        
        var braceDepth = 0;
        // The start column applies only to the first scanned line. The reset to 0 at the end of
        // the loop makes later lines start at column 0.
        var j = startPos.Character;
        for (var i = startPos.Line; i < lines.Count; i++)
        {
            for (; j < lines[i].Length; j++)
            {
                var letter = lines[i][j];
                if (letter == '{')
                {
                    // Only the outermost '{' sets the body start, one column past the brace. For
                    // lines ["process P {", "  a = 1;", "}"] with the location ending at (0,9),
                    // the brace at column 10 gives start (0,11). The '}' at (2,0) brings the depth
                    // back to 0 and returns (0,11)-(2,0).
                    if (braceDepth == 0)
                        bodyStart = new Position(i, j + 1);
                    braceDepth += 1;
                }
                else if (letter == '}')
                {
                    braceDepth -= 1;
                    if (braceDepth == 0)
                        return new Range(bodyStart, new Position(i, j));
                }
            }
            j = 0;
        }

        // If the body never closes, an empty range at the origin is returned, and that range
        // contains no occurrence.
        return new Range( new Position(0,0) , new Position(0,0));
    }

    /// <summary>
    /// Token texts are looked up once and reused by GetIndentation.
    /// </summary>
    private static readonly string LeftCurly = Token.TypeToString(TokenType.LeftCurly);
    private static readonly string RightCurly = Token.TypeToString(TokenType.RightCurly);
    private static readonly string Colon = Token.TypeToString(TokenType.Colon);

    /// <summary>
    /// Finds the semantic type stored for a key equal to the given range. A missing document, a
    /// missing type map or a missing key all give Nothing.
    /// </summary>
    public SemanticTokensHandler.IdentifierType GetType(Range range, DocumentUri documentUri)
    {
        documentDictionary.TryGetValue(documentUri, out var document);
        var identifierTypes = document?.IdentifierTypes;
        return identifierTypes?.GetValueOrDefault(range, SemanticTokensHandler.IdentifierType.Nothing)
               ?? SemanticTokensHandler.IdentifierType.Nothing;
    }

    public static bool EqualTypes(SemanticTokensHandler.IdentifierType identifierType, string processType)
    {
        string[] basicTypes = { "bool", "int", "real", "var", "clock" };
        switch (identifierType)
        {
            // Variables, constants and parameters match any basic type name or any type text
            // beginning "int(". If a guard fails, matching falls through to the default and gives
            // false.
            case SemanticTokensHandler.IdentifierType.Variable when basicTypes.Contains(processType) || processType.StartsWith("int("):
            case SemanticTokensHandler.IdentifierType.Constant when basicTypes.Contains(processType) || processType.StartsWith("int("):
            case SemanticTokensHandler.IdentifierType.Parameter when basicTypes.Contains(processType) || processType.StartsWith("int("):
            // The other kinds match only their exact keyword, so, for example, Process with
            // "action" gives false.
            case SemanticTokensHandler.IdentifierType.Process when processType.Equals("process"):
            case SemanticTokensHandler.IdentifierType.Action when processType.Equals("action"):
            case SemanticTokensHandler.IdentifierType.Property when processType.Equals("property"):
            case SemanticTokensHandler.IdentifierType.Function when processType.Equals("function"):
                return true;
            default:
                return false;
        }
    }


    /// <summary>
    /// Characters that end an identifier when words are collected. '.', ':' and '*' are not
    /// included, so text such as "a.b" is read as one word.
    /// </summary>
    public static readonly char[] Separators =
    {
        ' ',
        '(',
        ')',
        '{',
        '}',
        ',',
        '[',
        ']',
        ';',
        '\t',
        '\n',
        '\r',
        '!',
        '?',
        '<',
        '>',
        '+',
        '-',
        '=',
    };

    public static int GetIndentation(IReadOnlyList<string> lines, int lineNr)
    {
        var indent = 0;
        for (var i = 0; i <= lineNr; i++)
        {
            if (i == 0)
            {
                indent = 0;
                continue;
            }

            // Comments are removed first so that "{ // note" still counts as ending with a brace.
            var previousLine = TrimComments(lines[i - 1]);
            var currentLine = TrimComments(lines[i]);

            if (previousLine.EndsWith(LeftCurly))
                indent += 1;

            if (currentLine.Equals(RightCurly) || currentLine.Equals(RightCurly + ";"))
                indent -= 1;

            // A run of lines that start with the colon token is one level shallower than the lines
            // that follow it. Entering such a run subtracts a level, and leaving it adds the level
            // back.
            if (previousLine.StartsWith(Colon) && !currentLine.StartsWith(Colon))
                indent += 1;

            if (!previousLine.StartsWith(Colon) && currentLine.StartsWith(Colon))
                indent -= 1;
        }

        return indent;
    }

    public static string TrimComments(string s)
    {
        // Cuts at the first "//" on the line, wherever it appears, then trims whitespace.
        var commentIndex = s.IndexOf("//", StringComparison.Ordinal);
        if (commentIndex >= 0)
            s = s.Substring(0, commentIndex);
        return s.Trim();
    }

    /// <summary>
    /// Returns whole-word matches only: "ab" is not found inside "abc" because the collected word
    /// must equal the target exactly. Ranges end one column past the last character.
    /// </summary>
    private static IEnumerable<Range> FindOccurrences(string word, IEnumerable<string> lines)
    {
        var res = new List<Range>();
        var collect = "";
        var row = 0;
        var col = 0;

        foreach (var line in lines)
        {
            // Lines without the substring are skipped quickly, with col left at 0.
            if (line.Contains(word))
            {
                foreach (var c in line)
                {
                    if (Separators.Contains(c))
                    {
                        //check if collect is word
                        if (collect.Equals(word))
                        {
                            // The separator sits at col, so the word spans the columns just before
                            // it. In "f(x, x)", the ',' at column 3 records (row,2)-(row,3).
                            res.Add(new Range(new Position(row, col - word.Length), new Position(row, col)));
                        }
                        collect = "";
                    }
                    else
                    {
                        collect += c;
                    }
                    col++;
                }
            }

            // A word that ends the line has no separator after it.
            if (collect.Equals(word))
                res.Add(new Range(new Position(row, col - word.Length), new Position(row, col)));
            collect = "";
            col = 0;
            row++;
        }

        return res;
    }

    /// <summary>
    /// The document must be open, because the indexer throws KeyNotFoundException otherwise. A
    /// document with no model yet gives an empty result.
    /// </summary>
    public IEnumerable<Range> FindRelevantOccurrences(Position position, DocumentUri documentUri)
    {
        var res = new List<Range>();
        var model = documentDictionary[documentUri].PelrifenModel;
        if (model == null)
            return res;
        var rootProcess = model.Process;
        var lines = documentDictionary[documentUri].SourceText.Lines.ToList();
        
        //find word at position
        var line = lines[position.Line];
        var col = 0;
        var start = 0;
        var focusWord = "";
        foreach (var c in line)
        {
            if (Separators.Contains(c))
            {
                // The first separator at or past the cursor ends the scan, so a cursor just after
                // a word still selects that word. In "x = foo(y)", a cursor at column 5 or 7 gives
                // "foo" with start 4.
                if (col >= position.Character)
                    break;
                focusWord = "";
                start = col + 1;
            }
            else
            {
                focusWord += c;
            }
            col++;
        }

        // The word's exact range must be a key in IdentifierTypes, otherwise the type is Nothing
        // and nothing is returned.
        var currentRange = new Range(position.Line, start, position.Line, start + focusWord.Length);
        var idType = documentDictionary[documentUri].IdentifierTypes
            .GetValueOrDefault(currentRange, SemanticTokensHandler.IdentifierType.Nothing);

        //word is not an occurrence or nothing is selected
        if (idType == SemanticTokensHandler.IdentifierType.Nothing)
            return res;

        //get the process from the range
        var process = GetProcess(position, rootProcess, lines);

        //find the source of the occurrence
        var source = GetDefinitionProcess(focusWord, process);

        //source not available
        if (source == null)
            return res;

        //get the range of the process
        var range = GetProcessRange(source, lines);

        //get all ranges that should be excluded, i.e. if the source is the root these are all local version of the occurrence
        var exclusionRange = new List<Range>();
        // Each child of the declaring process adds the ranges of nested processes that redeclare
        // the name, so matches inside them belong to the other declaration.
        foreach (var childSymbol in source.ChildProcesses)
        {
            exclusionRange.AddRange(GetInnerDefRange(focusWord, childSymbol, lines));
        }

        //keep the occurrences inside the process that are not redefined in subprocesses and have the focus type
        foreach (var occurrence in FindOccurrences(focusWord, lines))
        {
            // A match must lie within the declaring process, outside every excluded range, and
            // carry the same semantic type as the selected word.
            if (!range.StrictContains(occurrence)) continue;
            if (exclusionRange.Where(exclRange => exclRange.StrictContains(occurrence)).Any()) continue;
            if (!idType.Equals(documentDictionary[documentUri].IdentifierTypes.GetValueOrDefault(occurrence,
                        SemanticTokensHandler.IdentifierType.Nothing)))
                continue;
        
            res.Add(occurrence);
        }

        return res;
    }

    /// <summary>
    /// Descends into the first child whose body contains the position and repeats until no child
    /// does. The result is the innermost enclosing process.
    /// </summary>
    public static ProcessSymbol GetProcess(Position position, ProcessSymbol process, List<string> lines)
    {
        foreach (var childProcess in process.ChildProcesses)
        {
            if (GetProcessRange(childProcess, lines).Contains(position))
                return GetProcess(position, childProcess, lines);
        }
        return process;
    }

    /// <summary>
    /// Searches the process's own symbol tables, then its enclosing processes in turn. A child
    /// process's name resolves to its parent. Null means no process up to the root declares the
    /// name.
    /// </summary>
    private static ProcessSymbol GetDefinitionProcess(string varName, ProcessSymbol process)
    {
        if (process.Actions.Any(symbol => symbol.Name.Equals(varName)))
            return process;
        if (process.Constants.Any(symbol => symbol.Name.Equals(varName)))
            return process;
        if (process.Datatypes.Any(symbol => symbol.Name.Equals(varName)))
            return process;
        if (process.Exceptions.Any(symbol => symbol.Name.Equals(varName)))
            return process;
        if (process.Functions.Any(symbol => symbol.Name.Equals(varName)))
            return process;
        if (process.Options.Any(symbol => symbol.Name.Equals(varName)))
            return process;
        if (process.Parameters.Any(symbol => symbol.Name.Equals(varName)))
            return process;
        if (process.Properties.Any(symbol => symbol.Name.Equals(varName)))
            return process;
        if (process.Variables.Any(symbol => symbol.Name.Equals(varName)))
            return process;
        if (process.ChildProcesses.Any(symbol => symbol.Name.Equals(varName)))
            return process;
        if (process.EnclosingProcess != null)
            return GetDefinitionProcess(varName, process.EnclosingProcess);
        return null;
    }
    
    /// <summary>
    /// A process that declares the name is excluded as a whole and not searched further, because
    /// its range already covers anything nested in it. Otherwise the search goes on into its
    /// children, and an empty list means no redeclaration.
    /// </summary>
    private static IEnumerable<Range> GetInnerDefRange(string varName, ProcessSymbol process, List<string> lines)
    {
        var res = new List<Range>();
        if (process.Actions.Any(symbol => symbol.Name.Equals(varName)))
        {
            res.Add(GetProcessRange(process, lines));
            return res;
        }
        if (process.Constants.Any(symbol => symbol.Name.Equals(varName)))
        {
            res.Add(GetProcessRange(process, lines));
            return res;
        }
        if (process.Datatypes.Any(symbol => symbol.Name.Equals(varName)))
        {
            res.Add(GetProcessRange(process, lines));
            return res;
        }
        if (process.Exceptions.Any(symbol => symbol.Name.Equals(varName)))
        {
            res.Add(GetProcessRange(process, lines));
            return res;
        }
        if (process.Functions.Any(symbol => symbol.Name.Equals(varName)))
        {
            res.Add(GetProcessRange(process, lines));
            return res;
        }
        if (process.Options.Any(symbol => symbol.Name.Equals(varName)))
        {
            res.Add(GetProcessRange(process, lines));
            return res;
        }
        if (process.Parameters.Any(symbol => symbol.Name.Equals(varName)))
        {
            res.Add(GetProcessRange(process, lines));
            return res;
        }
        if (process.Properties.Any(symbol => symbol.Name.Equals(varName)))
        {
            res.Add(GetProcessRange(process, lines));
            return res;
        }
        if (process.Variables.Any(symbol => symbol.Name.Equals(varName)))
        {
            res.Add(GetProcessRange(process, lines));
            return res;
        }
        if (process.ChildProcesses.Any(symbol => symbol.Name.Equals(varName)))
        {
            res.Add(GetProcessRange(process, lines));
            return res;
        }
        // Reached only when this process does not declare the name.
        foreach (var symbol in process.ChildProcesses)
        {
            res.AddRange(GetInnerDefRange(varName, symbol, lines));
        }
        
        return res;
    }
}
