/*
 * Defines the tools the language server runs. Five of them bind a command name to an analysis
 * engine and its plug-in through EngineTool, using AnalysisParameters or, for simulation,
 * SimulationParameters. The conversion and dot export tools override Run instead: each
 * instantiates the model with the experiment values its output component asks for, then converts
 * or exports the first instance into the output stream.
 */
using System.Diagnostics;
using Pelrifen.Automaton;
using Pelrifen.Hybrid;
using Pelrifen.ModelChecking;
using Pelrifen.Modularity;
using Pelrifen.Modularity.Tools;
using Pelrifen.Planning;
using Pelrifen.Simulation;

namespace Pelrifen.LanguageServer.Tools;

// The tools that the language server runs; ToolsHandler knows each as "friendly name (command name)".

public sealed class ModelCheckingTool() : EngineTool<AnalysisParameters>("mcsta", "check", ModelCheckingComponents.ModelCheckingAnalysisEngine, ModelCheckingComponents.Plugin);

public sealed class SymblicitTool() : EngineTool<AnalysisParameters>("mcsta-symblicit", "check-symblicit", ModelCheckingComponents.SymblicitAnalysisEngine, ModelCheckingComponents.Plugin);

public sealed class ProhverTool() : EngineTool<AnalysisParameters>("prohver", "prohver", PhaverComponents.PhaverAnalysisEngine, PhaverComponents.Plugin);

public sealed class SimulationTool() : EngineTool<SimulationParameters>("modes", "simulate", SimulationComponents.SimulationAnalysisEngine, SimulationComponents.Plugin);

public sealed class PlanningTool() : EngineTool<AnalysisParameters>("modysh", "plan", PlanningComponents.PlanningAnalysisEngine, PlanningComponents.Plugin);

/// <summary>
/// moconv: converts the model through the output toolchain that OutputFormalism names and writes
/// the document.
/// </summary>
public sealed class ConversionTool() : ModelTool<ConversionParameters>("moconv", "convert")
{
	protected override void Run(ConversionParameters parameters, IModel model, Func<IEnumerable<IExperimentParameter>, IExperiment[]> experiments, Stopwatch time, Stream output, OperationState state, IOutputHandler outputHandler)
	{
		// GetRequired looks the component up by the Guid chosen on the command line.
		var toolchain = Components.GetRequired<IOutputToolchain>(parameters.OutputFormalism);
		var outputParameters = toolchain.GetDefaultOutputParameters();
		// The operation state is split into four parts, one for each of the four stages that
		// follow.
		var states = state.Bind(4);
		// The experiments callback gets the parameters the toolchain reports for this model; a
		// null result from Instantiate stops the tool without writing anything.
		var models = Instantiate(model, experiments(toolchain.GetExperimentParameters(outputParameters, model)), states[0], outputHandler);
		// Only the first instance is converted, even when several experiments were instantiated.
		var converted = models == null ? null : toolchain.Convert(models[0], outputParameters, states[1], outputHandler);
		// Each null-conditional step stops the chain when a stage yields null. The document is
		// named after the output file's name without its folder, and is saved to both the stream
		// and the path.
		converted?.ToDocument(Path.GetFileName(parameters.OutputFile), states[2], outputHandler)?.Save(new[] { output }, new[] { parameters.OutputFile }, states[3], outputHandler);
	}
}

/// <summary>
/// mosta: writes the automata of the model as a dot graph.
/// </summary>
public sealed class DotExportTool() : ModelTool<DotExportParameters>("mosta", "export-to-dot")
{
	protected override void Run(DotExportParameters parameters, IModel model, Func<IEnumerable<IExperimentParameter>, IExperiment[]> experiments, Stopwatch time, Stream output, OperationState state, IOutputHandler outputHandler)
	{
		var export = Components.GetRequired<IExportConversion>(AutomatonComponents.DotExportConversion);
		var exportParameters = export.GetDefaultConversionParameters();
		// Two stages here: instantiation, then export.
		var states = state.Bind(2);
		var models = Instantiate(model, experiments(export.GetExperimentParameters(exportParameters, model)), states[0], outputHandler);
		// Export writes straight into the output stream; there is no separate document step.
		if (models != null)
			export.Export(exportParameters, models[0], output, states[1], outputHandler);
	}
}
