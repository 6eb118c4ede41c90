/*
 * Turns a semicolon-separated results table into a standalone LaTeX document of pgfplots log-log
 * scatter plots, with one plot per configured pair of tools on one result. Run reads a JSON
 * configuration through Configuration, Plot and Axis, then loads the CSV into CsvRow objects and
 * numbers the categories in the order they first appear. For each Plot it finds the matching value
 * and correctness columns, works out shared axis bounds and ticks, and fills the table and plot
 * templates. All snippets stay in memory and are written in one pass between the header and footer
 * templates. Paths in the configuration are resolved against the configuration file's directory.
 */
namespace Pelrifen.Executable {
    using Pelrifen.Serialization;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.IO;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Holds the nested data types, the Run entry point and the LaTeX templates whose $-prefixed
    /// placeholders Run replaces with text.
    /// </summary>
    [SuppressMessage("Naming", "CA1724: The type name ScatterPlotter conflicts in whole or in part with the namespace name 'Pelrifen.Executable'",
      Justification = "This is for internal use only and its utility made clear by the outer name.")]
    internal static class ScatterPlotter {
        /// <summary>
        /// One parsed CSV line. Field 0 is the category and field 1 the instance, and the remaining
        /// fields line up by index with the tool column names taken from the header.
        /// </summary>
        private sealed class CsvRow {
            public string Category { get => this.data[0]; set => this.data[0] = value; }
            public string Instance { get => this.data[1]; set => this.data[1] = value; }
            /// <summary>
            /// Data is a view over the same array starting at index 2, so Data[i] belongs to
            /// tools[i]. A row with fewer than two fields makes this Span constructor throw.
            /// </summary>
            public Span<string> Data { get => new Span<string>(this.data, 2, this.data.Length - 2); }

            public CsvRow(string[] data) =>
              this.data = data;

            /// <summary>
            /// Splits on ';' with no quoting support. Returns null for an empty or whitespace-only
            /// line, and at end of stream when ReadLine gives null, and callers skip such rows.
            /// </summary>
            public static CsvRow Read(TextReader reader) {
                string text = reader.ReadLine();
                return string.IsNullOrWhiteSpace(text) ? null : new CsvRow(text.Split(';'));
            }

            /// <summary>
            /// Every field is followed by ';', so the written line ends with a trailing separator.
            /// </summary>
            public void Write(TextWriter writer) {
                foreach (string x in this.data) {
                    writer.Write(x);
                    writer.Write(';');
                }
                writer.WriteLine();
            }

            private readonly string[] data;
        }

        private sealed class Configuration : ISerializable {
            public string CsvFile { get; }
            public string OutputFile { get; }
            public bool CreateFragment { get; }
            public Plot[] Plots { get; }

            /// <summary>
            /// "csv", "output" and "plots" are required. A '/' in either path becomes the platform
            /// separator, so forward slashes work on any platform. "fragment" is optional and stays
            /// false when absent.
            /// </summary>
            public Configuration(IDeserializer deserializer, Location location) {
                this.CsvFile = deserializer.GetString("csv").Replace('/', Path.DirectorySeparatorChar);
                this.OutputFile = deserializer.GetString("output").Replace('/', Path.DirectorySeparatorChar);
                if (deserializer.HasValue("fragment"))
                    this.CreateFragment = deserializer.GetBoolean("fragment");
                this.Plots = deserializer.GetValue<Plot[]>("plots");
            }

            public void GetObjectData(ISerializer serializer) =>
                throw new NotImplementedException();

            Type ISerializable.SerializationType => null;

            object ISerializable.GetObjectData(ContextHandler handler) =>
              throw new InvalidOperationException();
        }

        private sealed class Plot : ISerializable {
            public string ResultName { get; }
            public string CorrectnessResultName { get; }
            public int Exponent { get; }
            public double Padding { get; }
            public double? MinValue { get; }
            public double? MaxValue { get; }
            public Axis XAxis { get; }
            public Axis YAxis { get; }
            public bool ShowLegend { get; }

