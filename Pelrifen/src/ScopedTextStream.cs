/*
 * Writes brace-style scopes to an indented text stream and can repeat the same output on several
 * such streams. OpenScope can break the current line, then writes the open token, can end that
 * line, and indents. Disposing the returned Disposer can break the line, removes the indent,
 * writes the close token and can end the line. MultiScopedTextStream forwards each call to every
 * inner stream in array order and merges their Disposers into one.
 */
using System;

namespace Pelrifen {
	/// <summary>
	/// Text stream that automatically manages the line ending at the opening and closing of a scope.
	/// </summary>
	public sealed class ScopedTextStream : IndentedTextStream {
		readonly string defaultScopeOpen;
		readonly string defaultScopeClose;

		/// <summary>
		/// For each of opening and closing, one flag makes the token start on a fresh line and the
		/// other adds a line break after it.
		/// </summary>
		readonly bool defaultScopeOpenOnNewLine;
		readonly bool defaultScopeCloseOnNewLine;
		readonly bool defaultScopeOpenCreateNewLine;
		readonly bool defaultScopeCloseCreateNewLine;

		public ScopedTextStream(
			ITextStream stream, string defaultIndent = "\t", string defaultScopeOpen = "{", string defaultScopeClose = "}",
			bool defaultScopeOpenOnNewLine = true, bool defaultScopeCloseOnNewLine = true, bool defaultScopeOpenCreateNewLine = true, bool defaultScopeCloseCreateNewLine = true)
			: base(stream, defaultIndent) {
			this.defaultScopeOpen = defaultScopeOpen;
			this.defaultScopeClose = defaultScopeClose;
			this.defaultScopeOpenOnNewLine = defaultScopeOpenOnNewLine;
			this.defaultScopeCloseOnNewLine = defaultScopeCloseOnNewLine;
			this.defaultScopeOpenCreateNewLine = defaultScopeOpenCreateNewLine;
			this.defaultScopeCloseCreateNewLine = defaultScopeCloseCreateNewLine;
		}
		
		/// <summary>
		/// With all defaults, after writing "if (x)" the call ends that line, writes "{" on its own
		/// line and indents what follows. Disposing the result writes "}" on its own line at the
		/// outer indent.
		/// </summary>
		public Disposer OpenScope() {
			if (defaultScopeOpenOnNewLine && !isNewLine) {
				WriteLine();
			}
			
			Write(defaultScopeOpen);
			
			if (defaultScopeOpenCreateNewLine) {
				WriteLine();
			}
			
			// The indent starts after the open token, so the token itself stays at the outer
			// level.
			var unindent = Indent();

			return new Disposer(() => CloseScope(unindent));
		}

		void CloseScope(Disposer unindenter) {
			if (defaultScopeCloseOnNewLine && !isNewLine) {
				WriteLine();
			}

			// The indent is removed before the close token is written, so the close lines up with
			// its open token.
			unindenter.Dispose();
			Write(defaultScopeClose);

			if (defaultScopeCloseCreateNewLine) {
				WriteLine();
			}
		}
	}

	/// <summary>
	/// Writes the same content to multiple streams, with separate scope-control rules.
	/// Unexpected results occur when widely different options are set by each stream.
	/// </summary>
	public sealed class MultiScopedTextStream : ITextStream {
		readonly ScopedTextStream[] streams;

		/// <summary>
		/// The array is stored as passed, so later changes to its elements change where output
		/// goes. An empty array is allowed and writes nothing.
		/// </summary>
		public MultiScopedTextStream(params ScopedTextStream[] streams) {
			if (streams == null) {
				throw new ArgumentNullException("streams");
			}

			this.streams = streams;
		}

		/// <summary>
		/// Opens a scope on every stream first, then returns one Disposer that closes them in the
		/// same order. Each inner stream applies its own line-break flags.
		/// </summary>
		public Disposer OpenScope() {
			Disposer[] disposers = new Disposer[streams.Length];

			for (int i = 0; i < streams.Length; i++) {
				disposers[i] = streams[i].OpenScope();
			}

			return new Disposer(() => {
				foreach (var d in disposers) {
					d.Dispose();
				}
			});
		}

		/// <summary>
		/// Indents every stream; disposing the result removes each stream's indent in array order.
		/// </summary>
		public Disposer Indent() {
			Disposer[] disposers = new Disposer[streams.Length];

			for (int i = 0; i < streams.Length; i++) {
				disposers[i] = streams[i].Indent();
			}

			return new Disposer(() => {
				foreach (var d in disposers) {
					d.Dispose();
				}
			});
		}

		public Disposer Indent(string indent) {
			Disposer[] disposers = new Disposer[streams.Length];

			for (int i = 0; i < streams.Length; i++) {
				disposers[i] = streams[i].Indent(indent);
			}

			return new Disposer(() => {
				foreach (var d in disposers) {
					d.Dispose();
				}
			});
		}
			
		/// <summary>
		/// Each write returns this multi-stream rather than an inner stream, so chained calls keep
		/// reaching every stream.
		/// </summary>
		public ITextStream Write(char value) {
			foreach (var s in streams) {
				s.Write(value);
			}

			return this;
		}

		public ITextStream Write(string value) {
			foreach (var s in streams) {
				s.Write(value);
			}

			return this;
		}

		public ITextStream Write(string format, params object[] args) {
			foreach (var s in streams) {
				s.Write(format, args);
			}

			return this;
		}

		public ITextStream WriteLine() {
			foreach (var s in streams) {
				s.WriteLine();
			}

			return this;
		}

		public ITextStream WriteLine(char value) {
			foreach (var s in streams) {
				s.WriteLine(value);
			}

			return this;
		}

		public ITextStream WriteLine(string value) {
			foreach (var s in streams) {
				s.WriteLine(value);
			}

			return this;
		}

		public ITextStream WriteLine(string format, params object[] args) {
			foreach (var s in streams) {
				s.WriteLine(format, args);
			}

			return this;
		}
	}
}
