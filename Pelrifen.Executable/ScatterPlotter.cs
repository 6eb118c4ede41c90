namespace Pelrifen.Executable;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Pelrifen.Serialization;

/// <summary>
/// Class that generates scatter plots from CSV files.
/// </summary>
internal static class ScatterPlotter
{
    /// <summary>
    /// The prefix for colour names in the LaTeX file.
    /// </summary>
    private const string ColorNamePrefix = "color";

    /// <summary>
    /// The LaTeX template that can be used as \extra in an axis.
    /// </summary>
    private const string LatexExtraTicksTemplate = @"%extra x ticks = {$EXTRATICK},
    %extra x tick labels = {$EXTRATICKLABEL},
    %extra x tick style = {grid = major},
    %extra y ticks = {$EXTRATICK},
    %extra y tick labels = {$EXTRATICKLABEL},
    %extra y tick style = {grid = major}";

    /// <summary>
    /// The LaTeX template that can be used to create tables.
    /// </summary>
    private const string LatexTableTemplate = @"
\pgfplotstableread[col sep=semicolon]{
$CSVDATA
}\data$PLOTID
";

    /// <summary>
    /// The LaTeX template to use for the document that contains the plots.
    /// </summary>
    private const string LatexHeaderTemplate = @"%
\documentclass{article}
\usepackage[T1]{fontenc}
\usepackage[utf8x]{inputenx}

\usepackage{pgfplots}
\pgfplotsset{compat=1.14}

\newlength{\scatterplotsize}
\setlength{\scatterplotsize}{$SIZE\linewidth}

$COLORS$TABLES
\begin{document}
";

    /// <summary>
    /// The LaTeX template to use for fragments that contain the plots.
    /// </summary>
    private const string LatexFragmentHeaderTemplate = @"%
\let\scatterplotsize\relax
\newlength{\scatterplotsize}
\setlength{\scatterplotsize}{$SIZE\linewidth}

$COLORS$TABLES
";

    /// <summary>
    /// The LaTeX template for a plot.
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
\end{tikzpicture}%
";

    /// <summary>
    /// The LaTeX template to use as a document suffix.
    /// </summary>
    private const string LatexFooterTemplate = @"
\end{document}
";

    /// <summary>
    /// The possible symbols to use as category census marks.
    /// </summary>
    private static readonly string[] CategoryMarks = ["square", "diamond", "triangle", "pentagon", "o"];

    /// <summary>
    /// The possible relative sizes to use as category census mark sizes.
    /// </summary>
    private static readonly string[] CategoryMarkSizes = ["1.25", "1.75", "1.75", "1.5", "1.33"];

    /// <summary>
    /// Possible colour sets and their values.
    /// </summary>
    private static readonly Dictionary<ColorSet, byte[][]> ColorSetValues = new()
    {
        {
            ColorSet.Default,
            new byte[][]
            {
                [55, 126, 184],
                [228, 26, 28],
                [77, 175, 74],
                [152, 78, 163],
                [255, 127, 0],
            }
        },
        {
            ColorSet.Pastel1,
            new byte[][]
            {
                [251, 180, 174],
                [179, 205, 227],
                [204, 235, 197],
                [222, 203, 228],
                [254, 217, 166],
                [255, 255, 204],
                [229, 216, 189],
                [253, 218, 236],
                [242, 242, 242],
            }
        },
        {
            ColorSet.Pastel2,
            new byte[][]
            {
                [179, 226, 205],
                [253, 205, 172],
                [203, 213, 232],
                [244, 202, 228],
                [230, 245, 201],
                [255, 242, 174],
                [241, 226, 204],
                [204, 204, 204],
            }
        },
        {
            ColorSet.Paired,
            new byte[][]
            {
                [166, 206, 227],
                [31, 120, 180],
                [178, 223, 138],
                [51, 160, 44],
                [251, 154, 153],
                [227, 26, 28],
                [253, 191, 111],
                [255, 127, 0],
                [202, 178, 214],
                [106, 61, 154],
                [255, 255, 153],
                [177, 89, 40],
            }
        },
        {
            ColorSet.Accent,
            new byte[][]
            {
                [127, 201, 127],
                [190, 174, 212],
                [253, 192, 134],
                [255, 255, 153],
                [56, 108, 176],
                [240, 2, 127],
                [191, 91, 23],
                [102, 102, 102],
            }
        },
        {
            ColorSet.Dark2,
            new byte[][]
            {
                [27, 158, 119],
                [217, 95, 2],
                [117, 112, 179],
                [231, 41, 138],
                [102, 166, 30],
                [230, 171, 2],
                [166, 118, 29],
                [102, 102, 102],
            }
        },
        {
            ColorSet.Set1,
            new byte[][]
            {
                [228, 26, 28],
                [55, 126, 184],
                [77, 175, 74],
                [152, 78, 163],
                [255, 127, 0],
                [255, 255, 51],
                [166, 86, 40],
                [247, 129, 191],
                [153, 153, 153],
            }
        },
        {
            ColorSet.Set2,
            new byte[][]
            {
                [102, 194, 165],
                [252, 141, 98],
                [141, 160, 203],
                [231, 138, 195],
                [166, 216, 84],
                [255, 217, 47],
                [229, 196, 148],
                [179, 179, 179],
            }
        },
        {
            ColorSet.Set3,
            new byte[][]
            {
                [141, 211, 199],
                [255, 255, 179],
                [190, 186, 218],
                [251, 128, 114],
                [128, 177, 211],
                [253, 180, 98],
                [179, 222, 105],
                [252, 205, 229],
                [217, 217, 217],
                [188, 128, 189],
                [204, 235, 197],
                [255, 237, 111],
            }
        },
        {
            ColorSet.Tab10,
            new byte[][]
            {
                [31, 119, 180],
                [255, 127, 14],
                [44, 160, 44],
                [214, 39, 40],
                [148, 103, 189],
                [140, 86, 75],
                [227, 119, 194],
                [127, 127, 127],
                [188, 189, 34],
                [23, 190, 207],
            }
        },
        {
            ColorSet.Tab20,
            new byte[][]
            {
                [31, 119, 180],
                [174, 199, 232],
                [255, 127, 14],
                [255, 187, 120],
                [44, 160, 44],
                [152, 223, 138],
                [214, 39, 40],
                [255, 152, 150],
                [148, 103, 189],
                [197, 176, 213],
                [140, 86, 75],
                [196, 156, 148],
                [227, 119, 194],
                [247, 182, 210],
                [127, 127, 127],
                [199, 199, 199],
                [188, 189, 34],
                [219, 219, 141],
                [23, 190, 207],
                [158, 218, 229],
            }
        },
        {
            ColorSet.Tab20b,
            new byte[][]
            {
                [57, 59, 121],
                [82, 84, 163],
                [107, 110, 207],
                [156, 158, 222],
                [99, 121, 57],
                [140, 162, 82],
                [181, 207, 107],
                [206, 219, 156],
                [140, 109, 49],
                [189, 158, 57],
                [231, 186, 82],
                [231, 203, 148],
                [132, 60, 57],
                [173, 73, 74],
                [214, 97, 107],
                [231, 150, 156],
                [123, 65, 115],
                [165, 81, 148],
                [206, 109, 189],
                [222, 158, 214],
            }
        },
        {
            ColorSet.Tab20c,
            new byte[][]
            {
                [49, 130, 189],
                [107, 174, 214],
                [158, 202, 225],
                [198, 219, 239],
                [230, 85, 13],
                [253, 141, 60],
                [253, 174, 107],
                [253, 208, 162],
                [49, 163, 84],
                [116, 196, 118],
                [161, 217, 155],
                [199, 233, 192],
                [117, 107, 177],
                [158, 154, 200],
                [188, 189, 220],
                [218, 218, 235],
                [99, 99, 99],
                [150, 150, 150],
                [189, 189, 189],
                [217, 217, 217]
            }
        },
    };

