/*
 * Exercises automaton network models through the JANI reader and writer and through conversions
 * and exports looked up in the component registry by their Guids. Each test loads a model, either
 * the JANI text Dtmc or a short Pelrifen model, through TestSetup.Load. It then converts or writes
 * the model and checks both the structure of the result and that the shared Errors object holds no
 * real errors. Convert passes a null conversion result through as null, and the last test relies
 * on that.
 */
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Language;
using Pelrifen.Modularity;
using Xunit;

namespace Pelrifen.Tests;

public class AutomatonTests
{
	/// <summary>
	/// One automaton with a single location l and a variable s bounded to 0..2. Its only edge is
	/// enabled at s = 0 and sets s to 1 with probability 0.25 or to 2 with 0.75. Nothing leaves s =
	/// 1, so the property two, the maximum probability of reaching s = 2, is 0.75.
	/// </summary>
	public const string Dtmc = @"{
  ""jani-version"": 1, ""name"": ""die"", ""type"": ""dtmc"",
  ""variables"": [ { ""name"": ""s"", ""type"": { ""kind"": ""bounded"", ""base"": ""int"", ""lower-bound"": 0, ""upper-bound"": 2 }, ""initial-value"": 0 } ],
  ""properties"": [ { ""name"": ""two"", ""expression"": { ""op"": ""filter"", ""fun"": ""max"", ""values"": { ""op"": ""Pmax"", ""exp"": { ""op"": ""F"", ""exp"": { ""op"": ""="", ""left"": ""s"", ""right"": 2 } } }, ""states"": { ""op"": ""initial"" } } } ],
  ""automata"": [ { ""name"": ""A"", ""locations"": [ { ""name"": ""l"" } ], ""initial-locations"": [ ""l"" ],
    ""edges"": [ { ""location"": ""l"", ""guard"": { ""exp"": { ""op"": ""="", ""left"": ""s"", ""right"": 0 } },
      ""destinations"": [ { ""location"": ""l"", ""probability"": { ""exp"": 0.25 }, ""assignments"": [ { ""ref"": ""s"", ""value"": 1 } ] },
                          { ""location"": ""l"", ""probability"": { ""exp"": 0.75 }, ""assignments"": [ { ""ref"": ""s"", ""value"": 2 } ] } ] } ] } ],
  ""system"": { ""elements"": [ { ""automaton"": ""A"" } ] }
}";

	/// <summary>
	/// Treats the text as a file named model.jani and casts the loaded model to NSHAModel, so a
	/// JANI text that loads as another model type fails at the cast.
	/// </summary>
	static NSHAModel LoadJani(string text, Errors errors) => (NSHAModel)TestSetup.Load(AutomatonComponents.JaniInputToolchain, "model.jani", text, errors);

	/// <summary>
	/// Writes with a fresh state each time, so two writes of equal models can be compared as plain
	/// strings.
	/// </summary>
	static string WriteJani(NSHAModel model, Errors errors) => TestSetup.Text(model.ToDocument("model.jani", TestSetup.NewState(), errors));

	/// <summary>
	/// Runs the conversion with its default parameters. A null result stays null, and Single
	/// requires that a non-null result holds exactly one model.
	/// </summary>
	static IModel Convert(Guid conversion, IModel model, Errors errors)
	{
		var c = Components.GetRequired<IModelConversion>(conversion);
		return c.ConvertChecked(c.GetDefaultConversionParameters(), model, TestSetup.NewState(), errors)?.Single();
	}

	/// <summary>
	/// The first write may format the model differently from the input text, so the test compares
	/// the second write with the first. The final check requires that the two probabilistic
	/// destinations of the first edge survive the round trip for both inputs.
	/// </summary>
	[Theory]
	[InlineData(Dtmc, ModelType.DTMC)]
	[InlineData(PlanningAndHybridTests.Pta, ModelType.PTA)]
	public void JaniRoundTrips(string jani, ModelType type)
	{
		var errors = new Errors();
		var model = LoadJani(jani, errors);
		Assert.Empty(errors.Real);
		Assert.Equal(type, model.AutomataNetwork.ModelType);
		var written = WriteJani(model, errors);
		var again = LoadJani(written, errors);
		Assert.Empty(errors.Real);
		Assert.Equal(written, WriteJani(again, errors));
		Assert.Equal(2, again.AutomataNetwork.AutomataComposition.Automata[0].Automaton.Locations[0].Edges[0].Destinations.Length);
	}

	/// <summary>
	/// Converts the timed coin model from LanguageTests twice from the same loaded PTA. With
	/// digital clocks, the automaton at index 1 must lose its clock variables, gain edges labelled
	/// tick, and make the network refine to an MDP. With flattening, the composition must shrink to
	/// one automaton.
	/// </summary>
	[Fact]
	public void ConversionsOfPelrifenModel()
	{
		var errors = new Errors();
		var pta = (NSHAModel)TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "coin.pelrifen", LanguageTests.Model, errors);
		var digital = (NSHAModel)Convert(AutomatonComponents.DigitalClocksConversion, pta, errors);
		Assert.Empty(errors.Real);
		Assert.Equal(ModelType.MDP, digital.AutomataNetwork.RefineModelTypeAndFeatures().ModelType);
		var timer = digital.AutomataNetwork.AutomataComposition.Automata[1].Automaton;
		Assert.DoesNotContain(timer.Variables, v => v.Type is ClockType);
		Assert.Contains(timer.Locations.SelectMany(l => l.Edges), e => e.Label?.Name == "tick");

		var flat = (NSHAModel)Convert(AutomatonComponents.CompositionFlatteningConversion, pta, errors);
		Assert.Empty(errors.Real);
		Assert.Single(flat.AutomataNetwork.AutomataComposition.Automata);
	}

	/// <summary>
	/// DiscreteUniform(1, 3) can yield 1, 2 or 3, so unrolling must split the single destination
	/// into three. No sampling expression may remain anywhere in the network.
	/// </summary>
	[Fact]
	public void DistributionUnrollingReplacesSampling()
	{
		var errors = new Errors();
		var model = (NSHAModel)TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "u.pelrifen",
			"action go;\nint(0..3) x = 0;\n\nprocess A() {\n  go {= x = DiscreteUniform(1, 3) =}\n}\n\nA()\n", errors);
		Assert.Empty(errors.Real);
		var unrolled = (NSHAModel)Convert(AutomatonComponents.UnrollDistributionsConversion, model, errors);
		Assert.Empty(errors.Real);
		var edge = unrolled.AutomataNetwork.AutomataComposition.Automata[0].Automaton.Locations.SelectMany(l => l.Edges).Single();
		Assert.Equal(3, edge.Destinations.Length);
		Assert.DoesNotContain(unrolled.AutomataNetwork.AllExpressions.SelectMany(e => e.Descendants), e => e is SamplingExpression);
	}

	/// <summary>
	/// Location m is listed before the initial location l and has the same edge. After optimization
	/// there must be exactly one initial location, and it must still be one of the automaton's
	/// locations, whichever of the two is kept.
	/// </summary>
	[Fact]
	public void OptimizationKeepsAnInitialLocationMergedIntoAnEarlierOne()
	{
		var errors = new Errors();
		// Location m, listed first and not initial, has the same edge as the initial location l.
		var edge = @"{ ""location"": ""LOC"", ""guard"": { ""exp"": { ""op"": ""="", ""left"": ""s"", ""right"": 0 } },
      ""destinations"": [ { ""location"": ""l"", ""probability"": { ""exp"": 0.25 }, ""assignments"": [ { ""ref"": ""s"", ""value"": 1 } ] },
                          { ""location"": ""l"", ""probability"": { ""exp"": 0.75 }, ""assignments"": [ { ""ref"": ""s"", ""value"": 2 } ] } ] }";
		// Keeps Dtmc's text up to its automata key, with the variable and the property, and
		// appends a two-location automaton in which both edges lead to l.
		var jani = Dtmc.Substring(0, Dtmc.IndexOf(@"""automata""")) + @"""automata"": [ { ""name"": ""A"", ""locations"": [ { ""name"": ""m"" }, { ""name"": ""l"" } ], ""initial-locations"": [ ""l"" ],
    ""edges"": [ " + edge.Replace("LOC", "m") + ", " + edge.Replace("LOC", "l") + @" ] } ],
  ""system"": { ""elements"": [ { ""automaton"": ""A"" } ] }
}";
		var model = LoadJani(jani, errors);
		Assert.Empty(errors.Real);
		var optimized = (NSHAModel)Convert(AutomatonComponents.NSHAOptimizationConversion, model, errors);
		Assert.Empty(errors.Real);
		var automaton = optimized.AutomataNetwork.AutomataComposition.Automata[0].Automaton;
		var initial = Assert.Single(automaton.InitialLocations);
		Assert.Contains(initial, automaton.Locations);
	}

	/// <summary>
	/// The sample is clamped to the range 0.2..0.7 before floor is applied. Assert.Single then
	/// fails if unrolling keeps any destination besides the one for 0.
	/// </summary>
	[Fact]
	public void DistributionUnrollingGivesAllMassToASingleValue()
	{
		var errors = new Errors();
		// Both truncation bounds round down to 0, so x becomes 0 with probability 1.
		var model = (NSHAModel)TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "e.pelrifen",
			"action go;\nint(0..3) x = 1;\n\nprocess A() {\n  go {= x = floor(max(0.2, min(0.7, Exponential(1)))) =}\n}\n\nA()\n", errors);
		Assert.Empty(errors.Real);
		var unrolled = (NSHAModel)Convert(AutomatonComponents.UnrollDistributionsConversion, model, errors);
		Assert.Empty(errors.Real);
		var destination = Assert.Single(unrolled.AutomataNetwork.AutomataComposition.Automata[0].Automaton.Locations.SelectMany(l => l.Edges).Single().Destinations);
		Assert.Equal(NumericValue.One, destination.Probability.Expression.Optimize());
	}

	/// <summary>
	/// Exports into memory and checks only the digraph header, the action name go and at least one
	/// arrow, not the exact layout.
	/// </summary>
	[Fact]
	public void DotExportOfTwoLocationAutomaton()
	{
		var errors = new Errors();
		var model = (NSHAModel)TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "two.pelrifen", "action go;\n\nprocess A() {\n  go; stop\n}\n\nA()\n", errors);
		var dot = Components.GetRequired<IExportConversion>(AutomatonComponents.DotExportConversion);
		var stream = new MemoryStream();
		Assert.True(dot.Export(dot.GetDefaultConversionParameters(), model, stream, TestSetup.NewState(), errors));
		var text = System.Text.Encoding.UTF8.GetString(stream.ToArray());
		Assert.StartsWith("digraph", text.TrimStart());
		Assert.Contains("go", text);
		Assert.Contains("->", text);
	}

	/// <summary>
	/// Loading a model with the strict clock guard c &gt; 1 records no real error. The digital
	/// clocks conversion, however, must return no model and report an error.
	/// </summary>
	[Fact]
	public void BrokenRestrictionIsReported()
	{
		var errors = new Errors();
		var model = (NSHAModel)TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "open.pelrifen",
			"action go;\n\nprocess A() {\n  clock c;\n  when(c > 1) go\n}\n\nA()\n", errors);
		Assert.Empty(errors.Real);
		Assert.Null(Convert(AutomatonComponents.DigitalClocksConversion, model, errors));
		Assert.NotEmpty(errors.Real);
	}
}
