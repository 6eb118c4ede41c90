using System.Net;
using System.Net.Sockets;
using Pelrifen.Simulation;
using Xunit;

namespace Pelrifen.Tests;

public class SimulationTests
{
	static readonly Guid Modes = SimulationComponents.SimulationAnalysisEngine;

	const string Dtmc = "option \"dtmc\";\nint(0..3) s = 0;\ntransient int(0..1) step = 0;\nproperty Reach = Pmax(<> (s == 2));\nproperty Steps = Xmax(S(step), s >= 2);\n\nprocess A() {\n  do {\n  :: when(s == 0) tau palt { :3: {= s = 2, step = 1 =} :2: {= s = 0, step = 1 =} :5: {= s = 1, step = 1 =} }\n  :: when(s == 1) tau palt { :1: {= s = 2, step = 1 =} :1: {= s = 3, step = 1 =} }\n  }\n}\n\nA()\n";

	static void Configure(Pelrifen.Modularity.IParameterObject p, Action<SimulationAnalysisEngine.AnalysisParams> more = null)
	{
		var ap = (SimulationAnalysisEngine.AnalysisParams)p;
		ap.Width = 0.01;
		ap.Confidence = 0.95;
		more?.Invoke(ap);
	}

	[Fact]
	public void DtmcEstimatesAreWithinTheirInterval()
	{
		var errors = new Errors();
		var results = Analysis.Run(Modes, Dtmc, errors, p => Configure(p));
		Assert.Empty(errors.Real);
		Assert.InRange(Analysis.Value(results, "Reach"), 0.6875 - 0.02, 0.6875 + 0.02);
		Assert.InRange(Analysis.Value(results, "Steps"), 1.875 - 0.1, 1.875 + 0.1);
	}

	[Fact]
	public void CtmcMdpAndPta()
	{
		var errors = new Errors();
		var ctmc = Analysis.Run(Modes, "option \"ctmc\";\nint(0..1) x = 0;\nproperty T1 = Pmax(<>[T<=1] (x == 1));\n\nprocess A() {\n  rate(2) tau {= x = 1 =}; stop\n}\n\nA()\n", errors, p => Configure(p));
		Assert.InRange(Analysis.Value(ctmc, "T1"), 1 - Math.Exp(-2) - 0.02, 1 - Math.Exp(-2) + 0.02);
		var mdp = Analysis.Run(Modes, ModelCheckingTests.Mdp.Replace("property Unsupported = Pmin([] (x == 2));\n", ""), errors, p => Configure(p, ap => ap.Resolver = Resolver.Uniform));
		Assert.InRange(Analysis.Value(mdp, "Max"), 0.375 - 0.02, 0.375 + 0.02);
		var pta = Analysis.Run(Modes, "action go, a, b;\nint(0..2) x = 0;\nproperty Late = Pmax(<> (x == 2));\n\nprocess A() {\n  clock c;\n  invariant(c <= 5) alt {\n  :: when(c >= 2) a {= x = 1 =}\n  :: when(c >= 3) b {= x = 2 =}\n  }\n}\n\nA()\n", errors, p => Configure(p, ap => ap.Scheduler = Scheduler.ASAP));
		Assert.Empty(errors.Real);
		Assert.Equal(0.0, Analysis.Value(pta, "Late"), 2);
	}

	[Fact]
	public void RemoteWorkerGivesTheSameEstimate()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		using var cts = new CancellationTokenSource();
		var server = new RemoteWorkerServer(IPAddress.Loopback, port, 2, "secret", (m, s) => { });
		var thread = new Thread(() => server.Run(cts.Token)) { IsBackground = true };
		thread.Start();
		Thread.Sleep(500);
		var errors = new Errors();
		var results = Analysis.Run(Modes, Dtmc, errors, p => Configure(p, ap => { ap.Hosts = new[] { "127.0.0.1:" + port }; ap.Password = "secret"; }));
		cts.Cancel();
		Assert.Empty(errors.Real);
		Assert.InRange(Analysis.Value(results, "Reach"), 0.6875 - 0.02, 0.6875 + 0.02);
	}

	[Fact]
	public void UnsupportedPropertyIsAnError()
	{
		var errors = new Errors();
		var results = Analysis.Run(Modes, Dtmc.Replace("property Steps = Xmax(S(step), s >= 2);", "property Nested = Pmax(<> (Pmin(<> (s == 2)) > 0.5));"), errors, p => Configure(p));
		Assert.Contains(errors.Real, e => e.Message == "Property \"Nested\" is not supported by the simulator.");
		Assert.InRange(Analysis.Value(results, "Reach"), 0.6875 - 0.02, 0.6875 + 0.02);
	}
}
