/*
 * Exercises the toolset's infrastructure without running a model. It covers command-line parsing
 * into an attributed parameter object, registering and looking up components of a plugin loaded
 * from this test assembly, and loading QComp benchmarks from a benchmark set built on disk. The
 * benchmark test writes the set's index, per-benchmark index files and model files into a fresh
 * temporary directory before loading it.
 */
using Pelrifen.CommandLine;
using Pelrifen.Modularity;
using Pelrifen.QComp;
using Xunit;

namespace Pelrifen.Tests;

public class ModularityTests
{
	/// <summary>
	/// Parameter object for the parser: each property is bound through its Parameter attribute, and
	/// IsValid accepts every combination.
	/// </summary>
	public sealed class Params : IParameterObject
	{
		[Parameter("count", Shortcut = "c")]
		public int Count { get; set; }

		[Parameter("name")]
		public string Name { get; set; }

		/// <summary>
		/// A null name with a placeholder makes this the target of the positional arguments, which
		/// here are every word not taken by an option.
		/// </summary>
		[Parameter(null, Placeholder = "files")]
		public string[] Files { get; set; }

		public bool IsValid(LocationErrorHandler leh) => true;
	}

	[Fact]
	public void CommandLineFillsParameterObject()
	{
		var p = new Params();
		// "-c" reaches Count through its shortcut, and the two trailing file names are collected
		// in order.
		new CommandLineParser(typeof(Params)).Parse(p, new[] { "--name", "x", "-c", "3", "a.jani", "b.jani" });
		Assert.Equal(3, p.Count);
		Assert.Equal("x", p.Name);
		Assert.Equal(new[] { "a.jani", "b.jani" }, p.Files);
		// An option that no property declares makes Parse throw ParsingException.
		Assert.Throws<CommandLineParser.ParsingException>(() => new CommandLineParser(typeof(Params)).Parse(new Params(), new[] { "--bogus", "1" }));
	}

	sealed class TestComponent : IComponent
	{
		public Guid Id => new("5B0C4E57-7A55-4D3B-9C1F-6E2D8A4F1B11");
		public string Name => "test component";
	}

	/// <summary>
	/// Its one component's Id is the GUID that the lookup in the registry test asks for.
	/// </summary>
	public sealed class TestPlugin : IPlugin
	{
		public static readonly IPlugin Plugin = new TestPlugin();
		public Guid Id => new("5B0C4E57-7A55-4D3B-9C1F-6E2D8A4F1B10");
		public IEnumerable<IComponent> Components => new IComponent[] { new TestComponent() };
	}

	[Fact]
	public void RegistryFindsComponentOfLoadedPlugin()
	{
		// Loads the plugin by the file name of this test assembly. The registry is then expected
		// to resolve the component's GUID to its name.
		Components.Instance.LoadPlugin(Path.GetFileName(typeof(TestPlugin).Assembly.Location));
		Assert.Equal("test component", Components.Instance.GetRequired(new Guid("5B0C4E57-7A55-4D3B-9C1F-6E2D8A4F1B11")).Name);
		// A GUID that no loaded plugin provides makes GetRequired throw MissingComponentException.
		Assert.Throws<MissingComponentException>(() => Components.GetRequired(Guid.NewGuid()));
	}

	[Fact]
	public async Task BenchmarkLoadsFromDirectorySource()
	{
		TestSetup.Initialize();
		var dir = Directory.CreateTempSubdirectory("qcomp").FullName;
		File.WriteAllText(Path.Combine(dir, "index.json"), "[{\"short\": \"coin\", \"path\": \"dtmc/coin/\"}, {\"short\": \"die\", \"path\": \"dtmc/die/\"}]");
		Directory.CreateDirectory(Path.Combine(dir, "dtmc", "coin"));
		File.WriteAllText(Path.Combine(dir, "dtmc", "coin", "index.json"),
			"{\"name\": \"Coin\", \"short\": \"coin\", \"type\": \"dtmc\", \"original\": \"PRISM\", \"version\": 1, \"date\": \"2026-01-02\"," +
			" \"properties\": [{\"name\": \"heads\", \"type\": \"prob-reach\", \"description\": \"P(heads)\"}]," +
			" \"files\": [{\"file\": \"coin.jani\"}]}");
		File.WriteAllText(Path.Combine(dir, "dtmc", "coin", "coin.jani"), "{}");
		// The top index lists coin and die, yet only coin's folder exists at load time. useCache
		// false keeps the load from using a cached copy.
		var set = await BenchmarkSet.Load(dir, useCache: false);
		var benchmark = await set.GetBenchmark("qcomp://coin");
		Assert.Equal("Coin", benchmark.Name);
		Assert.Equal(BenchmarkType.Dtmc, benchmark.Type);
		Assert.Equal("heads", benchmark.Properties.Single().Name);
		// A short name that the set's index does not list yields null, not an exception.
		Assert.Null(await set.GetBenchmark("qcomp://missing"));
		// Without "original" and with a result without "note", which both are optional.
		Directory.CreateDirectory(Path.Combine(dir, "dtmc", "die"));
		// die's index is written only after the set was loaded, and the following lookup is still
		// expected to find it.
		File.WriteAllText(Path.Combine(dir, "dtmc", "die", "index.json"),
			"{\"name\": \"Die\", \"short\": \"die\", \"type\": \"dtmc\", \"version\": 1, \"date\": \"2026-01-02\"," +
			" \"properties\": [{\"name\": \"six\", \"type\": \"prob-reach\", \"description\": \"P(six)\"}]," +
			" \"files\": [{\"file\": \"die.jani\", \"open-parameter-values\": [{\"results\": [{\"property\": \"six\", \"value\": 0.5}]}]}]}");
		var die = await set.GetBenchmark("qcomp://die");
		Assert.Null(die.OriginalFormalism);
		Assert.Null(die.Files.Single().OpenParameterConfigurations.Single().ReferenceResults.Single().Note);
	}
}
