using System;

using Pelrifen.Collections;
using Pelrifen.IO.Xml;
using Pelrifen.Linq;
using Pelrifen.Runtime;
using Pelrifen.Serialization;
using Pelrifen.Text.Json;
using Pelrifen.Diagnostics;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions {
  /// <summary>
  /// Indicates a region of 'text'.
  /// </summary>
  public struct Span {
    public int StartLine;
    public int StartColumn;
    public int EndLine;
    public int EndColumn;

    /// <summary>
    /// Constructs a new span.
    /// </summary>
    /// <param name="startLine">The starting line.</param>
    /// <param name="startColumn">The starting column.</param>
    /// <param name="endLine">The ending line.</param>
    /// <param name="endColumn">The ending column.</param>
    public Span(int startLine, int startColumn, int endLine, int endColumn) {
      StartLine = startLine;
      StartColumn = startColumn;
      EndLine = endLine;
      EndColumn = endColumn;
    }
  }
}
