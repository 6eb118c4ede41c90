/*
 * Renders a construct tree, or several trees, as a Graphviz digraph named G, with one node per
 * construct or expression labelled by its ToString text and one arrow from each parent to each
 * child.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Pelrifen.Expressions;

namespace Pelrifen.Language {
	public static class DotOutput {
		/// <summary>
		/// The root gets node id dot, and each child's id appends its index to its parent's, so the
		/// root's second child is dot1.
		/// </summary>
		public static string ToDot(this Construct element) {
			return "digraph G {" + Environment.NewLine + ToDot(element, "dot") + "}";
		}

		/// <summary>
		/// Each element gets its own prefix, dot1dot, dot2dot and so on, and the trailing dot keeps
		/// element 1's first child (dot1dot0) apart from element 10 (dot10dot).
		/// </summary>
		public static string ToDot(this IEnumerable<Construct> elements) {
			int n = 0;
			var sb = new StringBuilder();

			foreach(var element in elements) {
				sb.AppendLine(ToDot(element, "dot" + ++n + "dot"));
			}

			return "digraph G {" + Environment.NewLine + sb.ToString() + "}";
		}

		private static string ToDot(this Expression element, string prefix) {
			string label = string.Empty;

			string code = "\t" + prefix + " [label=\"" + element + label + "\"];" + Environment.NewLine;
			int n = 0;

			foreach(var child in element.Children)
			{
				// InvariantCulture keeps the index digits independent of the current culture.
				string subprefix = prefix + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
				code += "\t" + prefix + " -> " + subprefix + ";" + Environment.NewLine;
				code += child.ToDot(subprefix);
				n++;
			}

			return code;
		}

		private static string ToDot(this Construct element, string prefix) {
			string label = string.Empty;

			string code = "\t" + prefix + " [label=\"" + element.ToString() + label + "\"];" + Environment.NewLine;
			int n = 0;

			foreach(var child in element.Children)
			{
				string subprefix = prefix + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
				code += "\t" + prefix + " -> " + subprefix + ";" + Environment.NewLine;
				code += child.ToDot(subprefix);
				n++;
			}

			// n is not reset, so expression children continue numbering after construct children;
			// with two construct children, the first expression gets index 2.
			foreach(var child in element.ChildExpressions) {
				string subprefix = prefix + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
				code += "\t" + prefix + " -> " + subprefix + ";" + Environment.NewLine;
				code += child.ToDot(subprefix);
				n++;
			}

			return code;
		}
	}
}
