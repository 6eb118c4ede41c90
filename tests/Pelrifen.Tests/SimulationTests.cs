/*
 * Tests the modes simulation engine. Checks that statistical estimates land near exact values,
 * that comparisons are decided correctly under several evaluation methods, and that the
 * scheduler-sampling, rare-event, remote-worker, learning and nonlinear-flow paths give expected
 * answers. `Configure` fixes width and confidence for every run and lets a test add settings.
 * `FindResult` digs a named property's result out of the nested data sets. One test reaches the
 * internal `Sequentializer` by reflection to check its release order.
 */
using System.Net;
using System.Net.Sockets;
using Pelrifen.Simulation;
using Xunit;

namespace Pelrifen.Tests;

public class SimulationTests
{
	/// <summary>
	/// Engine id of the simulator.
	/// </summary>
	static readonly Guid Modes = SimulationComponents.SimulationAnalysisEngine;

	/// <summary>
	/// From s = 0: 3/10 to s = 2, 2/10 stay, 5/10 to s = 1. From s = 1: half to 2, half to 3.
	/// Reach: p = 0.3 + 0.2p + 0.5·0.5 gives p = 0.6875. Steps until s ≥ 2: E = 1 + 0.2E + 0.5·1
	/// gives E = 1.875.
	/// </summary>
	const string Dtmc = "option \"dtmc\";\nint(0..3) s = 0;\ntransient int(0..1) step = 0;\nproperty Reach = Pmax(<> (s == 2));\nproperty Steps = Xmax(S(step), s >= 2);\n\nprocess A() {\n  do {\n  :: when(s == 0) tau palt { :3: {= s = 2, step = 1 =} :2: {= s = 0, step = 1 =} :5: {= s = 1, step = 1 =} }\n  :: when(s == 1) tau palt { :1: {= s = 2, step = 1 =} :1: {= s = 3, step = 1 =} }\n  }\n}\n\nA()\n";

	/// <summary>
	/// The cast means this works only with the simulator's parameter type. `more` runs last, so a
	/// test may override the width or confidence set here.
	/// </summary>
	static void Configure(Pelrifen.Modularity.IParameterObject p, Action<SimulationAnalysisEngine.AnalysisParams> more = null)
	{
		var ap = (SimulationAnalysisEngine.AnalysisParams)p;
		ap.Width = 0.01;
		ap.Confidence = 0.95;
		more?.Invoke(ap);
	}

	[Fact]
	public void DtmcEstimatesAreWithinTheirInterval()
	{
		var errors = new Errors();
		var results = Analysis.Run(Modes, Dtmc, errors, p => Configure(p));
		Assert.Empty(errors.Real);
		// The tolerances allow for sampling error around the exact values derived for Dtmc.
		Assert.InRange(Analysis.Value(results, "Reach"), 0.6875 - 0.02, 0.6875 + 0.02);
		Assert.InRange(Analysis.Value(results, "Steps"), 1.875 - 0.1, 1.875 + 0.1);
	}

	[Theory]
	[InlineData(EvaluationMethod.SPRT, 0.6, true)]
	[InlineData(EvaluationMethod.SPRT, 0.75, false)]
	[InlineData(EvaluationMethod.CI, 0.6, true)]
	public void StatisticalEvaluationDecidesAComparison(EvaluationMethod method, double bound, bool holds)
	{
		var errors = new Errors();
		// Replaces Steps with a comparison. Invariant culture prints 0.6 with a dot in any locale.
		// With the true value 0.6875, ≥ 0.6 holds and ≥ 0.75 fails.
		var model = Dtmc.Replace("property Steps = Xmax(S(step), s >= 2);", "property Decide = Pmax(<> (s == 2)) >= " + bound.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";");
		var results = Analysis.Run(Modes, model, errors, p => Configure(p, ap => ap.EvaluationMethod = method));
		Assert.Empty(errors.Real);
		var decided = FindResult(results, "Decide");
		// The decided result's Value is converted to bool before comparing.
		Assert.Equal(holds, Convert.ToBoolean(decided.Value));
	}

