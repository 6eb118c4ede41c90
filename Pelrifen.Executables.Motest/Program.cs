/*
 * Runs model-based testing from the command line. Main loads plugins, parses the arguments into
 * MotestParams and handles the version and help flags. Run then validates the parameters, builds a
 * primer from the input model and an adapter, and passes both to Controller.Start. The primer and
 * the simulator adapter are built the same way: load and transform a model, compile its state
 * type, then use reflection to call a generic factory with that runtime type as T. GeneratePrimer
 * runs before GenerateAdapter, and each uses its own pair of the bound operation states.
 */
using Pelrifen.CommandLine;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Compiled;
using Pelrifen.Expressions;
using Pelrifen.ModelBasedTesting;
using Pelrifen.Modularity;
using System.IO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using Pelrifen.Automaton;

namespace Pelrifen.Executables.Motest
{
	internal sealed class Program
	{
		/// <summary>
		/// CommandLineParser fills this from the Parameter attributes. Field initializers supply
		/// the defaults that IsValid later checks: pass probability 0.5, relation "ioco", and
		/// test-case count and adapter name from Controller.
		/// </summary>
		[DefaultProperty("InputFile")]
		[Description("Performs model-based testing.")]
		private class MotestParams : IParameterObject
		{
			public MotestParams()
			{
			}

			[Browsable(true)]
			[Category("Output")]
			[Description("Path of the outputfile.")]
			[Parameter("outputfile-path", Shortcut = "O", Placeholder = "outputPath")]
			public string OutputfilePath
			{
				get { return outputfilePath; }
				set { outputfilePath = value; }
			}

			private string outputfilePath;

			[Browsable(true)]
			[Category("Configuration")]
			[Description("Probability that test case is terminated as passed after a step. Default: 0.5")]
			[Parameter("pass-probability", Shortcut = "P", Placeholder = "probability")]
			public double PassProbability
			{
				get { return passProbability; }
				set { passProbability = value; }
			}
			private double passProbability = 0.5;

			[Parameter(null, Placeholder = "files")]
			[Category("")]
			[Description("Specifies the input files.")]
			[Browsable(true)]
			public string[] InputFiles
			{
				get { return inputFiles; }
				set { inputFiles = value; }
			}
			private string[] inputFiles;

			[Description("The input formalism to use. If omitted, the input formalism is selected based on the input file names.")]
			[Category("Input")]
			[Browsable(true)]
			[Parameter("input", Shortcut = "I", Placeholder = "formalism")]
			[InputToolchain]
			public Guid InputFormalism
			{
				get { return inputFormalism; }
				set { inputFormalism = value; }
			}
			private Guid inputFormalism;

			/// <summary>
			/// When true, GenerateModel puts the flattening transformation in the chain; otherwise
			/// that slot is Guid.Empty.
			/// </summary>
			[Browsable(true)]
			[Category("")]
			[Description("Flatten the model.")]
			public bool FlattenModel
			{
				get { return flattenModel; }
				set { flattenModel = value; }
			}
			private bool flattenModel;

			[Browsable(true)]
			[Category("Configuration")]
			[Description("The number of test cases to generate and perform. Default: 1 test case.")]
			[Parameter("test-case-count", Shortcut = "N", Placeholder = "n")]
			public int TestCaseCount
			{
				get { return testCaseCount; }
				set { testCaseCount = value; }
			}
			private int testCaseCount = Controller.defaultTestCaseCount;

			[Category("Configuration")]
			[Browsable(true)]
			[Description("The maximum length of a single test run, or 0 to specify no maximum length.If any run exceeds this number of steps, testing is stopped with the verdict PASS. Default: 0 steps => unlimited.")]
			[Parameter("max-test-case-length", Shortcut = "M", Placeholder = "m")]
			public int MaxTestCaseLength
			{
				get { return maxTestCaseLength; }
				set { maxTestCaseLength = value; }
			}
			/// <summary>
			/// Here 0 means no limit, and IsValid rejects negative values.
			/// </summary>
			private int maxTestCaseLength;

