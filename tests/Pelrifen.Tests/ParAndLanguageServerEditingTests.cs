/*
 * Covers par composition and a second language server session. The server engine must find P's
 * probability to be 0 for the par model. The same model's JANI export must hold a single sync
 * vector, "go" for both automata. The language server session then checks diagnostics for a par
 * model, and answers to hover, highlight, rename and formatting on a document with a top-level
 * function and a multi-line assignment block.
 */
using System.Text.Json.Nodes;
using Pelrifen.Automaton;
using Pelrifen.Language;
using Xunit;

namespace Pelrifen.Tests;

public class ParAndLanguageServerEditingTests
{
	/// <summary>
	/// A takes go twice and raises x each time, while B takes go once. The par makes them
	/// synchronise on go.
	/// </summary>
	const string Par = "action go;\nint(0..2) x = 0;\nproperty P = Pmax(<> (x == 2));\n\nprocess A() {\n  go {= x = x + 1 =};\n  go {= x = x + 1 =}\n}\n\nprocess B() {\n  go\n}\n\npar {\n:: A()\n:: B()\n}\n";

	[Fact]
	public void ParSynchronisesSharedActions()
	{
		var process = Programs.Start(Programs.Dll("Pelrifen.Server", "Pelrifen.Server"));
		// The server first reads a version handshake line and answers with one line, which is read
		// and dropped before the analysis request.
		process.StandardInput.WriteLine("{\"jani-versions\":[1]}");
		process.StandardOutput.ReadLine();
		var results = Programs.Analyse(process, 2, "pelrifenToolsetEnginea25cb97e6eef432eaf599bcd9ab68e8a", Par).Last(m => (string)m["type"] == "analysis-results");
		process.StandardInput.WriteLine("{\"type\":\"close\"}");
		// B's one "go" lets A take only one of its two, so x never reaches 2.
		var p = results!["results"]!["data-sets"]!.AsArray().Single(d => (string)d!["property"] == "P")!["results"]!.AsArray().Single(r => (string)r!["label"] == "Probability")!;
		// Exact equality is used: with only one joint go, x stops at 1, so the probability of
		// reaching 2 is 0.
		Assert.Equal(0.0, (double)p["value"]!);
		Assert.True(process.WaitForExit(20000));

		var errors = new Errors();
		var model = (NSHAModel)TestSetup.Load(PelrifenComponents.PelrifenInputToolchain, "par.pelrifen", Par, errors);
		var jani = JsonNode.Parse(TestSetup.Text(model.ToDocument("par.jani", TestSetup.NewState(), errors)))!;
		var syncs = jani["system"]!["syncs"]!.AsArray().Select(s => s!["synchronise"]!.ToJsonString()).ToList();
		// A and B both use go, so the export is expected to contain exactly one vector, which
		// synchronises go in both automata.
		Assert.Equal(new[] { "[\"go\",\"go\"]" }, syncs);
	}

	/// <summary>
	/// Same as the language server test helper: opens a document at version 1 and returns the first
	/// publishDiagnostics for its URI.
	/// </summary>
	static JsonObject Open(LspClient client, string uri, string text)
	{
		client.Notify("textDocument/didOpen", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = uri, ["languageId"] = "pelrifen", ["version"] = 1, ["text"] = text } });
		return client.WaitFor(m => (string)m["method"] == "textDocument/publishDiagnostics" && (string)m["params"]!["uri"] == uri);
	}

	/// <summary>
	/// Request parameters for a position; rename requests add newName to the returned object
	/// afterwards.
	/// </summary>
	static JsonObject At(string uri, int line, int character) =>
		new() { ["textDocument"] = new JsonObject { ["uri"] = uri }, ["position"] = new JsonObject { ["line"] = line, ["character"] = character } };

	[Fact]
	public void LanguageServerAnswersEditingRequests()
	{
		using var client = new LspClient(Programs.Start(Programs.Dll("Pelrifen.LanguageServer", "Pelrifen.LanguageServer")));
		client.Request("initialize", new JsonObject { ["processId"] = Environment.ProcessId, ["rootUri"] = "file:///tmp", ["capabilities"] = new JsonObject() });
		client.Notify("initialized", new JsonObject());

		// A par over processes that call themselves parses and gets its diagnostics, before the
		// answer to a request sent after it.
		client.Notify("textDocument/didOpen", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = "file:///tmp/calls.pelrifen", ["languageId"] = "pelrifen", ["version"] = 1, ["text"] = "action go;\nint(0..2) x = 0;\n\nprocess A() {\n  go; A()\n}\n\nprocess B() {\n  go {= x = true =}; B()\n}\n\npar {\n:: A()\n:: B()\n}\n" } });
		client.Send(new JsonObject { ["id"] = 100, ["method"] = "textDocument/documentSymbol", ["params"] = new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = "file:///tmp/calls.pelrifen" } } });
		var calls = client.WaitFor(m => (string)m["method"] == "textDocument/publishDiagnostics" || (int?)m["id"] == 100);
		Assert.Equal(8, (int)calls["params"]!["diagnostics"]!.AsArray().Single()!["range"]!["start"]!["line"]!);

		const string uri = "file:///tmp/editing.pelrifen";
		var text = "action tick;\nint(0..3) x = 0;\nfunction int inc(int a) = a + 1;\nproperty Reach = Pmax(<> (x == 3));\n\ndo {\n:: tick\n{= x = 0,\n   x = inc(x) =}\n:: when(x < 3) tick\n}\n";
		Assert.Empty(Open(client, uri, text)["params"]!["diagnostics"]!.AsArray());

		var hover = client.Request("textDocument/hover", At(uri, 2, 14));
		Assert.Contains("function inc", hover["result"]!["contents"]!.ToJsonString());

		// "tick" is declared on line 0 and ends lines 6 and 9.
		Assert.Equal(3, client.Request("textDocument/documentHighlight", At(uri, 6, 4))["result"]!.AsArray().Count);
		var rename = At(uri, 6, 4);
		rename["newName"] = "tock";
		// The rename to tock is expected to edit the same three places that the highlight found.
		Assert.Equal(3, client.Request("textDocument/rename", rename)["result"]!["changes"]![uri]!.AsArray().Count);

		var formatting = client.Request("textDocument/formatting", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = uri }, ["options"] = new JsonObject { ["tabSize"] = 4, ["insertSpaces"] = false } });
		var formatted = (string)formatting["result"]![0]!["newText"]!;
		// The formatted text is opened as a new document, and it must still parse and check with
		// no diagnostics.
		Assert.Empty(Open(client, "file:///tmp/formatted.pelrifen", formatted)["params"]!["diagnostics"]!.AsArray());

		client.Request("shutdown", null);
		client.Notify("exit", null);
	}
}
