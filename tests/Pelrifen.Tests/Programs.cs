using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace Pelrifen.Tests;

/// <summary>
/// Starts a built program of the repository as its users do, with dotnet and its dll.
/// </summary>
static class Programs
{
	/// <summary>
	/// The repository root, found from the test's output folder tests/Pelrifen.Tests/bin/CONFIG/TFM.
	/// </summary>
	static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

	/// <summary>
	/// A port on 127.0.0.1 that is free now.
	/// </summary>
	public static int FreePort()
	{
		var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>
	/// Waits until a server accepts connections on the port of 127.0.0.1, for 30 seconds at most.
	/// </summary>
	public static void WaitForPort(int port)
	{
		for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 30000; Thread.Sleep(100))
		{
			try
			{
				using var client = new System.Net.Sockets.TcpClient();
				client.Connect(System.Net.IPAddress.Loopback, port);
				return;
			}
			catch (System.Net.Sockets.SocketException)
			{
			}
		}
	}

	public static string Dll(string projectFolder, string assemblyName)
	{
		var config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
		return Path.Combine(Root, projectFolder, "bin", config, "net10.0", assemblyName + ".dll");
	}

	/// <summary>
	/// Runs a program to its end in the given folder and returns what it printed on its output
	/// and error streams.
	/// </summary>
	public static string Run(string dll, string folder, params string[] args) => Run(dll, folder, null, args);

	/// <summary>
	/// Runs a program as above, with the given environment variables set for it.
	/// </summary>
	public static string Run(string dll, string folder, Dictionary<string, string> environment, params string[] args)
	{
		var errors = new StringBuilder();
		var process = Start(dll, folder, args, errors, environment);
		process.StandardInput.Close();
		var output = process.StandardOutput.ReadToEnd();
		// Without a time-out, WaitForExit also waits for the error stream to be read to its end.
		if (process.WaitForExit(120000)) process.WaitForExit();
		lock (errors) return output + errors;
	}

	public static Process Start(string dll, params string[] args) => Start(dll, null, args, new StringBuilder(), null);

	static Process Start(string dll, string folder, string[] args, StringBuilder errors, Dictionary<string, string> environment)
	{
		var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = folder ?? "" };
		info.ArgumentList.Add(dll);
		foreach (var a in args) info.ArgumentList.Add(a);
		foreach (var (name, value) in environment ?? new()) info.Environment[name] = value;
		var process = Process.Start(info)!;
		process.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
		process.BeginErrorReadLine();
		return process;
	}

	/// <summary>
	/// Starts an analysis of a model in the Pelrifen language on a JANI server's standard streams
	/// and returns the messages of the analysis up to its end, analysis-end left out.
	/// </summary>
	public static List<JsonNode> Analyse(Process server, int id, string engine, string model, params (string Name, JsonNode Value)[] parameters)
	{
		server.StandardInput.WriteLine(new JsonObject
		{
			["type"] = "analysis-start", ["id"] = id, ["engine"] = engine, ["modelling-formalism"] = "pelrifen",
			["parameters"] = new JsonArray(parameters.Select(p => (JsonNode)new JsonObject { ["id"] = engine + "analysis__param__" + p.Name, ["value"] = p.Value }).ToArray()),
			["model"] = new JsonObject { ["name"] = "m", ["parts"] = new JsonArray(new JsonObject { ["name"] = "m.pel", ["role"] = "model", ["part"] = model }) },
		}.ToJsonString());
		var messages = new List<JsonNode>();
		for (JsonNode message; (string)(message = Receive(server))["type"] != "analysis-end";)
			messages.Add(message);
		return messages;
	}

	/// <summary>
	/// Reads the next message of a JANI server on its standard output, waiting two minutes at most.
	/// </summary>
	public static JsonNode Receive(Process server)
	{
		var line = server.StandardOutput.ReadLineAsync();
		if (!line.Wait(120000)) throw new TimeoutException("The server did not answer.");
		return JsonNode.Parse(line.Result ?? throw new EndOfStreamException("The server ended."))!;
	}
}

/// <summary>
/// A minimal client of the Language Server Protocol over a process's standard streams.
/// </summary>
sealed class LspClient : IDisposable
{
	readonly Process process;
	readonly Stream input, output;
	int nextId;

	public LspClient(Process process)
	{
		this.process = process;
		input = process.StandardInput.BaseStream;
		output = process.StandardOutput.BaseStream;
	}

	public void Send(JsonObject message)
	{
		message["jsonrpc"] = "2.0";
		var body = Encoding.UTF8.GetBytes(message.ToJsonString());
		input.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
		input.Write(body);
		input.Flush();
	}

	public void Notify(string method, JsonNode parameters) => Send(new JsonObject { ["method"] = method, ["params"] = parameters });

	public JsonObject Request(string method, JsonNode parameters)
	{
		int id = ++nextId;
		Send(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters });
		return WaitFor(m => m["method"] == null && (int?)m["id"] == id);
	}

	/// <summary>
	/// Reads messages until one matches, answering the server's own requests on the way.
	/// </summary>
	public JsonObject WaitFor(Func<JsonObject, bool> match)
	{
		while (true)
		{
			var message = Read();
			if (message["method"] != null && message["id"] != null)
				Send(new JsonObject { ["id"] = message["id"]!.DeepClone(), ["result"] = message["method"]!.ToString() == "workspace/configuration" ? new JsonArray(true, 4) : null });
			if (match(message)) return message;
		}
	}

	JsonObject Read()
	{
		int length = 0;
		string line;
		while ((line = ReadLine()).Length > 0)
			if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
		var buffer = new byte[length];
		output.ReadExactly(buffer);
		return JsonNode.Parse(buffer)!.AsObject();
	}

	string ReadLine()
	{
		var sb = new StringBuilder();
		int c;
		while ((c = output.ReadByte()) != '\n')
		{
			if (c < 0) throw new EndOfStreamException("The server closed its output.");
			if (c != '\r') sb.Append((char)c);
		}
		return sb.ToString();
	}

	public void Dispose()
	{
		if (!process.WaitForExit(20000)) process.Kill(true);
	}
}
