namespace Pelrifen.Modularity
{
    /// <summary>
    /// Extends the general <see cref="IDocumentPart"/> capabilities by specialized textual access.
    /// </summary>
    public interface ITextDocumentPart : IDocumentPart
    {
        /// <summary>
        /// Gets the <see cref="ITextDocument"/> this part belongs to.
        /// </summary>
        new ITextDocument Document { get; }

        /// <summary>
        /// Gets or sets the current contents of the in-memory editor portion.  The content of this property is only saved to disk if the <see cref="IDocumentPart"/> is part of a <see cref="ITextDocument"/> which was saved using the <see cref="IDocument.Save"/> method.
        /// </summary>
        string Text { get; set; }
    }
}
