/*
 * Holds five optional descriptive strings for a model and converts them to and from its serialized
 * form. GetObjectData writes only the fields that are set. The deserializing constructor reads
 * each attribute that is present and throws an ErrorException, tied to that attribute's path in
 * the document, when the attribute cannot be read as a string or is null.
 */
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Immutable: fields are set only by the constructors.
    /// </summary>
    public sealed class Metadata : ISerializable
    {
        private readonly string version;
        private readonly string author;
        private readonly string description;
        private readonly string doi;
        private readonly string url;

        /// <summary>
        /// Metadata with every field absent.
        /// </summary>
        public Metadata() : this(null, null, null, null, null)
        {
        }

        /// <summary>
        /// Any argument may be null; null means the field is absent and is not serialized.
        /// </summary>
        public Metadata(string version, string author, string description, string doi, string url)
        {
            this.version = version;
            this.author = author;
            this.description = description;
            this.doi = doi;
            this.url = url;
        }

        /// <summary>
        /// Null fields are skipped, so a Metadata with all fields absent writes no values.
        /// </summary>
        public void GetObjectData(ISerializer serializer)
        {
            if (version != null)
                serializer.AddValue("version", version);
            if (author != null)
                serializer.AddValue("author", author);
            if (description != null)
                serializer.AddValue("description", description);
            if (doi != null)
                serializer.AddValue("doi", doi);
            if (url != null)
                serializer.AddValue("url", url);
        }

        /// <summary>
        /// Attributes missing from the input stay null, while an attribute that is present but null
        /// is rejected.
        /// </summary>
        public Metadata(IDeserializer deserializer, Pelrifen.Serialization.Location location)
        {
            // The document part is taken from the deserializer's context and is used only to
            // locate errors.
            IDocumentPart documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            if (deserializer.HasValue("version"))
            {
                if (!deserializer.TryGetString("version", out version))
                    throw new ErrorException("", "Error reading the \"version\" attribute of a metadata block.", new SerializationLocation(documentPart, location.PushOnPath("version")));
                if (version == null)
                    throw new ErrorException("", "The \"version\" attribute of a metadata block must not be null.", new SerializationLocation(documentPart, location.PushOnPath("version")));
            }
            if (deserializer.HasValue("author"))
            {
                if (!deserializer.TryGetString("author", out author))
                    throw new ErrorException("", "Error reading the \"author\" attribute of a metadata block.", new SerializationLocation(documentPart, location.PushOnPath("author")));
                if (author == null)
                    throw new ErrorException("", "The \"author\" attribute of a metadata block must not be null.", new SerializationLocation(documentPart, location.PushOnPath("author")));
            }
            if (deserializer.HasValue("description"))
            {
                if (!deserializer.TryGetString("description", out description))
                    throw new ErrorException("", "Error reading the \"description\" attribute of a metadata block.", new SerializationLocation(documentPart, location.PushOnPath("description")));
                if (description == null)
                    throw new ErrorException("", "The \"description\" attribute of a metadata block must not be null.", new SerializationLocation(documentPart, location.PushOnPath("description")));
            }
            if (deserializer.HasValue("doi"))
            {
                if (!deserializer.TryGetString("doi", out doi))
                    throw new ErrorException("", "Error reading the \"doi\" attribute of a metadata block.", new SerializationLocation(documentPart, location.PushOnPath("doi")));
                if (doi == null)
                    throw new ErrorException("", "The \"doi\" attribute of a metadata block must not be null.", new SerializationLocation(documentPart, location.PushOnPath("doi")));
            }
            if (deserializer.HasValue("url"))
            {
                if (!deserializer.TryGetString("url", out url))
                    throw new ErrorException("", "Error reading the \"url\" attribute of a metadata block.", new SerializationLocation(documentPart, location.PushOnPath("url")));
                if (url == null)
                    throw new ErrorException("", "The \"url\" attribute of a metadata block must not be null.", new SerializationLocation(documentPart, location.PushOnPath("url")));
            }
        }

        /// <summary>
        /// Returns null for the type, and the handler-based GetObjectData throws
        /// InvalidOperationException; serialization goes through GetObjectData(ISerializer).
        /// </summary>
        public System.Type SerializationType => null;
        public object GetObjectData(ContextHandler handler) => throw new System.InvalidOperationException();

        /// <summary>
        /// Empty strings count as absent here, so a Metadata holding only empty strings is empty.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(version) && string.IsNullOrEmpty(author) && string.IsNullOrEmpty(description) && string.IsNullOrEmpty(doi) && string.IsNullOrEmpty(url);

        public string Version => version;
        public string Author => author;
        public string Description => description;
        public string Doi => doi;
        public string Url => url;

        /// <summary>
        /// Shared instance with every field absent.
        /// </summary>
        public static readonly Metadata Empty = new Metadata(null, null, null, null, null);
    }
}
