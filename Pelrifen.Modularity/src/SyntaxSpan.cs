/*
 * Immutable syntax-highlighting rule. It is either a single regex matched alone, or a start regex
 * and an end regex that delimit a span, with categories for the start, the end and the body, plus
 * nested spans. The constructors differ in how they set isMultiLine and whether the start and end
 * categories may differ from the body. Equality and hashing cover every field, including the
 * nested spans in order, so two rules built separately with the same values are equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Modularity;

public sealed class SyntaxSpan {
	private readonly bool isMultiLine;
	private readonly bool isWord;
	private readonly string startRegex;
	private readonly SyntaxCategory startCategory;
	private readonly string endRegex;
	private readonly SyntaxCategory endCategory;
	private readonly SyntaxCategory category;
	private readonly IEnumerable<SyntaxSpan> spans;

	public SyntaxSpan(string startRegex, SyntaxCategory startCategory, string endRegex, SyntaxCategory endCategory, SyntaxCategory category, IEnumerable<SyntaxSpan> spans) {
		if (startRegex == null) throw new ArgumentNullException("startRegex");
		if (endRegex == null) throw new ArgumentNullException("endRegex");

		// This form always counts as multi-line, even when the end regex is "$".
		isMultiLine = true;
		this.startRegex = startRegex;
		this.startCategory = startCategory;
		this.endRegex = endRegex;
		this.endCategory = endCategory;
		this.category = category;
		// Nested spans are copied into an array, so later changes to the caller's sequence never
		// alter the rule; null becomes an empty array.
		this.spans = spans != null ? spans.ToArray() : new SyntaxSpan[0];
	}

	public SyntaxSpan(string startRegex, string endRegex, SyntaxCategory category,
					  IEnumerable<SyntaxSpan> spans) {
		if (startRegex == null) throw new ArgumentNullException(nameof(startRegex));
		if (endRegex == null) throw new ArgumentNullException(nameof(endRegex));
		// An end regex of exactly "$" ends the span at the end of its line, so it is single-line.
		// Any other end regex gives a multi-line span.
		isMultiLine = endRegex != "$";
		this.startRegex = startRegex;
		startCategory = category;
		this.endRegex = endRegex;
		endCategory = category;
		this.category = category;
		this.spans = spans != null ? spans.ToArray() : new SyntaxSpan[0];
	}

	public SyntaxSpan(string startRegex, string endRegex, SyntaxCategory category)
		: this(startRegex, endRegex, category, null) {
	}

	public SyntaxSpan(string regex, SyntaxCategory category, bool isMultiLine, bool isWord = false) {
		if (regex == null) throw new ArgumentNullException("startRegex");

		this.isMultiLine = isMultiLine;
		this.isWord = isWord;
		startRegex = regex;
		startCategory = category;
		// A null endRegex marks a rule with one regex. endCategory is left at the default value of
		// SyntaxCategory.
		endRegex = null;
		this.category = category;
		spans = new SyntaxSpan[0];
	}

	public SyntaxSpan(string regex, SyntaxCategory category, bool isWord = false)
		: this(regex, category, false, isWord) {
	}

	public bool IsMultiLine { get { return isMultiLine; } }
	public bool IsWord { get { return isWord; } }
	public string StartRegex { get { return startRegex; } }
	public SyntaxCategory StartCategory { get { return startCategory; } }
	public string EndRegex { get { return endRegex; } }
	public SyntaxCategory EndCategory { get { return endCategory; } }
	public SyntaxCategory Category { get { return category; } }
	public IEnumerable<SyntaxSpan> Spans { get { return spans; } }

	/// <inheritdoc />
	public override bool Equals(object obj) {
		if (obj == this) return true;
		if (obj == null) return false;
		SyntaxSpan spec = obj as SyntaxSpan;
		if (spec == null) return false;
		// Regexes compare by string value, and nested spans compare element by element, in order,
		// through their own Equals.
		return spec.isMultiLine == isMultiLine &&
			   spec.isWord == isWord && spec.category == category && spec.startRegex == startRegex &&
			   spec.startCategory == startCategory && spec.endRegex == endRegex &&
			   spec.endCategory == endCategory && spec.spans.SequenceEqual(spans);
	}

	/// <inheritdoc />
	public override int GetHashCode() {
		int hash = Hashing.CombineHashCodes(isMultiLine.GetHashCode(), isWord.GetHashCode(),
											category.GetHashCode(),
											startRegex.GetHashCode(), startCategory.GetHashCode(),
											(endRegex ?? string.Empty).GetHashCode(), endCategory.GetHashCode());
		// Folds each nested span into the hash in order, which matches the SequenceEqual
		// comparison in Equals.
		foreach (SyntaxSpan spec in spans)
			hash = Hashing.ExtendHashCode(hash, spec);
		return hash;
	}
}