			[Browsable(true)]
			[Category("Configuration")]
			[Description("Name of the adapter that should be used. Default value: Simulator")]
			[Parameter("adapter-name", Shortcut = "A")]
			public string AdapterName
			{
				get { return adapterName; }
				set { adapterName = value; }
			}
			private string adapterName = Controller.defaultAdapterName;

			[Description("Path of the model file used for the simulator adaptor.")]
			[Category("Configuration")]
			[Browsable(true)]
			[Parameter("simulation-model-file", Placeholder = "simulationModelFile")]
			public string SimulationModelFile
			{
				get { return simulationModelfile; }
				set { simulationModelfile = value; }
			}
			private string simulationModelfile;

			[Description("Name of the implementation relation that should be used: ioco, uioco, asyioco. Default value: ioco")]
			[Category("Configuration")]
			[Browsable(true)]
			[Parameter("impl-relation", Shortcut = "R")]
			public string ImplementationRelation
			{
				get { return implementationRelation; }
				set { implementationRelation = value; }
			}
			private string implementationRelation = "ioco";

			[Browsable(true)]
			[Category("Configuration")]
			[Description("Timeout value for Quiescence detection in ms. Default value: 2000")]
			[Parameter("quiescence", Shortcut = "Q")]
			public int QuiescenceTimeout
			{
				get { return quiescenceTimeout; }
				set { quiescenceTimeout = value; }
			}
			/// <summary>
			/// This stays 0 unless set. GenerateAdapter gives the adapter 2000 ms in place of 0,
			/// but Controller.Start receives the raw value.
			/// </summary>
			private int quiescenceTimeout;

			[Description("Random generator seed for re-execution of test cases. Default: new Random Seed.")]
			[Category("Configuration")]
			[Browsable(true)]
			[Parameter("testCaseGenerationSeed", Shortcut = "S")]
			public int? TestCaseGenerationSeed
			{
				get { return testCaseGenerationSeed; }
				set { testCaseGenerationSeed = value; }
			}
			/// <summary>
			/// Null means no seed was given on the command line.
			/// </summary>
			private int? testCaseGenerationSeed;

			[Parameter("help", Shortcut = "?")]
			[Category("")]
			[Description("Show usage information.")]
			[Browsable(true)]
			[DefaultValue(false)]
			public bool ShowHelp
			{
				get { return showHelp; }
				set { showHelp = value; }
			}
			private bool showHelp;

			[Description("Flag which indicates that the version number of Motest should be printed.")]
			[Parameter("printVersion", Shortcut = "version")]
			public bool PrintVersion
			{
				get { return printVersion; }
				set { printVersion = value; }
			}
			private bool printVersion;

