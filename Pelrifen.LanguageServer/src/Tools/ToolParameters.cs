/*
 * Declares the command-line settings of the language server's tools as attribute-annotated
 * properties. ToolParameters holds what every tool reads: input files, input formalism and
 * experiment constants. Each concrete class adds its own output file and overwrite switch and maps
 * them onto the abstract Output and Overwrite members, so code holding only a ToolParameters can
 * find the file to write and whether it may replace an existing one.
 */
using System.ComponentModel;
using Pelrifen.CommandLine;
using Pelrifen.Modularity;

namespace Pelrifen.LanguageServer.Tools;

/// <summary>
/// The settings that every tool takes: its input and the experiments. The engines and conversions
/// run on their own defaults.
/// </summary>
public abstract class ToolParameters : ParameterObject
{
	[Parameter(null, Placeholder = "files"), Category(""), Description("Specifies the input files.")]
	public string[] InputFiles { get; set; }

	[InputToolchain, Parameter("input", Shortcut = "I"), Category("")]
	[Description("The input formalism to use. If omitted, the input formalism is selected based on the input file names.")]
	public Guid InputFormalism { get; set; }

	/// <summary>
	/// AllowMultipleValues lets the option be given several times; each string may itself assign
	/// several constants, as the description's example shows.
	/// </summary>
	[Parameter("experiment", Shortcut = "E", Placeholder = "constants", AllowMultipleValues = true), Category("")]
	[Description("Use the specified values for uninitialized constants, as in -E \"C1=5, C2=6, D=3.0\".")]
	public string[] Experiments { get; set; }

	/// <summary>
	/// The file that the tool writes, and whether an existing one is overwritten.
	/// </summary>
	internal abstract string Output { get; }

	/// <summary>
	/// Every sealed subclass supplies this from its own overwrite flag, so the flag's name and
	/// description can differ per tool while callers read one member.
	/// </summary>
	internal abstract bool Overwrite { get; }
}

/// <summary>
/// The settings of a tool that writes analysis results.
/// </summary>
public abstract class ResultParameters : ToolParameters
{
	[Parameter("output", Shortcut = "O", Placeholder = "file"), Category(""), Description("Specifies the file to write the results to.")]
	public string OutputFile { get; set; }

	[Parameter("output-format", Placeholder = "format"), Category(""), Description("The format of the results file.")]
	public AnalysisDataFormat OutputFormat { get; set; }

	/// <summary>
	/// Output is fixed here for both result-writing tools; Overwrite is left to AnalysisParameters
	/// and SimulationParameters, which differ only in how the flag is described.
	/// </summary>
	internal override string Output => OutputFile;
}

public sealed class AnalysisParameters : ResultParameters
{
	[Parameter("overwrite", Shortcut = "Y"), Category(""), Description("Overwrite existing output files.")]
	public bool OverwriteOutput { get; set; }

	internal override bool Overwrite => OverwriteOutput;
}

public sealed class SimulationParameters : ResultParameters
{
	/// <summary>
	/// Same option name and shortcut as in AnalysisParameters, so the command line is identical;
	/// only the description also mentions trace files.
	/// </summary>
	[Parameter("overwrite", Shortcut = "Y"), Category(""), Description("Overwrite existing output and trace files.")]
	public bool OverwriteTraceFile { get; set; }

	internal override bool Overwrite => OverwriteTraceFile;
}

public sealed class ConversionParameters : ToolParameters
{
	[Parameter("output", Shortcut = "O", Placeholder = "file"), Category(""), Description("Specifies the file to write the converted model to.")]
	public string OutputFile { get; set; }

	/// <summary>
	/// ConversionTool resolves this Guid with Components.GetRequired, so it must name a registered
	/// output toolchain.
	/// </summary>
	[OutputToolchain, Parameter("output-formalism", Shortcut = "F"), Category(""), Description("The output formalism to convert to.")]
	public Guid OutputFormalism { get; set; }

	[Parameter("overwrite", Shortcut = "Y"), Category(""), Description("Overwrite existing output files.")]
	public bool OverwriteOutput { get; set; }

	internal override string Output => OutputFile;

	internal override bool Overwrite => OverwriteOutput;
}

public sealed class DotExportParameters : ToolParameters
{
	[Parameter("output", Shortcut = "O", Placeholder = "file"), Category(""), Description("Specifies the file to write the dot representation to.")]
	public string DotOutputFile { get; set; }

	[Parameter("overwrite", Shortcut = "Y"), Category(""), Description("Overwrite existing output files.")]
	public bool OverwriteOutput { get; set; }

	/// <summary>
	/// Dot export names its file property differently, but it maps onto the same Output member.
	/// </summary>
	internal override string Output => DotOutputFile;

	internal override bool Overwrite => OverwriteOutput;
}
