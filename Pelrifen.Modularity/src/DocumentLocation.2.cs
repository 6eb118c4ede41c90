/*
 * Refers to a whole document with no particular part; merging it with any location from the same
 * document returns this same location, and a location from another document raises
 * ArgumentException.
 */
using System;

namespace Pelrifen.Modularity
{
  public sealed class DocumentLocation : ILocation
  {
    private readonly IDocument document;

    public DocumentLocation(IDocument document)
    {
      if (document == null)
      {
        throw new ArgumentNullException("document");
      }

      this.document = document;
    }

    public IDocument Document
    {
      get
      {
        return document;
      }
    }

    public ILocation Merge(ILocation other)
    {
      if (other.Document != document)
      {
        throw new ArgumentException();
      }

      return this;
    }

    public override String ToString()
    {
      if (!String.IsNullOrEmpty(document.Name))
      {
        return document.Name;
      }
      // Used when the document name is null or empty.
      return "<unnamed>";
    }

    public IDocumentPart DocumentPart
    {
      get
      {
        return null;
      }
    }
  }
}
