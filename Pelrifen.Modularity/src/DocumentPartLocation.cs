/*
 * Refers to one part of a document and takes Document from that part. Merging keeps this location
 * only when the other location names the same part.
 */
using System;



namespace Pelrifen.Modularity
{
	/// <summary>
	///   A location within a document part.
	/// </summary>
	public sealed class DocumentPartLocation
		: ILocation
	{
		private readonly IDocumentPart documentPart;


		public DocumentPartLocation(IDocumentPart documentPart)
		{
			if (documentPart == null)
				throw new ArgumentNullException(nameof(documentPart));

			this.documentPart = documentPart;
		}


		public IDocument Document
			=> documentPart.Document;


		public IDocumentPart DocumentPart
			=> documentPart;


		public ILocation Merge(ILocation other)
		{
			if (other.Document != documentPart.Document)
				throw new ArgumentException();

			// For example, merging parts A and B of one document gives a location for the whole
			// document.
			return other.DocumentPart == documentPart ? this : new DocumentLocation(documentPart.Document);
		}


		public override string ToString()
		{
			if (!string.IsNullOrEmpty(documentPart.Name))
				return documentPart.Name;
			else
				return "<unnamed>";
		}
	}
}
