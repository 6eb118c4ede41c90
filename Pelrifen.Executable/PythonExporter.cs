/*
 * Declares a tool that, per its description, generates Python classes for exploring the state
 * space of a network of stochastic hybrid automata. It names its parameter type and the single
 * plugin it needs. The nested parameter class carries the command-line options as attributed
 * properties over plain backing fields, and IsValid checks them. That check covers input files,
 * output file and input formalism, and reports each problem through the supplied error handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Pelrifen.Automaton;
using Pelrifen.CommandLine;
using Pelrifen.Modularity;
using Pelrifen.QComp;

namespace Pelrifen.Executable {
	sealed partial class PythonExporter : Tool {
		
		/// <summary>
		/// Gives the nested options class, whose properties carry the command-line parameter
		/// attributes for this tool.
		/// </summary>
		public override Type ParameterType { 
			get { return typeof(PythonExporterParams); }
		}
		
		/// <summary>
		/// Yields exactly one plugin file name.
		/// </summary>
		public override IEnumerable<string> RequiredPlugins {
			get { 
				yield return "Pelrifen.Python.dll";
			}
		}
		
		
		[System.ComponentModel.DefaultProperty("InputFile" )]
		[System.ComponentModel.Description("Generates Python classes to explore the state space of a network of stochastic hybrid automata." )]
		class PythonExporterParams : ParameterObject {
			
			string[] inputFiles;
			
			/// <summary>
			/// Unlike every other parameter here, this one passes no option name, only a
			/// placeholder.
			/// </summary>
			[Pelrifen.CommandLine.Parameter(null, Placeholder = "files" )]
			[System.ComponentModel.Category("" )]
			[System.ComponentModel.Description("Specifies the input files." )]
			[System.ComponentModel.Browsable(true )]
			public string[] InputFiles { 
				get { return inputFiles; }
				set { inputFiles = value; }
			}
			
			/// <summary>
			/// Guid.Empty stands for no formalism given; IsValid compares against it for benchmark
			/// input.
			/// </summary>
			Guid inputFormalism;
			
			[Pelrifen.CommandLine.InputToolchainAttribute]
			[System.ComponentModel.Category("" )]
			[System.ComponentModel.Description("The input formalism to use. If omitted, the input formalism is selected based on the input file names." )]
			[Pelrifen.CommandLine.Parameter("input", Shortcut = "I" )]
			[System.ComponentModel.Browsable(true )]
			public Guid InputFormalism { 
				get { return inputFormalism; }
				set { inputFormalism = value; }
			}
			
			bool overwriteOutput;
			
			string outputFile;
			
			[System.ComponentModel.Category("" )]
			[System.ComponentModel.Browsable(true )]
			[System.ComponentModel.Description("Specifies the file to write the dot representation to." )]
			[Pelrifen.CommandLine.Parameter("output", Shortcut = "O", Placeholder = "file" )]
			public string OutputFile { 
				get { return outputFile; }
				set { outputFile = value; }
			}
			
			string experiment;
			
			[System.ComponentModel.Browsable(true )]
			[System.ComponentModel.Category("" )]
			[System.ComponentModel.Description("Use the specified values for uninitialized constants, as in -E \"C1=5, C2=6, D=3.0\"." )]
			[Pelrifen.CommandLine.Parameter("experiment", Shortcut = "E", Placeholder = "constants" )]
			public string Experiment { 
				get { return experiment; }
				set { experiment = value; }
			}
			
			[System.ComponentModel.Category("" )]
			[System.ComponentModel.Browsable(true )]
			[System.ComponentModel.Description("Overwrite existing output files." )]
			[Pelrifen.CommandLine.Parameter("overwrite", Shortcut = "Y" )]
			public bool OverwriteOutput { 
				get { return overwriteOutput; }
				set { overwriteOutput = value; }
			}
			
			bool doNotOptimizeVariables;
			
			[System.ComponentModel.Description("Suppresses optimization of the set of variables of the model." )]
			[System.ComponentModel.Category("Automata Options" )]
			[System.ComponentModel.Browsable(true )]
			[Pelrifen.CommandLine.Parameter("no-var-opt")]
			public bool DoNotOptimizeVariables { 
				get { return doNotOptimizeVariables; }
				set { doNotOptimizeVariables = value; }
			}
			
			bool showHelp;
			
			[System.ComponentModel.Browsable(true )]
			[System.ComponentModel.Category("" )]
			[System.ComponentModel.Description("Show usage information.")]
			[Pelrifen.CommandLine.Parameter("help", Shortcut = "?" )]
			public bool ShowHelp { 
				get { return showHelp; }
				set { showHelp = value; }
			}
			
			bool flattenModel;
			
			[System.ComponentModel.Browsable(true )]
			[System.ComponentModel.Category("Automata Options" )]
			[System.ComponentModel.Description("Flatten the model, i.e. eliminate all parallel composition.")]
			[Pelrifen.CommandLine.Parameter("flatten", Shortcut = "F" )]
			public bool FlattenModel { 
				get { return flattenModel; }
				set { flattenModel = value; }
			}

			string propertiesToConsider;
			
			[System.ComponentModel.Description("A comma-separated list of the names of the properties to be considered. If omitted, all properties present in the model are considered (default)." )]
			[System.ComponentModel.Category("Input" )]
			[System.ComponentModel.Browsable(true )]
			[Pelrifen.CommandLine.Parameter("props", Placeholder = "properties" )]
			public string PropertiesToConsider { 
				get { return propertiesToConsider; }
				set { propertiesToConsider = value; }
			}

			/// <summary>
			/// Runs the base checks first, so their messages come before these. Each failed check
			/// below clears manualParametersValid but does not return early, so one call can report
			/// several errors. The result is true only when both the base and the manual checks
			/// pass.
			/// </summary>
			public override bool IsValid(LocationErrorHandler leh) {
				bool fileParametersValid = base.IsValid(leh);
				bool manualParametersValid = true;
				
				// Goes through the property setter to turn an empty array into null, so the next
				// check treats zero files the same as no files.
				if (inputFiles != null && inputFiles.Length == 0)
					InputFiles = null;
				
				// Asking for help is the only case where missing input files is accepted.
				if (inputFiles == null && !showHelp) {
					leh(string.Empty, "No input files specified.", Severity.Error);
					manualParametersValid = false;
				}
				
				// Input counts as a benchmark only when there is exactly one entry and it is a
				// benchmark-set URL; two entries are always checked as local files, even if one is
				// such a URL.
				bool inputFromBenchmark = inputFiles != null && inputFiles.Length == 1 && BenchmarkSet.IsBenchmarkSetUrl(inputFiles[0]);

				// A benchmark URL is not a local path, so the existence and readability checks are
				// skipped for it.
				if (inputFiles != null && !inputFromBenchmark) {
					foreach (string inputFile in inputFiles) {
						if (!File.Exists(inputFile)) {
							leh(string.Empty, "File \"" + inputFile + "\" not found.", Severity.Error);
							manualParametersValid = false;
							// Stops at the first missing file, so at most one file error is
							// reported even if several inputs are missing.
							break;
						}
						if (!CommandLineHelper.CanReadFile(inputFile)) {
							leh(string.Empty, "Cannot read file \"" + inputFile + "\".", Severity.Error);
							manualParametersValid = false;
							break;
						}
					}
				}
				
				// The output file is optional; with null, none of the output checks run.
				if (outputFile != null) {
					// Writability is checked first, and else-if means an unwritable, existing file
					// yields only the write error.
					if (!CommandLineHelper.CanWriteFile(outputFile)) {
						leh(string.Empty, "Cannot write to file \"" + outputFile + "\".", Severity.Error);
						manualParametersValid = false;
					} else if (File.Exists(outputFile) && !overwriteOutput) {
						leh(string.Empty, "Output file \"" + outputFile + "\" already exists.", Severity.Error);
						manualParametersValid = false;
					}
				}
				
				// For benchmark input, giving any non-empty formalism is an error.
				if (inputFromBenchmark && inputFormalism != Guid.Empty) {
					leh(string.Empty, "An input formalism must not be specified when the input file is from the quantitative verification benchmark set.", Severity.Error);
					manualParametersValid = false;
				}
				
				return fileParametersValid && manualParametersValid;
			}
		}
		
	}

}
