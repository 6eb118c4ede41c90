/*
 * Holds the model text as its single part and turns it into a checked model. The lexer and parser
 * build a process symbol, which then has to pass type checks, general checks, a search for
 * unguarded call cycles and a search for circular type declarations before its behaviour is
 * optimised and wrapped in a PelrifenModel. Any failing stage returns null, with reasons sent to
 * the component error handler, and progress steps from 0.85 to 1.00 between stages.
 */
using System;
using System.Linq;

using Pelrifen.Expressions;
using Pelrifen.Graphs;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    public sealed class PelrifenDocument
        : TextDocument
    {
        internal PelrifenDocument(String name, String text)
            : base(name)
        {
            // There is only one part; Parse and the lexer's location mapping both read parts[0].
            this.parts = new[]
            {
                new TextDocumentPart(this, name, text, "model code")
            };
        }

        public override IModel Parse(OperationState operationState, IErrorHandler errors)
        {
            operationState.Status = "Parsing" + (String.IsNullOrEmpty(this.Name) ? String.Empty : " " + this.Name) + "...";
            try
            {
                return this.DoParse(this.parts[0].Text, operationState, errors);
            }
            finally
            {
                // Runs in finally, so the operation is completed even when parsing throws.
                operationState.MarkCompleted();
            }
        }

        private IModel DoParse(String text, OperationState operationState, IErrorHandler errors)
        {
            var cerrors = errors.GetComponentErrorHandler(this.InputFormalism);
            // Each token span becomes a location inside parts[0], so errors point into the model
            // text.
            var lexer = new PelrifenLexer(text, span =>
            {
                return new TextLocation(this.parts[0], span.StartLine, span.StartColumn, span.EndLine, span.EndColumn);
            }, cerrors);
            var process = PelrifenParser.ParseModel(lexer, cerrors);
            if (process == null)
                return null;

            operationState.Progress = 0.85f;
            if (!process.CheckTypes(cerrors))
                return null;

            operationState.Progress = 0.90f;
            if (!GeneralChecks.Check(process, cerrors))
                return null;

            // Only call edges without the Guarded flag are kept; a strongly connected component
            // counts as a cycle if it has two or more processes, or one process that calls itself,
            // e.g. P calling P unguarded.
            var circularSubgraph =
                process.GetCallGraph()
                .GetDisconnectedSubgraph(_ => true, edge => !edge.CallType.HasFlag(CallTypes.Guarded), _ => true)
                .GetStronglyConnectedComponents()
                .FirstOrDefault(component => component.Length > 1 || component[0].Edges.Any(edge => edge.Edge.TargetNode == component[0].Node));
            if (circularSubgraph != null)
            {
                // Only the first such cycle is reported, located at the first edge of its first
                // process.
                cerrors(String.Empty, "Unguarded cycles of process calls are not allowed.", Severity.Error, circularSubgraph.First().Edges.First().Edge.Location);
                return null;
            }

            operationState.Progress = 0.95f;
            if (HasCircularTypeDeclarations(process, cerrors))
                return null;

            operationState.Progress = 1.00f;
            process = process.OptimizeBehaviour(true);

            return new PelrifenModel(process, this, this, new Guid[0], new object[0]);
        }

        private bool HasCircularTypeDeclarations(ProcessSymbol process, ComponentErrorHandler errors)
        {
            // Walks the process tree breadth-first from the root and checks every datatype, so
            // each circular type gets its own error; every error uses the root behaviour's
            // document as its location.
            var ret = false;
            var queue = new System.Collections.Generic.Queue<ProcessSymbol>();
            queue.Enqueue(process);
            while (queue.Count > 0)
            {
                var proc = queue.Dequeue();
                foreach (var child in proc.ChildProcesses)
                    queue.Enqueue(child);
                foreach (var type in proc.Datatypes)
                {
                    if (IsCircular(type, new System.Collections.Generic.Stack<ValueSymbolType>()))
                    {
                        errors(String.Empty, type + ": Type declaration is circular", Severity.Error, new DocumentLocation(process.Behaviour.Location.Document));
                        ret = true;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Depth-first search keeping the current path on ancestorTypes; atomic and option types
        /// end a path, and any other type must be a CompositeType. For A holding B and B holding A:
        /// A is pushed, B is pushed, A is found on the stack, so the result is true.
        /// </summary>
        private Boolean IsCircular(ValueSymbolType type, System.Collections.Generic.Stack<ValueSymbolType> ancestorTypes)
        {
            if (type is AtomicType || type is OptionType)
                return false;
            ancestorTypes.Push(type);
            foreach (var nestedType in (type as CompositeType).NestedTypes)
            {
                if (ancestorTypes.Contains(nestedType) || IsCircular(nestedType, ancestorTypes))
                    return true;
            }
            ancestorTypes.Pop();
            return false;
        }

        public override Guid InputFormalism { get { return PelrifenComponents.PelrifenInputFormalism; } }
    }
}
