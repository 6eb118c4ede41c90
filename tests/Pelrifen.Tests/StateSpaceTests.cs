/*
 * Checks that state-space exploration gives the same result whatever the storage mode, that
 * deadlocks are fixed or reported as configured, and exercises `StateSpace` and `UnsafeBitSet`
 * directly. `Explore` runs the Die model under mcsta with a test's settings. It reads the counts
 * from the "State space exploration" data set along with the property One, and returns them as one
 * tuple.
 */
using Pelrifen.ModelChecking;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using Xunit;

namespace Pelrifen.Tests;

public class StateSpaceTests
{
	/// <summary>
	/// Returns the default tuple (all zero) when `Run` yields null. Counts that come back as double
	/// are truncated to long; `ToDictionary` throws on duplicate labels.
	/// </summary>
	static (long States, long Transitions, long Branches, double One) Explore(Action<ModelCheckingAnalysisEngine.AnalysisParams> configure, Errors errors)
	{
		var results = Analysis.Run(ModelCheckingComponents.ModelCheckingAnalysisEngine, ModelCheckingTestsDie, errors, p => configure((ModelCheckingAnalysisEngine.AnalysisParams)p));
		if (results == null) return default;
		var exploration = results.DataSets.Single(d => d.Label == "State space exploration").Results.ToDictionary(r => r.Label, r => Convert.ToInt64(r.Value is double d ? (long)d : r.Value));
		return (exploration["States"], exploration["Transitions"], exploration["Branches"], Analysis.Value(results, "One"));
	}

	static string ModelCheckingTestsDie => ModelCheckingTests.Die;

	[Theory]
	[InlineData(StorageMode.Disk, CompressionMode.LZ4)]
	[InlineData(StorageMode.Hybrid, CompressionMode.LZ4HighCompression)]
	public void DiskGivesTheSameStateSpaceAsMemory(StorageMode mode, CompressionMode compression)
	{
		var errors = new Errors();
		var memory = Explore(p => p.StorageMode = StorageMode.Memory, errors);
		// The temporary folder holds the disk or hybrid storage files.
		var folder = Directory.CreateTempSubdirectory("statespace");
		var disk = Explore(p => { p.StorageMode = mode; p.StorageCompressionMode = compression; p.StorageLocation = folder; }, errors);
		Assert.Empty(errors.Real);
		Assert.Equal(13, memory.States);
		// Tuple equality compares all four fields, including the exact value of One.
		Assert.Equal(memory, disk);
	}

	[Fact]
	public void DeadlockIsFixedOrReported()
	{
		var errors = new Errors();
		// No branch leaves s == 7, so the end states deadlock. Fixing them keeps One at 1/6;
		// without fixing, an error mentioning "deadlock" or "Deadlock" is expected.
		Assert.Equal(1.0 / 6, Explore(p => p.FixDeadlocks = true, errors).One, 5);
		Assert.Empty(errors.Real);
		Explore(p => p.FixDeadlocks = false, errors);
		Assert.Contains(errors.Real, e => e.Message.Contains("eadlock"));
	}

	[Fact]
	public void BitSetSizeIsWholeUlongs()
	{
		// 64 bits fit exactly one 8-byte ulong.
		Assert.Equal(8, UnsafeBitSet.SizeOf(64));
	}

	[Fact]
	public unsafe void TrimmingKeepsTheTransitionSentinel()
	{
		var folder = Directory.CreateTempSubdirectory("statespace");
		using var space = new StateSpace.StateSpace(folder, null, 1, false, 0, 1, 2);
		// The expand scope is disposed before the accessor opens, so the values written are
		// committed before they are read back.
		using (var expand = space.StartExpand())
		{
			expand.Transitions[0] = 0;
			expand.Transitions[1] = 2;
		}
		using var accessor = new StateSpace.StateSpace.Accessor(space);
		Assert.Equal(2, accessor.GetBranchCount(0));
	}

	[Fact]
	public void MovingDataOutOfAnOuterScopeLetsItClose()
	{
		// The outer scope is opened without `using` and disposed explicitly after the inner scope
		// moved "a" to "b"; the test passes if that `Dispose` does not throw.
		using var space = new StateSpace.StateSpace(0);
		var outer = space.OpenDataScope();
		space.AllocateData<byte>("a", 8);
		using (space.OpenDataScope())
		{
			space.MoveData("a", "b");
		}
		outer.Dispose();
	}
}