			/// <summary>
			/// Reports each failed check through leh and keeps going, so one call can report
			/// several errors; the result is false if any check failed. With no input files, both
			/// the first check and the else branch report, giving two messages.
			/// </summary>
			public bool IsValid(LocationErrorHandler leh)
			{
				bool ret = true;

				// An empty file array is treated the same as no files.
				if (inputFiles != null && inputFiles.Length == 0) InputFiles = null;

				if (inputFiles == null && !showHelp)
				{
					leh(string.Empty, "No input files specified.", Severity.Error);
					ret = false;
				}
				if (inputFiles != null)
				{
					// Stops at the first missing or unreadable file, so only one file error is
					// reported per call even if several files are bad. A qcomp:// name is loaded
					// from the benchmark set, not from a file.
					foreach (string file in inputFiles)
					{
						// A benchmark-set URL is not a local path, so the existence and
						// readability checks are skipped for it.
						if (QComp.BenchmarkSet.IsBenchmarkSetUrl(file)) continue;
						if (!File.Exists(file))
						{
							leh(string.Empty, "File \"" + file + "\" not found.", Severity.Error);
							ret = false;
							break;
						}
						if (!CommandLineHelper.CanReadFile(file))
						{
							leh(string.Empty, "Cannot read file \"" + file + "\".", Severity.Error);
							ret = false;
							break;
						}
					}
				}
				else
				{
					leh(string.Empty, "Input file must be given.", Severity.Error);
					ret = false;
				}

				// The bounds are exclusive: 0.5 passes, while 0 and 1 both fail.
				if (passProbability <= 0 || passProbability >= 1)
				{
					leh(string.Empty, "The pass probability has to be greater then 0 and smaller then 1.", Severity.Error);
					ret = false;
				}

				if (maxTestCaseLength < 0)
				{
					leh(string.Empty, "The maximum test case length must be non-negative.", Severity.Error);
					ret = false;
				}

				// A null adapter name skips these checks; GenerateAdapter then falls back to
				// Controller.defaultAdapterName.
				if (AdapterName != null)
				{
					if (!AdapterName.Equals("EnergyBusAdapter") && !AdapterName.Equals("EnergyBusAdapter_emtas") && !AdapterName.Equals("Simulator"))
					{
						leh(string.Empty, "The adapter name must be set to a valid value.", Severity.Error);
						ret = false;
					}

					// The Simulator adapter needs its own model file. Existence and readability
					// are checked separately, so one missing file can produce two messages.
					if (AdapterName.Equals("Simulator"))
					{
						if (simulationModelfile != null)
						{
							if (!QComp.BenchmarkSet.IsBenchmarkSetUrl(simulationModelfile) && !File.Exists(simulationModelfile))
							{
								leh(string.Empty, "File \"" + simulationModelfile + "\" not found.", Severity.Error);
								ret = false;
							}
							if (!QComp.BenchmarkSet.IsBenchmarkSetUrl(simulationModelfile) && !CommandLineHelper.CanReadFile(simulationModelfile))
							{
								leh(string.Empty, "Cannot read file \"" + simulationModelfile + "\".", Severity.Error);
								ret = false;
							}
						}
						else
						{
							leh(string.Empty, "There must be a valid simulation model file when using \"Simulator\" adapter.", Severity.Error);
							ret = false;
						}
					}
				}

				// A null relation is accepted here; GenerateGenericPrimer treats null as ioco.
				if (ImplementationRelation != null)
				{
					if (!ImplementationRelation.Equals("ioco") && !ImplementationRelation.Equals("uioco") && !ImplementationRelation.Equals("asyioco"))
					{
						leh(string.Empty, "The implementation relation must be set to a valid value.", Severity.Error);
						ret = false;
					}
				}

				return ret;
			}
		}

		/// <summary>
		/// Configuration and components are initialized and the plugins loaded before parsing, so
		/// parser types and the components that later lookups need are registered first.
		/// </summary>
		private static void Main(string[] args)
		{
			Configuration.Initialize("Pelrifen", null);
			Components.Initialize();
			Components.Instance.LoadPlugin("Pelrifen.ModelBasedTesting.dll");
			Components.Instance.LoadPlugin("Pelrifen.Simulation.dll");
			Components.Instance.LoadPlugin("Pelrifen.Exploration.dll");
			Program p = new Program();
			MotestParams parameters = new MotestParams();
			CommandLineParser parser = new CommandLineParser(typeof(MotestParams));
			try
			{
				// A parse error prints the message and a usage hint, then exits without running.
				parser.Parse(parameters, args);
			}
			catch (CommandLineParser.ParsingException e)
			{
				UsageError(e.Message);
				return;
			}

			// The version is checked before help, so when both flags are given only the version is
			// printed.
			if (parameters.PrintVersion)
			{
				PrintVersion();
				return;
			}
			
			if (parameters.ShowHelp)
			{
				parser.PrintUsageInformation("", "");
				return;
			}

			try
			{
				p.Run(parameters);
			}
			catch (MissingComponentException ex)
			{
				Console.Error.WriteLine("Error: Could not load component, check your {0} installation.", Path.GetFileNameWithoutExtension(CommandLineHelper.ExecutableName));
				Console.Error.WriteLine("       Missing component is {0}.", ex.ComponentId);
				return;
			}
		}