            /// <summary>
            /// Only "result", "x" and "y" are required. The defaults are Exponent 2 (the log base
            /// for bounds and ticks), Padding 0, no MinValue or MaxValue, and a shown legend.
            /// </summary>
            public Plot(IDeserializer deserializer, Location location) {
                this.ResultName = deserializer.GetString("result");
                if (deserializer.HasValue("correctness"))
                    this.CorrectnessResultName = deserializer.GetString("correctness");
                this.Exponent = deserializer.HasValue("exponent") ? deserializer.GetInt32("exponent") : 2;
                if (deserializer.HasValue("pad")) this.Padding = deserializer.GetDouble("pad");
                if (deserializer.HasValue("min")) this.MinValue = deserializer.GetDouble("min");
                if (deserializer.HasValue("max")) this.MaxValue = deserializer.GetDouble("max");
                this.XAxis = deserializer.GetValue<Axis>("x");
                this.YAxis = deserializer.GetValue<Axis>("y");
                this.ShowLegend = deserializer.HasValue("legend") ? deserializer.GetBoolean("legend") : true;
            }

            public void GetObjectData(ISerializer serializer) =>
                throw new NotImplementedException();

            Type ISerializable.SerializationType => null;

            object ISerializable.GetObjectData(ContextHandler handler) =>
              throw new InvalidOperationException();
        }

        private sealed class Axis : ISerializable {
            public string ToolName { get; }
            public string Legend { get; }

            /// <summary>
            /// Legend becomes the axis label and falls back to the tool name when "legend" is
            /// absent.
            /// </summary>
            public Axis(IDeserializer deserializer, Location location) {
                this.ToolName = deserializer.GetString("tool");
                this.Legend = deserializer.HasValue("legend") ? deserializer.GetString("legend") : this.ToolName;
            }

            public void GetObjectData(ISerializer serializer) =>
                throw new NotImplementedException();

            Type ISerializable.SerializationType => null;

            object ISerializable.GetObjectData(ContextHandler handler) =>
              throw new InvalidOperationException();
        }

