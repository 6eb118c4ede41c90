/*
 * Describes the JANI input format: one model file with extension jani and no syntax highlighting
 * spans. Loading reads the first stream fully as text into a JaniDocument named after the first
 * file name, without parsing it.
 */
using System.Diagnostics.CodeAnalysis;

using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    public sealed class JaniInputFormalism : ITextInputFormalism
    {
        private static readonly string[] fileDescriptions = ["Model file"];
        private static readonly FileType[] fileTypes = [new FileType("jani", "JANI files")];

        public Guid Id => AutomatonComponents.JaniInputFormalism;

        public string Name => "JANI";

        public Guid ModellingFormalism => AutomatonComponents.NSHAModellingFormalism;

        /// <summary>
        /// One group of file types, one description and one empty syntax sequence, matching the
        /// single model file.
        /// </summary>
        public IEnumerable<IEnumerable<FileType>> FileTypes { get { yield return fileTypes; } }

        public IEnumerable<string> FileDescriptions => fileDescriptions;

        public IEnumerable<IEnumerable<SyntaxSpan>> SyntaxInformation { get { yield return Enumerable.Empty<SyntaxSpan>(); } }

        public ITextDocument LoadDocument(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors)
        {
            if (streams == null)
                throw new ArgumentNullException(nameof(streams));
            if (operationState == null)
                throw new ArgumentNullException(nameof(operationState));
            if (errors == null)
                throw new ArgumentNullException(nameof(errors));

            // Only the first file name and the first stream are used; a missing name leaves the
            // status as "Loading...".
            var fileName = fileNames.FirstOrDefault();
            operationState.Status = "Loading" + (string.IsNullOrEmpty(fileName) ? string.Empty : (" " + fileName)) + "...";

            var stream = streams.FirstOrDefault();
            // An empty stream sequence is rejected.
            if (stream == null)
                throw new ArgumentException(null, nameof(streams));

            // Path.GetFileName drops any directory part, and a null name stays null.
            var doc = DoLoadDocument(stream, Path.GetFileName(fileName));

            operationState.Progress = 1f;
            operationState.MarkCompleted();

            return doc;
        }

        /// <summary>
        /// Non-generic interface entry that forwards to the typed method.
        /// </summary>
        IDocument IInputFormalism.LoadDocument(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors)
        {
            return LoadDocument(streams, fileNames, operationState, errors);
        }

        private static JaniDocument DoLoadDocument(Stream stream, string name)
        {
            string content;
            // Reads the whole stream into memory with StreamReader, which detects a byte order
            // mark and otherwise decodes UTF-8.
            using (var nonClosingStream = new NonClosingStream(stream))
            using (var reader = new StreamReader(nonClosingStream))
                content = reader.ReadToEnd();

            return new JaniDocument(name, content);
        }
    }
}
