using Pelrifen.Expressions;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Globalization;

namespace Pelrifen.Automaton
{
	public static class DotOutputExtensions
	{
		/// <summary>
		/// Uses a fresh DotOutput per call, so node ids start again at 0 for each rendered
		/// automaton.
		/// </summary>
		public static string ToDot(this Automaton automaton, DotOutputStyle style = DotOutputStyle.Default)
		{
			var sb = new StringBuilder();

			// Output a header
			sb.AppendLine("digraph G {")
				.AppendLine("\trankdir = TB;")
				.AppendLine("\tbgcolor = transparent;")
				.AppendLine("\tnode [style = filled, fillcolor = white];");

			// Output the graph
			var output = new DotOutput(style);
			sb.AppendLine(output.ToDot(automaton));

			// Output a footer
			sb.AppendLine("}");

			return sb.ToString();
		}

		public static string ToDot(this AutomataNetwork network, DotOutputStyle style = DotOutputStyle.Default)
		{
			StringBuilder sb = new StringBuilder();
			DotOutput output = new DotOutput(style);
			// Registers the ValueSymbol category on the shared name set before global variable
			// names are requested from it below.
			output.UniqueNames.AddCategory(typeof(ValueSymbol));

			sb.AppendLine("digraph G {")
				.AppendLine("\trankdir = TB;")
				.AppendLine("\tbgcolor = transparent;")
				.AppendLine("\tnode [style = filled, fillcolor = white];");

			// The returned map is indexed by each global variable; the out parameter receives the
			// network-wide initial-values restriction, which may be null.
			var globalValues = network.GetGlobalInitialValues(out CommentedExpression initialValues);
			// The globals node is drawn only if there are global variables, or an initial-values
			// restriction that is not literally true.
			if (network.GlobalVariables.Length > 0 || (initialValues != null && !BooleanValue.True.Equals(initialValues.Expression)))
			{
				sb.Append("__global_vars__");
				string label = $@"<<table border=""0""><tr><td align=""left"" valign=""top"" colspan=""2"">Global variables:</td></tr>";
				for (int i = 0; i < network.GlobalVariables.Length; i++)
				{
					// One table row per global variable; a null value yields an empty cell.
					// SimplifyString is called with wrap false because the text already sits
					// inside the HTML-like label.
					label += $@"<tr><td align=""left"" valign=""top"">{DotOutput.SimplifyString(output.UniqueNames.GetName(typeof(ValueSymbol), network.GlobalVariables[i]), false)}</td><td align=""left"" valign=""top"" balign=""left"">= {DotOutput.SimplifyString(globalValues[network.GlobalVariables[i]]?.Format(uniqueNames: output.UniqueNames) ?? string.Empty, false)}</td></tr>";
				}
				if (initialValues != null && !BooleanValue.True.Equals(initialValues.Expression))
				{
					label += $@"<tr><td align=""left"" valign=""top"">Initial values:</td><td align=""left"" valign=""top"" balign=""left"">= {DotOutput.SimplifyString(initialValues.Expression.Format(uniqueNames: output.UniqueNames) ?? string.Empty, false)}</td></tr>";
				}
				label += "</table>>";
				// A plaintext shape with a transparent fill leaves only the table visible.
				sb.Append(@" [shape=plaintext, fillcolor=""transparent"", label=").Append(label).Append("];").AppendLine();
			}

			// Write the graph for each automaton.
			foreach (var automaton in network.AutomataComposition.Automata.Select(ar => ar.Automaton).Distinct())
			{
				// Distinct draws an automaton used by several composition entries once, with all
				// calls sharing one DotOutput state.
				sb.AppendLine(output.ToDot(automaton));
			}

			// Output a footer
			sb.AppendLine("}");

			return sb.ToString();
		}

		#region DotOutput class

		sealed class DotOutput
		{
			StringBuilder sb;
			UniqueNameSet uniqueNames;
			/// <summary>
			/// Source of intermediate node names; the first is i0.
			/// </summary>
			int intermediateNodeCount = 0;
			readonly DotOutputStyle style;
			/// <summary>
			/// A location gets a name as soon as it appears, even as an edge target, but enters
			/// visited only when its own edges are written.
			/// </summary>
			IDictionary<Location, string> locationNames = new Dictionary<Location, string>();
			ICollection<Location> visited = new HashSet<Location>();

			public DotOutput(DotOutputStyle style)
			{
				this.style = style;
				// The markers given here are turned into sub tags by SimplifyString, so both
				// places must agree.
				this.uniqueNames = new UniqueNameSet(null, "#+#", "#-#");
			}