	[Theory]
	[InlineData(EvaluationMethod.CI, 0.2, "True")]
	[InlineData(EvaluationMethod.Adaptive, 0.2, "True")]
	[InlineData(EvaluationMethod.CI, 0.9, "undecided")]
	public void SchedulerSamplingKeepsOnlyTheDecisionItsLowerBoundSupports(EvaluationMethod method, double bound, string decision)
	{
		// The sampled max. (0.75) only bounds the true max. from below: above 0.2 is sure, below 0.9 is not.
		var errors = new Errors();
		// Adds a strict comparison against the bound in place of Unsupported; the true maximum of
		// Mdp is 0.75.
		var model = ModelCheckingTests.Mdp.Replace("property Unsupported = Pmin([] (x == 2));\n", "property Decide = Pmax(<> (x == 2)) > " + bound.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";\n");
		// Scheduler sampling with 10 schedulers, combined with the evaluation method under test.
		var results = Analysis.Run(Modes, model, errors, p => Configure(p, ap => { ap.EvaluationMethod = method; ap.UseSchedulerSampling = true; ap.SchedulerCount = 10; }));
		Assert.Empty(errors.Real);
		// Compared as text, so a clear decision prints as "True", and an open one as "undecided".
		Assert.Equal(decision, Convert.ToString(FindResult(results, "Decide").Value));
	}

	[Fact]
	public void FixedEffortCountsATargetAtTheInitialState()
	{
		var errors = new Errors();
		// The initial state already has s == 0, so every run hits the target at once and the
		// estimate must be exactly 1.
		var results = Analysis.Run(Modes, "int(0..2) s = 0;\nproperty Initial = Pmax(<> (s == 0));\ndo {\n:: when(s == 0) palt { :1: {= s = 1 =} :1: {= s = 2 =} }\n}\n", errors,
			p => Configure(p, ap => { ap.RareEventSimulationMethod = RareEventSimulationMethod.FixedEffort; ap.Timeout = 30; }));
		Assert.Empty(errors.Real);
		Assert.Equal(1.0, Analysis.Value(results, "Initial"));
	}

	[Fact]
	public void SequentializerReleasesResultsRoundRobin()
	{
		// Threads 0, 1, 2; results arrive from 1, 0, 1, 2, 0 and must come out as 0, 1, 2, 0, 1.
		var assembly = typeof(SimulationComponents).Assembly;
		// Master and Sequentializer are reached by reflection. The Master arguments are passed as
		// given.
		var master = Activator.CreateInstance(assembly.GetType("Pelrifen.Simulation.Master")!, 0, false, string.Empty, string.Empty);
		var type = assembly.GetType("Pelrifen.Simulation.Sequentializer")!;
		var sequentializer = Activator.CreateInstance(type, master)!;
		for (int thread = 0; thread < 3; thread++)
			type.GetMethod("AddThread")!.Invoke(sequentializer, new object[] { thread });
		var released = new List<int>();
		foreach (int thread in new[] { 1, 0, 1, 2, 0 })
			foreach (object pair in (System.Collections.IEnumerable)type.GetMethod("AddResult")!.Invoke(sequentializer, new object[] { thread, null })!)
				released.Add((int)pair.GetType().GetProperty("Item1")!.GetValue(pair)!);
		Assert.Equal(new[] { 0, 1, 2, 0, 1 }, released);
	}

	/// <summary>
	/// Depth-first: returns the set's own result if its Property matches, or else the first
	/// non-null match among its children. Returns null if none match.
	/// </summary>
	static Pelrifen.Modularity.AnalysisResult FindResult(Pelrifen.Modularity.AnalysisDataSet set, string property)
		=> set.Property == property ? set.PropertyResult : set.DataSets.Select(d => FindResult(d, property)).FirstOrDefault(r => r != null);