        [SuppressMessage("Design", "CA1031: Do not catch general exception types",
                    Justification = "By design.")]
        public static void Run(string configFile, bool useInvariantCultureForCsv) {
            using (var cts = new CancellationTokenSource()) {
                // Ctrl+C cancels the token source and sets e.Cancel, so the key press does not end
                // the process.
                Console.CancelKeyPress +=
                    delegate (object sender,ConsoleCancelEventArgs e) {
                        cts.Cancel();
                        e.Cancel = true;
                    };

                // Read configuration.
                string configPath = Path.GetDirectoryName(configFile);
                var config = JsonDeserializer.Deserialize<Configuration>(File.ReadAllText(configFile, Encoding.UTF8), null, Path.GetFileName(configFile));
                if (config.CreateFragment) throw new NotImplementedException();

                // Read CSV file.
                var rows = new List<CsvRow>();
                string[] tools;
                // Maps each category to the position where it first appears in the CSV. That index
                // later picks the category's mark, size and colour.
                var categories = new Dictionary<string, int>();
                CultureInfo csvCulture = useInvariantCultureForCsv ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
                // Scans one value column over all rows and returns the smallest and largest
                // strictly positive values, since only those can be drawn on a log axis. Zero and
                // negative numbers are ignored without a flag, while any cell that fails to parse
                // sets hasNaN. If no cell is positive, min stays +∞ and max stays 0. A colIndex of
                // -1 (column not found) makes the Data indexer throw.
                void getMinMax(int colIndex, out double min, out double max, out bool hasNaN) {
                    min = double.PositiveInfinity;
                    max = 0;
                    hasNaN = false;
                    foreach (var row in rows) {
                        // NumberStyles.Any allows thousands separators. Under a comma-decimal
                        // culture "1,5" parses as 1.5, but under the invariant culture it parses
                        // as 15.
                        if (double.TryParse(row.Data[colIndex], NumberStyles.Any, csvCulture, out double val)) {
                            if (val > 0) {
                                if (val < min) min = val;
                                if (val > max) max = val;
                            }
                        } else {
                            hasNaN = true;
                        }
                    }
                }
                // Path.Combine returns the CSV path unchanged when it is rooted; otherwise the
                // path is taken relative to the configuration directory.
                using (var file = File.Open(Path.Combine(configPath, config.CsvFile), FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = new StreamReader(file, Encoding.UTF8)) {
                    // The first two header columns (category and instance) are dropped. The rest
                    // become tool column names of the form tool/result/value or
                    // tool/result/correctness, which the lookup below matches exactly.
                    var cols = reader.ReadLine().Split(';');
                    tools = new string[cols.Length - 2];
                    Array.Copy(cols, 2, tools, 0, cols.Length - 2);
                    // Blank lines are skipped, and new categories get consecutive indices 0, 1, 2
                    // and so on.
                    while (!reader.EndOfStream) {
                        var row = CsvRow.Read(reader);
                        if (row != null) {
                            rows.Add(row);
                            if (!categories.ContainsKey(row.Category)) categories.Add(row.Category, categories.Count);
                        }
                    }
                }

                // Create output for each individual.
                var tables = new List<string>(config.Plots.Length);
                // tables and plots grow in step, with one entry each per configured plot.
                var plots = new List<string>(config.Plots.Length);
                var ids = new HashSet<string>();
                foreach (var plot in config.Plots) {
                    // The id is appended to \data to form a TeX macro name, and TeX control words
                    // consist only of letters, so dots, hyphens and digits are removed. For
                    // example, result "time" with tools "alpha-2" and "beta.1" gives
                    // "timealphabeta".
                    var id = (plot.ResultName + plot.XAxis.ToolName + plot.YAxis.ToolName)
                        .Replace(".", string.Empty)
                        .Replace("-", string.Empty)
                        .Replace("0", string.Empty)
                        .Replace("1", string.Empty)
                        .Replace("2", string.Empty)
                        .Replace("3", string.Empty)
                        .Replace("4", string.Empty)
                        .Replace("5", string.Empty)
                        .Replace("6", string.Empty)
                        .Replace("7", string.Empty)
                        .Replace("8", string.Empty)
                        .Replace("9", string.Empty);
                    // A repeated id gets "x" appended until it is unique, so a second
                    // "timealphabeta" becomes "timealphabetax".
                    while (!ids.Add(id))
                        id += "x";

                    // -1 means no matching column. The correctness indices are read only when
                    // CorrectnessResultName is set.
                    int resultX = -1, correctX = -1;
                    int resultY = -1, correctY = -1;
                    // If a header name repeats, each index keeps the last matching column.
                    for (int i = 0; i < tools.Length; ++i) {
                        if (tools[i] == plot.XAxis.ToolName + "/" + plot.ResultName + "/value") resultX = i;
                        if (plot.CorrectnessResultName != null && tools[i] == plot.XAxis.ToolName + "/" + plot.CorrectnessResultName + "/correctness") correctX = i;

                        if (tools[i] == plot.YAxis.ToolName + "/" + plot.ResultName + "/value") resultY = i;
                        if (plot.CorrectnessResultName != null && tools[i] == plot.YAxis.ToolName + "/" + plot.CorrectnessResultName + "/correctness") correctY = i;
                    }

                    // Calculate minimum and maximum.
                    getMinMax(resultX, out double minX, out double maxX, out bool hasNaNX);
                    getMinMax(resultY, out double minY, out double maxY, out bool hasNaNY);
                    // Padding widens the range in both directions: data from 3 to 900 with Padding
                    // 0.1 gives min 2.7 and max 990. A configured MinValue is used as given, but a
                    // configured MaxValue is still multiplied by 1 + Padding.
                    double min = plot.MinValue ?? Math.Min(minX, minY) * (1.0 - plot.Padding);
                    double max = (plot.MaxValue ?? Math.Max(maxX, maxY)) * (1.0 + plot.Padding);
                    // With Exponent 10, that example gives minExponent = floor(log10 2.7) = 0 and
                    // maxExponent = floor(log10 990) = 2.
                    int minExponent = (int)Math.Floor(Math.Log(min, plot.Exponent));
                    int maxExponent = (int)Math.Floor(Math.Log(max, plot.Exponent));
                    // Without MinValue, the lower bound snaps down to a power of Exponent (here
                    // 10^0 = 1), so the first tick sits exactly at the axis minimum.
                    if (plot.MinValue == null)
                        min = Math.Pow(plot.Exponent, minExponent);
                    // Unparseable cells are drawn at nan, the padded upper bound (990 in the
                    // example). When any exist, the axis grows by another padding step (to 1089),
                    // so those points lie inside the plot on their own extra tick line.
                    double nan = max;
                    if (hasNaNX || hasNaNY)
                        max *= 1.0 + plot.Padding;

                    // Create table with data.
                    var dataTable = new StringBuilder();
                    // These header names are the columns the plot template reads: x, y, and either
                    // category or category-correctness as meta.
                    dataTable.Append("category"); dataTable.Append(';');
                    if (plot.CorrectnessResultName != null) { dataTable.Append("category-correctness"); dataTable.Append(';'); }
                    dataTable.Append("instance"); dataTable.Append(';');
                    dataTable.Append("x"); dataTable.Append(';');
                    dataTable.Append("y"); dataTable.Append(';');
                    dataTable.AppendLine();
                    foreach (var row in rows) {
                        // category
                        dataTable.Append(row.Category); dataTable.Append(';');
                        // category-correctness
                        if (plot.CorrectnessResultName != null) {
                            dataTable.Append(row.Category);
                            // A row counts as incorrect if either tool's correctness cell is
                            // exactly "incorrect". Its class then becomes, for example,
                            // "A-incorrect", which is styled by the extra legend entries built
                            // below.
                            if (row.Data[correctX] == "incorrect" || row.Data[correctY] == "incorrect")
                                dataTable.Append("-incorrect");
                            dataTable.Append(';');
                        }
                        // instance
                        dataTable.Append(row.Instance); dataTable.Append(';');
                        // x
                        if (double.TryParse(row.Data[resultX], NumberStyles.Any, csvCulture, out double x))
                            dataTable.Append(Math.Min(plot.MaxValue ?? double.PositiveInfinity, Math.Max(min, x)).ToString(CultureInfo.InvariantCulture));
                        else
                            dataTable.Append(nan.ToString(CultureInfo.InvariantCulture));
                        dataTable.Append(';');
                        // y
                        if (double.TryParse(row.Data[resultY], NumberStyles.Any, csvCulture, out double y))
                            dataTable.Append(Math.Min(plot.MaxValue ?? double.PositiveInfinity, Math.Max(min, y)).ToString(CultureInfo.InvariantCulture));
                        else
                            dataTable.Append(nan.ToString(CultureInfo.InvariantCulture));
                        dataTable.Append(';');
                        // done
                        dataTable.AppendLine();
                    }

                    // Instantiate table template.
                    var tableTemplate = LatexTableTemplate;
                    tableTemplate = tableTemplate.Replace("$PLOTID", id);
                    tableTemplate = tableTemplate.Replace("$CSVDATA", dataTable.ToString());
                    tables.Add(tableTemplate);

                    // Instantiate plot template.
                    var plotTemplate = LatexPlotTemplate;
                    plotTemplate = plotTemplate.Replace("$PLOTID", id);
                    // $COMMENT lands in a LaTeX % comment line and labels the plot only in the
                    // generated source.
                    plotTemplate = plotTemplate.Replace("$COMMENT", plot.XAxis.ToolName + " vs. " + plot.YAxis.ToolName + " (" + plot.ResultName + ")");
                    plotTemplate = plotTemplate.Replace("$META", plot.CorrectnessResultName == null ? "category" : "category-correctness");
                    plotTemplate = plotTemplate.Replace("$MIN", min.ToString(CultureInfo.InvariantCulture));
                    plotTemplate = plotTemplate.Replace("$MAX", max.ToString(CultureInfo.InvariantCulture));
                    plotTemplate = plotTemplate.Replace("$NAN", nan.ToString(CultureInfo.InvariantCulture));
                    // The reference diagonals end at $VMAX. That is MaxValue if set, else nan when
                    // unparseable cells exist, else the largest data value.
                    plotTemplate = plotTemplate.Replace("$VMAX", (plot.MaxValue ?? (hasNaNX || hasNaNY ? nan : Math.Max(maxX, maxY))).ToString(CultureInfo.InvariantCulture));
                    plotTemplate = plotTemplate.Replace("$XTOOL", plot.XAxis.Legend);
                    plotTemplate = plotTemplate.Replace("$YTOOL", plot.YAxis.Legend);
                    var ticks = new StringBuilder();
                    // The first label gets a "≤" prefix because clamped values are drawn there.
                    // Later labels are joined with ",$", and every label closes its own math mode
                    // with "$".
                    var tickLabels = new StringBuilder("${\\leq}\\,");
                    if (plot.MinValue != null) {
                        // With MinValue, ticks run MinValue, MinValue·Exponent, and so on, while
                        // they stay below both MaxValue and the largest data value. For example,
                        // MinValue 0.5, Exponent 2 and a data maximum of 5 give ticks 0.5, 1, 2,
                        // 4.
                        for (double tickValue = plot.MinValue.Value; tickValue < Math.Min(plot.MaxValue ?? double.PositiveInfinity, Math.Max(maxX, maxY)); tickValue *= plot.Exponent) {
                            if (tickValue != plot.MinValue.Value) {
                                ticks.Append(",");
                                tickLabels.Append(",$");
                            }
                            ticks.Append(tickValue.ToString(CultureInfo.InvariantCulture));
                            tickLabels.Append(tickValue.ToString(CultureInfo.InvariantCulture)).Append("$");
                        }
                    } else {
                        // The step grows with the exponent span. For example, exponents −3 to 5
                        // cover 9 values, giving a step of 9/4 = 2 and ticks at 2^−3, 2^−1, 2^1,
                        // 2^3 and 2^5.
                        for (int tickExponent = minExponent; tickExponent <= maxExponent; tickExponent += Math.Max(1, (maxExponent - minExponent + 1) / 4)) { // Max tick count is 5 due to limitations in LaTeX rendering.
                            // A power equal to MaxValue is skipped, because that position gets its
                            // own "≥" label from the extra ticks.
                            if (plot.MaxValue != null && plot.MaxValue.Value == Math.Pow(plot.Exponent, tickExponent)) continue;
                            if (tickExponent != minExponent) {
                                ticks.Append(",");
                                tickLabels.Append(",$");
                            }
                            ticks.Append(Math.Pow(plot.Exponent, tickExponent).ToString(CultureInfo.InvariantCulture));
                            // Negative exponents are labelled as a power such as 2^{-3}. Others
                            // print the value itself, such as 8.
                            if (tickExponent < 0)
                                tickLabels.Append(plot.Exponent.ToString(CultureInfo.InvariantCulture)).Append("^{").Append(tickExponent.ToString(CultureInfo.InvariantCulture)).Append("}$");
                            else
                                tickLabels.Append(Math.Pow(plot.Exponent, tickExponent).ToString(CultureInfo.InvariantCulture)).Append("$");
                        }
                    }
                    plotTemplate = plotTemplate.Replace("$TICKS", ticks.ToString());
                    plotTemplate = plotTemplate.Replace("$TICKLABELS", tickLabels.ToString());
                    // Every option line in this template starts with '%', so it stays a LaTeX
                    // comment unless extra ticks exist. Removing every '%' then turns on all six
                    // options.
                    var axisMaximumTicks = LatexExtraTicksTemplate;
                    string axisMinimumString = string.Empty;
                    string axisMaximumString = string.Empty;
                    if (plot.MaxValue != null) {
                        axisMinimumString = plot.MaxValue.Value.ToString(CultureInfo.InvariantCulture);
                        // With MaxValue 100 and Padding 0.1, the extra tick is 100 labelled
                        // "≥100". If unparseable cells also exist, nan is 110, so the ticks become
                        // "100, 110" with labels "≥100, TO".
                        axisMaximumString = "${\\geq}\\," + plot.MaxValue.Value.ToString(CultureInfo.InvariantCulture) + "$";
                    }
                    if (hasNaNX || hasNaNY) {
                        if (axisMinimumString.Length != 0) {
                            axisMinimumString += ", ";
                            axisMaximumString += ", ";
                        }
                        axisMinimumString += nan.ToString(CultureInfo.InvariantCulture);
                        axisMaximumString += "TO";
                    }
                    if (axisMinimumString.Length != 0) {
                        axisMaximumTicks = axisMaximumTicks.Replace("%", string.Empty);
                        // $EXTRATICKLABEL must be replaced before $EXTRATICK. The latter is a
                        // prefix of the former, so the other order would overwrite part of the
                        // label placeholder.
                        axisMaximumTicks = axisMaximumTicks.Replace("$EXTRATICKLABEL", axisMaximumString);
                        axisMaximumTicks = axisMaximumTicks.Replace("$EXTRATICK", axisMinimumString);
                    }
                    plotTemplate = plotTemplate.Replace("$EXTRA", axisMaximumTicks);
                    var legend = new StringBuilder();
                    var classes = new StringBuilder();
                    int i0 = 0;
                    // Categories are taken in first-seen order, and that index selects the mark,
                    // size and colour. The style arrays hold five entries each and are reused in turn.
                    foreach (var category in categories.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key)) {
                        if (i0 != 0) { legend.Append(", "); classes.Append(", "); }
                        // pgfplots marks ending in '*' are drawn filled. Mapping "o" to an empty
                        // name turns the fifth style into "*", a filled circle, while the
                        // incorrect entries below use the unfilled names, including "o".
                        var markerType = CategoryMarks[i0 % CategoryMarks.Length] == "o" ? string.Empty : CategoryMarks[i0 % CategoryMarks.Length];
                        // legend collects the scatter/classes definitions, such as
                        // "A={mark=square*,color1,mark size=1.25}", and fills $CLASSES. classes
                        // collects the upper-cased names and fills the \legend list.
                        legend.Append(category).Append("={mark=").Append(markerType).Append("*,").Append(CategoryColours[i0 % CategoryColours.Length]).Append(",mark size=").Append(CategoryMarkSizes[i0 % CategoryMarkSizes.Length]).Append("}");
                        classes.Append(category.ToUpperInvariant());
                        ++i0;
                    }
                    // The incorrect variants reuse each category's colour and size with an outline
                    // mark, and they are not added to the \legend list.
                    if (plot.CorrectnessResultName != null) {
                        i0 = 0;
                        foreach (var category in categories.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key)) {
                            legend.Append(", ").Append(category).Append("-incorrect={mark=").Append(CategoryMarks[i0 % CategoryMarks.Length]).Append(",").Append(CategoryColours[i0 % CategoryColours.Length]).Append(",mark size=").Append(CategoryMarkSizes[i0 % CategoryMarkSizes.Length]).Append("}");
                            ++i0;
                        }
                    }
                    plotTemplate = plotTemplate.Replace("$CLASSES", legend.ToString());
                    plotTemplate = plotTemplate.Replace("$LEGEND", plot.ShowLegend ? "\\legend{" + classes.ToString() + "}" : string.Empty);
                    plots.Add(plotTemplate);
                }

                // Combine all and write.
                string outFile = Path.Combine(configPath, config.OutputFile);
                using (var file = File.Open(outFile, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(file, new UTF8Encoding(false))) {
                    // The header holds the colour definitions and the Implode result of all
                    // \pgfplotstableread tables, so every \data macro is defined before any plot
                    // body uses it.
                    writer.Write(LatexHeaderTemplate.Replace("$TABLES", tables.Implode()));
                    int i = 0;
                    foreach (var plot in plots) {
                        writer.Write(plot);
                        // Each plot is half the line width. A blank line after every second plot
                        // ends the paragraph, so plots are laid out in pairs.
                        if ((i & 1) == 1) writer.WriteLine();
                        ++i;
                    }
                    writer.Write(LatexFooterTemplate);
                }
                // The path is shown in quotes when it contains a space.
                Console.WriteLine("Plot written to " + (outFile.Contains(' ') ? "\"" + outFile + "\"" : outFile) + ".");
            }
        }

