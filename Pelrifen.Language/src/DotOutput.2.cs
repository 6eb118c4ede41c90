/*
 * Renders construct trees as Graphviz DOT text, visiting them depth first. Each node becomes a
 * labelled DOT node and each child becomes an edge from its parent. The identifier of a child is
 * its parent's identifier with the child's index appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public static class DotOutput
	{
        public static string ToDot(this Construct element)
		{
			return "digraph G {" + Environment.NewLine + ToDot(element, "dot") + "}";
		}
		
        /// <summary>
        /// Each element gets its own prefix, such as dot1dot or dot2dot, so nodes of different
        /// trees share one graph without sharing names; the trailing dot keeps the tree number
        /// apart from the child indices appended later.
        /// </summary>
        public static string ToDot(this IEnumerable<Construct> elements)
		{
			int dotId = 0;
			StringBuilder generatedDot = new StringBuilder();
			foreach (Construct element in elements)
				generatedDot.AppendLine(ToDot(element, "dot" + (++dotId).ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + "dot"));
			return "digraph G {" + Environment.NewLine + generatedDot.ToString() + "}";
		}
		
		private static string ToDot(this Expression element, string prefix)
		{
			string additionalInformation = String.Empty;
			// The node line comes first, then each child adds an edge line followed by its own
			// subtree.
			string ret = "\t" + prefix + " [label=\"" + element.ToString() + additionalInformation + "\"];" + Environment.NewLine;
            int childId = 0;
            foreach (var child in element.Children)
            {
                string childPrefix = prefix + childId.ToString(CultureInfo.InvariantCulture);
                ret += "\t" + prefix + " -> " + childPrefix + ";" + Environment.NewLine;
                ret += child.ToDot(childPrefix);
                childId++;
            }
			return ret;
		}
		
		private static string ToDot(this Construct element, string prefix)
		{
			string additionalInformation = String.Empty;
			string ret = "\t" + prefix + " [label=\"" + element.ToString() + additionalInformation + "\"];" + Environment.NewLine;
            int childId = 0;
            foreach (var child in element.Children)
            {
                string childPrefix = prefix + childId.ToString(CultureInfo.InvariantCulture);
                ret += "\t" + prefix + " -> " + childPrefix + ";" + Environment.NewLine;
                ret += child.ToDot(childPrefix);
                childId++;
            }
            // Expression children continue the same counter after the construct children, so their
            // indices do not repeat those of the construct children.
            foreach (var child in element.ChildExpressions)
            {
                string childPrefix = prefix + childId.ToString(CultureInfo.InvariantCulture);
                ret += "\t" + prefix + " -> " + childPrefix + ";" + Environment.NewLine;
                ret += child.ToDot(childPrefix);
                childId++;
            }
			return ret;
		}
	}
}
