using System;
using Pelrifen.Serialization;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents a location for a parameter or LDD object within a document.
    /// </summary>
    /// <remarks>
    /// Instances are immutable once created.
    /// </remarks>
    public sealed class SerializationLocation : Location, ILocation
    {
        private readonly IDocument document;
        private readonly IDocumentPart documentPart;

        /// <summary>
        /// This constructor backs Clone and copies the document, the part and the base position
        /// data.
        /// </summary>
        private SerializationLocation(SerializationLocation loc) : base(loc)
        {
            document = loc.document;
            documentPart = loc.documentPart;
        }

        /// <summary>
        /// Creates a <see cref="SerializationLocation"/> with the specified document.
        /// </summary>
        /// <param name="document">The document to identify a location.</param>
        /// <exception cref="ArgumentNullException"><italic>document</italic> is null.</exception>
        public SerializationLocation(IDocument document) : base("model", null)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            this.document = document;
        }

        /// <summary>
        /// Creates a <see cref="SerializationLocation"/> with the specified document and location.
        /// </summary>
        /// <param name="document">The document to identify a location.</param>
        /// <param name="location">The location within the document.</param>
        /// <exception cref="ArgumentNullException"><italic>document</italic> is null.</exception>
        public SerializationLocation(IDocument document, Location location) : base(location)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            this.document = document;
        }

        /// <summary>
        /// Creates a <see cref="SerializationLocation"/> with the specified document part.
        /// </summary>
        /// <param name="documentPart">The document part to identify a location.</param>
        public SerializationLocation(IDocumentPart documentPart) : base("model", null)
        {
            // Neither documentPart constructor checks for null, so a null part throws here on
            // dereference.
            document = documentPart.Document;
            this.documentPart = documentPart;
        }

        /// <summary>
        /// Creates a <see cref="SerializationLocation"/> with the specified document part and location.
        /// </summary>
        /// <param name="documentPart">The document part to identify a location.</param>
        /// <param name="location">The location within the document.</param>
        public SerializationLocation(IDocumentPart documentPart, Location location) : base(location)
        {
            document = documentPart.Document;
            this.documentPart = documentPart;
        }

        /// <inheritdoc/>
        public IDocument Document
        {
            get
            {
                return document;
            }
        }

        /// <inheritdoc/>
        public IDocumentPart DocumentPart
        {
            get
            {
                return documentPart;
            }
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            string baseString = base.ToString();
            // The part name is prefixed only when it is non-empty, and the colon is added only if
            // the base text is non-empty. Part "a" with base "3:4" gives "a:3:4".
            return ((documentPart != null) && !string.IsNullOrEmpty(documentPart.Name) ? (documentPart.Name + (string.IsNullOrEmpty(baseString) ? string.Empty : ":")) : string.Empty) + baseString;
        }

        /// <summary>
        /// Returns a clone of this <see cref="SerializationLocation"/>.
        /// </summary>
        public SerializationLocation Clone()
        {
            return new SerializationLocation(this);
        }

        /// <inheritdoc/>
        public ILocation Merge(ILocation other)
        {
            // Locations from different documents cannot be merged.
            if (document != other.Document)
                throw new ArgumentException();

            // Different parts widen the result to the whole document.
            if (documentPart != other.DocumentPart)
                return new DocumentLocation(document);

            SerializationLocation serOther = other as SerializationLocation;
            // A non-serialization location in the same part widens the result to the whole part.
            if (serOther == null)
                return new DocumentPartLocation(documentPart);
                        
            SerializationLocation loc = (documentPart == null) ? new SerializationLocation(document) : new SerializationLocation(documentPart);
            // The location that starts earlier supplies the start, and the other one supplies the
            // end. A -1 (unknown) start or end on the earlier location makes the merged end
            // unknown.
            if (startLine < serOther.startLine || (startLine == serOther.startLine && startColumn <= serOther.startColumn))
            {
                loc.startLine = startLine;
                loc.startColumn = startColumn;
                loc.endLine = ((startLine == -1) || (endLine == -1)) ? -1 : serOther.endLine;
                loc.endColumn = ((startColumn == -1) || (endColumn == -1)) ? -1 : serOther.endColumn;
            }
            else
            {
                loc.startLine = serOther.StartLine;
                loc.startColumn = serOther.StartColumn;
                loc.endLine = ((serOther.StartLine == -1) || (serOther.EndLine == -1)) ? -1 : EndLine;
                loc.endColumn = ((serOther.StartColumn == -1) || (serOther.EndColumn == -1)) ? -1 : EndColumn;
            }
            int i;
            // The merged object path is the longest common character prefix. For example, "a.b.c"
            // and "a.b.d" give "a.b.".
            for (i = 0; (i < objectPath.Length) && (i < serOther.objectPath.Length) && (objectPath[i] == serOther.objectPath[i]); i++);
            loc.objectPath = objectPath.Substring(0, i);
            return loc;
        }
    }
}
