/*
 * Checks that the JANI server answers client mistakes with messages and keeps serving, both over
 * standard streams and over WebSocket. Session is written against a send delegate and a receive
 * delegate, so the same sequence of faulty and valid requests runs on both transports. It ends by
 * sending one of the two Lasts, which the server must answer with a close. Each entry of Lasts
 * gets its own stdio server. One WebSocket server, first hit by a bad handshake, then takes two
 * connections in a row.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using Pelrifen.WebSocket;
using Xunit;

namespace Pelrifen.Tests;

public class ServerErrorTests
{
	static readonly string Server = Programs.Dll("Pelrifen.Server", "Pelrifen.Server");
	/// <summary>
	/// Two messages the server must treat as invalid: an analysis-start with a null model and no
	/// formalism, and an analysis-engines request with id -1.
	/// </summary>
	static readonly string[] Lasts = { Start(10, null, null), "{\"type\":\"analysis-engines\",\"id\":-1}" };

	/// <summary>
	/// Builds an analysis-start for the engine id used throughout; modelling-formalism and
	/// properties are added only when given, so a null formalism leaves the attribute out.
	/// </summary>
	static string Start(int id, string formalism, JsonNode model, params string[] properties)
	{
		var start = new JsonObject { ["type"] = "analysis-start", ["id"] = id, ["engine"] = "pelrifenToolsetEnginea25cb97e6eef432eaf599bcd9ab68e8a", ["model"] = model, ["parameters"] = new JsonArray() };
		if (formalism != null) start["modelling-formalism"] = formalism;
		if (properties.Length > 0) start["properties"] = new JsonArray(properties.Select(p => (JsonNode)p).ToArray());
		return start.ToJsonString();
	}

	/// <summary>
	/// From s == 0 one palt gives s = 1 with weight 1 and s = 2 with weight 3, so PminOk is 1/4 =
	/// 0.25 and Reach is 3/4.
	/// </summary>
	static JsonNode Model => new JsonObject { ["name"] = "m", ["parts"] = new JsonArray(new JsonObject { ["name"] = "m.pel", ["role"] = "model",
		["part"] = "int(0..2) s = 0;\nproperty Reach = Pmax(<>(s == 2));\nproperty PminOk = Pmin(<>(s == 1));\ndo {\n:: when(s == 0) palt {\n   :1: {= s = 1 =}\n   :3: {= s = 2 =}\n   }\n}\n" }) };

	/// <summary>
	/// Sends each faulty request in turn and checks its answer; every answer after the first shows
	/// that the server went on. Returns the close that the last, invalid message brings.
	/// </summary>
	static JsonNode Session(Action<string> send, Func<JsonNode> receive, string last)
	{
		// Sends one start and collects everything up to analysis-end except progress and status
		// messages. The assertion sits in the loop's step, so it runs after each further message
		// and fails once 30 seconds have passed.
		JsonNode Analyse(string start)
		{
			send(start);
			var answers = new List<JsonNode>();
			var watch = System.Diagnostics.Stopwatch.StartNew();
			for (JsonNode m; (string)(m = receive())["type"] != "analysis-end"; Assert.True(watch.ElapsedMilliseconds < 30000, "no analysis-end"))
				if ((string)m["type"] != "analysis-progress" && (string)m["type"] != "analysis-status") answers.Add(m);
			return new JsonArray(answers.ToArray());
		}
		send("{\"jani-versions\":[1]}");
		Assert.Equal("Pelrifen Toolset", (string)receive()["name"]);
		// No formalism and a model without jani-version: the first answer must be an error naming
		// model.model.
		var error = Analyse(Start(2, null, new JsonObject { ["name"] = "j" }))[0]!;
		Assert.Equal(("error", "model.model: The model must have a \"jani-version\" attribute."), ((string)error["severity"], (string)error["message"]));
		Assert.Equal("Unsupported modelling formalism.", (string)Analyse(Start(3, "prism", Model))[0]!["message"]);
		// With the properties list naming only PminOk, exactly one data set carries a property,
		// and its first result is 0.25.
		var results = Analyse(Start(4, "pelrifen", Model, "PminOk")).AsArray().Single(m => (string)m!["type"] == "analysis-results")!;
		var property = results["results"]!["data-sets"]!.AsArray().Where(d => d!["property"] != null).Single()!;
		Assert.Equal(("PminOk", 0.25), ((string)property["property"], (double)property["results"]![0]!["value"]!));
		var none = Analyse(Start(5, "pelrifen", Model, "NoSuch")).AsArray();
		// An unknown property name leaves nothing to check: the second-to-last answer is this
		// message, and the last carries no results.
		Assert.Equal(("m.pel: No properties to check.", null), ((string)none[^2]!["message"], none[^1]!["results"]));
		send(last);
		return receive();
	}

	[Fact]
	public void ClientMistakesGetTheirMessagesOverStdioAndWebSocket()
	{
		JsonNode close;
		foreach (var last in Lasts)
		{
			var stdio = Programs.Start(Server);
			// Each ReadLine yields one JSON message; the exit within 20 seconds shows that the
			// close ended the stdio session.
			close = Session(stdio.StandardInput.WriteLine, () => JsonNode.Parse(stdio.StandardOutput.ReadLine()!)!, last);
			Assert.Equal("Received an invalid message.", (string)close["reason"]);
			Assert.True(stdio.WaitForExit(20000));
		}

		int port = Programs.FreePort();
		var process = Programs.Start(Server, "-S", port.ToString());
		try
		{
			Programs.WaitForPort(port);
			// A handshake that repeats a header gets a 400, and the server takes the clients below.
			using (var raw = new System.Net.Sockets.TcpClient("127.0.0.1", port))
			{
				var stream = raw.GetStream();
				// The Connection header appears twice in this otherwise complete upgrade request.
				var request = System.Text.Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
				stream.Write(request, 0, request.Length);
				stream.ReadTimeout = 10000;
				var answer = new byte[64];
				var length = 0;
				// A read time-out leaves length at 0, which fails the assertion below instead of
				// blocking the test.
				try { length = stream.Read(answer, 0, answer.Length); } catch (IOException) { }
				Assert.StartsWith("HTTP/1.1 400", System.Text.Encoding.ASCII.GetString(answer, 0, length));
			}
			// Two connections in turn to the same process: the second works only if the server
			// went on after the bad handshake and after the first session's close.
			for (int connection = 0; connection < 2; connection++)
			{
				var client = WebSocketClient.Connect(new IPEndPoint(IPAddress.Loopback, port), "/", "localhost", 1000)!;
				var messages = new BlockingCollection<JsonNode>();
				// Listen runs on its own background thread and adds each text message to the
				// blocking collection, from which receive waits up to 60 seconds for one.
				client.TextMessageReceived += (c, m) => messages.Add(JsonNode.Parse(m.Message)!);
				new Thread(client.Listen) { IsBackground = true }.Start();
				close = Session(m => client.SendMessage(m), () => messages.TryTake(out var m, 60000) ? m : throw new TimeoutException(), Lasts[connection]);
				Assert.Equal("Received an invalid message.", (string)close["reason"]);
				client.Dispose();
			}
		}
		finally
		{
			// Kill(true) ends the server's whole process tree, even after a failed assertion.
			process.Kill(true);
		}
	}
}
