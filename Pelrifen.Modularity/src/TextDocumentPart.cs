/*
 * One named text part of a text document. It tracks whether its text has changed since the last
 * save and raises PropertyChanged for Name, Text and IsChanged. Assigning different text marks the
 * part changed, and Save writes the text to a stream and clears the flag.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace Pelrifen.Modularity;

public class TextDocumentPart : ITextDocumentPart {
	private string name;
	private readonly string description;
	private readonly ITextDocument document;
	private string text;
	private bool isChanged;

	public TextDocumentPart(ITextDocument document, string name, string text, string description) {
		if (document == null) throw new ArgumentNullException("document");
		if (text == null) throw new ArgumentNullException("text");
		if (description == null) throw new ArgumentNullException("description");

		this.document = document;
		this.name = name;
		this.text = text;
		this.description = description;
	}

	public ITextDocument Document { get { return document; } }
	IDocument IDocumentPart.Document { get { return document; } }
	public string Name {
		get { return name; }
		set {
			if (name != value) {
				name = value;
				OnPropertyChanged("Name");
			}
		}
	}
	public string Description { get { return description; } }
	public bool IsChanged {
		get { return isChanged; }
		set {
			if (isChanged != value) {
				isChanged = value;
				OnPropertyChanged("IsChanged");
			}
		}
	}
	public string Text {
		get { return text; }
		set {
			if (text != value) {
				text = value;
				OnPropertyChanged("Text");
				// Text is raised before IsChanged. Assigning the same text again leaves the flag
				// as it is.
				IsChanged = true;
			}
		}
	}

	internal bool Save(Stream stream, Encoding encoding, string fileName, OperationState operationState,
					   IErrorHandler errors) {
		if (stream == null) throw new ArgumentNullException("stream");
		// Disposing the writer flushes the text into the wrapper before Save continues.
		using (Stream s = new NonClosingStream(stream)) {
			using (StreamWriter writer = new StreamWriter(s, encoding)) {
				writer.Write(Text);
			}
		}
		// The flag is cleared only after the write; if the write throws, the part stays marked
		// changed.
		IsChanged = false;
		if (!string.IsNullOrEmpty(fileName))
			Name = Path.GetFileName(fileName);
		operationState.Progress = 1.0f;
		operationState.MarkCompleted();
		return true;
	}

	public event PropertyChangedEventHandler PropertyChanged;
	protected void OnPropertyChanged(string propertyName) {
		if (PropertyChanged != null)
			PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
	}
}