		/// <summary>
		/// The parsing message goes to standard output and the hint to standard error. Run passes
		/// null after validation failures, which writes an empty line.
		/// </summary>
		private static void UsageError(string parsingError)
		{
			Console.WriteLine(parsingError);
			Console.WriteLine();
			Console.Error.WriteLine("Use " + CommandLineHelper.ExecutableName + " --help to show usage information.");
		}

		private void Run(MotestParams parameters)
		{
			Console.WriteLine("Start processing parameters.");

			// Only messages with Error severity are printed, and the location argument is ignored.
			if (!parameters.IsValid((location, message, severity) =>
			{
				if (severity == Severity.Error) Console.Error.WriteLine(message);
			}))
			{
				UsageError(null);
				return;
			}


			try
			{
				IErrorHandler errors = ConsoleOutputHandler.Instance;

				// operation state management objects
				CancellationTokenSource cts = new CancellationTokenSource();
				// Ctrl+C cancels the token and sets e.Cancel, so the process keeps running and the
				// operations can observe cancellation instead.
				Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
				{
					cts.Cancel();
					e.Cancel = true;
				};
				var totalOperationState = new OperationState(cts.Token, 500) { Status = "Initialising..." };
				// Bind gives one child state per argument. Slots 0 and 1 serve loading and
				// transforming the primer model, and slots 2 and 3 serve the simulator model.
				var stepOperationState = totalOperationState.Bind(40, 40, 10, 10);
				// prepare model
				
				Console.WriteLine("Generate Primer");
				// The primer is built from the input files first; the adapter may then load a
				// second model from SimulationModelFile.
				IPrimer primer = GeneratePrimer(parameters, errors, totalOperationState, stepOperationState);
				Console.WriteLine("Generate Adapter");
				IAdapter adapter = GenerateAdapter(parameters, errors, totalOperationState, stepOperationState);
				new DriverImpl(primer, adapter);

				// Any exception from setup or testing in this block is caught below, and only its
				// message is printed through UsageError.
				Controller.Start(primer, adapter, parameters.TestCaseCount, parameters.MaxTestCaseLength,
						parameters.PassProbability, parameters.QuiescenceTimeout, parameters.OutputfilePath, parameters.TestCaseGenerationSeed);
			}
			catch (Exception ex)
			{
				UsageError(ex.Message);
			}
		}


		private static void PrintVersion()
		{
			Console.WriteLine();
			Console.WriteLine("Motest - A Model-Based Testing Tool for the Pelrifen Modeling Language");
			Console.WriteLine("Version " + Controller.version);
			Console.WriteLine();
		}

		private static void PrintHelp()
		{
			Console.WriteLine();
			Console.WriteLine("Motest - A Model-Based Testing Tool for the Pelrifen Modeling Language");
			Console.WriteLine("Version " + Controller.version);
			Console.WriteLine();
			Console.WriteLine("Usage: [mono]  motest.exe  path/to/specification  [-N testCaseCount]  [-M maxTestCaseLength]  [-P passProbability]  [-O outputfilePath]");
			Console.WriteLine();
			Console.WriteLine("[mono]: On GNU/Linux and OS X, Mono is required to run Motest.");
			Console.WriteLine();
			Console.WriteLine("[-N testCaseCount]: Natural number. Is the number of test cases to generate and perform. Default value: 1");
			Console.WriteLine();
			Console.WriteLine("[-M maxTestCaseLength]: Natural number. Is the maximum number of steps a test case can perform. When this limit is reached, the test case terminates as successfull. 0 means no limit. Default value: 0");
			Console.WriteLine();
			// Replacing the comma keeps the default printing with a dot in cultures whose decimal
			// separator is a comma.
			Console.WriteLine("[-P passProbability]: Floating-Point Number. Is the probability that a test case is terminated as successfull after performing a step. Default value: " + Controller.defaultPassProbability.ToString().Replace( ',', '.') + ".");
			Console.WriteLine();
			Console.WriteLine("[-O outputfilePath]: Path of the outputfile including the filename. Default value: C:\\Users\\Username\\Desktop\\Outputfile.txt for Windows and ~/Desktop/Outputfile.txt for Linux and OS X");
			Console.WriteLine();
			Console.WriteLine("[-A adapterName]: Name of the adapter to use for communication with an IUT. Default value: Simulator");
			Console.WriteLine();
			Console.WriteLine("Print this help: [mono]  motest.exe  -help");
		}

