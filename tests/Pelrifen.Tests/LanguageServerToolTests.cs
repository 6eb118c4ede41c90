using System.Text.Json.Nodes;
using Xunit;

namespace Pelrifen.Tests;

public class LanguageServerToolTests
{
	// Choosing the probabilistic go reaches x == 2 with 3/4; the other go leads to the dead end x == 1.
	const string Mdp = "action go;\nint(0..2) x = 0;\nproperty Max = Pmax(<> (x == 2));\n\nprocess A()\n{\n\talt {\n\t:: go palt { :1: {= x = 1 =} :3: {= x = 2 =} }\n\t:: go {= x = 1 =}\n\t}\n}\n\nA()\n";

	/// <summary>
	/// Runs a tool of the language server on the model in a file, as an editor does, and returns
	/// the pelrifen/result notification's parameters.
	/// </summary>
	internal static JsonObject RunTool(string tool, string name = "mdp.pelrifen", string model = Mdp)
	{
		var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
		File.WriteAllText(file, model);
		using var client = new LspClient(Programs.Start(Programs.Dll("Pelrifen.LanguageServer", "Pelrifen.LanguageServer")));
		client.Request("initialize", new JsonObject { ["processId"] = Environment.ProcessId, ["rootUri"] = "file:///tmp", ["capabilities"] = new JsonObject() });
		client.Notify("initialized", new JsonObject());
		var run = new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = new Uri(file).AbsoluteUri }, ["toolName"] = tool, ["constants"] = new JsonArray(), ["parameters"] = new JsonArray(), ["runToken"] = "run1" };
		Assert.Null(client.Request("pelrifen/runTool", run)["error"]);
		var result = client.WaitFor(m => (string)m["method"] == "pelrifen/result")["params"]!.AsObject();
		client.Request("shutdown", null);
		client.Notify("exit", null);
		return result;
	}

	[Fact]
	public void PlanningResultArrives()
	{
		var result = RunTool("modysh (plan)");
		var max = JsonNode.Parse((string)result["data"])!["data"]!.AsArray().Single(d => (string)d!["property"] == "Max")!;
		Assert.Equal(0.75, (double)max["value"]!, 6);
	}

	[Fact]
	public void DotExportResultArrives()
	{
		var result = RunTool("mosta (export-to-dot)");
		Assert.StartsWith("digraph", (string)result["data"]);
		Assert.Contains("0.75, {= x = 2 =}", (string)result["data"]);
	}
}
