/*
 * Builds the outline that the editor shows for a Pelrifen document from the model that `Documents`
 * holds for its URI. The root process is not wrapped in a node of its own: its members are listed
 * flat at the top level. Each child process becomes a method-like node. That node nests its own
 * members and, through recursion, its own child processes. `GetProcessChildren` supplies the
 * member nodes and `GetProcessSymbols` adds the nesting. The handler registers only for documents
 * whose language id is "pelrifen".
 */
using Pelrifen.Language;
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
    public class DocumentSymbolHandler : DocumentSymbolHandlerBase
    {
        private readonly Documents documents;

        public DocumentSymbolHandler(Documents documents)
        {
            this.documents = documents;
        }

        public override Task<SymbolInformationOrDocumentSymbolContainer> Handle(DocumentSymbolParams request, CancellationToken cancellationToken)
        {
            // When no model is available for the document, an empty container is returned, so the
            // client shows an empty outline and no error is raised.
            PelrifenModel? model = documents.GetDocument(request.TextDocument.Uri).PelrifenModel;
            if (model is null)
                return Task.FromResult(new SymbolInformationOrDocumentSymbolContainer());


            ProcessSymbol process = model.Process;

            // The root's members become top-level entries. Only its child processes get a
            // collapsible node, built by the loop below.
            var response = new List<SymbolInformationOrDocumentSymbol>(GetProcessChildren(process).Select(x => new SymbolInformationOrDocumentSymbol(x)));
            foreach (var childProcess in process.ChildProcesses)
            {
                response.Add(new SymbolInformationOrDocumentSymbol(GetProcessSymbols(childProcess)));
            }
            return Task.FromResult(new SymbolInformationOrDocumentSymbolContainer(response));
        }

        /// <summary>
        /// Recurses depth-first, so a process nested two levels deep appears as a grandchild node.
        /// The list from `GetProcessChildren` is appended to directly, which places member nodes
        /// before child-process nodes.
        /// </summary>
        private static DocumentSymbol GetProcessSymbols(ProcessSymbol process)
        {
            var children = GetProcessChildren(process);
            foreach (var childProcess in process.ChildProcesses)
            {
                children.Add(GetProcessSymbols(childProcess));
            }

            return new DocumentSymbol
            {
                Name = process.Name,
                Detail = $"({string.Join(", ", process.Parameters.Select(x => $"{x.Type?.ToString()} {x.Name}"))})",
                Range = process.Location.ToRange(),
                SelectionRange = process.Location.ToRange(),
                Kind = SymbolKind.Method, // arbitrary constant
                Children = new Container<DocumentSymbol>(children),
                Deprecated = false
            };
        }

        /// <summary>
        /// Returns a mutable `List` so that `GetProcessSymbols` can append child-process nodes to
        /// it. Nodes are grouped in a fixed order: exceptions, functions, variables, properties,
        /// then constants, each group in the order the process lists them.
        /// </summary>
        private static List<DocumentSymbol> GetProcessChildren(ProcessSymbol process)
        {
            var response = new List<DocumentSymbol>();
            foreach (var exception in process.Exceptions)
            {
                response.Add(new DocumentSymbol
                {
                    Name = exception.Name,
                    Range = exception.Location.ToRange(),
                    SelectionRange = exception.Location.ToRange(),
                    Kind = SymbolKind.Class, // arbitrary constant
                    Deprecated = false
                });
            }

            foreach (var function in process.Functions)
            {
                response.Add(new DocumentSymbol
                {
                    Name = function.Name,
                    Detail = $"{function.Type?.ToString()}({string.Join(", ", function.Parameters.Select(x => $"{x.Type?.ToString()} {x.Name}"))})",
                    Range = function.Location.ToRange(),
                    SelectionRange = function.Location.ToRange(),
                    Kind = SymbolKind.Function, // arbitrary constant
                    Deprecated = false
                });
            }

            // Variables and constants, further down, call `Type.ToString()` without a null check,
            // unlike the function and parameter details above.
            foreach (var variable in process.Variables)
            {
                response.Add(new DocumentSymbol
                {
                    Name = variable.Name,
                    Detail = variable.Type.ToString(),
                    Range = variable.Location.ToRange(),
                    SelectionRange = variable.Location.ToRange(),
                    Kind = SymbolKind.Variable, // arbitrary constant
                    Deprecated = false
                });
            }

            foreach (var property in process.Properties)
            {
                response.Add(new DocumentSymbol
                {
                    Name = property.Name,
                    Range = property.Location.ToRange(),
                    SelectionRange = property.Location.ToRange(),
                    Kind = SymbolKind.Property, // arbitrary constant
                    Deprecated = false
                });
            }

            foreach (var constant in process.Constants)
            {
                response.Add(new DocumentSymbol
                {
                    Name = constant.Name,
                    Detail = constant.Type.ToString(),
                    Range = constant.Location.ToRange(),
                    SelectionRange = constant.Location.ToRange(),
                    Kind = SymbolKind.Constant, // arbitrary constant
                    Deprecated = false
                });
            }

            return response;
        }

        protected override DocumentSymbolRegistrationOptions CreateRegistrationOptions(DocumentSymbolCapability capability, ClientCapabilities clientCapabilities)
        {
            // Restricting the selector to "pelrifen" keeps this handler from answering outline
            // requests for other languages open in the client.
            return new DocumentSymbolRegistrationOptions()
            {
                DocumentSelector = TextDocumentSelector.ForLanguage("pelrifen")
            };
        }
    }
}