		/// <summary>
		/// Picks a toolchain from the file names when no formalism Guid is given, otherwise takes
		/// the required component. It loads the files and runs the transformation chain. It returns
		/// null if there is no toolchain, if loading does not produce an NSHAModel, or if the
		/// transformation returns null. On success it returns the first result cast to NSHAModel.
		/// </summary>
		private NSHAModel GenerateModel(Guid inputFormalism, string[] inputFiles, bool flattenModel, IErrorHandler errors, OperationState totalOperationState, OperationState loadingOperationState, OperationState transformationOperationState)
		{
			// obtain input toolchain
			IInputToolchain input;
			if (inputFormalism == Guid.Empty)
			{
				input = CommandLineHelper.SelectInputToolchain(inputFiles);
			}
			else
			{
				input = Components.Instance.GetRequired<IInputToolchain>(inputFormalism);
			}
			// With no toolchain selected there is nothing to load, so null is returned before any
			// transformation is set up.
			if (input == null) return null;

			// setup model transformations

			TransformationGraph transform = new TransformationGraph(new Guid[]
			{
			new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC"), // E3/UM to NSHA
			(flattenModel) ? new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7") : Guid.Empty, // NSHA flattening
            new Guid("10D9051D-FA26-468F-B138-60F26C729037") // NSHA to STA
            });
			// The transformations use their default parameters; nothing from MotestParams is
			// passed to them.
			var transformationParams = transform.GetDefaultParameters();

			NSHAModel staModel = null;
			// create input toolchain parameters
			using (CommandLineHelper.BindToConsole(totalOperationState))
			{
				IParameterObject inputParams = input.GetDefaultInputParameters();
				// The lambda stores into the captured staModel, which is tested after
				// UsingInputStreams returns.
				CommandLineHelper.UsingInputStreams(inputFiles, new Dictionary<string, string>[1] { new Dictionary<string, string>() }, (streams, fileNames) =>
				{
					staModel = input.Load(inputParams, streams, fileNames, loadingOperationState, errors) as NSHAModel;
				});
				if (staModel == null)
				{
					// Blocks until a key is pressed before returning null.
					Console.ReadKey();
					return null;
				}

				// run transformation
				IModel[] result = transform.Execute(staModel, transformationParams, transformationOperationState, errors);
				if (result == null) return null;
				// Only the first model of the transformation result is used; if it is not an
				// NSHAModel, the cast yields null.
				staModel = result[0] as NSHAModel;
				return staModel;
			}
		}