    /// <summary>
    /// A specific colour set.
    /// </summary>
    public enum ColorSet
    {
        /// <summary>
        /// The moplot default colour set (5 individual colours).
        /// </summary>
        [Description("The moplot default colour set (5 individual colours).")]
        Default,

        /// <summary>
        /// The Matplotlib "Pastel1" colour set (9 individual light colours).
        /// </summary>
        [Description("The Matplotlib \"Pastel1\" colour set (9 individual light colours).")]
        Pastel1,

        /// <summary>
        /// The Matplotlib "Pastel2" colour set (8 individual light colours).
        /// </summary>
        [Description("The Matplotlib \"Pastel2\" colour set (8 individual light colours).")]
        Pastel2,

        /// <summary>
        /// The Matplotlib "Paired" colour set (12 colours in 5 pairs of shades, 
        /// with lighter shades first, plus light yellow and brown).
        /// </summary>
        [Description("The Matplotlib \"Paired\" colour set (12 colours in 5 pairs of shades, " +
            "with lighter shades first, plus light yellow and brown).")]
        Paired,

        /// <summary>
        /// The Matplotlib "Accent" colour set (8 individual colours, from lighter to darker).
        /// </summary>
        [Description("The Matplotlib \"Accent\" colour set (8 individual colours, from lighter to darker).")]
        Accent,

        /// <summary>
        /// The Matplotlib "Dark2" colour set (8 individual darker colours).
        /// </summary>
        [Description("The Matplotlib \"Dark2\" colour set (8 individual darker colours).")]
        Dark2,

        /// <summary>
        /// The Matplotlib "Set1" colour set (9 individual colours).
        /// </summary>
        [Description("The Matplotlib \"Set1\" colour set (9 individual colours).")]
        Set1,

        /// <summary>
        /// The Matplotlib "Set2" colour set (8 individual slightly lighter colours).
        /// </summary>
        [Description("The Matplotlib \"Set2\" colour set (8 individual slightly lighter colours).")]
        Set2,

        /// <summary>
        /// The Matplotlib "Set3" colour set (12 individual slightly lighter colours).
        /// </summary>
        [Description("The Matplotlib \"Set3\" colour set (12 individual slightly lighter colours).")]
        Set3,

        /// <summary>
        /// The Matplotlib "tab10" colour set (10 individual colours).
        /// </summary>
        [Description("The Matplotlib \"tab10\" colour set (10 individual colours).")]
        Tab10,

        /// <summary>
        /// The Matplotlib "tab20" colour set (20 colours in 10 pairs of shades, with darker shades first).
        /// </summary>
        [Description("The Matplotlib \"tab20\" colour set (20 colours in 10 pairs of shades, with darker shades first).")]
        Tab20,

        /// <summary>
        /// The Matplotlib "tab20b" colour set 
        /// (20 colours in 5 groups of 4 shades, with darker shades first).
        /// </summary>
        [Description("The Matplotlib \"tab20b\" colour set " +
            "(20 colours in 5 groups of 4 shades, with darker shades first).")]
        Tab20b,

        /// <summary>
        /// The Matplotlib "tab20c" colour set 
        /// (20 slightly lighter colours in 5 groups of 4 shades, with darker shades first).
        /// </summary>
        [Description("The Matplotlib \"tab20c\" colour set " +
            "(20 slightly lighter colours in 5 groups of 4 shades, with darker shades first).")]
        Tab20c,
    }

