/*
 * Immutable description of a span defined by pattern strings: a start pattern, an end pattern for
 * delimited spans, categories for the start, end and body, and nested spans. Some constructors
 * build delimited spans and others build single-pattern spans, which have a null end pattern and
 * no nested spans. Equality and hashing are structural, covering every field and the nested spans
 * in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Modularity
{
  public sealed class SyntaxSpan
  {
    /// <summary>
    /// False for single-pattern spans created with isMultiLine false and for delimited spans whose
    /// end pattern is exactly "$" in the four-argument form.
    /// </summary>
    private readonly Boolean isMultiLine;
    /// <summary>
    /// Only the single-pattern constructors can set this; delimited spans leave it false.
    /// </summary>
    private readonly Boolean isWord;
    private readonly String startRegex;
    private readonly SyntaxCategory startCategory;
    /// <summary>
    /// Null for single-pattern spans.
    /// </summary>
    private readonly String endRegex;
    private readonly SyntaxCategory endCategory;
    private readonly SyntaxCategory category;
    /// <summary>
    /// Copied into an array at construction, so later changes to the caller's collection are not
    /// seen.
    /// </summary>
    private readonly IEnumerable<SyntaxSpan> spans;

    public SyntaxSpan(String startRegex, SyntaxCategory startCategory, String endRegex, SyntaxCategory endCategory, SyntaxCategory category, IEnumerable<SyntaxSpan> spans)
    {
      if (startRegex == null)
      {
        throw new ArgumentNullException("startRegex");
      }
      if (endRegex == null)
      {
        throw new ArgumentNullException("endRegex");
      }

      // This form always counts as multi-line, even with an end pattern of "$".
      this.isMultiLine = true;
      this.startRegex = startRegex;
      this.startCategory = startCategory;
      this.endRegex = endRegex;
      this.endCategory = endCategory;
      this.category = category;
      this.spans = spans != null ? spans.ToArray() : new SyntaxSpan[0];
    }

    public SyntaxSpan(String startRegex, String endRegex, SyntaxCategory category, IEnumerable<SyntaxSpan> spans)
    {
      if (startRegex == null)
      {
        throw new ArgumentNullException("startRegex");
      }
      if (endRegex == null)
      {
        throw new ArgumentNullException("endRegex");
      }

      // Only an end pattern of exactly "$" makes the span single-line, e.g. "$" gives false and
      // "end" gives true.
      this.isMultiLine = endRegex != "$";
      this.startRegex = startRegex;
      this.startCategory = category;
      this.endRegex = endRegex;
      this.endCategory = category;
      this.category = category;
      this.spans = spans != null ? spans.ToArray() : new SyntaxSpan[0];
    }

    public SyntaxSpan(String startRegex, String endRegex, SyntaxCategory category)
      : this(startRegex, endRegex, category, null)
    {
    }

    public SyntaxSpan(String regex, SyntaxCategory category, Boolean isMultiLine, Boolean isWord = false)
    {
      if (regex == null)
      {
        throw new ArgumentNullException("startRegex");
      }

      this.isMultiLine = isMultiLine;
      this.isWord = isWord;
      this.startRegex = regex;
      this.startCategory = category;
      // endCategory keeps its default value in this form.
      this.endRegex = null;
      this.category = category;
      this.spans = new SyntaxSpan[0];
    }

    public SyntaxSpan(String regex, SyntaxCategory category, Boolean isWord = false)
      : this(regex, category, false, isWord)
    {
    }

    public Boolean IsMultiLine
    {
      get
      {
        return isMultiLine;
      }
    }

    public Boolean IsWord
    {
      get
      {
        return isWord;
      }
    }

    public String StartRegex
    {
      get
      {
        return startRegex;
      }
    }

    public SyntaxCategory StartCategory
    {
      get
      {
        return startCategory;
      }
    }

    public String EndRegex
    {
      get
      {
        return endRegex;
      }
    }

    public SyntaxCategory EndCategory
    {
      get
      {
        return endCategory;
      }
    }

    public SyntaxCategory Category
    {
      get
      {
        return category;
      }
    }

    public IEnumerable<SyntaxSpan> Spans
    {
      get
      {
        return spans;
      }
    }

    public override Boolean Equals(Object obj)
    {
      if (obj == this)
      {
        return true;
      }
      if (obj == null)
      {
        return false;
      }

      SyntaxSpan rhs = obj as SyntaxSpan;
      // Nested spans are compared element by element in order, which recurses through Equals.
      return
        rhs != null &&
        rhs.isMultiLine == isMultiLine &&
        rhs.isWord == isWord &&
        rhs.category == category &&
        rhs.startRegex == startRegex &&
        rhs.startCategory == startCategory &&
        rhs.endRegex == endRegex &&
        rhs.endCategory == endCategory &&
        rhs.spans.SequenceEqual(spans);
    }

    public override Int32 GetHashCode()
    {
      // endRegex may be null for single-pattern spans, so it is hashed as an empty string; a null
      // and an empty end pattern share a hash, but they are not equal.
      Int32 hash = Hashing.CombineHashCodes(
        isMultiLine.GetHashCode(),
        isWord.GetHashCode(),
        category.GetHashCode(),
        startRegex.GetHashCode(),
        startCategory.GetHashCode(),
        (endRegex ?? String.Empty).GetHashCode(),
        endCategory.GetHashCode());
      foreach (SyntaxSpan span in spans)
      {
        // Nested spans are folded into the hash in order, to match the ordered comparison in
        // Equals.
        hash = hash.ExtendHashCode(span);
      }
      return hash;
    }
  }
}
