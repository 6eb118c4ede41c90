/*
 * Computes folding ranges by scanning the raw source lines as text, without using the parsed
 * model, so it works even when the document fails to parse. Three independent passes each append
 * to one shared list. Import blocks come first, then comment blocks, then brace-delimited regions.
 * Every pass counts lines from 0, as LSP expects, and each keeps its own state while walking the
 * lines once.
 */
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrifen.LanguageServer
{
    public class FoldingRangeHandler : FoldingRangeHandlerBase
    {
        private readonly Documents documents;

        public FoldingRangeHandler(Documents documents)
        {
            this.documents = documents;
        }

        public override Task<Container<FoldingRange>?> Handle(FoldingRangeRequestParam request, CancellationToken cancellationToken)
        {
            // The lines are materialised into a list once, and all three passes read that same
            // list.
            List<string> lines = documents.GetDocument(request.TextDocument.Uri).SourceText.Lines.ToList();
            var container = new List<FoldingRange>();

            GetImports(container, lines);
            GetComments(container, lines);
            GetRegions(container, lines);

            return Task.FromResult<Container<FoldingRange>?>(Container<FoldingRange>.From(container));
        }

        protected override FoldingRangeRegistrationOptions CreateRegistrationOptions(FoldingRangeCapability capability, ClientCapabilities clientCapabilities)
        {
            return new FoldingRangeRegistrationOptions()
            {
                DocumentSelector = TextDocumentSelector.ForLanguage("pelrifen")
            };
        }

        /// <summary>
        /// Tracks one run of lines whose trimmed text starts with "import". Blank lines do not end
        /// the run, and a range is only emitted when a later non-blank, non-import line closes it.
        /// </summary>
        private static void GetImports(ICollection<FoldingRange> container, IEnumerable<string> lines)
        {
            int currentLine = 0;
            int importStart = -1;
            foreach (var line in lines)
            {
                if (line.TrimStart().StartsWith("import"))
                {
                    if (importStart == -1)
                        importStart = currentLine;
                }

                else if (line.Trim().Length != 0 && importStart != -1)
                {
                    int importEnd = currentLine - 1;
                    // A run that covers a single line is not folded.
                    if (importEnd != importStart)
                    {
                        container.Add(new FoldingRange
                        {
                            StartLine = importStart,
                            EndLine = importEnd,
                            Kind = FoldingRangeKind.Imports
                        });
                    }

                    importStart = -1;
                }
                currentLine++;
            }
        }

        private static void GetComments(ICollection<FoldingRange> container, IEnumerable<string> lines)
        {
            int currentLine = 0;
            int commentStart = -1;
            int commentStartColumn = 0;
            bool openComment = false;
            foreach (var l in lines)
            {
                var line = l.TrimStart();
                if (line.Contains("/*"))
                {
                    if (Regex.Matches(line, "/[*]").Count == Regex.Matches(line, "[*]/").Count)
                    {
                        currentLine++;
                        continue;
                    }

                    openComment = true;
                    if (commentStart == -1)
                    {
                        commentStart = currentLine;
                        // The column is taken from the left-trimmed text, so leading indentation
                        // is not counted in `StartCharacter`.
                        commentStartColumn = line.LastIndexOf("/*", StringComparison.Ordinal);
                    }
                }
                else if (line.Contains("//"))
                {
                    if (commentStart == -1)
                    {
                        commentStart = currentLine;
                        commentStartColumn = line.IndexOf("//", StringComparison.Ordinal);
                    }
                }
                else
                {
                    if (line.Contains("*/") && openComment)
                    {
                        openComment = false;
                        int commentEnd = currentLine - 1;

                        if (commentEnd != commentStart)
                        {
                            container.Add(new FoldingRange
                            {
                                StartLine = commentStart,
                                StartCharacter = commentStartColumn,
                                EndLine = commentEnd,
                                EndCharacter = line.IndexOf("*/", StringComparison.Ordinal) + 2,
                                Kind = FoldingRangeKind.Comment
                            });
                        }

                        commentStart = -1;
                    }
                    else if (commentStart != -1 && !openComment)
                    {
                        int commentEnd = currentLine - 1;
                        if (commentEnd != commentStart)
                        {
                            container.Add(new FoldingRange
                            {
                                StartLine = commentStart,
                                StartCharacter = commentStartColumn,
                                EndLine = commentEnd,
                                Kind = FoldingRangeKind.Comment
                            });
                        }

                        commentStart = -1;
                    }
                }
                currentLine++;
            }
        }

        /// <summary>
        /// Matches braces using a stack of opening positions, so nested blocks each get their own
        /// range. A double quote toggles string mode, and braces inside quotes are ignored. That
        /// state carries over line breaks, so a quote left unclosed on one line affects the lines
        /// after it.
        /// </summary>
        private static void GetRegions(ICollection<FoldingRange> container, IEnumerable<string> lines)
        {
            int currentLine = 0;
            int currentColumn = 0;

            List<(int, int)> regionStartTracker = new();
            bool isInsideString = false;

            foreach (string line in lines)
            {
                for (int characterIndex = 0; characterIndex < line.Length; characterIndex++)
                {
                    char character = line[characterIndex];

                    // The quote character toggles the state before the check below, so both the
                    // opening and the closing quote count as inside the string.
                    if (character == '"')
                    {
                        isInsideString = !isInsideString;
                    }

                    if (isInsideString)
                    {
                        currentColumn++;
                        continue;
                    }

                    if (character == '{')
                    {
                        regionStartTracker.Add((currentLine, currentColumn));
                    }
                    else if (character == '}')
                    {
                        // A closing brace with no open brace on the stack is ignored.
                        if (regionStartTracker.Any())
                        {
                            if (regionStartTracker.Last().Item1 != currentLine)
                            {
                                container.Add(new FoldingRange
                                {
                                    StartLine = regionStartTracker.Last().Item1,
                                    StartCharacter = regionStartTracker.Last().Item2,
                                    EndLine = currentLine - 1,
                                    Kind = FoldingRangeKind.Region
                                });
                            }

                            // `Remove` deletes the first equal tuple. Because each stacked (line,
                            // column) pair is unique, that is the top of the stack.
                            regionStartTracker.Remove(regionStartTracker.Last());
                        }
                    }

                    currentColumn++;
                }

                currentColumn = 0;
                currentLine++;
            }
        }
    }
}
