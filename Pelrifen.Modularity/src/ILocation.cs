namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents a location of a parameter or LDD object within a document.
    /// </summary>
    public interface ILocation
    {
        /// <summary>
        /// Gets the document to which this <see cref="ILocation"/> applies.
        /// </summary>
        IDocument Document { get; }

        /// <summary>
        /// Gets the part of the <see cref="IDocument"/> denoted by <see cref="ILocation.Document"/> to which this <see cref="ILocation"/> applies.
        /// </summary>
        IDocumentPart DocumentPart { get; }

        /// <summary>
        /// Returns a textual representation of this <see cref="ILocation"/>.
        /// </summary>
        string ToString();

        /// <summary>
        /// Merges the position information of this instance with that of the specified argument.  Both instances must specify the same <see cref="IDocument"/>.
        /// </summary>
        ILocation Merge(ILocation other);
    }
}