			public string ToDot(Automaton automaton)
			{
				// Only the builder is reset per automaton; names, visited locations and counters
				// persist.
				sb = new StringBuilder();

				// Write the locations
				foreach (var location in automaton.InitialLocations)
				{
					Write(location);
				}

				// The formatted initial-states restriction becomes the label of every arrow from
				// the invisible start node.
				string initialLabel = SimplifyString(automaton.InitialStatesRestriction.Expression.Format(uniqueNames: uniqueNames));
				string initNodeName = "_____initial";
				// visited.Count at this point counts all locations this instance has visited. For
				// example, three locations in the first automaton give _____initial3, and two more
				// in the next give _____initial5.
				string initNode = initNodeName + visited.Count.ToString(CultureInfo.InvariantCulture);
				sb.Append("\t").Append(initNode).AppendLine(" [shape=none, style=invisible, label=\"\"];");
				foreach (Location location in automaton.InitialLocations)
					sb.Append("\t")
						.Append(initNode)
						.Append(" -> ")
						.Append(locationNames[location])
						.Append(" [label=")
						.Append(initialLabel)
						.AppendLine("];");

				return sb.ToString();
			}

			/// <summary>
			/// Marks the location visited before recursing into targets, so cycles in the location
			/// graph terminate.
			/// </summary>
			void Write(Location location)
			{
				if (visited.Contains(location))
					return;
				else
					visited.Add(location);

				string locationName = WriteName(location);

				foreach (var edge in location.Edges)
				{
					// The direct arrow needs exactly one destination whose probability expression
					// equals the numeric value one. A single destination with any other
					// probability takes the intermediate-node path.
					if (edge.Destinations.Length == 1 && NumericValue.One.Equals(edge.Destinations[0].Probability.Expression))
					{ // No probabilistic outcome: Output a directed edge pointing directly to the target location.
						var outcome = edge.Destinations[0];
						var targetLocationName = WriteName(edge.Destinations[0].TargetNode);
						// Assignments follow the edge label, after a comma, only when the outcome
						// has any.
						string label = SimplifyString(GetConcreteEdgeLabel(edge) + (outcome.Assignments.Length == 0 ? string.Empty : ", " + outcome.ToString(true, uniqueNames)));
						sb.Append("\t")
							.Append(locationName)
							.Append(" -> ")
							.Append(targetLocationName)
							.Append(" [label=").Append(label).Append("];")
							.AppendLine();
					}
					else
					{ // There are multiple outcomes: Output an intermediate node to represent the guard and an edge to an intermediate node. From there random outcomes are represented with labelled edges.
						// The arrow into the point node has no arrowhead, so the guard arrow and
						// the outcome arrows read as one branching arrow.
						string interm = WriteIntermediate();
						sb.Append("\t")
							.Append(locationName)
							.Append(" -> ")
							.Append(interm)
							.Append(" [label=").Append(SimplifyString(GetConcreteEdgeLabel(edge))).Append(", arrowhead=none];").AppendLine();
						foreach (var dest in edge.Destinations)
						{
							var targetLocationName = WriteName(dest.TargetNode);
							string label = SimplifyString(dest.ToString(false, uniqueNames));
							sb.Append("\t")
								.Append(interm)
								.Append(" -> ")
								.Append(targetLocationName)
								.Append(" [label=").Append(label).Append("];")
								.AppendLine();
						}
					}

					// Write the target locations.
					foreach (var dest in edge.Destinations)
					{
						// Targets were already named by WriteName above, so here they are found
						// named but possibly not yet visited.
						Write(dest.TargetNode);
					}
				}
			}

			/// <summary>
			/// Declares the node on first sight, with an id equal to the number of names assigned
			/// so far (0, 1, 2, …), and returns the stored id afterwards.
			/// </summary>
			string WriteName(Location location)
			{
				string name;
				if (locationNames.ContainsKey(location)) // DO NOT USE TryGetValue
					name = locationNames[location];
				else
				{
					name = locationNames.Count.ToString(CultureInfo.InvariantCulture);
					locationNames[location] = name;
					sb.Append("\t").Append(name);
					bool showLabel = (style & DotOutputStyle.LocationsShowLabel) == DotOutputStyle.LocationsShowLabel;
					bool showProgress = (style & DotOutputStyle.LocationsShowTimeProgressCondition) == DotOutputStyle.LocationsShowTimeProgressCondition;
					bool showTransient = (style & DotOutputStyle.LocationsShowTransientValues) == DotOutputStyle.LocationsShowTransientValues;
					if (showLabel || showProgress || showTransient)
					{
						// A table is used only when more than one item is shown, and transients
						// count only if the location has any. For example, label plus transients
						// with no transient values counts 1, so a plain label is used.
						if ((showLabel ? 1 : 0) + (showProgress ? 1 : 0) + (showTransient && location.TransientValues.Length > 0 ? 1 : 0) > 1) // Show a table
						{
							string label = $@"<<table border=""0"">";
							if (showLabel)
								label += $@"<tr><td align=""left"" valign=""top"">Label:</td><td align=""left"" valign=""top"" balign=""left"">{SimplifyString(GetLocationLabel(location), false)}</td></tr>";
							if (showProgress)
							{
								string progress = location.TimeProgress.Expression.Format(uniqueNames: uniqueNames);
								label += $@"<tr><td align=""left"" valign=""top"">Time progress:</td><td align=""left"" valign=""top"" balign=""left"">{SimplifyString(progress, false)}</td></tr>";
							}
							if (showTransient && location.TransientValues.Length > 0)
							{
								string transients = NormalForms.ImplodeCNF(location.TransientValues.Select(tv => new Equal(tv.Left, tv.Right))).Format(uniqueNames: uniqueNames);
								label += $@"<tr><td align=""left"" valign=""top"">Transient values:</td><td align=""left"" valign=""top"" balign=""left"">{SimplifyString(transients, false)}</td></tr>";
							}
							label += "</table>>";
							sb.Append(" [shape=box, label=").Append(label).Append("];")
								.AppendLine();
						}
						else
						{
							string label;
							if (showLabel)
							{
								label = SimplifyString(GetLocationLabel(location));
							}
							else if (showProgress)
							{
								label = SimplifyString(location.TimeProgress.Expression.Format(uniqueNames: uniqueNames));
							}
							else if (showTransient)
							{
								if (location.TransientValues.Length == 0)
								{
									// Emits an empty DOT string as the label when only transients
									// are requested and the location has none.
									label = @"""""";
								}
								else
								{
									label = SimplifyString(NormalForms.ImplodeCNF(location.TransientValues.Select(tv => new Equal(tv.Left, tv.Right))).Format(uniqueNames: uniqueNames));
								}
							}
							else
							{
								// Reached only if no flag is set, which the enclosing condition
								// excludes.
								throw new InvalidOperationException();
							}
							sb.Append(" [shape=box, label=").Append(label).Append("];")
								.AppendLine();
						}
					}
					else
					{
						// With no location details requested, the location is a small empty
						// circle.
						sb.Append(" [shape=circle, label=\"\"];")
							.AppendLine();
					}
				}

				return name;
			}

