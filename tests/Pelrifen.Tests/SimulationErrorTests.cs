using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using Xunit;

namespace Pelrifen.Tests;

public class SimulationErrorTests
{
	static readonly string Server = Programs.Dll("Pelrifen.Server", "Pelrifen.Server");
	static readonly string Executable = Programs.Dll("Pelrifen.Executable", "Pelrifen.Executable");

	const string Dtmc = "option \"dtmc\";\nint(0..2) s = 0;\nproperty Reach = Pmax(<> (s == 2));\n\nprocess A() {\n  when(s == 0) tau palt { :1: {= s = 1 =} :3: {= s = 2 =} }\n}\n\nA()\n";
	const string Mdp = "int(0..3) s = 0;\nproperty Max = Pmax(<> (s == 2));\nproperty Min = Pmin(<> (s == 2));\n\nprocess A() {\n  do {\n  :: when(s == 0) tau palt { :1: {= s = 2 =} :1: {= s = 3 =} }\n  :: when(s == 0) tau palt { :3: {= s = 2 =} :1: {= s = 3 =} }\n  }\n}\n\nA()\n";
	// Six steps up, each with probability 1/4: (1/4)^6 = 2.44140625e-4.
	const string Rare = "option \"dtmc\";\nint(0..10) s = 0;\nproperty Rare = Pmax(<> (s == 6));\n\nprocess A() {\n  do {\n  :: when(s < 6) tau palt { :1: {= s = s + 1 =} :3: {= s = 10 =} }\n  }\n}\n\nA()\n";
	const string TwoProcesses = "option \"dtmc\";\nint(0..10) x = 0;\nint(0..10) y = 0;\nproperty Rare = Pmax(<> (x == 6));\nproperty Mixed = Pmax(<> (x + y == 12 || x == 6));\n\nprocess A() {\n  do {\n  :: when(x < 6) tau palt { :1: {= x = x + 1 =} :3: {= x = 10 =} }\n  }\n}\n\nprocess B() {\n  do {\n  :: when(y < 6) tau palt { :1: {= y = y + 1 =} :3: {= y = 10 =} }\n  }\n}\n\npar {\n:: A()\n:: B()\n}\n";
	const string Ma = "int(0..10) s = 0;\nint(0..1) d = 0;\nproperty Rare = Pmax(<> (s == 6));\n\nprocess A() {\n  do {\n  :: when(s < 6) rate(1) {= s = s + 1 =}\n  :: when(s < 6) rate(3) {= s = 10 =}\n  :: when(s == 2 && d == 0) tau {= d = 1 =}\n  }\n}\n\nA()\n";
	// Nine choices of one component, the best reaching s == 2 with probability 9/10.
	static readonly string Nine = "int(0..3) s = 0;\nint(0..1) t = 0;\nproperty Max = Pmax(<> (s == 2));\n\nprocess A() {\n  do {\n" + string.Concat(Enumerable.Range(1, 9).Select(i => "  :: when(s == 0) tau palt { :" + i + ": {= s = 2 =} :1: {= s = 3 =} }\n")) + "  }\n}\n\nprocess B() {\n  when(t == 0) tau {= t = 1 =}; stop\n}\n\npar { :: A() :: B() }\n";
	const string Pta = "action a, b;\nint(0..2) x = 0;\nproperty Late = Pmax(<> (x == 2));\n\nprocess A() {\n  clock c;\n  invariant(c <= 5) alt {\n  :: when(c >= 2) a {= x = 1 =}\n  :: when(c >= 3) b {= x = 2 =}\n  }\n}\n\nA()\n";

	/// <summary>
	/// A session with the JANI server on its standard streams, analysing with the engine "modes".
	/// </summary>
	sealed class Session : IDisposable
	{
		readonly Process process = Programs.Start(Server);
		readonly string engine;
		int id = 1;

		public Session()
		{
			Send("{\"jani-versions\":[1]}");
			Read();
			Send("{\"type\":\"analysis-engines\",\"id\":1}");
			engine = (string)Read()["engines"]!.AsArray().Single(e => (string)e!["name"] == "modes")!["id"];
		}

		void Send(string line) => process.StandardInput.WriteLine(line);

		JsonNode Read() => Programs.Receive(process);

		/// <summary>
		/// Runs an analysis to its end and gives its error messages and its results.
		/// </summary>
		public (List<string> Errors, JsonNode Results) Analyse(string model, params (string Name, JsonNode Value)[] parameters)
		{
			var errors = new List<string>();
			JsonNode results = null;
			foreach (var message in Programs.Analyse(process, ++id, engine, model, parameters))
				if ((string)message["type"] == "analysis-results") results = message["results"];
				else if ((string)message["type"] == "analysis-message" && (string)message["severity"] == "error") errors.Add((string)message["message"]);
			return (errors, results);
		}

