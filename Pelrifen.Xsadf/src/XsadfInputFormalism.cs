/*
 * MEF-exported loader for xSADF model files. LoadDocument checks its arguments, reports a loading
 * status and reads the first stream to the end as text. It wraps that text in an XsadfDocument
 * named after the first file name, then marks the operation complete. The explicit IInputFormalism
 * method forwards to it, and the properties advertise one file type and one description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    /// <summary>
    /// Provides an input formalism component for loading Scenario-Aware Dataflow (xSADF) files
    /// </summary>
    [Export(typeof(IComponent))]
    public class XsadfInputFormalism : IInputFormalism
    {
        /// <summary>
        /// One group holding the single xsadf extension; FileTypes yields this array as its only
        /// group.
        /// </summary>
        private readonly FileType[] fileTypes = new FileType[]
		{
			new FileType("xsadf", "xSADF files")
		};

        private readonly string[] fileDescriptions = new string[]
		{
			"Model file"
		};

        public XsadfInputFormalism()
        {

        }


        public ITextDocument LoadDocument(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors)
        {
            if (streams == null)
                throw new ArgumentNullException("streams");
            if (operationState == null)
                throw new ArgumentNullException("operationState");
            if (errors == null)
                throw new ArgumentNullException("errors");
            // Only the first file name and the first stream are used; any further entries are
            // ignored.
            string file = fileNames.FirstOrDefault();
            // For "m.xsadf" the status reads "Loading m.xsadf..."; a missing or empty name gives
            // "Loading...".
            operationState.Status = "Loading" + (string.IsNullOrEmpty(file) ? string.Empty : " " + file) + "...";
            Stream stream = streams.FirstOrDefault();
            // An empty stream sequence gives null here and leads to an ArgumentException.
            if (stream == null)
                throw new ArgumentException();
            // Path.GetFileName drops directory parts, so "dir/m.xsadf" names the document
            // "m.xsadf"; a null name stays null.
            XsadfDocument doc = DoLoadDocument(stream, Path.GetFileName(file), errors);
            operationState.Progress = 1.0f;
            operationState.MarkCompleted();
            return doc;
        }

        private XsadfDocument DoLoadDocument(Stream stream, string name, IErrorHandler errors)
        {
            using (Stream nonClosingStream = new NonClosingStream(stream))
            using (StreamReader reader = new StreamReader(nonClosingStream))
            {
                string text = reader.ReadToEnd();
                return new XsadfDocument(name, text);
            }
        }

        IDocument IInputFormalism.LoadDocument(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors)
        {
            return LoadDocument(streams, fileNames, operationState, errors);
        }

        public Guid ModellingFormalism
        {
            get { return XsadfComponents.XsadfModellingFormalism; }
        }

        public Guid Id
        {
            get { return XsadfComponents.XsadfInputFormalism; }
        }

        public string Name
        {
            get { return "xSADF"; }
        }

        public IEnumerable<IEnumerable<FileType>> FileTypes
        {
            get { yield return fileTypes; }
        }

        public IEnumerable<string> FileDescriptions
        {
            get { return fileDescriptions; }
        }
    }
}