			string GetLocationLabel(Location location)
			{
				if (location.Label != null)
				{
					return GetLocationLabel(location.Label);
				}
				else
				{
					return location.Name;
				}
			}

			/// <summary>
			/// Formattable labels use the shared unique names; non-string enumerables are formatted
			/// element by element and joined with ", " between "[ " and " ]".
			/// </summary>
			string GetLocationLabel(object label)
			{
				if (label == null)
					return string.Empty;
				else if (label is IPelrifenFormattable f)
					return f.Format(uniqueNames);
				else if (label is IEnumerable e && !(label is string))
					return e.Cast<object>().Select(GetLocationLabel).Implode(", ", "[ ", " ]");
				else
					return label.ToString();
			}

			string WriteIntermediate()
			{
				// The post-increment makes the first name i0 and then advances the counter.
				string name = "i" + intermediateNodeCount++.ToString(CultureInfo.InvariantCulture);
				sb.Append("\t").Append(name).Append(" [shape=point];").AppendLine();
				return name;
			}

			string GetConcreteEdgeLabel(Edge t)
			{
				// Write the guard condition and action on the edge.
				return t.ToString(ToEdgeLabelFormat(style), uniqueNames);
			}

			/// <summary>
			/// "&amp;" is escaped first so the entities added by later replacements are not escaped
			/// again. Markers become sub tags only after "&lt;" and "&gt;" are escaped, so they
			/// stay markup. With wrap, the result is a complete HTML-like label ending in a
			/// left-aligned break.
			/// </summary>
			internal static string SimplifyString(string str, bool wrap = true)
			{
				str = str.Replace("&", "&amp;")
					.Replace("<", "&lt;")
					.Replace(">", "&gt;")
					.Replace("#+#", "<sub>")
					.Replace("#-#", "</sub>")
					.Replace("\t", " &nbsp;")
					.Replace(Environment.NewLine, @"<br align=""left"" />");
				// Runs of spaces are collapsed one pass at a time until none remain; "&nbsp;"
				// keeps the indentation from tabs intact.
				while (str.Contains("  "))
					str = str.Replace("  ", " ");
				// Each listed symbol is wrapped in a font element naming fonts that can draw it.
				foreach (var symbol in new[] { "⊥", "♭", "✓", "∅" })
					str = str.Replace(symbol, $@"<font face=""Segoe UI Symbol, GNU Unifont"">{symbol}</font>");
				return wrap ? $@"<{str}<br align=""left"" />>" : str;
			}

			/// <summary>
			/// ShowLabel is always included; rate and guard are added when their style flags are
			/// set.
			/// </summary>
			EdgeLabelFormat ToEdgeLabelFormat(DotOutputStyle style)
			{
				EdgeLabelFormat format = EdgeLabelFormat.ShowLabel;
				if ((style & DotOutputStyle.EdgesShowRate) != 0)
					format |= EdgeLabelFormat.ShowRate;
				if ((style & DotOutputStyle.EdgesShowGuard) != 0)
					format |= EdgeLabelFormat.ShowGuard;
				return format;
			}

			internal UniqueNameSet UniqueNames
			{
				get { return this.uniqueNames; }
			}
		}

		#endregion
	}
}
