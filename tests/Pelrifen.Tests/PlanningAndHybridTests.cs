/*
 * Tests two engines. The planning engine analyses the MDP text shared with ModelCheckingTests,
 * with two property lines cut out, and must refuse the DTMC die model with an error. The Phaver
 * engine analyses the one-automaton PTA below, loaded through the JANI toolchain. It either reads
 * a prepared graph file or runs on the defaults. Each result for reach1 is checked against the
 * value that the graph or the model gives.
 */
using Pelrifen.Automaton;
using Pelrifen.Hybrid;
using Pelrifen.Modularity;
using Pelrifen.Planning;
using Xunit;

namespace Pelrifen.Tests;

public class PlanningAndHybridTests
{
	[Fact]
	public void PlanningReachesTheGoalAroundADeadEnd()
	{
		var errors = new Errors();
		// Taking the probabilistic choice reaches the goal with 3/4; x == 1 is a dead end.
		var results = Analysis.Run(PlanningComponents.PlanningAnalysisEngine, ModelCheckingTests.Mdp.Replace("property Step = Pmax(<>[S<=1] (x == 2));\n", "").Replace("property Unsupported = Pmin([] (x == 2));\n", ""), errors);
		Assert.Empty(errors.Real);
		Assert.Equal(0.75, Analysis.Value(results, "Max"), 5);
		Assert.Equal(0.0, Analysis.Value(results, "Min"), 5);
	}

	[Fact]
	public void PlanningRejectsADtmc()
	{
		var errors = new Errors();
		// The refusal shows as a null result together with this exact message in errors.Real.
		Assert.Null(Analysis.Run(PlanningComponents.PlanningAnalysisEngine, ModelCheckingTests.Die, errors));
		Assert.Contains(errors.Real, e => e.Message == "DTMC models are not supported.");
	}

	/// <summary>
	/// One clock x and s in 0..2. The location lets time pass only while x ≤ 1, and the single edge
	/// needs s == 0 and x ≥ 1, so it fires at x == 1. It sets s to 1 with 0.25 or to 2 with 0.75
	/// and resets x, and no edge leaves s != 0, so Pmax of reaching s == 1 is 0.25.
	/// </summary>
	public const string Pta = @"{
 ""jani-version"": 1, ""name"": ""pta1"", ""type"": ""pta"",
 ""variables"": [ {""name"":""x"",""type"":""clock"",""initial-value"":0},
  {""name"":""s"",""type"":{""kind"":""bounded"",""base"":""int"",""lower-bound"":0,""upper-bound"":2},""initial-value"":0} ],
 ""properties"": [ {""name"":""reach1"",""expression"":{""op"":""filter"",""fun"":""max"",""values"":{""op"":""Pmax"",""exp"":{""op"":""U"",""left"":true,""right"":{""op"":""="",""left"":""s"",""right"":1}}},""states"":{""op"":""initial""}}} ],
 ""automata"":[{""name"":""A"",""locations"":[{""name"":""l"",""time-progress"":{""exp"":{""op"":""≤"",""left"":""x"",""right"":1}}}],""initial-locations"":[""l""],""edges"":[
   {""location"":""l"",""guard"":{""exp"":{""op"":""∧"",""left"":{""op"":""="",""left"":""s"",""right"":0},""right"":{""op"":""≥"",""left"":""x"",""right"":1}}},""destinations"":[
     {""location"":""l"",""probability"":{""exp"":0.25},""assignments"":[{""ref"":""s"",""value"":1},{""ref"":""x"",""value"":0}]},
     {""location"":""l"",""probability"":{""exp"":0.75},""assignments"":[{""ref"":""s"",""value"":2},{""ref"":""x"",""value"":0}]}]} ]}],
 ""system"":{""elements"":[{""automaton"":""A""}]}
}";

	/// <summary>
	/// Analyses Pta with the Phaver engine's default parameters. A non-null graph text is written
	/// to a new temporary file and set as InputGraphFile; null keeps the defaults. Returns whatever
	/// Analyze returns, which is null when the graph is rejected.
	/// </summary>
	static AnalysisDataSet Prohver(string graph, Errors errors)
	{
		var model = TestSetup.Load(AutomatonComponents.JaniInputToolchain, "pta.jani", Pta, errors);
		var engine = Components.GetRequired<IAnalysisEngine>(PhaverComponents.PhaverAnalysisEngine);
		var parameters = (PhaverAnalysisEngine.AnalysisParams)engine.GetDefaultAnalysisParameters();
		if (graph != null)
		{
			var file = Path.GetTempFileName();
			File.WriteAllText(file, graph);
			parameters.InputGraphFile = new FileInfo(file);
		}
		return engine.Analyze(parameters, model, Array.Empty<IExperiment>(), TestSetup.NewState(), errors);
	}

	[Fact]
	public void ProhverReadsAGraphFile()
	{
		var errors = new Errors();
		// From state 1, distribution a reaches the unsafe state 4 with 0.5 and state 2 with 0.5,
		// and from 2, c reaches it with 0.6: Pmax = 0.5 + 0.5 * 0.6.
		var results = Prohver("INIT\n1\nUNSAFE\n4\nDISTRIBUTIONS\na0 1 0.5\na1 1 0.5\nb0 2 0.3\nb1 2 0.7\nc0 3 0.6\nc1 3 0.4\nTRANSITIONS\n1 2 a0\n1 4 a1\n1 4 b0\n1 3 b1\n2 4 c0\n2 3 c1\nEND\n", errors);
		Assert.Empty(errors.Real);
		Assert.Equal(0.8, Analysis.Value(results, "reach1"), 6);
		// Three thirds printed with six digits sum to 0.999999, within the rounding of the print.
		var thirds = Prohver("INIT\n1\nUNSAFE\n2\nDISTRIBUTIONS\na0 1 0.333333\na1 1 0.333333\na2 1 0.333333\nTRANSITIONS\n1 2 a0\n1 3 a1\n1 3 a2\nEND\n", errors);
		Assert.Empty(errors.Real);
		Assert.Equal(0.333333, Analysis.Value(thirds, "reach1"), 5);
		// The line for a0 lacks its probability, so the graph is refused with a null result and an
		// "invalid distribution" error.
		Assert.Null(Prohver("INIT\n1\nUNSAFE\n2\nDISTRIBUTIONS\na0 1\nTRANSITIONS\n1 2 a0\nEND\n", errors));
		Assert.Contains(errors.Real, e => e.Message.Contains("invalid distribution"));
	}

	[Fact]
	public void ProhverRunsTheVerifier()
	{
		var errors = new Errors();
		// With no graph file the result must match the model's own 0.25.
		var results = Prohver(null, errors);
		Assert.Empty(errors.Real);
		Assert.Equal(0.25, Analysis.Value(results, "reach1"), 6);
	}
}
