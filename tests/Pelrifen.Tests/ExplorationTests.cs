/*
 * Tests for compiling JANI models into automata networks and exploring them, plus checks on zones
 * and formulas. Model tests load JANI text through TestSetup and pass the automata network to
 * WithNetwork. WithNetwork compiles it into a state type known only at run time and uses
 * reflection to call a private generic helper closed over that type. The helpers explore states
 * breadth-first, count initial transitions or test a guard against the initial zone, and return
 * boxed results that each test casts back.
 */
using System.Reflection;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Xunit;

namespace Pelrifen.Tests;

public class ExplorationTests
{
	/// <summary>
	/// Both automata take "go" together, so one joint step has four targets. A sets x to 1 or 2 at
	/// 0.5 each, and B sets y to 1 or 2 at 0.25 or 0.75. The products are 0.125, 0.125, 0.375 and
	/// 0.375. Neither a1 nor b1 has an edge, so exploration reaches the initial state plus four,
	/// five states in all.
	/// </summary>
	public const string SyncDtmc = @"{
  ""jani-version"": 1, ""name"": ""sync"", ""type"": ""dtmc"",
  ""actions"": [ { ""name"": ""go"" } ],
  ""variables"": [ { ""name"": ""x"", ""type"": { ""kind"": ""bounded"", ""base"": ""int"", ""lower-bound"": 0, ""upper-bound"": 2 }, ""initial-value"": 0 },
                   { ""name"": ""y"", ""type"": { ""kind"": ""bounded"", ""base"": ""int"", ""lower-bound"": 0, ""upper-bound"": 2 }, ""initial-value"": 0 } ],
  ""automata"": [
    { ""name"": ""A"", ""locations"": [ { ""name"": ""a0"" }, { ""name"": ""a1"" } ], ""initial-locations"": [ ""a0"" ],
      ""edges"": [ { ""location"": ""a0"", ""action"": ""go"", ""destinations"": [
        { ""location"": ""a1"", ""probability"": { ""exp"": 0.5 }, ""assignments"": [ { ""ref"": ""x"", ""value"": 1 } ] },
        { ""location"": ""a1"", ""probability"": { ""exp"": 0.5 }, ""assignments"": [ { ""ref"": ""x"", ""value"": 2 } ] } ] } ] },
    { ""name"": ""B"", ""locations"": [ { ""name"": ""b0"" }, { ""name"": ""b1"" } ], ""initial-locations"": [ ""b0"" ],
      ""edges"": [ { ""location"": ""b0"", ""action"": ""go"", ""destinations"": [
        { ""location"": ""b1"", ""probability"": { ""exp"": 0.25 }, ""assignments"": [ { ""ref"": ""y"", ""value"": 1 } ] },
        { ""location"": ""b1"", ""probability"": { ""exp"": 0.75 }, ""assignments"": [ { ""ref"": ""y"", ""value"": 2 } ] } ] } ] } ],
  ""system"": { ""elements"": [ { ""automaton"": ""A"" }, { ""automaton"": ""B"" } ],
                ""syncs"": [ { ""synchronise"": [ ""go"", ""go"" ], ""result"": ""go"" } ] }
}";

	/// <summary>
	/// Compiles the network as the engines do and calls the generic method with the compiled
	/// state type.
	/// </summary>
	public static object WithNetwork(AutomataNetwork network, string method, ExplorationTimeType timeType = ExplorationTimeType.Stochastic)
	{
		var config = new ExplorationConfiguration(ExplorationSamplingType.None, timeType, null, true, false);
		var compiled = NetworkCompilerHelper.Compile(network, config, Array.Empty<Expression>(), Array.Empty<Expression>(), null, Array.Empty<StateProjection>());
		// The name must be a private static generic method of this class, or GetMethod returns
		// null and the null-forgiving call throws; MakeGenericMethod closes it over the compiled
		// state type.
		var generic = typeof(ExplorationTests).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.MakeGenericMethod(compiled.StateType);
		// The helper's result is boxed, so callers cast it back to the helper's return type.
		return generic.Invoke(null, new[] { compiled.Instantiate(true) })!;
	}

	static (int States, double[] Initial) Explore<T>(Network<T> network) where T : struct, IState<T>
	{
		// A fixed seed keeps the initial state repeatable from run to run.
		network.GetInitialState(new Random(1), out T initial);
		// Breadth-first search: the set removes duplicate states by value equality of T, and each
		// newly added state is queued once.
		var seen = new HashSet<T> { initial };
		var queue = new Queue<T>(seen);
		double[] initialProbabilities = null;
		while (queue.Count > 0)
		{
			var state = queue.Dequeue();
			var probabilities = new List<double>();
			foreach (var transition in network.GetTransitions(ref state, true))
				foreach (var targets in network.GetTargetCombinations(ref state, transition))
				{
					probabilities.Add(network.GetProbability(ref state, transition, targets));
					network.Jump(ref state, transition, targets, null, Array.Empty<int>(), Array.Empty<double>(), out T next);
					if (seen.Add(next)) queue.Enqueue(next);
				}
			// The initial state is dequeued first, so ??= keeps only its outgoing probabilities;
			// sorting makes the check independent of target order.
			initialProbabilities ??= probabilities.OrderBy(p => p).ToArray();
		}
		// The count is the number of distinct states reached, the initial one included.
		return (seen.Count, initialProbabilities);
	}

	static int InitialTransitions<T>(Network<T> network) where T : struct, IState<T>
	{
		network.GetInitialState(new Random(1), out T state);
		return network.GetTransitions(ref state, false).Length;
	}

	[Fact]
	public void PtaCompiledForRegionsRuns()
	{
		var errors = new Errors();
		var model = (NSHAModel)TestSetup.Load(AutomatonComponents.JaniInputToolchain, "pta.jani", PlanningAndHybridTests.Pta, errors);
		// Under region time the one edge of the PTA model gives exactly one transition from the
		// initial state.
		Assert.Equal(1, (int)WithNetwork(model.AutomataNetwork, nameof(InitialTransitions), ExplorationTimeType.Regions));
	}

	static bool GuardEmpty<T>(Network<T> network) where T : struct, IState<T>
	{
		network.GetInitialState(new Random(1), out T state);
		network.GetInitialZone(new Random(1), out var zone);
		// The zone is narrowed by the guard of the first transition, so it is empty exactly when
		// that guard cannot hold from the initial zone.
		network.GetGuard(ref state, network.GetTransitions(ref state, false)[0], ref zone);
		return zone.IsEmpty;
	}

	/// <summary>
	/// With x - y at 0, "≤ -1" and "≥ 1" fail and leave an empty zone, while "≤ 0" and "≥ 0" hold.
	/// </summary>
	[Theory]
	[InlineData("≤", -1, true)]
	[InlineData("≤", 0, false)]
	[InlineData("≥", 1, true)]
	[InlineData("≥", 0, false)]
	public void ZoneGuardsOnClockDifferences(string op, int value, bool empty)
	{
		var errors = new Errors();
		// Initially x - y = 0, so the guard x - y op value holds exactly when 0 op value does.
		var model = (NSHAModel)TestSetup.Load(AutomatonComponents.JaniInputToolchain, "diagonal.jani", @"{
 ""jani-version"": 1, ""name"": ""diagonal"", ""type"": ""pta"",
 ""variables"": [ {""name"":""x"",""type"":""clock"",""initial-value"":0}, {""name"":""y"",""type"":""clock"",""initial-value"":0} ],
 ""automata"":[{""name"":""A"",""locations"":[{""name"":""l""}],""initial-locations"":[""l""],""edges"":[
   {""location"":""l"",""guard"":{""exp"":{""op"":""" + op + @""",""left"":{""op"":""-"",""left"":""x"",""right"":""y""},""right"":" + value + @"}},""destinations"":[{""location"":""l""}]} ]}],
 ""system"":{""elements"":[{""automaton"":""A""}]}
}", errors);
		Assert.Empty(errors.Real);
		Assert.Equal(empty, (bool)WithNetwork(model.AutomataNetwork, nameof(GuardEmpty), ExplorationTimeType.Zones));
	}

	[Fact]
	public void UniformRegionOfZeroZoneIsSelected()
	{
		// The zero zone is a single region, so every attempt has to be accepted.
		var zone = new DifferenceBoundMatrix(new[] { 3, 3, 3, 3, 3, 3 }, InitialDBMValue.Zero, false);
		int[] store = null;
		// The test checks only that the zone is a region after the selection.
		zone.SelectRegionUniform2(new Random(1), ref store);
		Assert.True(zone.IsRegion());
	}

	[Fact]
	public void FormulasOptimiseAndSplitIntoClauses()
	{
		// The index given to each Variable is the value that Evaluate's predicate receives, so i
		// => i == 0 makes x true and y and z false.
		var x = new Pelrifen.Exploration.Formulas.Variable(0);
		var y = new Pelrifen.Exploration.Formulas.Variable(1);
		var z = new Pelrifen.Exploration.Formulas.Variable(2);
		var trueAndX = new Pelrifen.Exploration.Formulas.Operation(Pelrifen.Exploration.Formulas.Operator.And, Pelrifen.Exploration.Formulas.Boolean.True, x);
		// True && x reduces to x itself.
		Assert.Equal(x, trueAndX.Optimize());
		// x || (y && z) has the clauses x || y and x || z.
		var formula = new Pelrifen.Exploration.Formulas.Operation(Pelrifen.Exploration.Formulas.Operator.Or, x, new Pelrifen.Exploration.Formulas.Operation(Pelrifen.Exploration.Formulas.Operator.And, y, z));
		var clauses = formula.GetConjunctiveClauses();
		Assert.Equal(2, clauses.Length);
		// Each clause contains x, so making x true satisfies both.
		Assert.All(clauses, c => Assert.Equal(true, c.Evaluate(i => i == 0)));
		// With only y true, x is false and y && z is false, so the formula is false.
		Assert.Equal(false, formula.Evaluate(i => i == 1));
	}

	[Fact]
	public void SynchronisedDtmcIsExplored()
	{
		var errors = new Errors();
		var model = (NSHAModel)TestSetup.Load(AutomatonComponents.JaniInputToolchain, "sync.jani", SyncDtmc, errors);
		Assert.Empty(errors.Real);
		// WithNetwork returns object, so the tuple from Explore is unboxed here.
		var (states, initial) = ((int, double[]))WithNetwork(model.AutomataNetwork, nameof(Explore));
		Assert.Equal(5, states);
		Assert.Equal(new[] { 0.125, 0.125, 0.375, 0.375 }, initial);
	}
}
