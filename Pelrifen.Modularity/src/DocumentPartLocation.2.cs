/*
 * Refers to one part of a document and takes the document from that part; merging keeps this
 * location when the other location has the same part, and widens to the whole document otherwise.
 */
using System;

namespace Pelrifen.Modularity
{
  public sealed class DocumentPartLocation : ILocation
  {
    private readonly IDocumentPart documentPart;

    public DocumentPartLocation(IDocumentPart documentPart)
    {
      if (documentPart == null)
      {
        throw new ArgumentNullException("documentPart");
      }

      this.documentPart = documentPart;
    }

    public IDocument Document
    {
      get
      {
        return documentPart.Document;
      }
    }

    public IDocumentPart DocumentPart
    {
      get
      {
        return documentPart;
      }
    }

    public ILocation Merge(ILocation other)
    {
      // Locations from different documents cannot be merged.
      if (other.Document != documentPart.Document)
      {
        throw new ArgumentException();
      }
      // Different parts of one document widen to the whole document, e.g. merging a location in
      // part A with one in part B gives a DocumentLocation.
      if (other.DocumentPart != documentPart)
      {
        return new DocumentLocation(documentPart.Document);
      }

      return this;
    }

    public override String ToString()
    {
      if (!String.IsNullOrEmpty(documentPart.Name))
      {
        return documentPart.Name;
      }
      return "<unnamed>";
    }
  }
}
