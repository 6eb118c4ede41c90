using System.ComponentModel;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents a logical part of a <see cref="IDocument"/>.
    /// </summary>
    public interface IDocumentPart : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the <see cref="IDocument"/> this part belongs to.
        /// </summary>
        IDocument Document { get; }

        /// <summary>
        /// Gets the unique name of the <see cref="IDocumentPart"/> within its <see cref="IDocument"/>.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets a description of the <see cref="IDocumentPart"/> as it is displayed to the user; if there is no such description, returns the same as <see cref="Name"/>.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Returns <see langword="true"/> if and only if this <see cref="IDocumentPart"/> has changed relative to the version on the hard disk.
        /// </summary>
        bool IsChanged { get; }
    }
}