	[Fact]
	public void CtmcMdpAndPta()
	{
		var errors = new Errors();
		var ctmc = Analysis.Run(Modes, "option \"ctmc\";\nint(0..1) x = 0;\nproperty T1 = Pmax(<>[T<=1] (x == 1));\n\nprocess A() {\n  rate(2) tau {= x = 1 =}; stop\n}\n\nA()\n", errors, p => Configure(p));
		// Same CTMC as in the model-checking tests, with the exact value 1 − e^(−2) and a
		// tolerance of 0.02.
		Assert.InRange(Analysis.Value(ctmc, "T1"), 1 - Math.Exp(-2) - 0.02, 1 - Math.Exp(-2) + 0.02);
		// The Uniform resolver picks each go alternative with probability 1/2, so Max is estimated
		// as 0.5 · 0.75 = 0.375, not the true maximum 0.75.
		var mdp = Analysis.Run(Modes, ModelCheckingTests.Mdp.Replace("property Unsupported = Pmin([] (x == 2));\n", ""), errors, p => Configure(p, ap => ap.Resolver = Resolver.Uniform));
		Assert.InRange(Analysis.Value(mdp, "Max"), 0.375 - 0.02, 0.375 + 0.02);
		// Under ASAP, a is taken as soon as c reaches 2, before b's guard c ≥ 3 can hold, so x ==
		// 2 is never reached.
		var pta = Analysis.Run(Modes, "action go, a, b;\nint(0..2) x = 0;\nproperty Late = Pmax(<> (x == 2));\n\nprocess A() {\n  clock c;\n  invariant(c <= 5) alt {\n  :: when(c >= 2) a {= x = 1 =}\n  :: when(c >= 3) b {= x = 2 =}\n  }\n}\n\nA()\n", errors, p => Configure(p, ap => ap.Scheduler = Scheduler.ASAP));
		// Checked once after all three runs, which share `errors`.
		Assert.Empty(errors.Real);
		Assert.Equal(0.0, Analysis.Value(pta, "Late"), 2);
	}

	[Fact]
	public void RemoteWorkerGivesTheSameEstimate()
	{
		// The server listens on loopback with the password that `ap.Password` must match below.
		int port = Programs.FreePort();
		using var cts = new CancellationTokenSource();
		var server = new RemoteWorkerServer(IPAddress.Loopback, port, 2, "secret", (m, s) => { });
		// A background thread, so the server does not keep the process alive. Cancelling cts ends
		// `Run`.
		var thread = new Thread(() => server.Run(cts.Token)) { IsBackground = true };
		thread.Start();
		// Blocks until the port accepts connections, so the first run can reach the worker.
		Programs.WaitForPort(port);
		var errors = new Errors();
		var results = Analysis.Run(Modes, Dtmc, errors, p => Configure(p, ap => { ap.Hosts = new[] { "127.0.0.1:" + port }; ap.Password = "secret"; }));
		Assert.Empty(errors.Real);
		Assert.InRange(Analysis.Value(results, "Reach"), 0.6875 - 0.02, 0.6875 + 0.02);
		// Learning with local threads too: Far runs long on the local threads; Near ends first, and the remote threads then take Far's job.
		var model = "action go;\nint(0..200) c = 0;\nproperty Far = Pmax(<> (c == 200));\nproperty Near = Pmin(<> (c >= 1));\n\nprocess A() {\n  do {\n  :: when(c < 200) go {= c = c + 1 =}\n  :: when(c < 200) go palt { :1: {= c = c + 1 =} :1: {= c = c =} }\n  }\n}\n\nA()\n";
		// Near: even if the self-loop alternative is always chosen, c leaves 0 with probability 1.
		// Far: c can always still grow, so both reach probability 1. `Width` 0.05 overrides
		// Configure's 0.01, because `more` runs after it.
		var learned = Analysis.Run(Modes, model, errors, p => Configure(p, ap => { ap.Hosts = new[] { "127.0.0.1:" + port }; ap.Password = "secret"; ap.UseLocalThreadsToo = true; ap.ThreadCount = 2; ap.LearningMethod = LearningMethod.QLearning; ap.LearningSpec = "final-rate=0.001"; ap.Width = 0.05; }));
		cts.Cancel();
		Assert.Empty(errors.Real);
		Assert.Equal(1.0, Analysis.Value(learned, "Near"));
		Assert.Equal(1.0, Analysis.Value(learned, "Far"));
	}