    /// <summary>
    /// Runs the scatter plotter.
    /// </summary>
    /// <param name="configFile">The configuration file to use to guide the process.</param>
    /// <param name="useInvariantCultureForCsv">Whether to use the invariant cuture for 
    /// number values in the CSV file, instead of the current culture.</param>
    public static void Run(string configFile, bool useInvariantCultureForCsv)
    {
        using var cts = new CancellationTokenSource();

        // Setting e.Cancel stops the runtime from ending the process on Ctrl+C; the handler only
        // records the request in cts.
        Console.CancelKeyPress += (object? sender, ConsoleCancelEventArgs e) =>
        {
            cts.Cancel();
            e.Cancel = true;
        };

        // CSV paths and the output file are resolved relative to the configuration file's
        // directory.
        var directory = Path.GetDirectoryName(configFile)!;
        var configuration = JsonDeserializer.Deserialize<Configuration>(
            File.ReadAllText(configFile, Encoding.UTF8), null, Path.GetFileName(configFile));
        var sourceMap = new Dictionary<string, CsvFile>();
        var categoryMap = new Dictionary<string, int>();
        var csvCulture = useInvariantCultureForCsv
            ? CultureInfo.InvariantCulture
            : CultureInfo.CurrentCulture;

        // Read all source CSV files.
        foreach (var source in configuration.Sources)
        {
            CsvFile csvFile = new();

            using (FileStream input = File.Open(Path.Combine(directory, source.CsvFile),
                FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new(input))
            {
                // Read and store the CSV header (excluding the first two column names).
                var headerSplit = reader.ReadLine()!.Split(';');
                // The first two columns are category and instance. Dropping them here makes header
                // indices line up with CsvRow.Data, which also skips two fields. A header with
                // fewer than two fields gives a negative array length and throws.
                csvFile.Header = new string[headerSplit.Length - 2];
                Array.Copy(headerSplit, 2, csvFile.Header!, 0, headerSplit.Length - 2);

                // Read and store the CSV rows, and each category.
                while (!reader.EndOfStream)
                {
                    // Blank or whitespace-only lines come back as null and are skipped.
                    var row = CsvRow.Read(reader);

                    if (row != null)
                    {
                        csvFile.Rows!.Add(row);

                        if (!categoryMap.ContainsKey(row.Category))
                        {
                            // Category indices are shared across all sources and follow first
                            // appearance. They choose mark shape and colour.
                            categoryMap.Add(row.Category, categoryMap.Count);
                        }
                    }
                }
            }

            // Store the CSV file and source ID.
            sourceMap.Add(source.Id, csvFile);
        }

        // Make sure there are not more categories than there are mark shapes.
        if (categoryMap.Count > CategoryMarks.Length)
        {
            // Marks are chosen by index modulo the number of shapes, so extra categories repeat
            // shapes.
            Console.WriteLine($"Warning: Found {categoryMap.Count} categories, " +
                $"but only {CategoryMarks.Length} different mark shapes are available. " +
                "Some mark shapes will be used for multiple categories.");
        }

        // Make sure the colour set exists.
        if (!ColorSetValues.ContainsKey(configuration.ColorSet))
        {
            Console.WriteLine($"Error: Unknown colour set, using default colours.");
            // Enum.Parse also accepts numeric strings, so a value outside the defined names can
            // reach this point.
            configuration.ColorSet = ColorSet.Default;
        }

        // Make sure there are not more categories than there are colours.
        var colours = ColorSetValues[configuration.ColorSet];

        if (categoryMap.Count > colours.Length)
        {
            Console.WriteLine($"Warning: Found {categoryMap.Count} categories, " +
                $"but the selected colour set contains only {colours.Length} colours. " +
                "Some colours will be used for multiple categories.");
        }

        // Create the plots.
        var tables = new List<string>(configuration.Plots.Length);
        var plots = new List<string>(configuration.Plots.Length);
        var plotColours = new HashSet<string>();

        foreach (var plot in configuration.Plots)
        {
            // Use the intutitive LaTeX names for each plot.
            var plotId = new StringBuilder(
                plot.ResultName + plot.XAxis.ToolName + plot.YAxis.ToolName)
                .Replace(".", string.Empty)
                .Replace("-", string.Empty)
                .Replace("_", string.Empty)
                .Replace("0", string.Empty)
                .Replace("1", string.Empty)
                .Replace("2", string.Empty)
                .Replace("3", string.Empty)
                .Replace("4", string.Empty)
                .Replace("5", string.Empty)
                .Replace("6", string.Empty)
                .Replace("7", string.Empty)
                .Replace("8", string.Empty)
                .Replace("9", string.Empty)
                .ToString();

            // Stripping can make two plots produce the same ID, for example tools "t1" and "t2"
            // both become "t". An "x" is appended until the ID is new, so each plot gets its own
            // \data table.
            while (!plotColours.Add(plotId))
            {
                plotId += "x";
            }

            // Plot.Source defaults to the empty string, which matches the single source created
            // from a top-level "csv" key. An unknown source ID throws KeyNotFoundException.
            var csvFile = sourceMap![plot.Source];
            var xStatusColIndex = -1;
            var xTimeColIndex = -1;
            var xResultColIndex = -1;
            var xCorrColIndex = -1;
            var yStatusColIndex = -1;
            var yTimeColIndex = -1;
            var yResultColIndex = -1;
            var yCorrColIndex = -1;

            // Retrieve the CSV column index numbers.
            for (var index = 0; index < csvFile.Header!.Length; index++)
            {
                // Columns are named "<tool>/status", "<tool>/time", "<tool>/<result>/value" and
                // "<tool>/<correctness>/correctness". If a name appears twice, the later column
                // wins. Both status columns must exist, because an index left at -1 throws when
                // rows are read.
                if (csvFile.Header[index] == plot.XAxis.ToolName + "/status")
                {
                    xStatusColIndex = index;
                }

                if (csvFile.Header[index] == plot.XAxis.ToolName + "/time")
                {
                    xTimeColIndex = index;
                }

                if (csvFile.Header[index] == plot.XAxis.ToolName + "/" + plot.ResultName + "/value")
                {
                    xResultColIndex = index;
                }

                if (plot.CorrectnessResultName != null &&
                    csvFile.Header[index] == plot.XAxis.ToolName + "/" +
                    plot.CorrectnessResultName + "/correctness")
                {
                    xCorrColIndex = index;
                }

                if (csvFile.Header[index] == plot.YAxis.ToolName + "/status")
                {
                    yStatusColIndex = index;
                }

                if (csvFile.Header[index] == plot.YAxis.ToolName + "/time")
                {
                    yTimeColIndex = index;
                }

                if (csvFile.Header[index] == plot.YAxis.ToolName + "/" + plot.ResultName + "/value")
                {
                    yResultColIndex = index;
                }

                if (plot.CorrectnessResultName != null &&
                    csvFile.Header[index] == plot.YAxis.ToolName + "/" +
                    plot.CorrectnessResultName + "/correctness")
                {
                    yCorrColIndex = index;
                }
            }

            // If no results were found, but the --result option is 'time', then use the 'time' column.
            if (xResultColIndex == -1 && plot.ResultName == "time")
            {
                // For the result name "time" with no value column, the tool's time column is
                // plotted instead.
                xResultColIndex = xTimeColIndex;
            }

            if (yResultColIndex == -1 && plot.ResultName == "time")
            {
                yResultColIndex = yTimeColIndex;
            }

            // Find the smallest and largest value.
            FindStats(xResultColIndex, xStatusColIndex, csvFile, csvCulture,
                out double xMin, out double xMax, out bool xHasTimeout,
                out bool xHasError, out bool xHasOtherNaN);
            FindStats(yResultColIndex, yStatusColIndex, csvFile, csvCulture,
                out double yMin, out double yMax, out bool yHasTimeout,
                out bool yHasError, out bool yHasOtherNaN);

            // Compute the smallest and largest axis value on the plot.
            double valueMax = Math.Max(xMax, yMax);
            // Padding defaults to 0, which leaves the range exactly at the smallest and largest
            // positive value. An explicit MinValue is used unpadded, while an explicit MaxValue is
            // still padded.
            double min = plot.MinValue ?? Math.Min(xMin, yMin) * (1 - plot.Padding);
            double max = (plot.MaxValue ?? Math.Max(xMax, yMax)) * (1 + plot.Padding);
            // Both exponents come from the padded data range before the TO/ERR/n/a bands are
            // added. This keeps the regular ticks inside the data area. For example, with base 2,
            // min 0.27 gives floor(-1.89) = -2, and max 110 gives floor(6.78) = 6.
            int exponentMin = (int)Math.Floor(Math.Log(min, plot.Exponent));
            int exponentMax = (int)Math.Floor(Math.Log(max, plot.Exponent));

            // Without an explicit minimum, the lower corner is snapped down to a power of the
            // base, so the first tick sits exactly on it. For example, 0.27 becomes 2^-2 = 0.25.
            if (!plot.MinValue.HasValue)
            {
                min = Math.Pow(plot.Exponent, exponentMin);
            }

            // Add a timeout and error result if there are timeouts or errors.
            double tovalue = double.NaN;

            // Each special outcome gets its own position above the data: the current max, after
            // which max grows by the padding factor. For example, with max 110, padding 0.1, and
            // both timeouts and errors, TO sits at 110 and ERR at 121, and the axis ends at 133.1.
            // With padding 0 these positions coincide.
            if (xHasTimeout || yHasTimeout)
            {
                tovalue = max;
                max *= 1 + plot.Padding;
            }

            double errvalue = double.NaN;

            if (xHasError || yHasError)
            {
                errvalue = max;
                max *= 1 + plot.Padding;
            }

            double oErrValue = double.NaN;

            if (xHasOtherNaN || yHasOtherNaN)
            {
                oErrValue = max;
                max *= 1 + plot.Padding;
            }

            // Create the LaTeX table data.
            StringBuilder tableStr = new();

            tableStr.Append("category");
            tableStr.Append(';');

            // The extra meta column exists only with a correctness result, matching the $META
            // choice in the plot template.
            if (plot.CorrectnessResultName != null)
            {
                tableStr.Append("category-correctness");
                tableStr.Append(';');
            }

            tableStr.Append("instance");
            tableStr.Append(';');
            tableStr.Append('x');
            tableStr.Append(';');
            tableStr.Append('y');
            tableStr.Append(';');
            tableStr.AppendLine();

            foreach (var row in csvFile.Rows)
            {
                tableStr.Append(row.Category);
                tableStr.Append(';');

                if (plot.CorrectnessResultName != null)
                {
                    tableStr.Append(row.Category);

                    // A point counts as incorrect if either tool's answer is "incorrect". The
                    // "-incorrect" suffix selects the matching class appended after the normal
                    // ones.
                    if (row.Data[xCorrColIndex] == "incorrect" || row.Data[yCorrColIndex] == "incorrect")
                    {
                        tableStr.Append("-incorrect");
                    }

                    tableStr.Append(';');
                }

                tableStr.Append(row.Instance);
                tableStr.Append(';');

                // The status is checked before the value, so TIMEOUT and ERROR rows go to their
                // band whatever the value column holds. These tests mirror FindStats exactly, so
                // the NaN placeholders are only reached in rows that set the matching flag.
                if (row.Data[xStatusColIndex] == "TIMEOUT")
                {
                    tableStr.Append(tovalue.ToString(CultureInfo.InvariantCulture));
                }
                else if (row.Data[xStatusColIndex] == "ERROR")
                {
                    tableStr.Append(errvalue.ToString(CultureInfo.InvariantCulture));
                }
                else if (double.TryParse(row.Data[xResultColIndex], NumberStyles.Any, csvCulture, out double xValue))
                {
                    // The value is clamped to [min, MaxValue]. Zero, negative and tiny values land
                    // on the lower corner, which the first tick labels "≤", and values above
                    // MaxValue land on the "≥" extra tick. Invariant culture is used because
                    // pgfplots reads '.' as the decimal point.
                    tableStr.Append(Math.Min(plot.MaxValue ?? double.PositiveInfinity,
                        Math.Max(min, xValue)).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    tableStr.Append(oErrValue.ToString(CultureInfo.InvariantCulture));
                }

                tableStr.Append(';');

                if (row.Data[yStatusColIndex] == "TIMEOUT")
                {
                    tableStr.Append(tovalue.ToString(CultureInfo.InvariantCulture));
                }
                else if (row.Data[yStatusColIndex] == "ERROR")
                {
                    tableStr.Append(errvalue.ToString(CultureInfo.InvariantCulture));
                }
                else if (double.TryParse(row.Data[yResultColIndex], NumberStyles.Any, csvCulture, out double yValue))
                {
                    tableStr.Append(Math.Min(plot.MaxValue ?? double.PositiveInfinity,
                        Math.Max(min, yValue)).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    tableStr.Append(oErrValue.ToString(CultureInfo.InvariantCulture));
                }

                tableStr.Append(';');
                tableStr.AppendLine();
            }

            // Add the data table to the table list.
            var table = LatexTableTemplate;

            // The plot ID is inserted before the data, so text in the data is never scanned for
            // the $PLOTID placeholder.
            table = table.Replace("$PLOTID", plotId);
            table = table.Replace("$CSVDATA", tableStr.ToString());
            tables.Add(table);

            // Create the \extra string.
            var extra = LatexExtraTicksTemplate;
            var extraTicks = string.Empty;
            var extraTickLabels = string.Empty;

            if (plot.MaxValue != null)
            {
                extraTicks = plot.MaxValue!.Value.ToString(CultureInfo.InvariantCulture);
                // MaxValue gets its own tick labelled "≥ MaxValue", because larger values are
                // clamped onto it.
                extraTickLabels = "$\\mathstrut{\\geq}\\," + plot.MaxValue!.Value.ToString(CultureInfo.InvariantCulture) + "$";
            }

            if (xHasTimeout || yHasTimeout)
            {
                if (extraTicks.Length != 0)
                {
                    extraTicks += ", ";
                    extraTickLabels += ", ";
                }

                extraTicks += tovalue.ToString(CultureInfo.InvariantCulture);
                extraTickLabels += "$\\mathstrut$TO";
            }

            if (xHasError || yHasError)
            {
                if (extraTicks.Length != 0)
                {
                    extraTicks += ", ";
                    extraTickLabels += ", ";
                }

                extraTicks += errvalue.ToString(CultureInfo.InvariantCulture);
                extraTickLabels += "$\\mathstrut$ERR";
            }

            if (xHasOtherNaN || yHasOtherNaN)
            {
                if (extraTicks.Length != 0)
                {
                    extraTicks += ", ";
                    extraTickLabels += ", ";
                }

                extraTicks += oErrValue.ToString(CultureInfo.InvariantCulture);
                extraTickLabels += "$\\mathstrut$n/a";
            }

            if (extraTicks.Length != 0)
            {
                // Removing every "%" uncomments the template lines. When there are no extra ticks,
                // the lines stay as LaTeX comments, so $EXTRA adds nothing to the axis options.
                extra = extra.Replace("%", string.Empty);
                extra = extra.Replace("$EXTRATICKLABEL", extraTickLabels);
                // $EXTRATICKLABEL must be replaced before $EXTRATICK, because the shorter
                // placeholder is a prefix of the longer one. In the other order the label
                // placeholder would become the tick list followed by "LABEL".
                extra = extra.Replace("$EXTRATICK", extraTicks);
            }

            // Add the plot to the list.
            var plotStr = LatexPlotTemplate;

            plotStr = plotStr.Replace("$PLOTID", plotId);
            plotStr = plotStr.Replace("$COMMENT", plot.XAxis.ToolName + " vs. " +
                plot.YAxis.ToolName + " (" + plot.ResultName + ")");
            plotStr = plotStr.Replace("$META", plot.CorrectnessResultName == null ? "category" : "category-correctness");
            plotStr = plotStr.Replace("$MIN", min.ToString(CultureInfo.InvariantCulture));
            plotStr = plotStr.Replace("$MAX", max.ToString(CultureInfo.InvariantCulture));
            // The solid diagonal and the dotted factor-of-two lines end at the largest real value,
            // not at the padded max. This keeps them out of the TO/ERR/n/a bands.
            plotStr = plotStr.Replace("$VMAX", (plot.MaxValue ?? valueMax).ToString(CultureInfo.InvariantCulture));
            plotStr = plotStr.Replace("$XTOOL", plot.XAxis.Legend);
            plotStr = plotStr.Replace("$YTOOL", plot.YAxis.Legend);

            var tickList = new StringBuilder();
            // The first label is prefixed with "≤" because values below the lower corner are
            // clamped onto it. Every later label opens its own math mode, and each one closes with
            // "$".
            var tickLabelList = new StringBuilder("${\\leq}\\,");

            if (plot.MinValue != null)
            {
                // With an explicit minimum, ticks run min, min·base, … while below both MaxValue
                // and the largest data value. For example, min 0.1 with base 10 and data max 500
                // gives 0.1, 1, 10, 100.
                for (double value = plot.MinValue.Value; value <
                    Math.Min(plot.MaxValue ?? double.PositiveInfinity, Math.Max(xMax, yMax)); value *= plot.Exponent)
                {
                    // On the first pass value equals MinValue exactly, so this test detects the
                    // first tick and only later ticks get a separator.
                    if (value != plot.MinValue.Value)
                    {
                        tickList.Append(',');
                        tickLabelList.Append(",$\\mathstrut ");
                    }

                    tickList.Append(value.ToString(CultureInfo.InvariantCulture));

                    if (plot.UseScientificNotation)
                    {
                        tickLabelList.Append(plot.Exponent.ToString(CultureInfo.InvariantCulture))
                            .Append("^{")
                            .Append(Math.Round(Math.Log(value, plot.Exponent), 5).ToString(CultureInfo.InvariantCulture))
                            .Append("}$");
                    }
                    else
                    {
                        tickLabelList.Append(value.ToString(CultureInfo.InvariantCulture))
                            .Append('$');
                    }
                }
            }
            else
            {
                // The step is a quarter of the exponent count, with integer division and at least
                // 1, so about four or five ticks appear. For example, exponents -2..6 are 9
                // values, which gives step 2 and ticks at -2, 0, 2, 4, 6.
                for (var index = exponentMin; index <= exponentMax;
                    index += Math.Max(1, (exponentMax - exponentMin + 1) / 4))
                {
                    // A power equal to MaxValue is skipped because the extra ticks already label
                    // it with "≥".
                    if (plot.MaxValue.HasValue && plot.MaxValue.Value == Math.Pow(plot.Exponent, index))
                    {
                        continue;
                    }

                    if (index != exponentMin)
                    {
                        tickList.Append(',');
                        tickLabelList.Append(",$\\mathstrut ");
                    }

                    tickList.Append(Math.Pow(plot.Exponent, index).ToString(CultureInfo.InvariantCulture));

                    // Negative exponents are always written as powers, because fractions such as
                    // 0.0625 would make long labels.
                    if (index < 0 || plot.UseScientificNotation)
                    {
                        tickLabelList.Append(plot.Exponent.ToString(CultureInfo.InvariantCulture))
                            .Append("^{")
                            .Append(index.ToString(CultureInfo.InvariantCulture))
                            .Append("}$");
                    }
                    else
                    {
                        tickLabelList.Append(Math.Pow(plot.Exponent, index).ToString(CultureInfo.InvariantCulture))
                            .Append('$');
                    }
                }
            }

            plotStr = plotStr.Replace("$TICKS", tickList.ToString());
            plotStr = plotStr.Replace("$TICKLABELS", tickLabelList.ToString());

            plotStr = plotStr.Replace("$EXTRA", extra);

            StringBuilder classes = new();
            StringBuilder legend = new();
            var catIndex = 0;

            // Categories are ordered by first appearance across all sources. Every plot in the
            // document therefore gives a category the same mark and colour.
            foreach (var category in categoryMap.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key))
            {
                if (catIndex != 0)
                {
                    classes.Append(", ");
                    legend.Append(", ");
                }

                // In pgfplots "*" alone is the filled circle, so "o" maps to an empty prefix here
                // and normal classes get the filled form "<mark>*". The incorrect classes below
                // use the bare name, which draws the outline only.
                string marks = (CategoryMarks[catIndex % CategoryMarks.Length] == "o")
                    ? string.Empty
                    : CategoryMarks[catIndex % CategoryMarks.Length];
                // Colour names are 1-based ("color1", …) to match the \definecolor loop when the
                // document is written. Categories beyond the set's size wrap around.
                string colourName = ColorNamePrefix + ((catIndex % colours.Length) + 1).ToString(CultureInfo.InvariantCulture);

                classes.Append(category).Append("={mark=").Append(marks).Append("*,")
                    .Append(colourName).Append(",mark size=").Append(CategoryMarkSizes[catIndex % CategoryMarkSizes.Length]).Append('}');
                // The legend has one entry per category, in the same order as the classes. The
                // incorrect classes, appended afterwards, get no entry.
                legend.Append(category.ToUpperInvariant());

                catIndex++;
            }

            if (plot.CorrectnessResultName != null)
            {
                // The index restarts so each incorrect class shares the shape, size and colour of
                // its category and differs only by being unfilled.
                catIndex = 0;

                foreach (var category in categoryMap.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key))
                {
                    string colourName = ColorNamePrefix + ((catIndex % colours.Length) + 1).ToString(CultureInfo.InvariantCulture);

                    classes.Append(", ").Append(category).Append("-incorrect={mark=").Append(CategoryMarks[catIndex % CategoryMarks.Length]).Append(',')
                        .Append(colourName).Append(",mark size=").Append(CategoryMarkSizes[catIndex % CategoryMarkSizes.Length]).Append('}');

                    catIndex++;
                }
            }

            plotStr = plotStr.Replace("$CLASSES", classes.ToString());
            plotStr = plotStr.Replace("$LEGEND", plot.ShowLegend ? "\\legend{" + legend.ToString() + "}" : string.Empty);

            if (plot.AllowLineBreak)
            {
                // The plot template ends with "%", so consecutive plots join with no space. The
                // added newline acts as a space in LaTeX and lets the next plot start a new line.
                plotStr += Environment.NewLine;
            }

            plots.Add(plotStr);
        }

        // Create the LaTeX document.
        var outputFile = Path.Combine(directory, configuration.OutputFile);

        using (FileStream output = File.Open(outputFile, FileMode.Create, FileAccess.Write, FileShare.Read))
        using (StreamWriter writer = new(output, new UTF8Encoding(false)))
        {
            // The fragment header sets \scatterplotsize to \relax before \newlength. \newlength
            // accepts a name that is \relax, so the fragment can be input more than once without a
            // "command already defined" error.
            var docStr = configuration.CreateFragment ? LatexFragmentHeaderTemplate : LatexHeaderTemplate;
            var colorStr = new StringBuilder();

            for (var colour = 0; colour < colours.Length; colour++)
            {
                colorStr.AppendLine($@"\definecolor{{{ColorNamePrefix}{colour + 1}}}{{RGB}}{{{colours[colour][0]},{colours[colour][1]},{colours[colour][2]}}}");
            }

            docStr = docStr.Replace("$COLORS", colorStr.ToString());
            // The tables go into the header, so every \data macro is defined before the plots that
            // read it.
            writer.Write(docStr.Replace("$SIZE", configuration.Size.ToString(CultureInfo.InvariantCulture)).Replace("$TABLES", EnumerableExtensions.Implode(tables)));

            var plotIndex = 0;

            foreach (var plot in plots)
            {
                writer.Write(plot);
                plotIndex++;
            }

            if (!configuration.CreateFragment)
            {
                writer.Write(LatexFooterTemplate);
            }
        }

        // Paths containing spaces are quoted so the message can be copied as one argument.
        Console.WriteLine("Plot written to " + (outputFile.Contains(' ') ? '\"' + outputFile + '\"' : outputFile) + '.');
    }

    /// <summary>
    /// Finds the minimum and maximum values that occur in the scatter plot.
    /// </summary>
    /// <param name="resultColIndex">The column of the chosen result.</param>
    /// <param name="statusColIndex">The column of the result status.</param>
    /// <param name="csvFile">The current CSV file.</param>
    /// <param name="csvCulture">The CSV culture.</param>
    /// <param name="min">Ouput: the minimal value.</param>
    /// <param name="max">Output: the maximal value.</param>
    /// <param name="hasTimeout">Whether there is a timeout.</param>
    /// <param name="hasError">Whether there is an error.</param>
    /// <param name="hasOtherNaN">Whether there is a NaN value other than an error.</param>
    private static void FindStats(
        int resultColIndex, 
        int statusColIndex, 
        CsvFile csvFile, 
        CultureInfo csvCulture, 
        out double min, 
        out double max, 
        out bool hasTimeout,
        out bool hasError, 
        out bool hasOtherNaN)
    {
        min = Double.PositiveInfinity;
        // Starting min at +∞ and max at 0 lets the first positive value set both.
        max = 0;
        hasTimeout = false;
        hasError = false;
        hasOtherNaN = false;

        foreach (var row in csvFile!.Rows!)
        {
            if (row.Data[statusColIndex] == "TIMEOUT")
            {
                hasTimeout = true;
            }
            else if (row.Data[statusColIndex] == "ERROR")
            {
                hasError = true;
            }
            else if (double.TryParse(row.Data[resultColIndex], NumberStyles.Any, csvCulture, out double value))
            {
                // Only positive values count, because both axes are logarithmic. If no row has a
                // positive value, min stays +∞ and max stays 0.
                if (value > 0)
                {
                    if (value < min)
                    {
                        min = value;
                    }

                    if (value > max)
                    {
                        max = value;
                    }
                }
            }
            else
            {
                // A value that fails to parse and has neither status is plotted on the n/a band.
                hasOtherNaN = true;
            }
        }
    }

    /// <summary>
    /// Describes a scatter plotter configuration.
    /// </summary>
    private sealed class Configuration : ISerializable
    {
        /// <summary>
        /// Gets the sources of the CSV file.
        /// </summary>
        public Source[] Sources
        {
            get;
        }

        /// <summary>
        /// Gets the output file without the extension.
        /// </summary>
        public string OutputFile
        {
            get;
        }

        /// <summary>
        /// Gets whether the output is a LaTeX fragment, instead of a complete document.
        /// </summary>
        public bool CreateFragment
        {
            get;
        }

        /// <summary>
        /// Gets the size of the plots relative to \linewidth.
        /// </summary>
        public decimal Size
        {
            get;
        }

        /// <summary>
        /// Gets the plots to generate.
        /// </summary>
        public Plot[] Plots
        {
            get;
        }

        /// <summary>
        /// Gets the colour set to use.
        /// </summary>
        public ColorSet ColorSet { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Configuration"/> class.
        /// </summary>
        /// <param name="deserializer">The deserializer.</param>
        /// <param name="location">The serializer location.</param>
        public Configuration(IDeserializer deserializer, Location location)
        {
            if (deserializer.HasValue("sources"))
            {
                this.Sources = deserializer.GetValue<Source[]>("sources");
            }
            else
            {
                // A configuration with a single top-level "csv" key becomes one source with an
                // empty ID, which plots reach through the default empty Source.
                this.Sources = [new Source(deserializer.GetString("csv").Replace('/', Path.DirectorySeparatorChar), string.Empty)];
            }

            // '/' in configured paths is mapped to the platform separator, so the same
            // configuration works on every platform.
            this.OutputFile = deserializer.GetString("output").Replace('/', Path.DirectorySeparatorChar);

            if (deserializer.HasValue("fragment"))
            {
                this.CreateFragment = deserializer.GetBoolean("fragment");
            }

            // By default a plot is half of \linewidth wide and high.
            this.Size = deserializer.HasValue("size") ? deserializer.GetDecimal("size") : 0.5M;
            this.Plots = deserializer.GetValue<Plot[]>("plots");
            // Colour set names are matched case-insensitively. An unknown name makes Enum.Parse
            // throw.
            this.ColorSet = deserializer.HasValue("colors") ? Enum.Parse<ColorSet>(deserializer.GetString("colors"), true) : ColorSet.Default;
        }

        /// <inheritdoc/>
        public void GetObjectData(ISerializer serializer)
        {
            // These types are only deserialized; writing them back is not supported.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        Type? ISerializable.SerializationType => null;

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <param name="handler">A handler.</param>
        /// <returns></returns>
        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Describes a CSV file.
    /// </summary>
    private sealed class CsvFile
    {
        /// <summary>
        /// The CSV header.
        /// </summary>
        public string[]? Header;

        /// <summary>
        /// The CSV rows.
        /// </summary>
        public List<CsvRow>? Rows = [];
    }

    /// <summary>
    /// A CSV row.
    /// </summary>
    private sealed class CsvRow
    {
        /// <summary>
        /// The row data.
        /// </summary>
        private readonly string[] data;

        /// <summary>
        /// Initializes a new instance of the <see cref="CsvRow"/> class.
        /// </summary>
        /// <param name="data">The row coordinates.</param>
        public CsvRow(string[] data)
        {
            // The array is stored without copying, so the setters below and writes through Data
            // change the caller's array.
            this.data = data;
        }

        /// <summary>
        /// Reads a row from a reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>A row.</returns>
        public static CsvRow? Read(TextReader reader)
        {
            var line = reader.ReadLine()!;

            // Fields are split on every ';' with no quoting, so a field cannot contain a
            // semicolon.
            return string.IsNullOrWhiteSpace(line) ? null : new CsvRow(line.Split(';'));
        }

        /// <summary>
        /// Writes a row to a writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void Write(TextWriter writer)
        {
            foreach (var datum in this.data)
            {
                writer.Write(datum);
                writer.Write(';');
            }

            writer.WriteLine();
        }

        /// <summary>
        /// Gets or sets the category.
        /// </summary>
        public string Category
        {
            get
            {
                // Field 0 is the category and field 1 the instance. Data exposes the remaining
                // fields starting at index 2.
                return this.data[0];
            }

            set
            {
                this.data[0] = value;
            }
        }

        /// <summary>
        /// Gets or sets the instance.
        /// </summary>
        public string Instance
        {
            get
            {
                return this.data[1];
            }

            set
            {
                this.data[1] = value;
            }
        }

        /// <summary>
        /// Gets the data values.
        /// </summary>
        public Span<string> Data => new(this.data, 2, this.data.Length - 2);
    }

    /// <summary>
    /// Describes a source.
    /// </summary>
    private sealed class Source : ISerializable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Source"/> class.
        /// </summary>
        /// <param name="csvFile">The CSV file.</param>
        /// <param name="id">The source ID.</param>
        public Source(string csvFile, string id)
        {
            this.CsvFile = csvFile;
            this.Id = id;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Source"/> class.
        /// </summary>
        /// <param name="deserializer">The deserializer.</param>
        /// <param name="location">The serializer location.</param>
        public Source(IDeserializer deserializer, Location location)
        {
            this.CsvFile = deserializer.GetString("csv").Replace('/', Path.DirectorySeparatorChar);
            this.Id = deserializer.GetString("id");
        }

        /// <inheritdoc/>
        public void GetObjectData(ISerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the CSV file.
        /// </summary>
        public string CsvFile
        {
            get;
        }

        /// <summary>
        /// Gets the ID.
        /// </summary>
        public string Id
        {
            get;
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        Type? ISerializable.SerializationType => null;

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <param name="handler">A handler.</param>
        /// <returns></returns>
        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Describes a plot.
    /// </summary>
    private sealed class Plot : ISerializable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Plot"/> class.
        /// </summary>
        /// <param name="deserializer">The deserializer to use.</param>
        /// <param name="location">The serializer location.</param>
        public Plot(IDeserializer deserializer, Location location)
        {
            this.ResultName = deserializer.GetString("result");

            if (deserializer.HasValue("correctness"))
            {
                this.CorrectnessResultName = deserializer.GetString("correctness");
            }

            // Exponent is the base of both log axes and the tick spacing. It defaults to 2 and
            // must be greater than 1, since ticks are found by repeated multiplication and by
            // logarithms to this base.
            this.Exponent = deserializer.HasValue("exponent") ? deserializer.GetInt32("exponent") : 2;
            this.UseScientificNotation = deserializer.HasValue("scientific") && deserializer.GetBoolean("scientific");

            if (deserializer.HasValue("pad"))
            {
                this.Padding = deserializer.GetDouble("pad");
            }

            if (deserializer.HasValue("min"))
            {
                this.MinValue = deserializer.GetDouble("min");
            }

            if (deserializer.HasValue("max"))
            {
                this.MaxValue = deserializer.GetDouble("max");
            }

            this.XAxis = deserializer.GetValue<Axis>("x");
            this.YAxis = deserializer.GetValue<Axis>("y");
            // Legend and line break are on unless explicitly set to false.
            this.ShowLegend = !deserializer.HasValue("legend") || deserializer.GetBoolean("legend");
            this.AllowLineBreak = !deserializer.HasValue("line-break") || deserializer.GetBoolean("line-break");
            this.Source = deserializer.HasValue("source") ? deserializer.GetString("source") : string.Empty;
        }

        /// <inheritdoc/>
        public void GetObjectData(ISerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the name of the result.
        /// </summary>
        public string ResultName
        {
            get;
        }

        /// <summary>
        /// Gets the name of the correctness result.
        /// </summary>
        public string? CorrectnessResultName
        {
            get;
        }

        /// <summary>
        /// Gets the log exponent to use.
        /// </summary>
        public int Exponent
        {
            get;
        }

        /// <summary>
        /// Gets whether to use scientific notation in the axis labels.
        /// </summary>
        public bool UseScientificNotation
        {
            get;
        }

        /// <summary>
        /// Gets the padding to leave at the top and the bottom of the plot.
        /// </summary>
        public double Padding
        {
            get;
        }

        /// <summary>
        /// Gets the minimum value to use on both axes.
        /// </summary>
        public double? MinValue
        {
            get;
        }

        /// <summary>
        /// Gets the maximum value to use on both axes.
        /// </summary>
        public double? MaxValue
        {
            get;
        }

        /// <summary>
        /// Gets the x-axis configuration.
        /// </summary>
        public Axis XAxis
        {
            get;
        }

        /// <summary>
        /// Gets the y-axis configuration.
        /// </summary>
        public Axis YAxis
        {
            get;
        }

        /// <summary>
        /// Gets whether the legend should be shown.
        /// </summary>
        public bool ShowLegend
        {
            get;
        }

        /// <summary>
        /// Gets whether the plot can be broken over two lines.
        /// </summary>
        public bool AllowLineBreak
        {
            get;
        }

        /// <summary>
        /// Gets the source of the plot.
        /// </summary>
        public string Source
        {
            get;
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        Type? ISerializable.SerializationType => null;

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <param name="handler">A handler.</param>
        /// <returns></returns>
        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Describes an axis configuration.
    /// </summary>
    private sealed class Axis : ISerializable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Axis"/> class.
        /// </summary>
        /// <param name="deserializer">The deserializer to use.</param>
        /// <param name="location">The serializer location.</param>
        public Axis(IDeserializer deserializer, Location location)
        {
            this.ToolName = deserializer.GetString("tool");
            // Without a "legend" key, the axis label is the tool name.
            this.Legend = deserializer.HasValue("legend") ? deserializer.GetString("legend") : this.ToolName;
        }

        /// <inheritdoc/>
        public void GetObjectData(ISerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the name of the tool.
        /// </summary>
        public string ToolName
        {
            get;
        }

        /// <summary>
        /// Gets the legend label to use for this tool in the final LaTeX output.
        /// </summary>
        public string Legend
        {
            get;
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        Type? ISerializable.SerializationType => null;

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <param name="handler">A handler.</param>
        /// <returns></returns>
        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }
    }
}
