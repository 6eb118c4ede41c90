/*
 * Tests strongly connected component search on a hand-built graph and a WebSocket echo over
 * loopback. Each Edge is its own single target and points to exactly one Node.
 */
using System.Net;
using Pelrifen.Graphs;
using Pelrifen.WebSocket;
using Xunit;

namespace Pelrifen.Tests;

public class GraphAndSocketTests
{
	sealed class Node : INode<Node, Edge, Edge>
	{
		public string Name;
		public List<Edge> Out = new();
		public IEnumerable<Edge> Edges => Out;
		public override string ToString() => Name;
	}

	sealed class Edge : IEdge<Node, Edge, Edge>, ITarget<Node, Edge, Edge>
	{
		public Node Target;
		public IEnumerable<Edge> Targets => new[] { this };
		public Node TargetNode => Target;
	}

	[Fact]
	public void TarjanFindsTwoCycles()
	{
		var n = Enumerable.Range(0, 5).Select(i => new Node { Name = "n" + i }).ToArray();
		void Link(int a, int b) => n[a].Out.Add(new Edge { Target = n[b] });
		// The edges form the cycles n0-n1 and n2-n3, joined by n1 to n2, plus n3 to n4. Components
		// come out sinks first: n4, then n2 with n3, then n0 with n1.
		Link(0, 1); Link(1, 0); Link(1, 2); Link(2, 3); Link(3, 2); Link(3, 4);
		var sccs = new DisconnectedGraph<Node, Edge, Edge>(n).GetStronglyConnectedComponents()
			.Select(c => string.Join(",", c.Select(x => x.Name).OrderBy(s => s))).ToList();
		Assert.Equal(new[] { "n4", "n2,n3", "n0,n1" }, sccs);
	}

	[Fact]
	public void WebSocketEchoesTextMessage()
	{
		// Port 0 lets the system choose a free port, which the client reads back through
		// LocalEndpoint.
		var server = new WebSocketServer(new IPEndPoint(IPAddress.Loopback, 0));
		server.Connected += (s, e) => e.Client.TextMessageReceived += (c, m) => ((WebSocketClient)e.Client).SendMessage("echo: " + m.Message);
		_ = server.Start();
		try
		{
			var client = WebSocketClient.Connect(server.LocalEndpoint, "/", "localhost", 5000);
			Assert.NotNull(client);
			var received = new TaskCompletionSource<string>();
			client.TextMessageReceived += (c, m) => received.TrySetResult(m.Message);
			// Listen runs on a background thread so it cannot keep the test process alive. The
			// handler is attached before "hello" is sent, so the echo is not lost.
			new Thread(client.Listen) { IsBackground = true }.Start();
			client.SendMessage("hello");
			Assert.True(received.Task.Wait(5000));
			Assert.Equal("echo: hello", received.Task.Result);
			client.Dispose();
		}
		finally
		{
			server.Stop();
		}
	}
}
