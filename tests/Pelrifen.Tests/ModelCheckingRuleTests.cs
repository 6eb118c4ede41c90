using System.Text.Json.Nodes;
using Xunit;

namespace Pelrifen.Tests;

public class ModelCheckingRuleTests
{
	static readonly string Server = Programs.Dll("Pelrifen.Server", "Pelrifen.Server");
	const string Mcsta = "pelrifenToolsetEnginea25cb97e6eef432eaf599bcd9ab68e8a";

	// Rewards 1 to 3 per step; by hand Pmin 0.4 and Pmax 0.85 within cost 4. State 3 is entered by
	// a reward step and keeps the deadlock fix's self-loop.
	const string RewardBounded = @"int(0..3) s = 0;
transient int(0..3) cost = 0;
property Min = Pmin(<>[S(cost)<=4] (s == 2));
property Max = Pmax(<>[S(cost)<=4] (s == 2));
process A() {
  do {
  :: when(s == 0) palt { :1: {= s = 2, cost = 3 =} :1: {= s = 0, cost = 1 =} }
  :: when(s == 0) palt { :2: {= s = 2, cost = 2 =} :3: {= s = 1, cost = 2 =} }
  :: when(s == 1) palt { :1: {= s = 0, cost = 1 =} :1: {= s = 3, cost = 1 =} }
  }
}
A()
";

	// After a reward step, states 1 and 2 move between each other with zero reward, and only 2
	// leaves, with cost 1; state 5 takes cost 3. By hand Pmin 3/4 within cost 4 (1 and 2 may loop
	// forever) and Pmax 1/4 within cost 2.
	const string ZeroRewardCycle = @"int(0..5) s = 0;
transient int(0..3) cost = 0;
property Min = Pmin(<>[S(cost)<=4] (s == 4));
property Max = Pmax(<>[S(cost)<=2] (s == 4));
do {
:: when(s == 0) palt { :1: {= s = 1, cost = 1 =} :3: {= s = 5, cost = 1 =} }
:: when(s == 1) {= s = 2 =}
:: when(s == 2) {= s = 1 =}
:: when(s == 2) {= s = 4, cost = 1 =}
:: when(s == 5) {= s = 4, cost = 3 =}
}
";

	// Each try at c >= 1 succeeds with 1/2 and restarts the clock; quitting gives up.
	const string Pta = @"action go, quit;
int(0..2) s = 0;
property Max = Pmax(<> (s == 2));
property Min = Pmin(<> (s == 2));
property Time = Xmin(T, s == 2);
property Bounded = Pmax(<>[T<=3] (s == 2));

process A() {
  clock c;
  invariant(s != 0 || c <= 2) alt {
  :: when(s == 0 && c >= 1) go palt { :1: {= s = 2 =} :1: {= c = 0 =} }
  :: when(s == 0) quit {= s = 1 =}
  };
  A()
}

A()
";

	// The first choice stays in an end component forever; the second reaches x == 2 with 3/4.
	const string EndComponent = @"action stay, go;
int(0..2) x = 0;
property Max = Pmax(<> (x == 2));

process A() {
  do {
  :: when(x == 0) stay
  :: when(x == 0) go palt { :1: {= x = 1 =} :3: {= x = 2 =} }
  }
}

A()
";

	// As EndComponent under a reward bound; going costs nothing, so bound 1 starts at the value 3/4
	// of bound 0 and staying ties with it.
	const string RewardBoundedEndComponent = @"action stay, go;
int(0..2) x = 0;
transient int(0..1) cost = 0;
property Max = Pmax(<>[S(cost)<=2] (x == 2));

process A() {
  do {
  :: when(x == 0) stay
  :: when(x == 0) go palt { :1: {= x = 1 =} :3: {= x = 2 =} }
  }
}

A()
";

	// After cost 1, state 1 loops with 1/2 and reaches 2 with 1/8: by hand Pmax 1/4 within cost 1.
	// State elimination meets a transition with two branches into one state.
	const string TwoBranchesIntoOneState = @"int(0..4) s = 0;
transient int(0..1) cost = 0;
property Max = Pmax(<>[S(cost)<=1] (s == 2));
do {
:: when(s == 0) {= s = 1, cost = 1 =}
:: when(s == 1) palt { :1: {= s = 2 =} :1: {= s = 3 =} :2: {= s = 4 =} :4: {= s = 1 =} }
:: when(s == 1) {= s = 3 =}
:: when(s == 4) {= s = 3 =}
}
";

