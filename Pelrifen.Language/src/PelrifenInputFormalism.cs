/*
 * Registered as a component, it loads a Pelrifen model from the first given stream into a
 * PelrifenDocument and describes the language to an editor through file types, file descriptions
 * and syntax-highlighting spans. Highlighting is assembled from three span lists: the general
 * keywords, the property keywords and the base lexical rules for comments, numbers and
 * identifiers. The property keywords are only offered inside a region opened by the word property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.IO;

using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    [Export(typeof(IComponent))]
    public sealed class PelrifenInputFormalism
        : ITextInputFormalism
    {
        /// <summary>
        /// A single file type and a single description, matching the one stream that LoadDocument
        /// reads.
        /// </summary>
        private readonly FileType[] fileTypes = new[]
        {
            new FileType("pelrifen", "Pelrifen files")
        };
        private readonly String[] fileDescriptions = new[]
        {
            "Model file"
        };

        /// <summary>
        /// Checks streams, operationState and errors for null, but not fileNames. Only the first
        /// stream and first file name are used; an empty stream sequence throws ArgumentException,
        /// while a missing file name gives the status Loading... and a document name of
        /// Path.GetFileName(null), which is null.
        /// </summary>
        public ITextDocument LoadDocument(IEnumerable<Stream> streams, IEnumerable<String> fileNames, OperationState operationState, IErrorHandler errors)
        {
            if (streams == null)
                throw new ArgumentNullException("streams");
            if (operationState == null)
                throw new ArgumentNullException("operationState");
            if (errors == null)
                throw new ArgumentNullException("errors");

            var fileName = fileNames.FirstOrDefault();
            operationState.Status = "Loading" + (String.IsNullOrEmpty(fileName) ? String.Empty : " " + fileName) + "...";
            var stream = streams.FirstOrDefault();
            if (stream == null)
                throw new ArgumentException();
            var doc = this.DoLoadDocument(stream, Path.GetFileName(fileName), errors);
            // Progress and completion are set only after a successful read; an exception while
            // reading leaves them unset.
            operationState.Progress = 1.0f;
            operationState.MarkCompleted();
            return doc;
        }

        /// <summary>
        /// Explicit IInputFormalism implementation that forwards to the public method, which
        /// returns the narrower ITextDocument.
        /// </summary>
        IDocument IInputFormalism.LoadDocument(IEnumerable<Stream> streams, IEnumerable<String> fileNames, OperationState operationState, IErrorHandler errors)
        {
            return this.LoadDocument(streams, fileNames, operationState, errors);
        }

        private PelrifenDocument DoLoadDocument(Stream stream, String name, IErrorHandler errors)
        {
            // The whole stream is read as text with StreamReader's default encoding handling,
            // which honours a byte order mark and otherwise assumes UTF-8; parsing happens later,
            // in PelrifenDocument.Parse.
            using (var reader = new StreamReader(new NonClosingStream(stream)))
            {
                var text = reader.ReadToEnd();
                return new PelrifenDocument(name, text);
            }
        }

        public IEnumerable<IEnumerable<SyntaxSpan>> SyntaxInformation
        {
            get
            {
                // One highlighting set is yielded, for the single model file.
                yield return this.PelrifenSyntaxInformation;
            }
        }

        private IEnumerable<SyntaxSpan> PelrifenSyntaxInformation
        {
            get
            {
                // General keywords come first, then the property region, then the base rules for
                // comments, numbers and identifiers.
                foreach (var item in this.Keywords)
                    yield return item;
                // A region runs from the word property up to the next semicolon; inside it the
                // general keywords, property keywords and base rules apply, so words like Pmax or
                // A are keywords only within a property and otherwise fall to the identifier rule.
                yield return new SyntaxSpan(@"\b(property)\b", SyntaxCategory.Keyword, ";", SyntaxCategory.None, SyntaxCategory.None, this.Keywords.Concat(this.PropertyKeywords).Concat(this.BaseSyntax));
                foreach (var item in this.BaseSyntax)
                    yield return item;
            }
        }

        private IEnumerable<SyntaxSpan> BaseSyntax
        {
            get
            {
                yield return new SyntaxSpan(@"//", "$", SyntaxCategory.Comment);
                yield return new SyntaxSpan(@"/\*", @"\*/", SyntaxCategory.Comment);
                // Numbers are digits with an optional fractional part, such as 42 or 0.25; no sign
                // or exponent is matched.
                yield return new SyntaxSpan(@"\b(\d+(\.\d+)?)\b", SyntaxCategory.Literal);
                // Identifiers start with a Unicode letter or underscore and continue with letters,
                // underscores or digits, so x_1 matches and 1x does not.
                yield return new SyntaxSpan(@"\b((\p{L}|_)((\p{L}|_)|\d)*)\b", SyntaxCategory.Identifier);
                // A lone dollar sign is highlighted as a keyword.
                yield return new SyntaxSpan(@"\$", SyntaxCategory.Keyword);
            }
        }

        private IEnumerable<SyntaxSpan> Keywords
        {
            get
            {
                // This list is also reused inside the property region, so every word here stays
                // highlighted within a property.
                yield return new SyntaxSpan("true", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("false", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("stop", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("abort", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("action", SyntaxCategory.Keyword);
                // int, real, clock, reward, var, bool and float are the only entries here in the
                // Type category; the rest use Keyword.
                yield return new SyntaxSpan("int", SyntaxCategory.Type);
                yield return new SyntaxSpan("real", SyntaxCategory.Type);
                yield return new SyntaxSpan("clock", SyntaxCategory.Type);
                yield return new SyntaxSpan("reward", SyntaxCategory.Type);
                yield return new SyntaxSpan("var", SyntaxCategory.Type);
                yield return new SyntaxSpan("bool", SyntaxCategory.Type);
                yield return new SyntaxSpan("patient", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("impatient", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("binary", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("broadcast", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("float", SyntaxCategory.Type);
                yield return new SyntaxSpan("exception", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("const", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("constrain", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("der", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("any", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("struct", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("datatype", SyntaxCategory.Keyword);
                // tau is listed both in its ASCII spelling and as the Greek letter τ, so either
                // form is highlighted.
                yield return new SyntaxSpan("tau", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("τ", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("alt", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("delay", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("rate", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("palt", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("do", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("break", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("while", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("par", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("closed", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("open", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("with", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("when", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("urgent", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("invariant", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("function", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("if", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("then", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("else", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("return", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("try", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("throw", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("catch", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("process", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("relabel", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("by", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("hide", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("extend", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("restrict", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("option", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("none", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("null", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("array", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("some", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("transient", SyntaxCategory.Keyword);
            }
        }

        private IEnumerable<SyntaxSpan> PropertyKeywords
        {
            get
            {
                // Used only inside the property region; besides words ending in max and min, the
                // list holds single capital letters, the symbols <> and [], and the words initial,
                // deadlock, timelock and filter.
                yield return new SyntaxSpan("Pmax", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("Pmin", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("Smax", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("Smin", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("Xmax", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("Xmin", SyntaxCategory.Keyword);
                // Single capital letters would otherwise match the identifier rule; here they
                // count as keywords only inside a property.
                yield return new SyntaxSpan("A", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("E", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("R", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("U", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("W", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("<>", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("[]", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("T", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("S", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("initial", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("deadlock", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("timelock", SyntaxCategory.Keyword);
                yield return new SyntaxSpan("filter", SyntaxCategory.Keyword);
            }
        }

        /// <summary>
        /// Id is the same Guid that PelrifenDocument.InputFormalism and
        /// PelrifenInputToolchain.InputFormalism return, which ties documents and the toolchain to
        /// this formalism.
        /// </summary>
        public Guid Id { get { return PelrifenComponents.PelrifenInputFormalism; } }
        public Guid ModellingFormalism { get { return PelrifenComponents.PelrifenModellingFormalism; } }
        public String Name { get { return "Pelrifen"; } }
        /// <summary>
        /// Yields a single group holding the one file type.
        /// </summary>
        public IEnumerable<IEnumerable<FileType>> FileTypes { get { yield return this.fileTypes; } }
        public IEnumerable<String> FileDescriptions { get { return this.fileDescriptions; } }
    }
}
