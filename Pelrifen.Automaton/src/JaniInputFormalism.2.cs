/*
 * Exposes JANI as a loadable text input format with one file type (.jani), one file description
 * and no syntax spans. LoadDocument validates its arguments, reports a loading status, and reads
 * the first stream completely into a JaniDocument named after the first file name. Any further
 * streams and file names are ignored. The explicit interface method forwards the untyped
 * LoadDocument call to the typed one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// An input formalism that supports JANI inputs.
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class JaniInputFormalism
        : ITextInputFormalism
    {
        /// <summary>
        /// One group holding one file type; FileTypes yields it as the only group, matching the
        /// single entry of fileDescriptions.
        /// </summary>
        private static readonly FileType[] fileTypes = { new FileType("jani", "JANI files") };
        private static readonly string[] fileDescriptions = { "Model file" };

        /// <inheritdoc />
        public Guid Id { get { return Jani.InputFormalismId; } }

        /// <inheritdoc />
        public string Name { get { return "JANI"; } }

        /// <inheritdoc />
        public Guid ModellingFormalism { get { return AutomatonComponents.NSHAModellingFormalism; } }

        /// <inheritdoc />
        public IEnumerable<IEnumerable<FileType>> FileTypes { get { yield return fileTypes; } }

        /// <inheritdoc />
        public IEnumerable<string> FileDescriptions { get { return fileDescriptions; } }

        /// <inheritdoc />
        public IEnumerable<IEnumerable<SyntaxSpan>> SyntaxInformation { get { yield return Enumerable.Empty<SyntaxSpan>(); } }

        /// <inheritdoc />
        public ITextDocument LoadDocument(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors)
        {
            if (streams == null)
                throw new ArgumentNullException("streams");
            if (operationState == null)
                throw new ArgumentNullException("operationState");
            if (errors == null)
                throw new ArgumentNullException("errors");

            // The status reads "Loading model.jani..." for a first name of model.jani, and just
            // "Loading..." when the name is null or empty.
            string fileName = fileNames.FirstOrDefault();
            operationState.Status = "Loading" + (string.IsNullOrEmpty(fileName) ? string.Empty : " " + fileName) + "...";

            var stream = streams.FirstOrDefault();
            // An empty stream sequence is rejected here, before anything is read.
            if (stream == null)
                throw new ArgumentException();

            // Path.GetFileName drops the directory part, so a name such as models/a.jani becomes
            // a.jani.
            var document = DoLoadDocument(stream, Path.GetFileName(fileName), errors);

            operationState.Progress = 1.0f;
            operationState.MarkCompleted();
            return document;
        }

        IDocument IInputFormalism.LoadDocument(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors)
        {
            return LoadDocument(streams, fileNames, operationState, errors);
        }

        private JaniDocument DoLoadDocument(Stream stream, string name, IErrorHandler errors)
        {
            string text;
            // The whole stream is read as text in one pass; StreamReader's default UTF-8 decoding
            // with byte-order-mark detection applies.
            using (var reader = new StreamReader(new NonClosingStream(stream)))
            {
                text = reader.ReadToEnd();
            }

            return new JaniDocument(name, text);
        }
    }
}
