using Pelrifen.Automaton;
using Pelrifen.Language;
using Pelrifen.Modularity;
using Xunit;

namespace Pelrifen.Tests;

public class LanguageTests
{
	/// <summary>
	/// Shared sample model. Coin's go edge splits by weights 1 and 3 between x = 1 and x = 2.
	/// Timer's clock c makes the network a PTA.
	/// </summary>
	public const string Model = @"action go, done;
int(0..2) x = 0;
property Reach = Pmax(<> (x == 2));

process Coin() {
  go palt {
    :1: {= x = 1 =}
    :3: {= x = 2 =}
  };
  done
}

process Timer() {
  clock c;
  invariant(c <= 2) when(c >= 1) go;
  done
}

par {
:: Coin()
:: Timer()
}
";

	[Fact]
	public void ModelConvertsToAutomataNetwork()
	{
		var errors = new Errors();
		// The cast to `NSHAModel` throws if the toolchain returns another model kind, so the test
		// fails there rather than later.
		var network = ((NSHAModel)TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "coin.pelrifen", Model, errors)).AutomataNetwork;
		Assert.Empty(errors.Real);
		Assert.Equal(ModelType.PTA, network.ModelType);
		// Automata come out in the order of the par block: Coin first, then Timer.
		Assert.Equal(new[] { "Coin", "Timer" }, network.AutomataComposition.Automata.Select(a => a.Automaton.Name));
		var coin = network.AutomataComposition.Automata[0].Automaton;
		// `Single` also asserts that Coin has exactly one go edge; its palt gives it the two
		// destinations checked next.
		var go = coin.Locations.SelectMany(l => l.Edges).Single(e => e.Label.Name == "go");
		Assert.Equal(2, go.Destinations.Length);
		Assert.Equal("Reach", network.Properties.Single().Name);
		// The clock declared inside Timer must appear among that automaton's own variables.
		Assert.Contains(network.AutomataComposition.Automata[1].Automaton.Variables, v => v.Type is Pelrifen.Expressions.ClockType);

		// A restriction keeps the silent sync vectors that hiding leaves in the composition.
		var hidden = ((NSHAModel)TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "hidden.pelrifen", Model.Replace("par {", "restrict { done } { hide { go } { par {") + "}}\n", errors)).AutomataNetwork;
		// The same `Errors` instance serves both loads, so this also confirms the first load
		// stayed clean.
		Assert.Empty(errors.Real);
		// The appended "}}" closes the hide and restrict blocks opened by the replacement.
		// `Single` requires exactly one sync vector to remain, and a null Result marks it silent.
		Assert.Null(hidden.AutomataComposition.Synchronisations.Single().Result);
	}

	[Fact]
	public void FormattedModelParsesAgain()
	{
		// The formalism is fetched from Components directly, so `TestSetup.Initialize` runs before
		// the lookup.
		TestSetup.Initialize();
		var formalism = Components.GetRequired<IInputFormalism>(PelrifenComponents.PelrifenInputFormalism);
		var errors = new Errors();
		// Streams and file names are parallel arrays, here one each.
		var document = formalism.LoadDocument(new[] { new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Model)) }, new[] { "coin.pelrifen" }, TestSetup.NewState(), errors);
		var model = (PelrifenModel)document.Parse(TestSetup.NewState(), errors);
		var text = TestSetup.Text(model.ToDocument("again.pelrifen", TestSetup.NewState(), errors));
		Assert.Contains("palt", text);
		// Reloading through the full toolchain proves the printed text is valid; two automata mean
		// both processes survived printing.
		var again = (NSHAModel)TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "again.pelrifen", text, errors);
		Assert.Empty(errors.Real);
		Assert.Equal(2, again.AutomataNetwork.AutomataComposition.Automata.Length);

		// A process parameter that shadows a global variable is renamed in its header too.
		const string shadowing = "action go;\nint(0..2) x = 0;\n\nprocess P(int(0..2) x) {\n  go {= x = x =}\n}\n\nP(1)\n";
		// The parameter x and the global x share a name, so printing must rename the parameter
		// consistently for the text to reload.
		document = formalism.LoadDocument(new[] { new MemoryStream(System.Text.Encoding.UTF8.GetBytes(shadowing)) }, new[] { "shadowing.pelrifen" }, TestSetup.NewState(), errors);
		text = TestSetup.Text(((PelrifenModel)document.Parse(TestSetup.NewState(), errors)).ToDocument("again.pelrifen", TestSetup.NewState(), errors));
		// `Load` returns null on failure, so non-null means the printed text parsed again.
		Assert.NotNull(TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "again.pelrifen", text, errors));
		Assert.Empty(errors.Real);
	}

	[Fact]
	public void RemovePropertiesDropsTheGivenProperty()
	{
		TestSetup.Initialize();
		var formalism = Components.GetRequired<IInputFormalism>(PelrifenComponents.PelrifenInputFormalism);
		var errors = new Errors();
		// Inserts a second property before Coin, so Reach is first and Other second.
		var text = Model.Replace("process Coin", "property Other = Pmin(<> (x == 1));\n\nprocess Coin");
		var document = formalism.LoadDocument(new[] { new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)) }, new[] { "coin.pelrifen" }, TestSetup.NewState(), errors);
		var model = (PelrifenModel)document.Parse(TestSetup.NewState(), errors);
		// `RemoveProperties` returns a model; only that returned model is checked, and with Reach
		// removed, only Other is left.
		var removed = model.RemoveProperties(new[] { model.Properties.First() });
		Assert.Equal(new[] { "Other" }, removed.Properties.Select(p => p.Name));
	}

	[Theory]
	[InlineData("action go;\nint(0..2) x = 0;\n\nprocess A() {\n  go {= y = 1 =}\n}\n\nA()\n", 5, "undefined symbol \"y\"")]
	[InlineData("action go;\nint(0..2) x = 0;\n\nprocess A() {\n  go {= x = 1\n}\n\nA()\n", 6, "Expected \"=}\"")]
	[InlineData("binary action send, ack;\naction lose;\n\nprocess A() {\n  send!;\n  lose?\n}\n\nA()\n", 6, "Patient, impatient or non-synchronising action calls cannot be sending or receiving.")]
	[InlineData("binary action send, ack;\naction lose;\n\nprocess A() {\n  send!;\n  ack\n}\n\nA()\n", 6, "Binary or broadcast action calls must be sending or receiving.")]
	public void ErrorsAreReportedAtTheirLine(string text, int line, string message)
	{
		var errors = new Errors();
		// On error `Load` returns null instead of a model.
		Assert.Null(TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "bad.pelrifen", text, errors));
		var error = errors.Real.First();
		Assert.Contains(message, error.Message);
		// The location is cast to `ITextLocation`, and its `StartLine` must match the line given
		// for the case.
		Assert.Equal(line, ((ITextLocation)error.Location).StartLine);
	}
}
