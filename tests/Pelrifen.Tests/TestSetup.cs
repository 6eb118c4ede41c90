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
			foreach (var plugin in new[] { "Pelrifen.Automaton.dll", "Pelrifen.Exploration.dll", "Pelrifen.Language.dll", "Pelrifen.Xsadf.dll" })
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