	// By hand 1/2 within one step and 1/2 + 1/2 * 1/4 = 0.625 within two; no path reaches anything,
	// not even the initial state, in fewer than 0 steps.
	const string StepBounds = @"int(0..3) s = 0;
property Lt2 = Pmax(<>[S<2] (s == 2));
property Le2 = Pmax(<>[S<=2] (s == 2));
property Lt0 = Pmax(<>[S<0] (s == 2));
property Lt0Initial = Pmax(<>[S<0] (s == 0));
do {
:: when(s == 0) palt { :1: {= s = 2 =} :1: {= s = 1 =} }
:: when(s == 1) palt { :1: {= s = 2 =} :3: {= s = 3 =} }
}
";

	// The second cost step follows a coin flip, so by hand Pmax 0 within cost 1 and 1/2 within 2.
	const string LaterCost = @"int(0..4) s = 0;
transient int(0..1) cost = 0;
property One = Pmax(<>[S(cost)<=1] (s == 4));
property Two = Pmax(<>[S(cost)<=2] (s == 4));
do {
:: when(s == 0) {= s = 1, cost = 1 =}
:: when(s == 1) palt { :1: {= s = 2 =} :1: {= s = 3 =} }
:: when(s == 2) {= s = 4, cost = 1 =}
}
";

	// Each try succeeds with 1/4 and restarts the clock; trying at once gives Pmax 1/2 within time
	// 2, waiting a time unit before each try Pmin 1/4.
	const string Tries = @"action go, tr;
int(0..3) s = 0;
property Max = Pmax(<>[T<=2] (s == 2));
property Min = Pmin(<>[T<=2] (s == 2));
process A() {
  clock c;
  invariant(s >= 2 || c <= 1) alt {
  :: when(s == 0 && c >= 1) go {= s = 1 =}
  :: when(s == 1) tr palt { :1: {= s = 2 =} :1: {= s = 3 =} :2: {= s = 1 =} }
  };
  A()
}
A()
";

	// States 1 and 2 move between each other with zero reward, and only 2 leaves, with cost 1;
	// going straight costs 5. By hand Xmin 1 (looping forever never reaches s == 3).
	const string ZeroRewardEndComponent = @"int(0..3) s = 0;
transient int(0..5) cost = 0;
property Min = Xmin(S(cost), s == 3);
do {
:: when(s == 0) {= s = 1 =}
:: when(s == 0) {= s = 3, cost = 5 =}
:: when(s == 1) {= s = 2 =}
:: when(s == 2) {= s = 1 =}
:: when(s == 2) {= s = 3, cost = 1 =}
}
";

	// Nothing is reached within time 0; switch-step must not fail on the zero bound.
	const string ZeroTimeBound = @"option ""ctmc"";
int(0..1) x = 0;
property T0 = Pmax(<>[T<=0] (x == 1));

process A() {
  rate(2) tau {= x = 1 =}; stop
}

A()
";