		/// <summary>
		/// Closes the session and tells whether the server then ends.
		/// </summary>
		public bool Ends()
		{
			Send("{\"type\":\"close\"}");
			return process.WaitForExit(20000);
		}

		public void Dispose()
		{
			if (!process.HasExited && !Ends()) process.Kill(true);
		}
	}

	static JsonNode Property(JsonNode set, string name) => set == null ? null
		: (string)set["property"] == name ? set : set["data-sets"]!.AsArray().Select(d => Property(d, name)).FirstOrDefault(d => d != null);

	static double[] Interval(JsonNode results, string label, string property = "Rare")
		=> ((string)Property(results, property)!["results"]!.AsArray().First(r => (string)r!["label"] == label)!["value"]).Trim('[', ']').Split(", ").Select(b => double.Parse(b, CultureInfo.InvariantCulture)).ToArray();

	static double Estimate(JsonNode results, string property)
		=> (double)Property(results, property)!["results"]!.AsArray().First(r => ((string)r!["label"]).StartsWith("Estimated"))!["value"]!;

	[Fact]
	public void RemoteWorkerServesARunNamedByTheJaniClient()
	{
		Assert.Contains("Usage:", Programs.Run(Executable, "", "remote-worker", "127.0.0.1", "abc", "2", "secret"));
		Assert.Contains("Usage:", Programs.Run(Executable, "", "remote-worker", "999.1.1.1", "15293", "2", "secret"));
		int port = Programs.FreePort();
		var worker = Programs.Start(Executable, "remote-worker", "127.0.0.1", port.ToString(), "2", "secret");
		try
		{
			Programs.WaitForPort(port);
			using var session = new Session();
			var served = session.Analyse(Dtmc, ("HostList", "127.0.0.1:" + port), ("Password", "secret"));
			Assert.Empty(served.Errors);
			Assert.InRange(Estimate(served.Results, "Reach"), 0.73, 0.77);
			var refused = session.Analyse(Dtmc, ("HostList", "127.0.0.1:" + port), ("Password", "wrong"));
			Assert.Contains(refused.Errors, e => e.Contains("refused the connection"));
		}
		finally
		{
			worker.Kill(true);
		}
	}

