/*
 * Points at one line, and optionally one attribute, inside a document part. Properties built from
 * XML record their element's line this way, and the string form names the part, line and attribute
 * for messages.
 */
using System;
using System.Xml;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    /// <summary>
    /// Represents a textual location in an Xml file.
    /// </summary>
    public class XmlTextLocation : ILocation
    {
        public IDocumentPart DocumentPart { get; }

        private int line;
        private string attribute;

        public XmlTextLocation(IDocumentPart documentPart, int line)
        {
            this.DocumentPart = documentPart;
            this.line = line;
        }

        public XmlTextLocation(IDocumentPart documentPart, int line, string attribute)
        {
            this.DocumentPart = documentPart;
            this.line = line;
            this.attribute = attribute;
        }

        /// <summary>
        /// Merging requires both locations to be in the same document, otherwise it throws
        /// ArgumentException. The line is always dropped: the result widens to the whole document
        /// when the parts differ and to this part when they match.
        /// </summary>
        public ILocation Merge(ILocation other)
        {
            if (other.Document != DocumentPart.Document)
                throw new ArgumentException();
            if (other.DocumentPart != DocumentPart)
                return new DocumentLocation(DocumentPart.Document);
            return new DocumentPartLocation(DocumentPart);
        }

        public override string ToString()
        {
            string name = (String.IsNullOrEmpty(DocumentPart.Name) ? "<unnamed>" : DocumentPart.Name);
            if (attribute == null || string.Empty == attribute)
            {
                return string.Format("{0}:line {1}", name, line.ToString());
            }
            else
            {
                return string.Format("{0}:line {1}, attribute \"{2}\"", name, line.ToString(), attribute);

            }
            
        }

        public bool Equals(XmlTextLocation other)
        {
            // The attribute is ignored, so two locations on the same line of the same part are
            // equal even when they name different attributes. GetHashCode likewise uses only the
            // part and the line.
            return DocumentPart == other.DocumentPart && line == other.line;
        }

        public override bool Equals(object obj)
        {
            XmlTextLocation other = obj as XmlTextLocation;
            return other != null && Equals(other);
        }

        public override int GetHashCode()
        {
            return DocumentPart.GetHashCode() * 31 + line;
        }

        public IDocument Document
        {
            get { return DocumentPart.Document; }
        }
    }


}