		/// <summary>
		/// The name selects the adapter. The two EnergyBus adapters take only the quiescence
		/// timeout, with 0 replaced by 2000 ms. Simulator builds a model from SimulationModelFile
		/// and creates a typed adapter through reflection. Any other name returns null, though
		/// IsValid rejects such names earlier.
		/// </summary>
		private IAdapter GenerateAdapter(MotestParams parameters, IErrorHandler errors, OperationState totalOperationState, OperationState[] stepOperationState)
		{
			IAdapter adapter = null;
			string adapterName = parameters.AdapterName;
			int timeout = parameters.QuiescenceTimeout;
			if (timeout == 0) timeout = 2000;
			if (adapterName == null)
				adapterName = Controller.defaultAdapterName;

			if (adapterName.Equals("EnergyBusAdapter"))
			{
				adapter = new ModelBasedTesting.EnergyBusAdapter(timeout);
			}
			else if (adapterName.Equals("EnergyBusAdapter_emtas"))
			{
				adapter = new ModelBasedTesting.EnergyBusAdapterCustomEmtas(timeout);
			}
			else if (adapterName.Equals("Simulator"))
			{
				NSHAModel simulationModel = GenerateModel(parameters.InputFormalism, new string[] { parameters.SimulationModelFile }, parameters.FlattenModel, errors, totalOperationState, stepOperationState[2], stepOperationState[3]);

				// configure exploration
				ExplorationConfiguration ec = new ExplorationConfiguration(ExplorationSamplingType.Concrete, ExplorationTimeType.Real, null, true);

				// The compiled state type is known only at run time, so the generic factory below
				// is closed over it by reflection.
				var compilationState = NetworkCompiler.CompileStateType(simulationModel.AutomataNetwork, ec, new Dictionary<VariableSymbol, Expression>(), (ICollection<Automaton.Automaton>[])null, (ICollection<VariableSymbol>[])null);

				// BindingFlags.Static | NonPublic is needed because GenerateGenericAdapter is a
				// private static method.
				MethodInfo adapterCreationGeneric = typeof(Program).GetMethod(nameof(GenerateGenericAdapter), BindingFlags.Static | BindingFlags.NonPublic);
				MethodInfo adapterCreation = adapterCreationGeneric.MakeGenericMethod(compilationState.StateType);

				try
				{
					// Makes sure GenerateGenericAdapter sees a non-null "Simulator" even when this
					// branch was reached through the default name.
					parameters.AdapterName = "Simulator";
					return (IAdapter)adapterCreation.Invoke(null, new object[] { compilationState, parameters });
				}
				catch (TargetInvocationException tie)
				{
					// Unwraps the reflection wrapper so Run prints the real error message.
					// Rethrowing the inner exception this way resets its stack trace.
					throw tie.InnerException;
				}
			}
			return adapter;
		}

		/// <summary>
		/// T is the state type compiled by the caller. A network is compiled and instantiated for
		/// that type, and its explorer is wrapped in a SimulatorAdapter. Any other adapter name
		/// yields null.
		/// </summary>
		private static IAdapter GenerateGenericAdapter<T>(NetworkCompilationState compilationState, MotestParams parameters)
			where T : struct, IState<T>
		{
			string adapterName = parameters.AdapterName;

			Network<T> network = (Network<T>)NetworkCompiler.CompileNetwork(compilationState).Instantiate();

			if (adapterName.Equals("Simulator"))
			{
				return new SimulatorAdapter<T>(new ExplorerImpl<T>(network, new SuffixIoRepresentor()));
			}
			return null;
		}

		/// <summary>
		/// Loads and transforms the input files using operation-state slots 0 and 1, then calls
		/// GenerateGenericPrimer by reflection with the compiled state type, the same way
		/// GenerateAdapter does.
		/// </summary>
		private IPrimer GeneratePrimer(MotestParams parameters, IErrorHandler errors, OperationState totalOperationState, OperationState[] stepOperationState)
		{
			// generate model
			NSHAModel staModel = GenerateModel(parameters.InputFormalism, parameters.InputFiles, parameters.FlattenModel, errors,
				totalOperationState, stepOperationState[0], stepOperationState[1]);

			// configure exploration
			ExplorationConfiguration ec = new ExplorationConfiguration(ExplorationSamplingType.Concrete, ExplorationTimeType.Real, null, true);

			var compilationState = NetworkCompiler.CompileStateType(staModel.AutomataNetwork, ec, new Dictionary<VariableSymbol, Expression>(), (ICollection<Automaton.Automaton>[])null, (ICollection<VariableSymbol>[])null);

			MethodInfo primerCreationGeneric = typeof(Program).GetMethod(nameof(GenerateGenericPrimer), BindingFlags.Static | BindingFlags.NonPublic);
			MethodInfo primerCreation = primerCreationGeneric.MakeGenericMethod(compilationState.StateType);

			try
			{
				return (IPrimer)primerCreation.Invoke(null, new object[] { compilationState, parameters });
			}
			catch (TargetInvocationException tie)
			{
				throw tie.InnerException;
			}
		}

