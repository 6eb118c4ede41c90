/*
 * Drives the language server as a separate process through an LSP client, with one session that
 * goes through initialize, document opens, requests and shutdown. Open sends didOpen and waits for
 * that document's publishDiagnostics, so each later request meets a document that has already been
 * checked. Several steps reuse documents opened earlier in the same session, so reordering the
 * steps can break the later assertions.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Pelrifen.Tests;

public class LanguageServerTests
{
	/// <summary>
	/// Model that is valid as written: x counts from 0 to 3 by tick, and Reach asks for x == 3. The
	/// tests derive the broken, reformatted and CRLF variants from it by string replacement, so the
	/// replaced snippets must stay in this text.
	/// </summary>
	const string Good = "action tick;\nint(0..3) x = 0;\nproperty Reach = Pmax(<> (x == 3));\n\nprocess Count()\n{\n\twhen(x < 3) tick {= x = x + 1 =};\n\tCount()\n}\n\nCount()\n";

	/// <summary>
	/// Notifies the server of a new document at version 1 and blocks until a publishDiagnostics for
	/// the same URI arrives, then returns that whole message.
	/// </summary>
	static JsonObject Open(LspClient client, string uri, string text)
	{
		client.Notify("textDocument/didOpen", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = uri, ["languageId"] = "pelrifen", ["version"] = 1, ["text"] = text } });
		return client.WaitFor(m => (string)m["method"] == "textDocument/publishDiagnostics" && (string)m["params"]!["uri"] == uri);
	}

	[Fact]
	public void SessionPublishesDiagnosticsAndAnswersRequests()
	{
		using var client = new LspClient(Programs.Start(Programs.Dll("Pelrifen.LanguageServer", "Pelrifen.LanguageServer")));
		// The client capabilities offer semantic tokens with both full and range requests in the
		// relative format, which the token requests further down rely on.
		client.Request("initialize", new JsonObject { ["processId"] = Environment.ProcessId, ["rootUri"] = "file:///tmp", ["capabilities"] = JsonNode.Parse("{\"textDocument\":{\"semanticTokens\":{\"tokenTypes\":[\"variable\",\"keyword\"],\"tokenModifiers\":[],\"requests\":{\"full\":true,\"range\":true},\"formats\":[\"relative\"]}}}") });
		client.Notify("initialized", new JsonObject());

		var bad = Open(client, "file:///tmp/bad.pelrifen", Good.Replace("x = x + 1", "x = true"));
		var diagnostic = bad["params"]!["diagnostics"]!.AsArray().Single()!;
		Assert.Equal(6, (int)diagnostic["range"]!["start"]!["line"]!);
		Assert.Contains("bool", (string)diagnostic["message"]);

		var good = Open(client, "file:///tmp/good.pelrifen", Good);
		Assert.Empty(good["params"]!["diagnostics"]!.AsArray());
		var symbols = client.Request("textDocument/documentSymbol", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = "file:///tmp/good.pelrifen" } });
		var names = symbols["result"]!.AsArray().Select(s => (string)s!["name"]).ToList();
		Assert.Contains("x", names);
		Assert.Contains("Count", names);

		// A request for a document that was never opened is answered with an error or nothing,
		// and the session goes on.
		var hover = client.Request("textDocument/hover", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = "file:///tmp/none.pelrifen" }, ["position"] = new JsonObject { ["line"] = 0, ["character"] = 0 } });
		Assert.True(hover["error"] != null || hover["result"] == null);

		// A CRLF document gives the same highlights and rename edits as its LF copy, for a word at
		// a line end; a range request gives tokens on their own lines (encoded from line 0); an
		// action written with '?' gets hover, highlight and a rename of the call too.
		JsonObject At(string uri, int line, int character) => new() { ["textDocument"] = new JsonObject { ["uri"] = uri }, ["position"] = new JsonObject { ["line"] = line, ["character"] = character }, ["newName"] = "y" };
		// Concatenates the highlight answer and the rename edits for one position as JSON text.
		// This lets two documents be compared with a single string equality.
		string Answers(string uri, int line, int character) => client.Request("textDocument/documentHighlight", At(uri, line, character))["result"]!.ToJsonString() + client.Request("textDocument/rename", At(uri, line, character))["result"]!["changes"]![uri]!.ToJsonString();
		var text = Good.Replace("x + 1 ", "1 + x\n");
		Open(client, "file:///tmp/lf.pelrifen", text);
		Open(client, "file:///tmp/crlf.pelrifen", text.Replace("\n", "\r\n"));
		// In the CRLF copy the x at character 29 is followed by \r. Equal answers mean the \r is
		// counted neither in the word nor in any position.
		Assert.Equal(Answers("file:///tmp/lf.pelrifen", 6, 29), Answers("file:///tmp/crlf.pelrifen", 6, 29));
		// The five highlights of x are its declaration, the property, the guard, the assignment
		// target, and the x in 1 + x.
		Assert.Equal(5, client.Request("textDocument/documentHighlight", At("file:///tmp/crlf.pelrifen", 6, 29))["result"]!.AsArray().Count);
		var range = client.Request("textDocument/semanticTokens/range", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = "file:///tmp/good.pelrifen" }, ["range"] = new JsonObject { ["start"] = new JsonObject { ["line"] = 6, ["character"] = 0 }, ["end"] = new JsonObject { ["line"] = 7, ["character"] = 0 } } });
		Assert.Equal(client.Request("textDocument/semanticTokens/full", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = "file:///tmp/good.pelrifen" } })["result"]!["data"]!.ToJsonString(), range["result"]!["data"]!.ToJsonString());
		// A function of a process may read the process's parameters: the document gets its
		// diagnostics, before the answer to a request sent after it.
		client.Notify("textDocument/didOpen", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = "file:///tmp/fun.pelrifen", ["languageId"] = "pelrifen", ["version"] = 1, ["text"] = "action tick;\nint(0..3) x = 0;\n\nprocess Count(int n)\n{\n\tfunction int inc(int a) = a + n;\n\twhen(x < 3) tick {= x = min(inc(x), 3) =};\n\tCount(n)\n}\n\nCount(1)\n" } });
		client.Send(new JsonObject { ["id"] = 100, ["method"] = "textDocument/semanticTokens/full", ["params"] = new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = "file:///tmp/fun.pelrifen" } } });
		// Waits for whichever arrives first, fun.pelrifen's diagnostics or the answer to id 100.
		// The next assertion then requires the diagnostics to come first.
		var fun = client.WaitFor(m => ((string)m["method"] == "textDocument/publishDiagnostics" && (string)m["params"]!["uri"] == "file:///tmp/fun.pelrifen") || (int?)m["id"] == 100);
		Assert.Equal("textDocument/publishDiagnostics", (string)fun["method"]);
		Assert.Empty(fun["params"]!["diagnostics"]!.AsArray());
		Assert.NotEmpty(client.WaitFor(m => (int?)m["id"] == 100)["result"]!["data"]!.AsArray());
		Open(client, "file:///tmp/spec.pelrifen", "binary action coin, tea;\n\nprocess Machine()\n{\n\tcoin?; tea!; Machine()\n}\n\nMachine()\n");
		Assert.Contains("action coin", (string)client.Request("textDocument/hover", At("file:///tmp/spec.pelrifen", 4, 2))["result"]!["contents"]!);
		Assert.Equal(3, Answers("file:///tmp/spec.pelrifen", 4, 2).Split("\"end\":{\"line\":4,\"character\":5}").Length);

		// The tools that the editor may run.
		var tools = client.Request("pelrifen/getTools", new JsonObject());
		// The server is expected to list exactly seven tools, and getParameters for "mcsta
		// (check)" must answer without an error.
		Assert.Equal(7, tools["result"]!["availableTools"]!.AsArray().Count);
		Assert.Null(client.Request("pelrifen/getParameters", new JsonObject { ["toolName"] = "mcsta (check)" })["error"]);

		client.Request("shutdown", null);
		client.Notify("exit", null);
	}
}
