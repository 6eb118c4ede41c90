/*
 * Renders automata and automata networks as Graphviz DOT text. Each public entry point writes the
 * shared graph header and footer and hands every automaton to one private DotOutput instance. That
 * instance walks the locations depth-first, emitting node declarations and edges into its buffer.
 * Within one call, its maps of location names, visited locations and intermediate-node counter
 * persist across automata, so node ids stay distinct for the whole graph. Labels use Graphviz
 * HTML-like syntax, produced by SimplifyString from formatted expressions.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Pelrifen.Expressions;

namespace Pelrifen.Automaton
{
	public static class DotOutputExtensions
	{
		/// <summary>
		/// Wraps a single automaton's node and edge lines in a complete digraph, using a fresh
		/// DotOutput so numbering starts at zero.
		/// </summary>
		public static string ToDot(this Automaton automaton, DotOutputStyle style = DotOutputStyle.Default)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("digraph G {");
			sb.AppendLine("\trankdir = TB;");
			sb.AppendLine("\tbgcolor = transparent;");
			sb.AppendLine("\tnode [style = filled, fillcolor = white];");

			DotOutput writer = new DotOutput(style);
			sb.AppendLine(writer.ToDot(automaton));

			sb.AppendLine("}");
			return sb.ToString();
		}

		public static string ToDot(this AutomataNetwork network, DotOutputStyle style = DotOutputStyle.Default)
		{
			StringBuilder sb = new StringBuilder();
			DotOutput writer = new DotOutput(style);
			// The value-symbol category is registered before anything is formatted, so global
			// variable names and later automaton expressions draw from the same naming set.
			writer.UniqueNames.AddCategory(typeof(ValueSymbol));
			sb.AppendLine("digraph G {");
			sb.AppendLine("\trankdir = TB;");
			sb.AppendLine("\tbgcolor = transparent;");
			sb.AppendLine("\tnode [style = filled, fillcolor = white];");

			var globalInitialValues = network.GetGlobalInitialValues(out var initialValues);

			// The global-variables box is emitted only when there is at least one global variable
			// or an initial-values restriction that is not the literal true.
			if (network.GlobalVariables.Length != 0 || (initialValues != null && !BooleanValue.True.Equals(initialValues.Expression)))
			{
				sb.Append("__global_vars__");
				string label = "<<table border=\"0\"><tr><td align=\"left\" valign=\"top\" colspan=\"2\">Global variables:</td></tr>";
				for (var i = 0; i < network.GlobalVariables.Length; i++)
				{
					// Each row pairs a variable name with its initial value; a variable whose
					// initial value is null gets an empty right-hand cell.
					label += "<tr><td align=\"left\" valign=\"top\">" + DotOutput.SimplifyString(writer.UniqueNames.GetName(typeof(ValueSymbol), network.GlobalVariables[i]), false) + "</td><td align=\"left\" valign=\"top\" balign=\"left\">= " + DotOutput.SimplifyString(globalInitialValues[network.GlobalVariables[i]]?.Format(null, writer.UniqueNames) ?? string.Empty, false) + "</td></tr>";
                }
				if (initialValues != null && !BooleanValue.True.Equals(initialValues.Expression))
				{
					label += "<tr><td align=\"left\" valign=\"top\">Initial values:</td><td align=\"left\" valign=\"top\" balign=\"left\">= " + DotOutput.SimplifyString(initialValues.Expression.Format(null, writer.UniqueNames) ?? string.Empty, false) + "</td></tr>";
				}
				label += "</table>>";
				sb.Append(" [shape=plaintext, fillcolor=\"transparent\", label=").Append(label).Append("];");
				sb.AppendLine();
			}

			// An automaton used by several composition entries is drawn once, since Distinct
			// collapses repeats.
			foreach (Automaton automaton in network.AutomataComposition.Automata.Select(ar => ar.Automaton).Distinct())
			{
				sb.AppendLine(writer.ToDot(automaton));
			}

			sb.AppendLine("}");
			return sb.ToString();
		}

		/// <summary>
		/// Holds the per-graph state shared by all automata in one output: location ids, the
		/// visited set and the intermediate point counter.
		/// </summary>
		private sealed class DotOutput
		{
			private StringBuilder sb;
			private readonly UniqueNameSet uniqueNames;
			private readonly IDictionary<Location, string> locationNames = new Dictionary<Location, string>();
			private readonly ICollection<Location> visited = new HashSet<Location>();
			private int intermediateNodeCount;
			private readonly DotOutputStyle style;

			public DotOutput(DotOutputStyle style)
			{
				this.style = style;
				// The two marker strings passed here are the ones SimplifyString later turns into
				// subscript tags.
				this.uniqueNames = new UniqueNameSet(null, "#+#", "#-#");
			}

			public string ToDot(Automaton automaton)
			{
				// Only the buffer is reset per automaton; names and visited locations carry over,
				// so ids never clash between automata in one graph.
				this.sb = new StringBuilder();

				foreach (Location location in automaton.InitialLocations)
				{
					Write(location);
				}

				string sIRE = DotOutput.SimplifyString(automaton.InitialStatesRestriction.Expression.Format(null, uniqueNames));
				// The invisible start node's id is suffixed with the number of locations visited
				// so far, keeping it distinct from earlier automata that added new locations.
				string initialId = "_____initial" + this.visited.Count.ToString(CultureInfo.InvariantCulture);
				this.sb.Append('\t').Append(initialId).AppendLine(" [shape=none, style=invisible, label=\"\"];");
				foreach (Location location in automaton.InitialLocations)
				{
					// Every initial location gets an arrow from the invisible start node, all
					// labelled with the same initial-states restriction.
					this.sb.Append('\t').Append(initialId).Append(" -> ").Append(this.locationNames[location]).Append(" [label=").Append(sIRE).AppendLine("];");
				}
				return this.sb.ToString();
			}

			/// <summary>
			/// Depth-first traversal; the visited check stops cycles and repeated visits, and each
			/// target's node line is declared via WriteName before recursion reaches it.
			/// </summary>
			private void Write(Location location)
			{
				if (this.visited.Contains(location))
				{
					return;
				}
				this.visited.Add(location);

				string locationName = WriteName(location);

				foreach (Edge edge in location.Edges)
				{
					// A single destination with probability exactly one is drawn as one direct
					// arrow carrying both the edge label and any assignments. Anything else is
					// drawn through a point node.
					if (edge.Destinations.Length == 1 && NumericValue.One.Equals(edge.Destinations[0].Probability.Expression))
					{
						Destination destination = edge.Destinations[0];
						string targetName = WriteName(edge.Destinations[0].TargetNode);
						string label = DotOutput.SimplifyString(GetConcreteEdgeLabel(edge) + (destination.Assignments.Length == 0 ? string.Empty : ", " + destination.ToString(true, this.uniqueNames)));
						this.sb.Append('\t').Append(locationName).Append(" -> ").Append(targetName).Append(" [label=").Append(label).Append("];").AppendLine();
					}
					else
					{
						// For probabilistic or multi-destination edges, the source connects to a
						// point node without an arrowhead, and each destination gets its own arrow
						// labelled with its probability and assignments.
						string interDot = WriteIntermediate();

						this.sb.Append('\t').Append(locationName).Append(" -> ").Append(interDot).Append(" [label=").Append(DotOutput.SimplifyString(GetConcreteEdgeLabel(edge))).Append(", arrowhead=none];").AppendLine();

						foreach (var destination in edge.Destinations)
						{
							string targetName = WriteName(destination.TargetNode);
							string label = DotOutput.SimplifyString(destination.ToString(false, uniqueNames));

							this.sb.Append('\t').Append(interDot).Append(" -> ").Append(targetName).Append(" [label=").Append(label).Append("];").AppendLine();
						}
					}

					foreach (Destination destination in edge.Destinations)
					{
						Write(destination.TargetNode);
					}
				}
			}

			/// <summary>
			/// Ids are assigned in first-seen order as "0", "1", and so on, from the current map
			/// size. The node declaration is written only the first time a location is seen.
			/// </summary>
			private string WriteName(Location location)
			{
				string ln;
				if (this.locationNames.ContainsKey(location))
				{
					ln = this.locationNames[location];
				}
				else
				{
					ln = this.locationNames.Count.ToString(CultureInfo.InvariantCulture);
					this.locationNames[location] = ln;

					this.sb.Append('\t').Append(ln);

					bool showLabels = (this.style & DotOutputStyle.LocationsShowLabel) == DotOutputStyle.LocationsShowLabel;
					bool showTimeProgress = (this.style & DotOutputStyle.LocationsShowTimeProgressCondition) == DotOutputStyle.LocationsShowTimeProgressCondition;
					bool showTransientValues = (this.style & DotOutputStyle.LocationsShowTransientValues) == DotOutputStyle.LocationsShowTransientValues;

					if (showLabels || showTimeProgress || showTransientValues)
					{
						// Transient values count towards the label parts only if the location has
						// some, so enabling both labels and transient values on a location without
						// any still yields a plain single label.
						int numShows = (showLabels ? 1 : 0) + (showTimeProgress ? 1 : 0) + (showTransientValues && location.TransientValues.Length > 0 ? 1 : 0);
						string label;
						if (numShows > 1)
						{
							// With more than one part, the parts become rows of an HTML table; the
							// cells use unwrapped strings because the whole table is already
							// enclosed in << >>.
							label = "<<table border=\"0\">";
							if (showLabels)
							{
								label += "<tr><td align=\"left\" valign=\"top\">Label:</td><td align=\"left\" valign=\"top\" balign=\"left\">" + DotOutput.SimplifyString(GetLocationLabel(location), false) + "</td></tr>";
							}
							if (showTimeProgress)
							{
								string timeProgress = location.TimeProgress.Expression.Format(null, this.uniqueNames);
								label += "<tr><td align=\"left\" valign=\"top\">Time progress:</td><td align=\"left\" valign=\"top\" balign=\"left\">" + DotOutput.SimplifyString(timeProgress, false) + "</td></tr>";
							}
							if (showTransientValues && location.TransientValues.Length > 0)
							{
								string transientValues = NormalForms.ImplodeCNF(location.TransientValues.Select(tv => new Equal(tv.Left, tv.Right))).Format(null, this.uniqueNames);
								label += "<tr><td align=\"left\" valign=\"top\">Transient values:</td><td align=\"left\" valign=\"top\" balign=\"left\">" + DotOutput.SimplifyString(transientValues, false) + "</td></tr>";
							}
							label += "</table>>";
						}
						else if (showLabels)
						{
							label = DotOutput.SimplifyString(GetLocationLabel(location));
						}
						else if (showTimeProgress)
						{
							label = DotOutput.SimplifyString(location.TimeProgress.Expression.Format(null, this.uniqueNames));
						}
						else if (showTransientValues)
						{
							// With transient values as the only flag and none present, the label
							// is the empty quoted string.
							label = location.TransientValues.Length == 0 ? "\"\"" : DotOutput.SimplifyString(NormalForms.ImplodeCNF(location.TransientValues.Select(tv => new Equal(tv.Left, tv.Right))).Format(null, this.uniqueNames));
						}
						else
						{
							// Reached only when none of the three flags is set, which the
							// enclosing check already excludes.
							throw new System.InvalidOperationException();
						}

						sb.Append(" [shape=box, label=").Append(label).Append("];").AppendLine();
					}
					else
					{
						sb.Append(" [shape=circle, label=\"\"];").AppendLine();
					}
				}
				return ln;
			}

			private string GetLocationLabel(Location location)
			{
				if (location.Label != null)
				{
					return GetLocationLabel(location.Label);
				}

				return location.Name;
			}

			/// <summary>
			/// Formattable objects are checked first, then strings before general enumerables,
			/// because a string is itself enumerable and would otherwise be split into characters.
			/// Enumerable items are labelled recursively and joined with ", " between "[ " and "
			/// ]".
			/// </summary>
			private string GetLocationLabel(object label)
			{
				if (label is null)
				{
					return string.Empty;
				}

				if (label is IPelrifenFormattable mf)
				{
					return mf.Format(this.uniqueNames);
				}
				else if (label is string s)
				{
					return s;
				}
				else if (label is System.Collections.IEnumerable en)
				{
					return en.Cast<object>().Select(GetLocationLabel).Implode(", ", "[ ", " ]");
				}
				else
				{
					return label.ToString();
				}
			}

			private string WriteIntermediate()
			{
				// Point nodes are named "i0", "i1", and so on. The counter is shared across all
				// automata in the same output.
				string s = "i" + this.intermediateNodeCount++.ToString(CultureInfo.InvariantCulture);
				this.sb.Append('\t').Append(s).Append(" [shape=point];").AppendLine();
				return s;
			}

			private string GetConcreteEdgeLabel(Edge t)
			{
				return t.ToString(ToEdgeLabelFormat(this.style), this.uniqueNames);
			}

			/// <summary>
			/// Ampersands are escaped first so the entities added by the next replacements are not
			/// escaped again. The subscript markers are replaced after the angle brackets, so the
			/// generated tags survive. For example, "a&lt;b" with wrap becomes
			/// "&lt;a&amp;lt;b&lt;br align="left" /&gt;&gt;".
			/// </summary>
			internal static string SimplifyString(string str, bool wrap = true)
			{
				str = str.Replace("&", "&amp;");
				str = str.Replace("<", "&lt;");
				str = str.Replace(">", "&gt;");
				str = str.Replace("#+#", "<sub>");
				str = str.Replace("#-#", "</sub>");
				str = str.Replace("\t", " &nbsp;");
				str = str.Replace(System.Environment.NewLine, "<br align=\"left\" />");
				// Runs of spaces collapse to one, which also shortens the " &nbsp;" produced for
				// tabs.
				while (str.Contains("  "))
				{
					str = str.Replace("  ", " ");
				}
				// These symbols are put in an explicit font, presumably so they render where the
				// default font lacks them.
				str = str.Replace("⊥", "<font face=\"Segoe UI Symbol, GNU Unifont\">⊥</font>");
				str = str.Replace("♭", "<font face=\"Segoe UI Symbol, GNU Unifont\">♭</font>");
				str = str.Replace("✓", "<font face=\"Segoe UI Symbol, GNU Unifont\">✓</font>");
				str = str.Replace("∅", "<font face=\"Segoe UI Symbol, GNU Unifont\">∅</font>");

				if (wrap)
				{
					return "<" + str + "<br align=\"left\" />>";
				}
				return str;
			}

			private static EdgeLabelFormat ToEdgeLabelFormat(DotOutputStyle style)
			{
				// LabelOnly is always set, and the rate and guard bits are added when the matching
				// style flags are present.
				return (EdgeLabelFormat)( 
					(int)EdgeLabelFormat.LabelOnly |
					((style & DotOutputStyle.EdgesShowRate) == 0 ? 0 : (int)EdgeLabelFormat.ShowRate) |
					((style & DotOutputStyle.EdgesShowGuard) == 0 ? 0 : (int)EdgeLabelFormat.ShowGuard));
			}

			internal UniqueNameSet UniqueNames => uniqueNames;
		}
	}
}
