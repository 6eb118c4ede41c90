/*
 * Runs model-based testing in the test process itself, with no executable. A specification and an
 * implementation model are each compiled to a network whose state type is generated at run time.
 * Reflection then calls a generic factory with that type: Primer builds the primer for the chosen
 * relation from the specification, and Adapter builds a simulating adapter from the
 * implementation. Controller.Start runs both against each other, and the tests inspect the text it
 * writes to an output file.
 */
using System.Reflection;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Compiled;
using Pelrifen.Expressions;
using Pelrifen.Language;
using Pelrifen.ModelBasedTesting;
using Xunit;

namespace Pelrifen.Tests;

public class ModelBasedTestingTests
{
	/// <summary>
	/// The specification allows coffee or tea after each coin. Conforming always answers coffee,
	/// Wrong answers water, and Silent outputs nothing after the coin.
	/// </summary>
	const string Spec = "binary action coin, coffee, tea;\n\nprocess Machine()\n{\n\tcoin?; alt { :: coffee! :: tea! }; Machine()\n}\n\nMachine()\n";
	const string Conforming = "binary action coin, coffee, tea;\n\nprocess Machine()\n{\n\tcoin?; coffee!; Machine()\n}\n\nMachine()\n";
	const string Wrong = "binary action coin, coffee, water;\n\nprocess Machine()\n{\n\tcoin?; water!; Machine()\n}\n\nMachine()\n";
	const string Silent = "binary action coin, coffee, tea;\n\nprocess Machine()\n{\n\tcoin?; stop\n}\n\nMachine()\n";

	/// <summary>
	/// Compiles the model as motest does and hands the network to the factory, whose generic
	/// argument is the compiled state type.
	/// </summary>
	static object Compiled(string model, string factory, params object[] args)
	{
		var errors = new Errors();
		// Loads the model with the same input toolchain as motest, and fails the test on any real
		// error before compilation starts.
		var nsha = (NSHAModel)TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "m.pelrifen", model, errors);
		Assert.Empty(errors.Real);
		var config = new ExplorationConfiguration(ExplorationSamplingType.Concrete, ExplorationTimeType.Real, null, true);
		var state = NetworkCompiler.CompileStateType(nsha.AutomataNetwork, config, new Dictionary<VariableSymbol, Expression>(), (ICollection<Pelrifen.Automaton.Automaton>[])null, (ICollection<VariableSymbol>[])null);
		// The factory's type argument can only be the generated state type, which exists only at
		// run time, so the generic method is closed over it by reflection. The state is then
		// passed first, ahead of any extra arguments.
		var method = typeof(ModelBasedTestingTests).GetMethod(factory, BindingFlags.Static | BindingFlags.NonPublic)!.MakeGenericMethod(state.StateType);
		return method.Invoke(null, new object[] { state }.Concat(args).ToArray())!;
	}

	static IPrimer Primer<T>(NetworkCompilationState state, string relation) where T : struct, IState<T>
	{
		var explorer = new ExplorerImpl<T>((Network<T>)NetworkCompiler.CompileNetwork(state).Instantiate(), new SuffixIoRepresentor());
		// Only "ioco" and "uioco" are matched by name; any other relation string gets the asyioco
		// primer.
		return relation switch { "ioco" => new IocoPrimer<T>(explorer), "uioco" => new UiocoPrimer<T>(explorer), _ => new AsyiocoPrimer<T>(explorer) };
	}

	static IAdapter Adapter<T>(NetworkCompilationState state) where T : struct, IState<T>
		=> new SimulatorAdapter<T>(new ExplorerImpl<T>((Network<T>)NetworkCompiler.CompileNetwork(state).Instantiate(), new SuffixIoRepresentor()));

	static string Run(string relation, string implementation, int runs = 5)
	{
		// GetTempFileName creates the file, and deleting it leaves just an unused path for the
		// controller to write to.
		var output = Path.GetTempFileName();
		File.Delete(output);
		Controller.Start((IPrimer)Compiled(Spec, nameof(Primer), relation), (IAdapter)Compiled(implementation, nameof(Adapter)), runs, 20, 0.05, 100, output, 1);
		return File.ReadAllText(output);
	}

	[Theory]
	[InlineData("ioco")]
	[InlineData("uioco")]
	public void ConformingPassesAndWrongFails(string relation)
	{
		var pass = Run(relation, Conforming);
		Assert.Contains("result: Pass", pass);
		Assert.DoesNotContain("result: Fail", pass);
		var fail = Run(relation, Wrong);
		Assert.Contains("result: Fail", fail);
		Assert.Contains("water", fail);
	}

	[Fact]
	public void QuiescenceIsObserved()
	{
		// Under asyioco the missing output after coin is observed as quiescence, so the failure
		// report names delta.
		var fail = Run("asyioco", Silent);
		Assert.Contains("result: Fail", fail);
		Assert.Contains("delta", fail);
	}
}
