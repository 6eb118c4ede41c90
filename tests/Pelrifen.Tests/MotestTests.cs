/*
 * Runs the motest executable on small models written into a temporary folder. It checks the PASS
 * and FAIL verdicts in motest's printed output or in its result file. It also checks the run
 * lengths printed for a high -P value, the built-in device adapters, and the messages motest
 * prints for a missing model file or an unknown relation.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Pelrifen.Tests;

public class MotestTests
{
	static readonly string Motest = Programs.Dll("Pelrifen.Executables.Motest", "motest");

	static string Folder(params (string Name, string Text)[] files)
	{
		var folder = Directory.CreateTempSubdirectory("motest").FullName;
		// Unlike the Folder helper in the other test class, this one creates no subfolders, so
		// names must be plain file names.
		foreach (var (name, text) in files) File.WriteAllText(Path.Combine(folder, name), text);
		return folder;
	}

	[Fact]
	public void ConformingPassesAndWrongFails()
	{
		var folder = Folder(
			("spec.pelrifen", "binary action coin, coffee, tea;\n\nprocess Machine()\n{\n\tcoin?; alt { :: coffee! :: tea! }; Machine()\n}\n\nMachine()\n"),
			("ok.pelrifen", "binary action coin, coffee, tea;\n\nprocess Machine()\n{\n\tcoin?; tea!; Machine()\n}\n\nMachine()\n"),
			("bad.pelrifen", "binary action coin, coffee, water;\n\nprocess Machine()\n{\n\tcoin?; water!; Machine()\n}\n\nMachine()\n"));
		var output = Programs.Run(Motest, folder, "spec.pelrifen", "--simulation-model-file", "ok.pelrifen", "-N", "3", "-M", "20", "-P", "0.05", "-O", "ok.txt");
		Assert.Contains("Result: PASS", output);
		Assert.DoesNotContain("Result: FAIL", output);
		// A run ends with probability 0.9 after each action: 1/0.9 actions on average.
		var lengths = Regex.Matches(Programs.Run(Motest, folder, "spec.pelrifen", "--simulation-model-file", "ok.pelrifen", "-N", "100", "-M", "20", "-P", "0.9", "-O", "short.txt"), @"Test run length: (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
		// One length line is expected for each of the 100 runs that -N asks for.
		Assert.Equal(100, lengths.Count);
		// The expected mean is 1/0.9, about 1.11, and the range leaves room for sampling spread
		// over 100 runs.
		Assert.InRange(lengths.Average(), 1.0, 1.3);
		Programs.Run(Motest, folder, "spec.pelrifen", "--simulation-model-file", "bad.pelrifen", "-R", "uioco", "-N", "5", "-M", "20", "-P", "0.05", "-O", "bad.txt");
		// Only the result file is checked for this run, not the printed output. It must contain
		// the fail verdict and the offending water output.
		var results = File.ReadAllText(Path.Combine(folder, "bad.txt"));
		Assert.Contains("result: Fail", results);
		Assert.Contains("water", results);
	}

	[Theory]
	[InlineData("EnergyBusAdapter")]
	[InlineData("EnergyBusAdapter_emtas")]
	public void DeviceAdaptersPassAgainstTheDevice(string adapter)
	{
		// Device specification that answers each energy-bus connect or disconnect input with the
		// matching switch-change output, in a fixed cycle.
		var folder = Folder(("device.pelrifen", "binary action energybus_connected, energybus_disconnected, sw_changed_connected, sw_changed_disconnected;\n\nprocess Device()\n{\n\tenergybus_connected?; sw_changed_connected!; energybus_disconnected?; sw_changed_disconnected!; Device()\n}\n\nDevice()\n"));
		// No simulation model is given here; the adapter named by -A stands in for the
		// implementation.
		var output = Programs.Run(Motest, folder, "device.pelrifen", "-A", adapter, "-Q", "100", "-N", "2", "-M", "10", "-P", "0.05", "-O", "out.txt");
		Assert.Contains("Result: PASS", output);
		Assert.DoesNotContain("Result: FAIL", output);
	}

	[Fact]
	public void MissingFileAndInvalidRelationAreReported()
	{
		var folder = Folder(("spec.pelrifen", "binary action coin;\n\nprocess M()\n{\n\tcoin?; M()\n}\n\nM()\n"));
		// A missing specification file and an unknown -R value each produce a message in the
		// output, which the test checks word for word.
		Assert.Contains("File \"nope.pelrifen\" not found.", Programs.Run(Motest, folder, "nope.pelrifen", "--simulation-model-file", "spec.pelrifen"));
		Assert.Contains("The implementation relation must be set to a valid value.", Programs.Run(Motest, folder, "spec.pelrifen", "--simulation-model-file", "spec.pelrifen", "-R", "xyz"));
	}
}
