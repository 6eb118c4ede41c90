using System.Diagnostics;
using System.Globalization;
using Pelrifen.Automaton;
using Pelrifen.CommandLine;
using Pelrifen.Language;
using Pelrifen.Modularity;
using Pelrifen.Modularity.Tools;
using Pelrifen.Xsadf;

namespace Pelrifen.LanguageServer.Tools;

/// <summary>
/// A tool that loads the model of its input files, works on it and writes its output file.
/// Messages and errors go to the output handler: standard output is the language server's channel.
/// </summary>
public abstract class ModelTool<P>(string friendlyName, string commandName, params IPlugin[] plugins) : Tool where P : ToolParameters
{
	public override Type ParameterType => typeof(P);

	/// <summary>
	/// The input plug-ins, then the tool's own.
	/// </summary>
	public override IEnumerable<IPlugin> RequiredPlugins => new[] { AutomatonComponents.Plugin, PelrifenComponents.Plugin, XsadfPlugin.Plugin }.Concat(plugins);

	public override string ToolCommandName => commandName;

	public override string ToolFriendlyName => friendlyName;

	public override void Run(IParameterObject parameters, Stopwatch time, IOutputHandler outputHandler, CancellationToken cancellationToken)
	{
		var p = (P)parameters;
		var state = new OperationState(cancellationToken, outputHandler.UpdatePeriod);
		LocationErrorHandler leh = (identifier, message, severity) => outputHandler.WriteErrorMessage(identifier, message, severity, null);
		using (state.BindToOutput(outputHandler))
		{
			var input = p.InputFormalism == Guid.Empty ? CommandLineHelper.SelectInputToolchain(outputHandler, p.InputFiles) : Components.GetRequired<IInputToolchain>(p.InputFormalism);
			var parsedExperiments = Experiment.ParseExperiments(p.Experiments, leh);
			if (input == null || parsedExperiments == null)
				return;
			var states = state.Bind(1, 4);
			IModel model = null;
			CommandLineHelper.UsingInputStreams(outputHandler, p.InputFiles, parsedExperiments, (streams, fileNames) =>
				model = input.Load(input.GetDefaultInputParameters(), streams, fileNames, states[0], outputHandler));
			if (model != null)
				CommandLineHelper.UsingOutputStreams(outputHandler, new[] { p.Output }, p.Overwrite, streams =>
					Run(p, model, experimentParameters => Experiment.CreateExperiments(experimentParameters, parsedExperiments, false, CultureInfo.InvariantCulture, leh), time, streams[0], states[1], outputHandler));
		}
	}

	/// <summary>
	/// Works on the loaded model and writes to the output stream. The experiments are made from
	/// the experiment parameters that the engine or conversion names; null means they are wrong.
	/// </summary>
	protected abstract void Run(P parameters, IModel model, Func<IEnumerable<IExperimentParameter>, IExperiment[]> experiments, Stopwatch time, Stream output, OperationState state, IOutputHandler outputHandler);

	/// <summary>
	/// The model once per experiment, with the experiment's values for its constants; constants
	/// without a value stay open.
	/// </summary>
	protected static IModel[] Instantiate(IModel model, IExperiment[] experiments, OperationState state, IErrorHandler errors)
	{
		if (experiments == null)
			return null;
		var graph = new TransformationGraph(AutomatonComponents.ExperimentInstantiationConversion);
		var parameters = graph.GetDefaultParameters();
		parameters(AutomatonComponents.ExperimentInstantiationConversion).SetValue("Experiments", experiments);
		parameters(AutomatonComponents.ExperimentInstantiationConversion).SetValue("AcceptIncompleteExperiments", true);
		return graph.Execute(model, parameters, state, errors);
	}
}

/// <summary>
/// A tool that runs an analysis engine and writes its results in the chosen format.
/// </summary>
public abstract class EngineTool<P>(string friendlyName, string commandName, Guid engine, IPlugin plugin) : ModelTool<P>(friendlyName, commandName, plugin) where P : ResultParameters
{
	protected override void Run(P parameters, IModel model, Func<IEnumerable<IExperimentParameter>, IExperiment[]> experiments, Stopwatch time, Stream output, OperationState state, IOutputHandler outputHandler)
	{
		var analysisEngine = Components.GetRequired<IAnalysisEngine>(engine);
		var analysisParameters = analysisEngine.GetDefaultAnalysisParameters();
		var modelExperiments = experiments(analysisEngine.GetExperimentParameters(analysisParameters, model));
		var results = modelExperiments == null ? null : analysisEngine.Analyze(analysisParameters, model, modelExperiments, state, outputHandler);
		if (results == null)
			return;
		using (var writer = new StreamWriter(output))
			results.Format(new StreamWriterTextStream(writer), new AnalysisDataSetJsonInfo
			{
				FilePath = parameters.InputFiles[0],
				Experiment = modelExperiments.Length == 1 ? modelExperiments[0] : null,
				ToolName = ToolFriendlyName,
				Time = time.ElapsedMilliseconds,
			}, parameters.OutputFormat);
		outputHandler.WriteResults(results);
	}
}
