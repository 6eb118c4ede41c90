/*
 * Runs the mcsta and symblicit engines on small models and compares results with hand-computed
 * values. `Analysis.Run` takes an engine id, model text, an `Errors` sink and an optional callback
 * that edits the engine's parameter object. `Analysis.Value` reads a named property's result. The
 * analysis technique is set by reflection, parsing the InlineData string into
 * `MDPAnalysisTechnique`, so each theory row runs the same model under another algorithm.
 */
using Pelrifen.ModelChecking;
using Xunit;

namespace Pelrifen.Tests;

public class ModelCheckingTests
{
	/// <summary>
	/// Engine id of mcsta, used by most tests here.
	/// </summary>
	static readonly Guid Mcsta = ModelCheckingComponents.ModelCheckingAnalysisEngine;

	/// <summary>
	/// A die built from fair coin flips. s walks states 0..7, d records the face, and each step
	/// sets the transient flip to 1, so S(flip) counts steps until s == 7. Each face has
	/// probability 1/6, and the expected flip count is 11/3.
	/// </summary>
	public const string Die = @"option ""dtmc"";
int(0..7) s = 0;
int(0..6) d = 0;
transient int(0..1) flip = 0;
property One = Pmax(<> (d == 1));
property Flips = Xmax(S(flip), s == 7);

process Die() {
  do {
  :: when(s == 0) tau palt { :1: {= s = 1, flip = 1 =} :1: {= s = 2, flip = 1 =} }
  :: when(s == 1) tau palt { :1: {= s = 3, flip = 1 =} :1: {= s = 4, flip = 1 =} }
  :: when(s == 2) tau palt { :1: {= s = 5, flip = 1 =} :1: {= s = 6, flip = 1 =} }
  :: when(s == 3) tau palt { :1: {= s = 1, flip = 1 =} :1: {= s = 7, d = 1, flip = 1 =} }
  :: when(s == 4) tau palt { :1: {= s = 7, d = 2, flip = 1 =} :1: {= s = 7, d = 3, flip = 1 =} }
  :: when(s == 5) tau palt { :1: {= s = 7, d = 4, flip = 1 =} :1: {= s = 7, d = 5, flip = 1 =} }
  :: when(s == 6) tau palt { :1: {= s = 2, flip = 1 =} :1: {= s = 7, d = 6, flip = 1 =} }
  }
}

Die()
";

	/// <summary>
	/// A chooses between a go edge with weights 1:3, reaching x = 2 with probability 3/4, and a go
	/// that sets x = 1. So Max = 0.75 and Min = 0 (always take the second go). Step reaches the
	/// same 0.75 within one step. Unsupported uses [], which mcsta rejects.
	/// </summary>
	public const string Mdp = @"action go;
int(0..2) x = 0;
property Max = Pmax(<> (x == 2));
property Min = Pmin(<> (x == 2));
property Step = Pmax(<>[S<=1] (x == 2));
property Unsupported = Pmin([] (x == 2));

process A() {
  alt {
  :: go palt { :1: {= x = 1 =} :3: {= x = 2 =} }
  :: go {= x = 1 =}
  }
}

A()
";

	[Theory]
	[InlineData("ValueIteration")]
	[InlineData("IntervalIteration")]
	public void DieFromCoinFlips(string technique)
	{
		var errors = new Errors();
		// Reflection finds `AnalysisTechnique` on the runtime parameter type; the `!` and
		// `Enum.Parse` make a missing property or unknown name fail the test.
		var results = Analysis.Run(Mcsta, Die, errors, p => p.GetType().GetProperty("AnalysisTechnique")!.SetValue(p, Enum.Parse<MDPAnalysisTechnique>(technique)));
		Assert.Empty(errors.Real);
		// Precision 2 means two decimal places, so 1/6 ≈ 0.17 and 11/3 ≈ 3.67 must match to that
		// degree.
		Assert.Equal(1.0 / 6, Analysis.Value(results, "One"), 2);
		Assert.Equal(11.0 / 3, Analysis.Value(results, "Flips"), 2);
	}

