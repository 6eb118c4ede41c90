/*
 * Runs the built command-line program as a separate process. One test writes a scatter plot from a
 * CSV of tool results. The other starts the program as a remote worker that a simulation analysis
 * reaches over TCP with a password.
 */
using System.Net;
using System.Net.Sockets;
using Pelrifen.Simulation;
using Xunit;

namespace Pelrifen.Tests;

public class ExecutableTests
{
	static readonly string Executable = Programs.Dll("Pelrifen.Executable", "Pelrifen.Executable");

	[Fact]
	public void ScatterPlotIsWritten()
	{
		var folder = Directory.CreateTempSubdirectory("plot").FullName;
		// The configuration plots the time column of toolA against that of toolB. The CSV headers
		// are tool/measure pairs.
		File.WriteAllText(Path.Combine(folder, "plots.json"), "{\"csv\":\"results.csv\",\"output\":\"plots.tex\",\"plots\":[{\"result\":\"time\",\"x\":{\"tool\":\"toolA\"},\"y\":{\"tool\":\"toolB\"}}]}");
		File.WriteAllText(Path.Combine(folder, "results.csv"), "category;instance;toolA/status;toolA/time;toolB/status;toolB/time\ndtmc;brp;OK;1.5;OK;2.25\nmdp;csma;OK;10;OK;4\n");
		// The invariant culture keeps the decimal point, so 1.5 and 2.25 appear in the output
		// exactly as written.
		Programs.Run(Executable, folder, "scatter-plot", "plots.json", "--invariant-culture");
		var tex = File.ReadAllText(Path.Combine(folder, "plots.tex"));
		Assert.Contains("\\begin{tikzpicture}", tex);
		Assert.Contains("1.5", tex);
		Assert.Contains("2.25", tex);
		// A missing configuration file is reported in the program's output text.
		Assert.Contains("Could not find file", Programs.Run(Executable, folder, "scatter-plot", "none.json"));
	}

	[Fact]
	public void WorkerSessionServesASimulation()
	{
		int port = Programs.FreePort();
		var worker = Programs.Start(Executable, "remote-worker", "127.0.0.1", port.ToString(), "2", "secret");
		try
		{
			Programs.WaitForPort(port);
			var errors = new Errors();
			var results = Analysis.Run(SimulationComponents.SimulationAnalysisEngine, "option \"dtmc\";\nint(0..2) s = 0;\nproperty Reach = Pmax(<> (s == 2));\n\nprocess A() {\n  when(s == 0) tau palt { :1: {= s = 1 =} :3: {= s = 2 =} }\n}\n\nA()\n", errors,
				p => { var ap = (SimulationAnalysisEngine.AnalysisParams)p; ap.Hosts = new[] { "127.0.0.1:" + port }; ap.Password = "secret"; });
			Assert.Empty(errors.Real);
			// From s = 0 the weights 1 and 3 give s = 2 with probability 3/4, so the estimate must
			// lie within 0.73..0.77.
			Assert.InRange(Analysis.Value(results, "Reach"), 0.73, 0.77);
			var refused = new Errors();
			Analysis.Run(SimulationComponents.SimulationAnalysisEngine, "option \"dtmc\";\nint(0..2) s = 0;\nproperty Reach = Pmax(<> (s == 2));\n\nprocess A() {\n  when(s == 0) tau palt { :1: {= s = 1 =} :3: {= s = 2 =} }\n}\n\nA()\n", refused,
				p => { var ap = (SimulationAnalysisEngine.AnalysisParams)p; ap.Hosts = new[] { "127.0.0.1:" + port }; ap.Password = "wrong"; });
			// The same worker must refuse the wrong password, and the analysis must record a real
			// error.
			Assert.NotEmpty(refused.Real);
		}
		finally
		{
			// Kill(true) ends the worker and its child processes even when an assertion failed.
			worker.Kill(true);
		}
	}
}