	[Fact]
	public void ServerAnswersHandComputedValues()
	{
		var schedulerFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
		var process = Programs.Start(Server);
		try
		{
			process.StandardInput.WriteLine("{\"jani-versions\":[1]}");
			process.StandardOutput.ReadLine();
			var vi = Analyse(process, RewardBounded);
			Assert.Equal(0.4, Value(vi, "Min"), 6);
			Assert.Equal(0.85, Value(vi, "Max"), 6);
			var se = Analyse(process, RewardBounded, ("RewardBoundedTechnique", "StateElimination"));
			Assert.Equal(0.4, Value(se, "Min"), 6);
			Assert.Equal(0.85, Value(se, "Max"), 6);
			var cycle = Analyse(process, ZeroRewardCycle, ("RewardBoundedTechnique", "StateElimination"));
			Assert.Equal(0.75, Value(cycle, "Min"), 6);
			Assert.Equal(0.25, Value(cycle, "Max"), 6);
			Assert.Equal(0.25, Value(Analyse(process, TwoBranchesIntoOneState, ("RewardBoundedTechnique", "StateElimination")), "Max"), 6);
			var steps = Analyse(process, StepBounds);
			Assert.Equal(0.5, Value(steps, "Lt2"), 6);
			Assert.Equal(0.625, Value(steps, "Le2"), 6);
			Assert.Equal(0, Value(steps, "Lt0"), 6);
			Assert.Equal(0, Value(steps, "Lt0Initial"), 6);
			var pta = Analyse(process, Pta);
			Assert.Equal(1, Value(pta, "Max"), 4);
			Assert.Equal(0, Value(pta, "Min"), 6);
			Assert.Equal(2, Value(pta, "Time"), 4);
			Assert.Equal(0.875, Value(pta, "Bounded"), 6);
			// Interval iteration ends a bound only when every state's interval is narrow.
			var ii = Analyse(process, LaterCost, ("AnalysisTechnique", "IntervalIteration"));
			Assert.Equal(0, Value(ii, "One"), 2);
			Assert.Equal(0.5, Value(ii, "Two"), 2);
			// Looping at cost bound 0 with value 0 still ends with relative widths.
			Assert.Equal(1, Value(Analyse(process, LaterCost.Replace(":1: {= s = 3 =}", ":3: {= s = 1 =}"), ("AnalysisTechnique", "IntervalIteration"), ("IsRelativeWidth", true)), "Two"), 2);
			Assert.Equal(0, Value(Analyse(process, ZeroTimeBound, ("TimeBoundedTechnique", "SwitchStep")), "T0"), 6);
			var tries = Analyse(process, Tries, ("AnalysisTechnique", "SequentialIntervalIteration"));
			Assert.Equal(0.5, Value(tries, "Max"), 2);
			Assert.Equal(0.25, Value(tries, "Min"), 2);
			// The expected time's upper bound follows the tries, not quitting (whose time is infinite).
			Assert.Equal(2, Value(Analyse(process, Pta, ("AnalysisTechnique", "IntervalIteration")), "Time"), 2);
			// Interval iteration collapses zero-reward end components for a minimum expected reward.
			Assert.Equal(1, Value(Analyse(process, ZeroRewardEndComponent, ("AnalysisTechnique", "IntervalIteration")), "Min"), 6);
			// Analyse reads every line of the output as JSON.
			Assert.Equal(0.75, Value(Analyse(process, EndComponent, ("AnalysisTechnique", "LinearProgramming"), ("LPSolver", "HiGHS")), "Max"), 6);
			Analyse(process, EndComponent, ("SchedulerFile", schedulerFile));
			var scheduler = File.ReadAllText(schedulerFile);
			Assert.Contains("x = 0): transition 1", scheduler);
			Assert.DoesNotContain("transition 0", scheduler);
			File.Delete(schedulerFile);
			Analyse(process, RewardBoundedEndComponent, ("SchedulerFile", schedulerFile));
			scheduler = File.ReadAllText(schedulerFile);
			// Iteration converges at bound 1; bound 2 keeps its choices.
			Assert.Matches(@"Reward bound 2:\s+\(", scheduler);
			Assert.DoesNotContain("transition 0", scheduler);
			process.StandardInput.WriteLine("{\"type\":\"close\"}");
			Assert.True(process.WaitForExit(20000));
		}
		finally
		{
			if (!process.HasExited) process.Kill(true);
			File.Delete(schedulerFile);
		}
	}

	static int analysisId;

	static JsonNode Analyse(System.Diagnostics.Process process, string model, params (string Name, JsonNode Value)[] parameters)
		=> Programs.Analyse(process, ++analysisId, Mcsta, model, parameters).Last(m => (string)m["type"] == "analysis-results")["results"];

	static double Value(JsonNode results, string property) =>
		(double)results["data-sets"]!.AsArray().Single(d => (string)d!["property"] == property)!["results"]!.AsArray().First(r => (string)r!["label"] is "Probability" or "Value")!["value"]!;
}
