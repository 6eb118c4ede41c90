/*
 * A text document that holds a name and parts assigned through SetParts; Parse always throws, so
 * the document only carries text.
 */
using System;
using Pelrifen.Modularity;

namespace Pelrifen.Server
{
    internal sealed class InteractionDocument : TextDocument
    {
        private readonly Guid inputFormalism;

        public InteractionDocument(string name)
            : base(name)
        { }

        /// <summary>
        /// Replaces the document's parts with the given ones.
        /// </summary>
        internal void SetParts(params TextDocumentPart[] parts)
        {
            this.parts = parts;
        }

        public override Guid InputFormalism
        {
            get { return inputFormalism; }
        }

        /// <summary>
        /// Always throws InvalidOperationException, so code must never parse this document.
        /// </summary>
        public override IModel Parse(OperationState operationState, IErrorHandler errors)
        {
            throw new InvalidOperationException();
        }
    }
}
