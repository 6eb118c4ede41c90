using System.Text;
using Pelrifen.Modularity;

namespace Pelrifen.Tests;

/// <summary>
/// The configuration repository can be initialised once per process, as the programs do; the
/// plug-ins load as the programs load them.
/// </summary>
static class TestSetup
{
	static bool initialized;

	public static void Initialize()
	{
		lock (typeof(TestSetup))
		{
			if (initialized) return;
			Configuration.Initialize("PelrifenTests");
			foreach (var plugin in new[] { "Pelrifen.Automaton.dll", "Pelrifen.Exploration.dll", "Pelrifen.Language.dll", "Pelrifen.Xsadf.dll", "Pelrifen.ModelChecking.dll", "Pelrifen.Simulation.dll", "Pelrifen.Hybrid.dll", "Pelrifen.Planning.dll" })
				Components.Instance.LoadPlugin(plugin);
			initialized = true;
		}
	}

	public static OperationState NewState() => new(CancellationToken.None, 500);

	/// <summary>
	/// Loads a model text through the input toolchain with the given id.
	/// </summary>
	public static IModel Load(Guid inputToolchain, string fileName, string text, Errors errors)
	{
		Initialize();
		var input = Components.GetRequired<IInputToolchain>(inputToolchain);
		return input.Load(input.GetDefaultInputParameters(), new[] { new MemoryStream(Encoding.UTF8.GetBytes(text)) }, new[] { fileName }, NewState(), errors);
	}

	public static string Text(IDocument document) => string.Concat(((ITextDocument)document).Parts.Select(p => p.Text));
}

sealed class Errors : IErrorHandler
{
	public readonly List<IError> List = new();
	public void Add(IError error) => List.Add(error);
	public IEnumerable<IError> Real => List.Where(e => e.Severity == Severity.Error);
}

static class Analysis
{
	/// <summary>
	/// Loads a model in the Pelrifen language and analyses it with the engine, as the programs do.
	/// </summary>
	public static AnalysisDataSet Run(Guid engineId, string model, Errors errors, Action<IParameterObject> configure = null)
	{
		var loaded = TestSetup.Load(Pelrifen.Language.PelrifenComponents.PelrifenInputToolchain, "model.pelrifen", model, errors);
		var engine = Components.GetRequired<IAnalysisEngine>(engineId);
		var parameters = engine.GetDefaultAnalysisParameters();
		configure?.Invoke(parameters);
		return engine.Analyze(parameters, loaded, Array.Empty<IExperiment>(), TestSetup.NewState(), errors);
	}

	/// <summary>
	/// The first numeric result (a probability or a value, computed or estimated) of the named property.
	/// </summary>
	public static double Value(AnalysisDataSet results, string property)
	{
		var set = Find(results, property) ?? throw new KeyNotFoundException(property);
		return Convert.ToDouble(set.Results.First(r => r.Label is "Probability" or "Value" or "Estimated probability" or "Estimated value").Value);
	}

	static AnalysisDataSet Find(AnalysisDataSet set, string property)
	{
		if (set.Label == "Property " + property || set.Property == property) return set;
		return set.DataSets.Select(d => Find(d, property)).FirstOrDefault(d => d != null);
	}
}