	[Theory]
	[InlineData("ValueIteration")]
	[InlineData("IntervalIteration")]
	[InlineData("LinearProgramming")]
	public void MdpAlgorithmsAgree(string technique)
	{
		var errors = new Errors();
		var results = Analysis.Run(Mcsta, Mdp, errors, p => p.GetType().GetProperty("AnalysisTechnique")!.SetValue(p, Enum.Parse<MDPAnalysisTechnique>(technique)));
		Assert.Empty(errors.Real);
		Assert.Equal(0.75, Analysis.Value(results, "Max"), 5);
		Assert.Equal(0.0, Analysis.Value(results, "Min"), 5);
		Assert.Equal(0.75, Analysis.Value(results, "Step"), 5);
		// The rejection appears in `errors.List`, while `errors.Real` was checked empty above, so
		// it is reported without counting as a real error.
		Assert.Contains(errors.List, e => e.Message.Contains("unsupported property \"Unsupported\""));
	}

	[Fact]
	public void SymblicitAgreesWithMcsta()
	{
		var errors = new Errors();
		// Removes Step and Unsupported, leaving only Max and Min for symblicit to compute.
		var model = Mdp.Replace("property Step = Pmax(<>[S<=1] (x == 2));\n", "").Replace("property Unsupported = Pmin([] (x == 2));\n", "");
		var results = Analysis.Run(ModelCheckingComponents.SymblicitAnalysisEngine, model, errors);
		Assert.Empty(errors.Real);
		Assert.Equal(0.75, Analysis.Value(results, "Max"), 5);
		Assert.Equal(0.0, Analysis.Value(results, "Min"), 5);
	}

	[Fact]
	public void UrgentActionsStopTimeAtTheirDeadlines()
	{
		var errors = new Errors();
		var results = Analysis.Run(Mcsta, @"action a, b;
int(0..2) s = 0;
clock x;
property First = Pmax(<> (s == 1));
property Second = Pmax(<> (s == 2));

alt {
:: urgent(x >= 3) when(x >= 1) a {= s = 1 =}
:: urgent(x >= 5) when(x >= 4) b {= s = 2 =}
}
", errors);
		Assert.Empty(errors.Real);
		// Time stops at x == 3, where a is urgent, so b is never enabled.
		Assert.Equal(1.0, Analysis.Value(results, "First"), 5);
		Assert.Equal(0.0, Analysis.Value(results, "Second"), 5);
	}

	[Fact]
	public void DatatypeVariableIsChecked()
	{
		var errors = new Errors();
		// The compiled state compares its datatype field when states are stored.
		var results = Analysis.Run(Mcsta, "datatype pt = { int(0..3) a };\npt p = pt { a: 0 };\nint(0..1) x = 0;\nproperty P = Pmax(<> (x == 1));\n\nprocess A() {\n  tau {= p = pt { a: 1 }, x = 1 =}\n}\n\nA()\n", errors);
		Assert.Empty(errors.Real);
		// The single tau sets x = 1 while assigning a new datatype value, so reaching x == 1 has
		// probability 1.
		Assert.Equal(1.0, Analysis.Value(results, "P"), 5);
	}

	[Fact]
	public void LongRunAverageAndTimeBound()
	{
		var errors = new Errors();
		// From x = 0, go leads to x = 1 (1/4) or x = 2 (3/4), then back to 0. Each two-step cycle
		// spends one step at x == 2 with probability 3/4, so the long-run average is 0.75 / 2 =
		// 0.375.
		var lra = Analysis.Run(Mcsta, @"action go;
int(0..2) x = 0;
property Lra = Smax(S(x == 2 ? 1 : 0));

process A() {
  do {
  :: when(x == 0) go palt { :1: {= x = 1 =} :3: {= x = 2 =} }
  :: when(x != 0) go {= x = 0 =}
  }
}

A()
", errors);
		// Errors are only checked after the second run; both runs share one `Errors` instance.
		Assert.Equal(0.375, Analysis.Value(lra, "Lra"), 5);
		// Rate 2 to x = 1 gives P(reach by time t) = 1 − e^(−2t). That is about 0.8647 at t = 1
		// and 0 at t = 0.
		var ctmc = Analysis.Run(Mcsta, "option \"ctmc\";\nint(0..1) x = 0;\nproperty T1 = Pmax(<>[T<=1] (x == 1));\nproperty T0 = Pmax(<>[T<=0] (x == 1));\n\nprocess A() {\n  rate(2) tau {= x = 1 =}; stop\n}\n\nA()\n", errors);
		Assert.Empty(errors.Real);
		Assert.InRange(Analysis.Value(ctmc, "T1"), 1 - Math.Exp(-2) - 1e-4, 1 - Math.Exp(-2) + 1e-4);
		Assert.InRange(Analysis.Value(ctmc, "T0"), 0.0, 1e-4);
	}
}
