/*
 * Four ITextStream writers share one surface: every Write and WriteLine returns the stream so
 * calls can be chained, and every format overload formats with the invariant culture, giving the
 * same digits and separators on any machine. The StringBuilder and TextWriter versions pass text
 * straight on, and the console version runs every string through CleanString first.
 * IndentedTextStream wraps another ITextStream and writes the current indent lazily, just before
 * the first text of each line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Pelrifen
{
	/// <summary>
	/// Writes to a StringBuilder.
	/// </summary>
	public sealed class StringBuilderTextStream : ITextStream
	{
		private readonly StringBuilder builder;

		public StringBuilderTextStream(StringBuilder builder)
		{
			this.builder = builder;
		}

		public ITextStream Write(char value) { builder.Append(value); return this; }
		public ITextStream Write(string value) { builder.Append(value); return this; }
		public ITextStream Write(string format, params object[] args) { builder.AppendFormat(CultureInfo.InvariantCulture, format, args); return this; }
		public ITextStream WriteLine() { builder.AppendLine(); return this; }
		public ITextStream WriteLine(char value) { builder.Append(value).AppendLine(); return this; }
		public ITextStream WriteLine(string value) { builder.AppendLine(value); return this; }
		public ITextStream WriteLine(string format, params object[] args) { builder.AppendFormat(CultureInfo.InvariantCulture, format, args).AppendLine(); return this; }
	}

	/// <summary>
	/// Writes to a TextWriter such as a StreamWriter.
	/// </summary>
	public class StreamWriterTextStream : ITextStream
	{
		private readonly TextWriter writer;

		public StreamWriterTextStream(TextWriter writer)
		{
			this.writer = writer;
		}

		public ITextStream Write(char value) { writer.Write(value); return this; }
		public ITextStream Write(string value) { writer.Write(value); return this; }
		public ITextStream Write(string format, params object[] args) { writer.Write(string.Format(CultureInfo.InvariantCulture, format, args)); return this; }
		public ITextStream WriteLine() { writer.WriteLine(); return this; }
		public ITextStream WriteLine(char value) { writer.WriteLine(value); return this; }
		public ITextStream WriteLine(string value) { writer.WriteLine(value); return this; }
		public ITextStream WriteLine(string format, params object[] args) { writer.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args)); return this; }
	}

	/// <summary>
	/// Writes to the console, with the text cleaned of characters that the console's encoding
	/// cannot show.
	/// </summary>
	public sealed class ConsoleTextStream : ITextStream
	{
		public ITextStream Write(char value) { Console.Write(CleanString(value.ToString())); return this; }
		public ITextStream Write(string value) { Console.Write(CleanString(value)); return this; }
		public ITextStream Write(string format, params object[] args) { return Write(string.Format(CultureInfo.InvariantCulture, format, args)); }
		public ITextStream WriteLine() { Console.WriteLine(); return this; }
		public ITextStream WriteLine(char value) { return WriteLine(value.ToString()); }
		public ITextStream WriteLine(string value) { Console.WriteLine(CleanString(value)); return this; }
		public ITextStream WriteLine(string format, params object[] args) { return WriteLine(string.Format(CultureInfo.InvariantCulture, format, args)); }

		/// <summary>
		/// Replaces each character that the console's output encoding cannot encode by '?'.
		/// </summary>
		public static string CleanString(string value)
		{
			if (string.IsNullOrEmpty(value)) return value;
			var encoding = Console.OutputEncoding;
			// UTF-8, UTF-16 and UTF-32 output is taken to show any text and is passed through
			// untouched; only other code pages take the round trip below.
			if (encoding is UTF8Encoding || encoding is UnicodeEncoding || encoding is UTF32Encoding) return value;
			var strict = Encoding.GetEncoding(encoding.CodePage, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
			// Encoding with a '?' fallback and decoding again swaps each character the code page
			// lacks for '?': with an ASCII console, "4 × 2" comes back as "4 ? 2".
			return strict.GetString(strict.GetBytes(value));
		}
	}

	/// <summary>
	/// Indents every line written through it by the current indentation, which Indent() deepens
	/// until the returned handle is disposed.
	/// </summary>
	public class IndentedTextStream : ITextStream
	{
		private readonly ITextStream stream;
		private readonly string defaultIndent;
		/// <summary>
		/// Built up by Indent and restored by its handles; StartLine writes it at most once per
		/// line.
		/// </summary>
		private string currentIndent = string.Empty;
		/// <summary>
		/// Starts true so the very first text is indented; only WriteLine sets it back to true.
		/// </summary>
		protected bool isNewLine = true;

		public IndentedTextStream(ITextStream stream, string defaultIndent = "\t")
		{
			this.stream = stream;
			this.defaultIndent = defaultIndent;
		}

		public Disposer Indent()
		{
			return Indent(defaultIndent);
		}

		public Disposer Indent(string indent)
		{
			var previous = currentIndent;
			// A null indent adds the default. The handle restores the indent captured here, so
			// handles must be disposed innermost first: if an outer handle captured "" and an
			// inner one "\t", disposing the outer and then the inner leaves "\t" in place.
			currentIndent += indent ?? defaultIndent;
			return new Disposer(() => currentIndent = previous);
		}

		private void StartLine()
		{
			// Writing the indent only when text arrives keeps empty lines free of indentation.
			if (isNewLine)
			{
				stream.Write(currentIndent);
				isNewLine = false;
			}
		}

		public ITextStream Write(char value)
		{
			// A lone '\n' becomes a line end of the underlying stream, so the next text is
			// indented again.
			if (value == '\n') return WriteLine();
			StartLine();
			stream.Write(value);
			return this;
		}

		public ITextStream Write(string value)
		{
			if (string.IsNullOrEmpty(value)) return this;
			// Each '\n' becomes a WriteLine and each non-empty piece gets the indent: "a\n\nb"
			// splits into "a", "" and "b", giving indent+"a", two line ends and indent+"b"; a
			// trailing '\n' leaves an empty last piece, so the text ends on a fresh line with no
			// indent written yet.
			var lines = value.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				if (i > 0) WriteLine();
				if (lines[i].Length == 0) continue;
				StartLine();
				stream.Write(lines[i]);
			}
			return this;
		}

		public ITextStream Write(string format, params object[] args) { return Write(string.Format(CultureInfo.InvariantCulture, format, args)); }

		public ITextStream WriteLine()
		{
			stream.WriteLine();
			isNewLine = true;
			return this;
		}

		public ITextStream WriteLine(char value) { Write(value); return WriteLine(); }
		public ITextStream WriteLine(string value) { Write(value); return WriteLine(); }
		public ITextStream WriteLine(string format, params object[] args) { Write(format, args); return WriteLine(); }
	}
}