		/// <summary>
		/// Compiles a separate network instance for the primer's explorer. A null relation or
		/// "ioco" gives IocoPrimer, and "uioco" and "asyioco" give their own primers. Any other
		/// value returns null.
		/// </summary>
		private static IPrimer GenerateGenericPrimer<T>(NetworkCompilationState compilationState, MotestParams parameters)
			where T : struct, IState<T>
		{
			IPrimer primer = null;

			IExplorer<T> explorer = new ExplorerImpl<T>((Network<T>)NetworkCompiler.CompileNetwork(compilationState).Instantiate(), new SuffixIoRepresentor());
			
			if (parameters.ImplementationRelation == null || parameters.ImplementationRelation.Equals("ioco"))
			{
				primer = new IocoPrimer<T>(explorer);
			}
			else if (parameters.ImplementationRelation.Equals("uioco"))
			{
				primer = new UiocoPrimer<T>(explorer);
			}
			else if (parameters.ImplementationRelation.Equals("asyioco"))
			{
				primer = new AsyiocoPrimer<T>(explorer);
			}
			return primer;
		}

		/// <summary>
		/// Does the same toolchain selection, loading and transformation as GenerateModel, but
		/// creates its own cancellation source and operation states. Each call also adds another
		/// Ctrl+C handler.
		/// </summary>
		private NSHAModel ProcessParameters(MotestParams parameters)
		{
			// obtain input toolchain
			IInputToolchain input;
			if (parameters.InputFormalism == Guid.Empty)
			{
				input = CommandLineHelper.SelectInputToolchain(parameters.InputFiles);
			}
			else
			{
				input = Components.Instance.GetRequired<IInputToolchain>(parameters.InputFormalism);
			}
			if (input == null) return null;

			IErrorHandler errors = ConsoleOutputHandler.Instance;

			// setup model transformations
			TransformationGraph transform = new TransformationGraph(new Guid[]
			{
				new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC"), // E3/UM to NSHA
				(parameters.FlattenModel)? new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7") : Guid.Empty, // NSHA flattening
                new Guid("10D9051D-FA26-468F-B138-60F26C729037") // NSHA to STA
            });
			var transformationParams = transform.GetDefaultParameters();

			// operation state management objects
			CancellationTokenSource cts = new CancellationTokenSource();
			Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
			{
				cts.Cancel();
				e.Cancel = true;
			};
			var totalOperationState = new OperationState(cts.Token, 500) { Status = "Initialising..." };
			// Four child states are bound, but only slots 0 and 1 are used, for loading and for
			// the transformation.
			var stepOperationState = totalOperationState.Bind(4, 2, 1, 94);

			NSHAModel staModel = null;
			// create input toolchain parameters
			using (CommandLineHelper.BindToConsole(totalOperationState))
			{
				IParameterObject inputParams = input.GetDefaultInputParameters();
				CommandLineHelper.UsingInputStreams(parameters.InputFiles, new Dictionary<string, string>[1] { new Dictionary<string, string>() }, (streams, fileNames) =>
				{
					staModel = input.Load(inputParams, streams, fileNames, stepOperationState[0], errors) as NSHAModel;
				});
				if (staModel == null)
				{
					Console.ReadKey();
					return null;
				}

				// run transformation
				IModel[] result = transform.Execute(staModel, transformationParams, stepOperationState[1], errors);
				if (result == null) return null;
				staModel = result[0] as NSHAModel;

				return staModel;
			}
		}
	}
}
