using System.Text.Json.Nodes;
using Xunit;

namespace Pelrifen.Tests;

public class LanguageServerTests
{
	const string Good = "action tick;\nint(0..3) x = 0;\nproperty Reach = Pmax(<> (x == 3));\n\nprocess Count()\n{\n\twhen(x < 3) tick {= x = x + 1 =};\n\tCount()\n}\n\nCount()\n";

	static JsonObject Open(LspClient client, string uri, string text)
	{
		client.Notify("textDocument/didOpen", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = uri, ["languageId"] = "pelrifen", ["version"] = 1, ["text"] = text } });
		return client.WaitFor(m => (string)m["method"] == "textDocument/publishDiagnostics" && (string)m["params"]!["uri"] == uri);
	}

	[Fact]
	public void SessionPublishesDiagnosticsAndAnswersRequests()
	{
		using var client = new LspClient(Programs.Start(Programs.Dll("016_PelrifenLanguageServer", "Pelrifen.LanguageServer")));
		client.Request("initialize", new JsonObject { ["processId"] = Environment.ProcessId, ["rootUri"] = "file:///tmp", ["capabilities"] = new JsonObject() });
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

		// The tools that the editor may run.
		var tools = client.Request("pelrifen/getTools", new JsonObject());
		Assert.Equal(7, tools["result"]!["availableTools"]!.AsArray().Count);
		Assert.Null(client.Request("pelrifen/getParameters", new JsonObject { ["toolName"] = "mcsta (check)" })["error"]);

		client.Request("shutdown", null);
		client.Notify("exit", null);
	}
}
