using System.Collections.Generic;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Extends the general <see cref="IDocument"/> capabilities by specialized access to the individual text parts.
    /// </summary>
    public interface ITextDocument : IDocument
    {
        /// <summary>
        /// Gets a list of all textual <see cref="IDocumentPart"/>s in this <see cref="ITextDocument"/> that are made available to the user.
        /// </summary>
        /// <remarks>
        /// This may be a subset of the <see cref="IDocument.Parts"/> property.
        /// </remarks>
        new IEnumerable<ITextDocumentPart> Parts { get; }
    }
}
