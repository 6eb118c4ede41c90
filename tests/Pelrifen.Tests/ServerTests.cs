/*
 * Runs the server program through whole sessions. Over standard streams it must report its
 * capabilities, list its engines, analyse the model and end after a close or after an invalid
 * line. Over WebSocket, on a free port given with -S, the same analysis must yield Reach = 0.75.
 * Each test starts its own server process.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Pelrifen.WebSocket;
using Xunit;

namespace Pelrifen.Tests;

public class ServerTests
{
	static readonly string Server = Programs.Dll("Pelrifen.Server", "Pelrifen.Server");
	const string Mcsta = "pelrifenToolsetEnginea25cb97e6eef432eaf599bcd9ab68e8a";

	/// <summary>
	/// Weights 1 and 3 from s == 0 give Reach = Pmax(&lt;&gt;(s == 2)) = 3/4 = 0.75.
	/// </summary>
	static readonly string Start = new JsonObject
	{
		["type"] = "analysis-start", ["id"] = 2, ["engine"] = Mcsta, ["modelling-formalism"] = "pelrifen", ["parameters"] = new JsonArray(),
		["model"] = new JsonObject { ["name"] = "m", ["parts"] = new JsonArray(new JsonObject { ["name"] = "m.pel", ["role"] = "model",
			["part"] = "int(0..2) s = 0;\nproperty Reach = Pmax(<>(s == 2));\ndo {\n:: when(s == 0) palt {\n   :1: {= s = 1 =}\n   :3: {= s = 2 =}\n   }\n}\n" }) },
	}.ToJsonString();

	/// <summary>
	/// Picks the single data set of property Reach and, within it, the single result labelled
	/// Probability; Single throws if either is missing or repeated.
	/// </summary>
	static double Reach(JsonNode results) =>
		(double)results["results"]!["data-sets"]!.AsArray().Single(d => (string)d!["property"] == "Reach")!["results"]!.AsArray().Single(r => (string)r!["label"] == "Probability")!["value"]!;

	[Fact]
	public void StdioSessionAnalysesAModel()
	{
		var process = Programs.Start(Server);
		var input = process.StandardInput;
		var output = process.StandardOutput;
		input.WriteLine("{\"jani-versions\":[1]}");
		Assert.Contains("pelrifen", (string)JsonNode.Parse(output.ReadLine()!)!["modelling-formalisms"]![0]);
		input.WriteLine("{\"type\":\"analysis-engines\",\"id\":1}");
		var engines = JsonNode.Parse(output.ReadLine()!)!["engines"]!.AsArray().Select(e => (string)e!["name"]).ToList();
		// Both the names and their order must match exactly.
		Assert.Equal(new[] { "mcsta", "mcsta/symblicit", "modes" }, engines);
		input.WriteLine(Start);
		JsonNode message, results = null;
		// Reads line by line until analysis-end, keeping the last analysis-results; if none
		// arrives, results stays null and Reach throws.
		while ((string)(message = JsonNode.Parse(output.ReadLine()!)!)["type"] != "analysis-end")
			if ((string)message["type"] == "analysis-results") results = message;
		Assert.Equal(0.75, Reach(results), 6);
		input.WriteLine("{\"type\":\"close\"}");
		Assert.True(process.WaitForExit(20000));
	}

	[Fact]
	public void InvalidMessageClosesTheSession()
	{
		var process = Programs.Start(Server);
		process.StandardInput.WriteLine("{\"jani-versions\":[1]}");
		// The capabilities answer is read and dropped, so the next line read is the reply to the
		// garbage.
		process.StandardOutput.ReadLine();
		process.StandardInput.WriteLine("garbage");
		var close = JsonNode.Parse(process.StandardOutput.ReadLine()!)!;
		Assert.Equal("close", (string)close["type"]);
		Assert.Equal("Received an invalid message.", (string)close["reason"]);
		Assert.True(process.WaitForExit(20000));
	}

	[Fact]
	public void WebSocketSessionAnalysesAModel()
	{
		int port = Programs.FreePort();
		var process = Programs.Start(Server, "-S", port.ToString());
		try
		{
			WebSocketClient client = null;
			// The server may not be listening yet: up to 100 tries, 200 ms apart, with a null
			// client counted as a failed connect.
			for (int i = 0; i < 100 && client == null; i++)
			{
				client = WebSocketClient.Connect(new IPEndPoint(IPAddress.Loopback, port), "/", "localhost", 1000);
				if (client == null) Thread.Sleep(200);
			}
			Assert.NotNull(client);
			var messages = new System.Collections.Concurrent.BlockingCollection<JsonNode>();
			client.TextMessageReceived += (c, m) => messages.Add(JsonNode.Parse(m.Message)!);
			// Listen runs on a background thread and pushes each text message into the blocking
			// collection, from which the test takes messages with time-outs.
			new Thread(client.Listen) { IsBackground = true }.Start();
			client.SendMessage("{\"jani-versions\":[1]}");
			Assert.True(messages.TryTake(out var capabilities, 20000));
			Assert.Equal("Pelrifen Toolset", (string)capabilities["name"]);
			client.SendMessage(Start);
			JsonNode message, results = null;
			// Stops at analysis-end, or when 60 seconds pass without a message.
			while (messages.TryTake(out message, 60000) && (string)message["type"] != "analysis-end")
				if ((string)message["type"] == "analysis-results") results = message;
			Assert.Equal(0.75, Reach(results), 6);
			client.SendMessage("{\"type\":\"close\"}");
			client.Dispose();
		}
		finally
		{
			// Kill(true) ends the whole process tree, even when an assertion above failed.
			process.Kill(true);
		}
	}
}
