
namespace Pelrifen.Modularity
{
    /// <summary>
    /// Identifies a location within a text file.
    /// </summary>
    public interface ITextLocation : ILocation
    {
        /// <summary>
        /// Gets a reference to a document part, or null.
        /// </summary>
        ITextDocumentPart DocumentPart { get; }

        /// <summary>
        /// Gets the start line number, or zero.
        /// </summary>
        int StartLine { get; }

        /// <summary>
        /// Gets the start column, or zero.
        /// </summary>
        int StartColumn { get; }

        /// <summary>
        /// Gets the end line number, or zero.
        /// </summary>
        int EndLine { get; }

        /// <summary>
        /// Gets the end column, or zero.
        /// </summary>
        int EndColumn { get; }
    }
}
