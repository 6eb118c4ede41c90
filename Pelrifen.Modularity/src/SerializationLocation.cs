/*
 * Extends a serialization Location with the document, and optionally the document part, that it
 * refers to, and puts the part name in front when printed. Merge combines two locations in the
 * same document into one that covers both. When both are in the same part, the result spans from
 * the earlier start to the other location's end and keeps their common object path. Otherwise it
 * widens to the whole part or the whole document.
 */
using Pelrifen.Serialization;
using System;

namespace Pelrifen.Modularity
{
	public sealed class SerializationLocation : Pelrifen.Serialization.Location, ILocation
	{
		readonly IDocument document;
		readonly IDocumentPart documentPart;

		/// <summary>
		/// Copy constructor used by Clone; it keeps the same document and part references.
		/// </summary>
		private SerializationLocation(SerializationLocation loc)
			: base(loc)
		{
			this.document = loc.document;
			this.documentPart = loc.documentPart;
		}

		public SerializationLocation(IDocument document)
			: base("model", null)
		{
			if (document == null)
				throw new ArgumentNullException(nameof(document));
			this.document = document;
		}

		public SerializationLocation(IDocument document, Serialization.Location location)
			: base(location)
		{
			if (document == null)
				throw new ArgumentNullException(nameof(document));
			this.document = document;
		}

		public SerializationLocation(IDocumentPart documentPart)
			: base("model", null)
		{
			this.document = documentPart.Document;
			this.documentPart = documentPart;
		}

		public SerializationLocation(IDocumentPart documentPart, Pelrifen.Serialization.Location location)
			: base(location)
		{
			this.document = documentPart.Document;
			this.documentPart = documentPart;
		}

		public IDocument Document => this.document;
		public IDocumentPart DocumentPart => this.documentPart;

		public override String ToString()
		{
			String s = base.ToString();
			// With part name "Main" and base text s this gives "Main:" followed by s, or just
			// "Main" when s is empty; a null or unnamed part leaves s unchanged.
			return (documentPart == null || String.IsNullOrEmpty(documentPart.Name) ? String.Empty : documentPart.Name + (String.IsNullOrEmpty(s) ? String.Empty : ":")) + s;
		}

		public new SerializationLocation Clone()
		{
			return new SerializationLocation(this);
		}

		public ILocation Merge(ILocation other)
		{
			// The two locations must represent the same model and model part, but may
			// have different properties.

			if (document != other.Document)
				throw new ArgumentException();
			// Locations in different documents throw; different parts widen to the whole document,
			// and a location of another kind widens to the whole part.
			if (documentPart != other.DocumentPart)
				return new DocumentLocation(document);

			var otherSerLoc = other as SerializationLocation;
			if (otherSerLoc == null)
				return new DocumentPartLocation(documentPart);

			var mergedLoc = documentPart == null ? new SerializationLocation(document) : new SerializationLocation(documentPart);

			// Set top-left corner of the text span to the position which appears earlier in the document.
			if (this.startLine < otherSerLoc.startLine || this.startLine == otherSerLoc.startLine && this.startColumn <= otherSerLoc.startColumn)
			{
				// The earlier start wins and the end comes from the other location: this at 3:5 to
				// 3:9 and the other at 7:1 to 7:4 give 3:5 to 7:4; a -1 start or end on the
				// earlier location makes the merged end -1.
				mergedLoc.startLine = this.startLine;
				mergedLoc.startColumn = this.startColumn;
				mergedLoc.endLine = this.startLine == -1 || this.endLine == -1 ? -1 : otherSerLoc.endLine;
				mergedLoc.endColumn = this.startColumn == -1 || this.endColumn == -1 ? -1 : otherSerLoc.endColumn;
			}
			else
			{
				mergedLoc.startLine = otherSerLoc.StartLine;
				mergedLoc.startColumn = otherSerLoc.StartColumn;
				mergedLoc.endLine = otherSerLoc.StartLine == -1 || otherSerLoc.EndLine == -1 ? -1 : base.EndLine;
				mergedLoc.endColumn = otherSerLoc.StartColumn == -1 || otherSerLoc.EndColumn == -1 ? -1 : base.EndColumn;
			}

			// Find longest common object path prefix.
			var i = 0;
			// Compares characters, not path segments, so "a.bc" and "a.bd" share "a.b".
			while (i < this.objectPath.Length && i < otherSerLoc.objectPath.Length && this.objectPath[i] == otherSerLoc.objectPath[i])
				++i;
			mergedLoc.objectPath = this.objectPath.Substring(0, i);

			return mergedLoc;
		}
	}
}
