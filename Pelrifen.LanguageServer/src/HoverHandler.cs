/*
 * Answers hover requests by finding the word under the cursor on the current line. `Documents`
 * classifies that word by its range, and the handler then looks for a declaration with the same
 * name and a compatible type whose declaring process's text range contains the cursor.
 * `GetDeclarations` flattens every process's declarations, children first, so the innermost
 * declaring process is matched before the processes that enclose it. The hover shows which process
 * defines the name, along with its declared type.
 */
using Pelrifen.Language;
using MediatR;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace Pelrifen.LanguageServer
{
    public class HoverHandler : HoverHandlerBase
    {
        private readonly Documents documents;

        public HoverHandler(Documents documents)
        {
            this.documents = documents;
        }

        public override Task<Hover?> Handle(HoverParams request, CancellationToken cancellationToken)
        {
            // Without a model there is nothing to look up, so an empty hover is returned instead
            // of null.
            PelrifenModel? model = documents.GetDocument(request.TextDocument.Uri).PelrifenModel;
            if (model is null)
                return Task.FromResult<Hover?>(new Hover());


            ProcessSymbol mainProcess = model.Process;

            List<string> lines = documents.GetDocument(request.TextDocument.Uri).SourceText.Lines.ToList();
            Position position = request.Position;

            string currentLine = lines[position.Line];
            int index = 0;
            int currentCharacter = 0;
            string word = "";
            char[] separators = Documents.Separators;
            // Collects the word containing the cursor column. Each separator resets the word and
            // moves `index` to the next column, and the scan stops at the first separator past the
            // cursor. For example, with separators at columns 3 and 7 and the cursor at 5, the
            // word spans columns 4 to 6 and `index` is 4. A cursor sitting on a separator picks
            // the word that follows it.
            foreach (char character in currentLine)
            {
                if (separators.Contains(character))
                {
                    if (currentCharacter > position.Character)
                        break;

                    word = "";
                    index = currentCharacter + 1;
                }
                else word += character;

                currentCharacter++;
            }

            // The range covers only the extracted word, and it is also returned as the hover
            // range, so the client highlights exactly that word.
            Range wordLocation = new(position.Line, index, position.Line, index + word.Length);
            var type = documents.GetType(wordLocation, request.TextDocument.Uri);
            string? message = null;
            // The first declaration that passes all three checks wins. Because declarations from
            // nested processes come first, a name declared in both a child and its parent resolves
            // to the child whenever the cursor lies inside the child's range.
            foreach ((string name, string declaredType, ProcessSymbol process) in GetDeclarations(mainProcess))
            {
                if (name.Equals(word) 
                    && Documents.EqualTypes(type, declaredType)
                    && Documents.GetProcessRange(process, lines).Contains(position))
                {
                    // For constants and parameters, the identifier kind is added before the
                    // declared type, which sets them apart from variables that share the same type
                    // text.
                    message = type.Equals(SemanticTokensHandler.IdentifierType.Constant) ||
                              type.Equals(SemanticTokensHandler.IdentifierType.Parameter)
                        ? $"[Defined in {process.Name}] {type} {declaredType} {name}"
                        : $"[Defined in {process.Name}] {declaredType} {name}";
                    break;
                }
            }

            // When no declaration matches, an empty hover is returned, so the client shows
            // nothing.
            if (message == null)
                return Task.FromResult<Hover?>(new Hover());

            var hoverContent = new MarkedStringsOrMarkupContent(new[]
                {
                    (MarkedString)message
                }
            );

            var response = new Hover
            {
                Contents = hoverContent,
                Range = wordLocation
            };

            return Task.FromResult<Hover?>(response);
        }

        protected override HoverRegistrationOptions CreateRegistrationOptions(HoverCapability capability, ClientCapabilities clientCapabilities)
        {
            return new HoverRegistrationOptions()
            {
                DocumentSelector = TextDocumentSelector.ForLanguage("pelrifen")
            };
        }

        /// <summary>
        /// Recurses into child processes before adding the current process's own entries. This
        /// places the deepest declarations at the front of the list.
        /// </summary>
        private static IEnumerable<(string name, string type, ProcessSymbol process)> GetDeclarations(ProcessSymbol mainProcess)
        {
            var response = new List<(string, string type, ProcessSymbol process)>();
            foreach (ProcessSymbol childProcess in mainProcess.ChildProcesses)
            {
                response.AddRange(GetDeclarations(childProcess));
            }

            // Variables, constants and parameters carry their type's text. Functions, actions,
            // properties and child processes carry a fixed keyword instead, which `EqualTypes`
            // compares against the classified identifier type. Each child process's name is
            // attributed to its parent, the process that declares it.
            response.AddRange(mainProcess.Variables.Select(variable => (variable.Name, variable.Type.ToString(), mainProcess)));
            response.AddRange(mainProcess.Functions.Select(function => (function.Name, "function", mainProcess)));
            response.AddRange(mainProcess.Constants.Select(constant => (constant.Name, constant.Type.ToString(), mainProcess)));
            response.AddRange(mainProcess.Actions.Select(action => (action.Name, "action", mainProcess)));
            response.AddRange(mainProcess.Properties.Select(property => (property.Name, "property", mainProcess)));
            response.AddRange(mainProcess.Parameters.Select(parameter => (parameter.Name, parameter.Type.ToString(), mainProcess)));
            response.AddRange(mainProcess.ChildProcesses.Select(childProcess => (childProcess.Name, "process", mainProcess)));

            return response;
        }
    }
}
