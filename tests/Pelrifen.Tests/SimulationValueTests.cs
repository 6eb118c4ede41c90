/*
 * Starts the server program, sends it a version handshake, then runs analyses of small models
 * through it with simulation settings and checks the returned messages and values against exact
 * figures with sampling margins. Analyse sends one request with a fresh id and a 60-second
 * time-out appended. It walks the nested result sets to collect each property's first value. The
 * test closes the server at the end and expects it to exit.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Pelrifen.Tests;

public class SimulationValueTests
{
	const string Modes = "pelrifenToolsetEnginecebe5b95000c4049a9d4d722152b9bfd";

	// Each step reaches s == 1 with probability 4/9: 9/4 = 2.25 steps and cost 4.5 expected.
	const string Dtmc = "int(0..1) s = 0;\ntransient int(0..1) step = 0;\ntransient int(0..2) cost = 0;\nproperty Steps = Xmax(S(step), s == 1);\nproperty Cost = Xmax(S(cost), s == 1);\nproperty Below = Xmax(S(step), s == 1) < 2;\nproperty Above = Xmax(S(step), s == 1) > 2;\n" +
		"do {\n:: when(s == 0) palt {\n   :4: {= s = 1, step = 1, cost = 2 =}\n   :5: {= step = 1, cost = 2 =}\n   }\n}\n";

	/// <summary>
	/// Both properties are long-run averages, and the test expects the simulator to reject each one
	/// with a message instead of a value.
	/// </summary>
	const string LongRun = "int(0..1) on = 0;\ntransient int(0..1) sw = 0;\nproperty TimeOn = Smax(T(on));\nproperty StepsOn = Smax(S(sw));\ndo {\n:: rate(1) {= on = 1 - on, sw = 1 =}\n}\n";

	// Representatives of c in [1, 4] in half units: 1, 1.5, ..., 4; 3 of the 7 lie by time 2.
	static string Pta(string guard) => "int(0..1) x = 0;\nproperty By2 = Pmax(<>[T<=2] (x == 1));\nproperty Time = Xmax(T(1), x == 1);\nclock c;\ninvariant(c <= 4) when(" + guard + ") {= x = 1 =}\n";

	/// <summary>
	/// Incremented before each request, so the analyses in this process get ids 1, 2, 3 and so on.
	/// </summary>
	static int lastId;

	/// <summary>
	/// Runs one analysis in the session and returns its messages and, per property, the value of
	/// its first result.
	/// </summary>
	static (List<string> Messages, Dictionary<string, JsonNode> Values) Analyse(System.Diagnostics.Process server, string model, params (string Name, JsonNode Value)[] parameters)
	{
		var messages = new List<string>();
		var values = new Dictionary<string, JsonNode>();
		// Recurses through every nested set; a set that names a property stores its first result's
		// value, and a later set with the same name overwrites it.
		void Collect(JsonNode set)
		{
			if (set["property"] != null) values[(string)set["property"]] = set["results"]![0]!["value"];
			foreach (var inner in set["data-sets"]!.AsArray()) Collect(inner);
		}
		// A time-out ends a test that never decides.
		foreach (var message in Programs.Analyse(server, ++lastId, Modes, model, parameters.Append(("Timeout", 60)).ToArray()))
			if ((string)message["type"] == "analysis-message") messages.Add((string)message["message"]);
			else if ((string)message["type"] == "analysis-results" && message["results"] != null) Collect(message["results"]);
		return (messages, values);
	}

	/// <summary>
	/// Parses the node's text with the invariant culture, so a value such as 2.25 reads the same on
	/// any locale.
	/// </summary>
	static double Number(JsonNode value) => double.Parse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture);

	[Fact]
	public void ValuesLongRunAveragesAndPtaTimeThroughTheServer()
	{
		var server = Programs.Start(Programs.Dll("Pelrifen.Server", "Pelrifen.Server"));
		// The reply to the version line is read and dropped, so later reads start with analysis
		// messages.
		server.StandardInput.WriteLine("{\"jani-versions\":[1]}");
		server.StandardOutput.ReadLine();

		// Okamoto and Adaptive do not apply to expected values: a warning, and confidence intervals.
		foreach (var method in new[] { "Okamoto", "Adaptive" })
		{
			var (messages, values) = Analyse(server, Dtmc, ("EvaluationMethod", method), ("Width", 0.05));
			Assert.Contains(messages, m => m.Contains("The evaluation method " + method + " does not apply to property \"Steps\""));
			// The ranges allow 0.1 either side of the exact 2.25 and 4.5 for sampling error.
			Assert.InRange(Number(values["Steps"]), 2.15, 2.35);
			Assert.InRange(Number(values["Cost"]), 4.4, 4.6);
			// With 2.25 expected steps, the bound below 2 is false and the bound above 2 is true.
			Assert.False((bool)values["Below"]);
			Assert.True((bool)values["Above"]);
		}
		// Auto decides a bound on an expected value.
		var auto = Analyse(server, Dtmc, ("Width", 0.05)).Values;
		Assert.False((bool)auto["Below"]);
		Assert.True((bool)auto["Above"]);

		var longRun = Analyse(server, LongRun).Messages;
		Assert.Contains(longRun, m => m.EndsWith("Property \"TimeOn\" is not supported by the simulator."));
		Assert.Contains(longRun, m => m.EndsWith("Property \"StepsOn\" is not supported by the simulator."));

		var uniform = Analyse(server, Pta("c >= 1"), ("ModelType", "RepresentativePTA"), ("Scheduler", "Uniform"), ("Width", 0.02)).Values;
		Assert.InRange(Number(uniform["By2"]), 3.0 / 7 - 0.03, 3.0 / 7 + 0.03);
		// The seven representatives 1, 1.5, ..., 4 sum to 17.5, so a uniform choice gives a mean
		// time of 17.5 / 7 = 2.5.
		Assert.InRange(Number(uniform["Time"]), 2.45, 2.55);
		var asap = Analyse(server, Pta("c > 1"), ("ModelType", "RepresentativePTA"), ("Scheduler", "ASAP"), ("Width", 0.02)).Values;
		// With the strict guard c > 1, the earliest representative is 1.5; ASAP fires there every
		// run, so the value is exact to six decimals.
		Assert.Equal(1.5, Number(asap["Time"]), 6);

		server.StandardInput.WriteLine("{\"type\":\"close\"}");
		// The server must exit within 20 seconds of the close request.
		Assert.True(server.WaitForExit(20000));
	}
}
