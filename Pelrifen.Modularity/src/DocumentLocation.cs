/*
 * Refers to a whole document with no particular part. DocumentPart is always null, and merging
 * with any location in the same document returns this unchanged.
 */
using System;



namespace Pelrifen.Modularity
{
	/// <summary>
	///   A location within a document.
	/// </summary>
	public sealed class DocumentLocation
		: ILocation
	{
		private readonly IDocument document;


		public DocumentLocation(IDocument document)
		{
			if (document == null)
				throw new ArgumentNullException(nameof(document));

			this.document = document;
		}


		public IDocument Document
			=> document;


		public ILocation Merge(ILocation other)
		{
			// Locations in another document cannot merge; documents are compared by reference.
			if (other.Document != document)
				throw new ArgumentException();

			return this;
		}


		public override string ToString()
		{
			if (!string.IsNullOrEmpty(document.Name))
				return document.Name;
			else
				return "<unnamed>";
		}


		public IDocumentPart? DocumentPart
			=> null;
	}
}
