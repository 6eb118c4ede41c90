/*
 * Immutable span of text inside one document part, given by a start and end line and column, with
 * value equality against any ITextLocation. Merge joins it with another location in the same
 * document. It widens the result to the whole part or the whole document when the two cannot be
 * joined as text.
 */
using System;
using System.Globalization;

namespace Pelrifen.Modularity;

public sealed class TextLocation : ITextLocation {
	private readonly ITextDocumentPart documentPart;
	private readonly int startLine, endLine;
	private readonly int startColumn, endColumn;

	public TextLocation(ITextDocumentPart documentPart, int startLine, int startColumn, int endLine, int endColumn) {
		if (documentPart == null) throw new ArgumentNullException("documentPart");

		this.documentPart = documentPart;
		this.startLine = startLine;
		this.startColumn = startColumn;
		this.endLine = endLine;
		this.endColumn = endColumn;
	}

	public override string ToString() {
		string name = string.IsNullOrEmpty(documentPart.Name) ? "<unnamed>" : documentPart.Name;
		// Only the start position is printed, using the invariant culture, for example
		// "model.txt:(3,7)". An empty part name prints as "<unnamed>".
		return string.Format("{0}:({1},{2})", name, startLine.ToString(CultureInfo.InvariantCulture),
							 startColumn.ToString(CultureInfo.InvariantCulture));
	}

	public ILocation Merge(ILocation other) {
		// Locations from different documents cannot be merged and throw ArgumentException.
		if (other.Document != documentPart.Document) throw new ArgumentException();

		// Different parts of one document merge into a location for the whole document, and a
		// non-text location in the same part merges into the whole part.
		if (other.DocumentPart != documentPart)
			return new DocumentLocation(documentPart.Document);

		ITextLocation otherTextLocation = other as ITextLocation;
		if (otherTextLocation == null)
			return new DocumentPartLocation(documentPart);

		// The earlier start is kept with the end of the location that starts later. For example,
		// (2,5)-(2,9) merged with (4,1)-(4,3) gives (2,5)-(4,3), while merging with (1,1)-(1,4)
		// gives (1,1)-(2,9).
		return startLine < otherTextLocation.StartLine ||
			   startLine == otherTextLocation.StartLine && startColumn <= otherTextLocation.StartColumn
				   ? new TextLocation(documentPart, startLine, startColumn, otherTextLocation.EndLine,
									  otherTextLocation.EndColumn)
				   : new TextLocation(documentPart, otherTextLocation.StartLine, otherTextLocation.StartColumn, endLine,
									  endColumn);
	}

	public bool Equals(ITextLocation other) {
		return documentPart == other.DocumentPart && startLine == other.StartLine &&
			   startColumn == other.StartColumn && endLine == other.EndLine && endColumn == other.EndColumn;
	}

	public override bool Equals(object obj) {
		ITextLocation other = obj as ITextLocation;
		return other != null && Equals(other);
	}

	public override int GetHashCode() {
		// Multiplying by 31 between fields makes the same numbers in different fields usually hash
		// differently.
		return
			(((documentPart.GetHashCode()*31 + startLine)*31 + startColumn)*31 + endLine)
			*31 + endColumn;
	}

	public ITextDocumentPart DocumentPart { get { return documentPart; } }

	public int StartLine { get { return startLine; } }

	public int StartColumn { get { return startColumn; } }

	public int EndLine { get { return endLine; } }

	public int EndColumn { get { return endColumn; } }

	IDocumentPart ILocation.DocumentPart { get { return documentPart; } }

	public IDocument Document { get { return documentPart.Document; } }
}
