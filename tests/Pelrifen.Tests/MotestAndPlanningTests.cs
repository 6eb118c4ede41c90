/*
 * Runs the motest executable on model folders, and the planning engine in the test process. Folder
 * writes every named file, including ones in subfolders, into a fresh temporary directory that
 * motest then uses as its working folder. The motest tests read the verdict from the process's
 * printed output. The planning test compares a step-bounded result with its unbounded form from a
 * single analysis run.
 */
using Pelrifen.Planning;
using Xunit;

namespace Pelrifen.Tests;

public class MotestAndPlanningTests
{
	static readonly string Motest = Programs.Dll("Pelrifen.Executables.Motest", "motest");

	/// <summary>
	/// Names may contain subfolders such as bench/mdp/coffee/index.json, so each file's directory
	/// is created before the file is written.
	/// </summary>
	static string Folder(params (string Name, string Text)[] files)
	{
		var folder = Directory.CreateTempSubdirectory("motest").FullName;
		foreach (var (name, text) in files)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))!);
			File.WriteAllText(Path.Combine(folder, name), text);
		}
		return folder;
	}

	/// <summary>
	/// Implementation that answers every coin with tea after an internal tau. The specification in
	/// the tests allows tea as well as coffee at that point.
	/// </summary>
	const string Ok = "binary action coin, coffee, tea;\n\nprocess Machine()\n{\n\tcoin?; tau; tea!; Machine()\n}\n\nMachine()\n";

	[Fact]
	public void InternalStepsAreTested()
	{
		var folder = Folder(
			("spec.pelrifen", "binary action coin, coffee, tea;\n\nprocess Machine()\n{\n\tcoin?; tau; alt { :: coffee! :: tea! }; Machine()\n}\n\nMachine()\n"),
			("ok.pelrifen", Ok),
			("bad.pelrifen", "binary action coin, coffee, water;\n\nprocess Machine()\n{\n\tcoin?; tau; water!; Machine()\n}\n\nMachine()\n"));
		// Verbatim arguments to the motest executable: the specification, the implementation model
		// to simulate, and the values for -N, -M, -P and -O.
		var output = Programs.Run(Motest, folder, "spec.pelrifen", "--simulation-model-file", "ok.pelrifen", "-N", "3", "-M", "20", "-P", "0.05", "-O", "ok.txt");
		Assert.Contains("Result: PASS", output);
		Assert.DoesNotContain("Result: FAIL", output);
		// The implementation answers water, which the specification does not allow after coin and
		// tau.
		Assert.Contains("Result: FAIL", Programs.Run(Motest, folder, "spec.pelrifen", "--simulation-model-file", "bad.pelrifen", "-N", "5", "-M", "20", "-P", "0.05", "-O", "bad.txt"));
	}

	[Fact]
	public void QCompNamesLoadFromALocalBenchmarkFolder()
	{
		// A JANI specification whose middle edge has no action, in a benchmark set folder.
		var folder = Folder(
			("bench/index.json", "[{\"short\":\"coffee\",\"path\":\"mdp/coffee\"}]"),
			("bench/mdp/coffee/index.json", "{\"name\":\"Coffee\",\"short\":\"coffee\",\"type\":\"mdp\",\"original\":\"JANI\",\"version\":1,\"date\":\"2026-01-01\",\"properties\":[],\"files\":[{\"file\":\"coffee.jani\"}]}"),
			("bench/mdp/coffee/coffee.jani", "{\"jani-version\":1,\"name\":\"coffee\",\"type\":\"lts\",\"actions\":[{\"name\":\"coin?\"},{\"name\":\"tea!\"}],\"automata\":[{\"name\":\"A\",\"locations\":[{\"name\":\"a\"},{\"name\":\"b\"},{\"name\":\"c\"}],\"initial-locations\":[\"a\"],\"edges\":["
				+ "{\"location\":\"a\",\"action\":\"coin?\",\"destinations\":[{\"location\":\"b\"}]},{\"location\":\"b\",\"destinations\":[{\"location\":\"c\"}]},{\"location\":\"c\",\"action\":\"tea!\",\"destinations\":[{\"location\":\"a\"}]}]}],"
				+ "\"system\":{\"elements\":[{\"automaton\":\"A\"}],\"syncs\":[{\"synchronise\":[\"coin?\"],\"result\":\"coin?\"},{\"synchronise\":[\"tea!\"],\"result\":\"tea!\"}]}}"),
			("ok.pelrifen", Ok));
		// Writes Pelrifen/Externals.config into a second folder. That file points the QComp source
		// at the local bench folder and puts the cache inside the test folder.
		var config = Folder(("Pelrifen/Externals.config", $"{{\"qcomp-source\": \"{Path.Combine(folder, "bench")}\", \"qcomp-cache-path\": \"{Path.Combine(folder, "cache")}\"}}"));
		var output = Programs.Run(Motest, folder, new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = config }, "qcomp://coffee", "--simulation-model-file", "ok.pelrifen", "-N", "3", "-M", "20", "-P", "0.2", "-O", "out.txt");
		Assert.Contains("Result: PASS", output);
		Assert.DoesNotContain("Result: FAIL", output);
	}

	[Fact]
	public void PlanningKeepsAStepBoundedPropertyBesideItsUnboundedForm()
	{
		var errors = new Errors();
		// Within two steps, s == 1 is reached through s == 3 with 5/8 * 1/2; without a bound, the
		// failed attempts start over and s == 1 is reached surely.
		var results = Analysis.Run(PlanningComponents.PlanningAnalysisEngine, "action go;\nint(0..3) s = 0;\nproperty Unbounded = Pmax(<> (s == 1));\nproperty Bounded = Pmax(<>[S<=2] (s == 1));\n"
			+ "do {\n:: when(s == 0) go palt { :5: {= s = 3 =} :3: {= s = 0 =} }\n:: when(s == 0) go {= s = 2 =}\n:: when(s == 3) go palt { :1: {= s = 1 =} :1: {= s = 0 =} }\n}\n", errors);
		Assert.Empty(errors.Real);
		Assert.Equal(1.0, Analysis.Value(results, "Unbounded"), 5);
		// Both routes to s == 1 within two steps go through s == 3. The first step reaches s == 3
		// with 5/8 and the second step reaches s == 1 with 1/2, so 5/8 * 1/2 = 0.3125.
		Assert.Equal(0.3125, Analysis.Value(results, "Bounded"), 5);
	}
}
