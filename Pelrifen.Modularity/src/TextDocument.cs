/*
 * Base class for a document made of text parts, with a Name that raises PropertyChanged only when
 * it actually changes. Save writes each part to the stream at the same index, pairs it with the
 * matching file name, and uses the Encoding field, which is UTF-8 unless a subclass replaces it.
 * Once all parts have been saved, the document takes the name of the first file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace Pelrifen.Modularity;

public abstract class TextDocument : ITextDocument {
	private string name;
	protected TextDocumentPart[] parts;

	protected Encoding Encoding = Encoding.UTF8;

	protected TextDocument(string name) {
		this.name = name;
	}

	public abstract Guid InputFormalism { get; }

	public string Name {
		get { return name; }
		set {
			if (name != value) {
				name = value;
				OnPropertyChanged("Name");
			}
		}
	}

	public abstract IModel Parse(OperationState operationState, IErrorHandler errors);

	public IEnumerable<ITextDocumentPart> Parts { get { return parts; } }

	IEnumerable<IDocumentPart> IDocument.Parts { get { return parts; } }

	public bool Save(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors) {
		if (streams == null) throw new ArgumentNullException("streams");
		if (operationState == null) throw new ArgumentNullException("operationState");
		if (errors == null) throw new ArgumentNullException("errors");
		operationState.Status = "Saving" + (string.IsNullOrEmpty(Name) ? string.Empty : " ") + Name + "...";
		Stream[] streamArray = streams.ToArray();
		// Fewer streams than parts throws; any extra streams are ignored.
		if (streamArray.Length < parts.Length) throw new ArgumentException();

		OperationState[] partOperationStates = operationState.Bind(parts.Length);
		IEnumerator<string> fileNameEnumerator = fileNames.GetEnumerator();
		// The enumerator is advanced once before the loop and once after each part, so part i
		// receives the i-th file name.
		fileNameEnumerator.MoveNext();
		for (int i = 0; i < parts.Length; i++) {
			if (!parts[i].Save(streamArray[i], Encoding, fileNameEnumerator.Current, partOperationStates[i],
							   errors)) {
				// A part that fails stops the save: later parts are not written and Name stays
				// unchanged.
				operationState.MarkCompleted();
				return false;
			}
			fileNameEnumerator.MoveNext();
		}
		// Only the file name is kept, for example "models/a.txt" renames the document to "a.txt".
		if (!string.IsNullOrEmpty(fileNames.First()))
			Name = Path.GetFileName(fileNames.First());
		operationState.Progress = 1.0f;
		operationState.MarkCompleted();
		return true;
	}

	public event PropertyChangedEventHandler PropertyChanged;
	protected virtual void OnPropertyChanged(string propertyName) {
		// Copying the delegate to a local keeps the null check and the call on the same delegate.
		PropertyChangedEventHandler handler = PropertyChanged;
		if (handler != null)
			handler(this, new PropertyChangedEventArgs(propertyName));
	}
}
