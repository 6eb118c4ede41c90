/*
 * Tests expression parsing, formatting, JSON serialisation, optimization, normal forms and type
 * checking. Parse needs a symbol table and a document part for locations. NewSymbols declares the
 * integer x and the Booleans a, b and c. Part comes from loading an empty document through the
 * language's input formalism after TestSetup.Initialize.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Xunit;

namespace Pelrifen.Tests;

public class ExpressionTests
{
	/// <summary>
	/// Only variables are known. Functions and datatypes always give null, and unknown names give
	/// null.
	/// </summary>
	sealed class Symbols : ISymbolTable
	{
		public readonly Dictionary<string, VariableSymbol> Variables = new();
		public ValueSymbol LookupVariableOrConstant(string name, ILocation loc) => Variables.GetValueOrDefault(name);
		public VariableSymbol LookupVariable(string name, ILocation loc) => Variables.GetValueOrDefault(name);
		public FunctionSymbol LookupFunction(string name, ILocation loc) => null;
		public Datatype LookupDatatype(string name, ILocation loc) => null;
	}

	static readonly ITextDocumentPart Part = LoadPart();

	/// <summary>
	/// A document part for the locations, as the language's input formalism makes it.
	/// </summary>
	static ITextDocumentPart LoadPart()
	{
		TestSetup.Initialize();
		var formalism = Components.GetRequired<IInputFormalism>(Pelrifen.Language.PelrifenComponents.PelrifenInputFormalism);
		var document = (ITextDocument)formalism.LoadDocument(new[] { new MemoryStream() }, new[] { "test.pelrifen" }, TestSetup.NewState(), new Errors());
		return document.Parts.Single();
	}

	static Symbols NewSymbols()
	{
		var symbols = new Symbols();
		foreach (var (name, type) in new (string, ValueSymbolType)[] { ("x", IntegerType.Instance), ("a", BooleanType.Instance), ("b", BooleanType.Instance), ("c", BooleanType.Instance) })
			symbols.Variables[name] = new VariableSymbol(name, type, false, null);
		return symbols;
	}

	/// <summary>
	/// Adds each reported message with its location to errors and maps lexer spans to text
	/// locations in Part. The default symbols are used when none are given. A property, unlike a
	/// plain expression, may contain operators such as Pmax.
	/// </summary>
	static Expression Parse(string text, List<(string Message, ILocation Location)> errors, bool property = false, Symbols symbols = null)
	{
		ComponentErrorHandler report = (id, message, severity, location) => errors.Add((message, location));
		var lexer = new ExpressionLexer<Token>(text, span => new TextLocation(Part, span.StartLine, span.StartColumn, span.EndLine, span.EndColumn), report);
		symbols ??= NewSymbols();
		return property
			? ExpressionParser<Token>.ParseProperty(lexer, symbols, report, true)
			: ExpressionParser<Token>.ParseExpression(lexer, symbols, report, true);
	}

	[Theory]
	[InlineData("x + 1 > 3 && a", false)]
	[InlineData("Pmax(<> (x > 3))", true)]
	public void ParsedTextFormatsBack(string text, bool property)
	{
		var errors = new List<(string, ILocation)>();
		var expression = Parse(text, errors, property);
		Assert.Empty(errors);
		var formatted = expression.Format();
		Assert.Equal(formatted, Parse(formatted, errors, property).Format());
		// The formatter puts parentheses around x + 1, so they are dropped before comparing with
		// the input with its spaces removed.
		Assert.Equal(text.Replace(" ", ""), formatted.Replace(" ", "").Replace("(x+1)", "x+1"));
	}

	[Fact]
	public void JsonRoundTrip()
	{
		var symbols = NewSymbols();
		var expression = Parse("x * 2 + 1 >= 3 || !a", new(), symbols: symbols);
		// Variables are written as their names. On reading, variable-lookup resolves those names
		// to the same VariableSymbol objects, so the result can equal the original.
		var json = JsonSerializer.Serialize(expression, false, new Dictionary<string, object> { { "variable-names", (Func<VariableSymbol, string>)(v => v.Name) } });
		var context = new Dictionary<string, object>
		{
			{ "document-part", Part },
			{ "variable-lookup", (Func<string, VariableSymbol>)(name => symbols.Variables[name]) },
			{ "constant-lookup", (Func<string, ConstantSymbol>)(name => null) },
		};
		var back = JsonDeserializer.Deserialize<Expression>(json, context);
		Assert.Equal(expression, back);
	}

	[Fact]
	public void OptimizationAndNormalForms()
	{
		var errors = new List<(string, ILocation)>();
		// The constant subexpression folds: 1 + 2 becomes 3.
		Assert.Equal("3 * x", Parse("(1 + 2) * x", errors).Optimize().Format());
		// An exact power of the base solves for the integer exponent, also when the power is
		// subtracted from a constant.
		Assert.Equal("x == 2", Parse("8 == pow(2, x + 1)", errors).Optimize().Format());
		// 9 - pow(2, x + 1) == 5 means pow(2, x + 1) == 4 = 2^2, so x + 1 == 2 and x == 1.
		Assert.Equal("x == 1", Parse("5 == 9 - pow(2, x + 1)", errors).Optimize().Format());
		// Distributing || over && yields the two clauses a || b and a || c.
		var cnf = Parse("a || (b && c)", errors).ToCNF();
		Assert.Equal(2, cnf.ToCNFClauses().Count());
		Assert.Equal("(a || b) && (a || c)", cnf.Format());
	}

	[Fact]
	public void LongRunAveragesDifferByAccumulation()
	{
		var x = Parse("x", new());
		// The subject is the same x, but steps and time accumulation must make the expressions
		// unequal.
		Assert.NotEqual<Expression>(new MaximumSteadyStateValue(x, RewardAccumulations.Steps), new MaximumSteadyStateValue(x, RewardAccumulations.Time));
	}

	[Fact]
	public void MaximumAndMinimumBoundsAtOnceDoNotDeadlock()
	{
		var exp = Parse("x - (x - (x - (x - x)))", new());
		// Two tasks ask one shared nested expression for maximum and minimum bounds at once, 20000
		// times each. Both must finish within ten seconds.
		var max = Task.Run(() => { for (int i = 0; i < 20000; ++i) exp.GetMaximumValueExpression(); });
		var min = Task.Run(() => { for (int i = 0; i < 20000; ++i) exp.GetMinimumValueExpression(); });
		Assert.True(Task.WaitAll(new[] { max, min }, TimeSpan.FromSeconds(10)));
	}

	[Fact]
	public void IllTypedExpressionIsReportedAtItsLocation()
	{
		var errors = new List<(string Message, ILocation Location)>();
		var expression = Parse("x + true", errors);
		Assert.Empty(errors);
		Assert.False(expression.IsValid((id, message, severity, location) => errors.Add((message, location))));
		var (message, location) = Assert.Single(errors);
		Assert.Contains("numeric", message);
		var text = (ITextLocation)location;
		Assert.Equal(1, text.StartLine);
		Assert.Equal(5, text.StartColumn);
	}
}