	[Fact]
	public void EachOfferedChoiceEndsWithAResultOrAnError()
	{
		using var session = new Session();
		// Job-ending errors on the workers, and failures that used to end the server process.
		Assert.Contains("m.pel: Run length exceeded.", session.Analyse(Rare, ("MaxRunLength", 1)).Errors);
		Assert.NotEmpty(session.Analyse(Dtmc, ("RareEventSimulationMethod", "FixedSuccess")).Errors);
		Assert.NotEmpty(session.Analyse(Pta, ("ModelType", "ZonePTA")).Errors);
		// Default and offered choices that give results.
		var sta = session.Analyse(Dtmc, ("STASchedulerClass", ""));
		Assert.Empty(sta.Errors);
		Assert.InRange(Estimate(sta.Results, "Reach"), 0.73, 0.77);
		foreach (var choice in new (string, JsonNode)[] { ("UseSchedulerSampling", true), ("LearningMethod", "QLearning") })
		{
			// One thread: learning runs must not count toward the runs that the estimate needs.
			var (errors, results) = session.Analyse(Mdp, choice, ("SchedulerSamplingStrategy", "Auto"), ("LearningSpec", "final-rate=0.001"), ("ThreadCount", 1));
			Assert.Empty(errors);
			Assert.InRange(Estimate(results, "Max"), 0.73, 0.77);
			Assert.InRange(Estimate(results, "Min"), 0.48, 0.52);
		}
		// Distributed schedulers learnt on two threads, for a component with nine choices.
		var distributed = session.Analyse(Nine, ("LearningMethod", "QLearning"), ("LearningSpec", "scheduler=distributed,final-rate=0.001"), ("ThreadCount", 2));
		Assert.Empty(distributed.Errors);
		Assert.InRange(Estimate(distributed.Results, "Max"), 0.5, 0.92);
		// A trace file written by each job of scheduler sampling.
		var traceFile = Path.GetTempFileName();
		try
		{
			Assert.Empty(session.Analyse(Mdp, ("TraceFile", traceFile), ("UseSchedulerSampling", true), ("SchedulerSamplingStrategy", "Sequential"), ("SchedulerCount", 3)).Errors);
		}
		finally
		{
			File.Delete(traceFile);
		}
		// Each rare-event method and each way of choosing levels: the interval holds the probability.
		foreach (var (method, levels) in new[] { ("Restart", "ExpectedSuccess"), ("FixedEffort", "SequentialMonteCarlo"), ("WeightedFixedEffort", "StaticNumber"), ("Restart", "StaticWidth"), ("WeightedFixedEffort", "Manual") })
		{
			var (errors, results) = session.Analyse(Rare, ("RareEventSimulationMethod", method), ("SplittingLevelCalculation", levels), ("ManualSplittingLevels", "2:4,4:4,6:4"), ("IsRelativeWidth", true), ("Width", 0.1), ("Confidence", 0.999));
			Assert.Empty(errors);
			var interval = Interval(results, "Confidence interval");
			Assert.InRange(Math.Pow(0.25, 6), interval[0], interval[1]);
		}
		// A property over the variables of two processes cannot be split and is skipped; the other is evaluated.
		var split = session.Analyse(TwoProcesses, ("RareEventSimulationMethod", "Restart"), ("Resolver", "Uniform"), ("IsRelativeWidth", true), ("Width", 0.1), ("Confidence", 0.999));
		Assert.Empty(split.Errors);
		var kept = Interval(split.Results, "Confidence interval");
		Assert.InRange(Math.Pow(0.25, 6), kept[0], kept[1]);
		// A state with both a tau and rates: the importance function from probabilities still splits into levels.
		var ma = session.Analyse(Ma, ("RareEventSimulationMethod", "Restart"), ("ImportanceFunctionCalculation", "Probability"), ("IsRelativeWidth", true), ("Width", 0.1), ("Confidence", 0.999));
		Assert.Empty(ma.Errors);
		var importance = Property(ma.Results, "Rare")!["data-sets"]!.AsArray().First(d => (string)d!["label"] == "Importance function")!;
		Assert.True((int)importance["results"]!.AsArray().First(r => (string)r!["label"] == "Levels")!["value"]! > 1);
		// The SPRT without a bound: the automatic estimate of the uniform choices' 5/8.
		var sprt = session.Analyse(Mdp, ("EvaluationMethod", "SPRT"), ("Resolver", "Uniform")).Results;
		Assert.StartsWith("Estimated", (string)Property(sprt, "Max")!["results"]![0]!["label"]);
		Assert.InRange(Estimate(sprt, "Max"), 0.605, 0.645);
		// RESTART evaluates each property that shares its runs.
		var restart = session.Analyse(Mdp, ("UseSchedulerSampling", true), ("SchedulerSamplingStrategy", "Sequential"), ("SchedulerCount", 10), ("RareEventSimulationMethod", "Restart"), ("Confidence", 0.999)).Results;
		foreach (var (property, value) in new[] { ("Max", 0.75), ("Min", 0.5) })
		{
			var interval = Interval(restart, property + ". confidence interval", property);
			Assert.InRange(value, interval[0], interval[1]);
		}
		// The empty STA scheduler class: the best blind scheduler takes b after a uniform delay in [2, 5], 2/3.
		Assert.InRange(Estimate(session.Analyse(Pta, ("UseSchedulerSampling", true), ("SchedulerSamplingStrategy", "Sequential"), ("Scheduler", "Uniform"), ("SchedulerCount", 10)).Results, "Late"), 0.63, 0.70);
		// Per-scheduler levels where no scheduler is sampled: the levels are computed once.
		var once = Interval(session.Analyse(Rare, ("RareEventSimulationMethod", "Restart"), ("ImportanceFunctionCalculation", "Probability"), ("SplittingLevelCalculation", "StaticNumber"), ("PerSchedulerLevels", true), ("IsRelativeWidth", true), ("Width", 0.1), ("Confidence", 0.999)).Results, "Confidence interval");
		Assert.InRange(Math.Pow(0.25, 6), once[0], once[1]);
		// A combination that the simulation rejects stops its workers, so the server ends at close.
		Assert.NotEmpty(session.Analyse(Mdp, ("UseSchedulerSampling", true), ("SchedulerSamplingStrategy", "Smart"), ("RareEventSimulationMethod", "Restart"), ("PerSchedulerLevels", true)).Errors);
		Assert.True(session.Ends());
	}

	[Fact]
	public void RareEventIntervalsFollowTheConfidenceOfEachAnalysis()
	{
		using var session = new Session();
		// A thousand sampled schedulers ask for quantiles beyond the library's search range; the interval bounds the max.
		var sampled = session.Analyse(Rare, ("UseSchedulerSampling", true), ("SchedulerSamplingStrategy", "Sequential"), ("RareEventSimulationMethod", "Restart"), ("Confidence", 0.6));
		Assert.Empty(sampled.Errors);
		var bound = Interval(sampled.Results, "Max. confidence interval");
		Assert.InRange(Math.Pow(0.25, 6), bound[0], bound[1]);
		// The same runs at a higher confidence in the same server give a wider interval.
		var low = Interval(session.Analyse(Rare, ("RareEventSimulationMethod", "Restart"), ("Seed", 7), ("Confidence", 0.6)).Results, "Confidence interval");
		var high = Interval(session.Analyse(Rare, ("RareEventSimulationMethod", "Restart"), ("Seed", 7), ("Confidence", 0.999)).Results, "Confidence interval");
		Assert.True(high[0] < low[0] && low[1] < high[1]);
	}
}
