using System;
using System.Collections.Generic;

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
  /// Provides information about how Pelrifen Expressions is lexed.
  /// </summary>
  public static class ExpressionLexer {
    /// <summary>
    /// Whether or not the given character can start an identifier.
    /// </summary>
    /// <param name="c">The character in question.</param>
    /// <returns>True, if it can, false, otherwise.</returns>
    public static bool IsIdentifierStartChar(char c) {
      return (c == '_') || char.IsLetter(c);
    }

    /// <summary>
    /// Whether or not the given character may be used in an identifier.
    /// </summary>
    /// <param name="c">The character in question.</param>
    /// <returns>True, if it can, false, otherwise.</returns>
    public static bool IsIdentifierChar(char c) {
      return (c == '_') || char.IsLetterOrDigit(c);
    }

    /// <summary>
    /// Gets the collection of reserved words.
    /// </summary>
    public static IEnumerable<string> ReservedWords {
      get {
        return new string[]{"any", "array", "der", "else", "false", "if", "int", "none", "null", "some", "then", "true"};
      }
    }

    /// <summary>
    /// Gets the collection of extra reserved words for expressions in properties.
    /// </summary>
    public static IEnumerable<string> ExtraPropertyReservedWords {
      get {
        return new string[]{"deadlock", "filter", "initial", "timelock", "A", "E", "Pmax", "Pmin", "R", "Smax", "Smin", "U", "W", "Xmax", "Xmin", "S", "ST", "SX", "STX", "SXT", "T", "TS", "TX", "TSX", "TXS", "X", "XS", "XT", "XST", "XTS"};
      }
    }

    /// <summary>
    /// Converts a string into Pelrifen Expression syntax.
    /// </summary>
    /// <param name="str">The string to convert.</param>
    /// <returns>The converted string.</returns>
    public static string WriteString(string str) {
      // The backslash is escaped first; doing so later would double the backslashes added for the
      // other escapes. Carriage returns and other control characters are passed through unchanged.
      str = str.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\b", "\\b").Replace("\f", "\\f").Replace("\n", "\\n").Replace("\t", "\\t");
      return "\"" + str + "\"";
    }
  }
}