        /// <summary>
        /// These style arrays are indexed by category order modulo their length. The colour names
        /// refer to the \definecolor entries in the header.
        /// </summary>
        private static readonly string[] CategoryMarks = new[] { "square", "diamond", "triangle", "pentagon", "o" };
        private static readonly string[] CategoryMarkSizes = new[] { "1.25", "1.75", "1.75", "1.5", "1.33" };
        private static readonly string[] CategoryColours = new[] { "color1", "color3", "color2", "color4", "color5" };

        /// <summary>
        /// Extra ticks on both axes, with major grid lines, for the MaxValue and unparseable-value
        /// positions.
        /// </summary>
        private const string LatexExtraTicksTemplate = @"%extra x ticks = {$EXTRATICK},
    %extra x tick labels = {$EXTRATICKLABEL},
    %extra x tick style = {grid = major},
    %extra y ticks = {$EXTRATICK},
    %extra y tick labels = {$EXTRATICKLABEL},
    %extra y tick style = {grid = major}";

        /// <summary>
        /// Defines the \data macro for one plot from inline semicolon-separated rows, with the
        /// first row as the header.
        /// </summary>
        private const string LatexTableTemplate = @"
\pgfplotstableread[col sep=semicolon]{
$CSVDATA
}\data$PLOTID
";