	/// <summary>
	/// Builds a JANI model: continuous x starts at 0.5 with x' = 2x while x ≤ 5. An edge needing s
	/// == 0 and x ≥ 1 sets s = 1. The property is time-bounded reachability of s == 1 within
	/// `bound`.
	/// </summary>
	static string Flow(double bound) => "{\"jani-version\": 1, \"name\": \"flow\", \"type\": \"sha\", \"variables\": [{\"name\": \"x\", \"type\": \"continuous\", \"initial-value\": 0.5}, {\"name\": \"s\", \"type\": {\"kind\": \"bounded\", \"base\": \"int\", \"lower-bound\": 0, \"upper-bound\": 1}, \"initial-value\": 0}]," +
		" \"properties\": [{\"name\": \"p\", \"expression\": {\"op\": \"filter\", \"fun\": \"max\", \"states\": {\"op\": \"initial\"}, \"values\": {\"op\": \"Pmax\", \"exp\": {\"op\": \"U\", \"left\": true, \"right\": {\"op\": \"=\", \"left\": \"s\", \"right\": 1}, \"time-bounds\": {\"upper\": " + bound.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}}}}}]," +
		" \"automata\": [{\"name\": \"a\", \"locations\": [{\"name\": \"l\", \"time-progress\": {\"exp\": {\"op\": \"\u2227\", \"left\": {\"op\": \"=\", \"left\": {\"op\": \"der\", \"var\": \"x\"}, \"right\": {\"op\": \"*\", \"left\": 2, \"right\": \"x\"}}, \"right\": {\"op\": \"\u2264\", \"left\": \"x\", \"right\": 5}}}}], \"initial-locations\": [\"l\"]," +
		" \"edges\": [{\"location\": \"l\", \"guard\": {\"exp\": {\"op\": \"\u2227\", \"left\": {\"op\": \"=\", \"left\": \"s\", \"right\": 0}, \"right\": {\"op\": \"\u2265\", \"left\": \"x\", \"right\": 1}}}, \"destinations\": [{\"location\": \"l\", \"assignments\": [{\"ref\": \"s\", \"value\": 1}]}]}]}], \"system\": {\"elements\": [{\"automaton\": \"a\"}]}}";

	[Theory]
	[InlineData(0.34, 0.0)]
	[InlineData(0.35, 1.0)]
	public void NonlinearFlowCrossesTheGuardAtItsTime(double bound, double probability)
	{
		// x' = 2x from 0.5 reaches the guard x >= 1 at ln 2 / 2 = 0.3466, where the edge is taken at once.
		var errors = new Errors();
		// The JANI toolchain loads the model, then the engine is called directly with default
		// parameters and no experiments, bypassing `Analysis.Run`.
		var model = TestSetup.Load(Pelrifen.Automaton.AutomatonComponents.JaniInputToolchain, "flow.jani", Flow(bound), errors);
		var engine = Pelrifen.Modularity.Components.GetRequired<Pelrifen.Modularity.IAnalysisEngine>(Modes);
		var parameters = engine.GetDefaultAnalysisParameters();
		Configure(parameters, ap => { ap.Scheduler = Scheduler.ASAP; ap.IntegrationSpec = "infinity=100"; });
		var results = engine.Analyze(parameters, model, Array.Empty<Pelrifen.Modularity.IExperiment>(), TestSetup.NewState(), errors);
		Assert.Empty(errors.Real);
		// 0.34 lies before the crossing time ≈ 0.3466 and 0.35 after it, so the probabilities are
		// 0 and 1 to six places.
		Assert.Equal(probability, Analysis.Value(results, "p"), 6);
	}

	[Fact]
	public void UnsupportedPropertyIsAnError()
	{
		var errors = new Errors();
		// Nested replaces Steps. The exact message must be among the real errors, yet Reach is
		// still estimated.
		var results = Analysis.Run(Modes, Dtmc.Replace("property Steps = Xmax(S(step), s >= 2);", "property Nested = Pmax(<> (Pmin(<> (s == 2)) > 0.5));"), errors, p => Configure(p));
		Assert.Contains(errors.Real, e => e.Message == "Property \"Nested\" is not supported by the simulator.");
		Assert.InRange(Analysis.Value(results, "Reach"), 0.6875 - 0.02, 0.6875 + 0.02);
	}
}