        private const string LatexHeaderTemplate = @"%
\documentclass{article}
\usepackage[T1]{fontenc}
\usepackage[utf8x]{inputenx}

\usepackage{pgfplots}
\pgfplotsset{compat=1.14}

\newlength{\scatterplotsize}
\setlength{\scatterplotsize}{0.5\linewidth}

\definecolor{color1}{RGB}{55,126,184}
\definecolor{color2}{RGB}{228,26,28}
\definecolor{color3}{RGB}{77,175,74}
\definecolor{color4}{RGB}{152,78,163}
\definecolor{color5}{RGB}{255,127,0}
$TABLES
\begin{document}
";

        /// <summary>
        /// Both axes are logarithmic with equal scaling and share one range and tick set. Besides
        /// the points, the template draws the y = x diagonal and two dotted lines a factor of two
        /// away on either side, running from $MIN to $VMAX.
        /// </summary>
        private const string LatexPlotTemplate = @"%
% $COMMENT
%
\begin{tikzpicture}
  \begin{axis}[
    width=\scatterplotsize,
    height=\scatterplotsize,
    axis equal image,
    xmin={$MIN}, ymin={$MIN}, xmax={$MAX}, ymax={$MAX},
    xmode=log, ymode=log,
    axis x line=bottom,
    axis y line=left,
    xtick={$TICKS},
    xticklabels={$TICKLABELS},
    ytick={$TICKS},
    yticklabels={$TICKLABELS},
    xlabel={\strut{}$XTOOL},
    xlabel style={font=\scriptsize,yshift=5pt},
    ylabel={\strut{}$YTOOL},
    ylabel style={font=\scriptsize,yshift=-12pt},
    yticklabel style={font=\scriptsize},
    xticklabel style={font=\scriptsize},%rotate=290,anchor=west,
    legend pos=north east,
    legend columns=-1,
    legend style={nodes={scale=0.75, transform shape},anchor=north east,inner sep=1.5pt,yshift=16pt,xshift=3.5pt},
    legend cell align={left},
    $EXTRA
  ]
  \addplot[
    scatter,
    only marks,
    scatter/classes={$CLASSES},
    scatter src=explicit symbolic
  ]%
  table[x={x}, y={y}, meta={$META}]{\data$PLOTID};
  $LEGEND
  \addplot[no marks] coordinates {($MIN,$MIN) ($VMAX,$VMAX)};
  \addplot[no marks, densely dotted] coordinates {(0.5*$MIN,$MIN) (0.5*$VMAX,$VMAX)};
  \addplot[no marks, densely dotted] coordinates {($MIN,0.5*$MIN) ($VMAX,0.5*$VMAX)};
  \end{axis}
\end{tikzpicture}
";

        /// <summary>
        /// Closes the document opened by the header template.
        /// </summary>
        private const string LatexFooterTemplate = @"
\end{document}
";
    }
}
