/*
 * Sets up and runs sound value iteration for unbounded probability and expected-reward properties
 * on an explicit state space. A configuration is registered on a PropertyAnalysisTask under a
 * fixed key and fetched again by IterateUnbounded. That method allocates a per-state ValuePairs
 * array, fills its starting values in a preprocessing pass, then runs the iteration while a status
 * callback reports progress. Afterwards it records the iteration count and elapsed time in an
 * optional data set. The ValuePairs data must be allocated before the preprocessing pass fills it.
 */
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Pelrifen.ModelChecking;

using Expressions;

internal static unsafe partial class SoundValueIteration
{
	/// <summary>
	/// Registers a sound value iteration configuration with the given task.
	/// </summary>
	public static SoundValueIterationConfiguration AddSoundValueIteration(this PropertyAnalysisTask task,
		double halfWidth, bool isRelativeWidth, int maximumIterationCount,
		bool returnPartialResults, bool reportCancellation = true)
	{
		// A null task throws before any configuration is built, so nothing is registered.
		if (task == null) throw new ArgumentNullException(nameof(task));

		SoundValueIterationConfiguration cfg = new SoundValueIterationConfiguration(halfWidth,
			isRelativeWidth, maximumIterationCount, returnPartialResults, reportCancellation);

		// The key string must match the one in GetSoundValueIteration, because a later lookup
		// casts whatever is stored under it.
		task.AddConfiguration("Sound value iteration", cfg);
		return cfg;
	}

	public static SoundValueIterationConfiguration GetSoundValueIteration(this PropertyAnalysisTask task)
	{
		// The cast throws InvalidCastException if a different type was stored under this key.
		return (SoundValueIterationConfiguration)task.GetConfiguration("Sound value iteration");
	}

	/// <summary>
	/// Holds the options IterateUnbounded reads: ReportCancellation is passed on to the iteration,
	/// and ReturnPartialResults decides whether a run that did not finish still returns its
	/// interval.
	/// </summary>
	public sealed class SoundValueIterationConfiguration
	{
		public SoundValueIterationConfiguration(double halfWidth, bool isRelativeWidth,
			int maximumIterationCount, bool returnPartialResults, bool reportCancellation)
		{
			// Zero is accepted for both values and only negative ones throw; the HalfWidth setter
			// assigns its value without this check.
			if (halfWidth < 0) throw new ArgumentOutOfRangeException(nameof(halfWidth));
			if (maximumIterationCount < 0) throw new ArgumentOutOfRangeException(nameof(maximumIterationCount));

			this.halfWidth = halfWidth;
			this.isRelativeWidth = isRelativeWidth;
			this.maximumIterationCount = maximumIterationCount;
			this.returnPartialResults = returnPartialResults;
			this.reportCancellation = reportCancellation;
		}

		/// <summary>
		/// This is the only mutable field, so the half-width can still be changed through HalfWidth
		/// after the configuration is registered.
		/// </summary>
		private double halfWidth;
		private readonly bool isRelativeWidth;
		private readonly int maximumIterationCount;
		private readonly bool returnPartialResults;
		private readonly bool reportCancellation;

		public double HalfWidth
		{
			get => halfWidth;
			set => halfWidth = value;
		}

		public bool IsRelativeWidth => isRelativeWidth;

		public int MaximumIterationCount => maximumIterationCount;

		public bool ReturnPartialResults => returnPartialResults;

		public bool ReportCancellation => reportCancellation;
	}

	public static Interval IterateUnbounded(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat,
	    LocationErrorHandler leh, OperationState operationState)
	{
		SoundValueIterationConfiguration cfg = GetSoundValueIteration(task);
		try
		{
			Stopwatch stopwatch = Stopwatch.StartNew();

			// The nested format takes three arguments, matching the callback below: an empty
			// string, the iteration count and the width text.
			statusFormat = Utilities.NestFormatString(statusFormat, "sound value iteration ({1}{2})", formatArgsCount: 3);
			// The first sub-operation is used for preprocessing and the second for the iteration
			// itself.
			OperationState[] subOps = operationState.Bind(1.0f, 99.0f);
			stateSpace.AllocateData<ValuePair>("ValuePairs", stateSpace.StateCount, false);

			_ = MAModelChecker.GetComputeScheduler(task);
			// Only probability and expected-reward tasks are handled; any other task throws
			// NotImplementedException, and the outer finally still marks the operation completed.
			if (task.IsProbability)
			{
				PreProcessProbabilities(stateSpace, task.AvoidStatesKey, task.TargetStatesKey, subOps[0]);
			}
			else if (task.IsExpectedReward)
			{
				PreProcessExpectedRewards(stateSpace, task.AvoidStatesKey, task.TargetStatesKey,
					Precomputations.GetS1Precomputation(task).S1Key, subOps[0]);
			}
			else
			{
				throw new NotImplementedException();
			}

			long iterationCount = 0;
			// Stays infinite until the iteration reports an error, which keeps the width text out
			// of the status; for example, an error of 0.004 is shown as ", width 0.002".
			double error = double.PositiveInfinity;
			var (result, status) = (Interval.None, IterationStatus.Cancelled);

			try
			{
				using (subOps[1].SetStatusCallback(() => string.Format(statusFormat, string.Empty,
					       iterationCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
					       double.IsPositiveInfinity(error) ? string.Empty : string.Concat(", width ",
						       (error * 0.5).ToString("G2", System.Globalization.CultureInfo.InvariantCulture)))))
				{
					(result, status) = PerformUnboundedSoundValueIteration(task, stateSpace, leh, subOps[1].CancellationToken,
						cfg.ReportCancellation, out iterationCount, out error);
					// Progress is forced to full only on a finished run; a cancelled or failed run
					// leaves it as it is.
					if (status == IterationStatus.Finished)
						subOps[1].Progress = 1.0f;
				}
			}
			finally
			{
				// Runs even if the iteration throws, so the sub-operation is always marked
				// completed.
				subOps[1].MarkCompleted();
			}

			stopwatch.Stop();

			if (dataSet != null)
			{
				var subDataSet = new AnalysisDataSet("Sound value iteration");
				// A status entry is written only for Cancelled or Error; a finished run records
				// just the iterations and the time.
				if (status == IterationStatus.Cancelled)
				{
					subDataSet.AddResult(new AnalysisResult("Status", "Cancelled"), AnalysisDataSet.Position.First);
				}
				else if (status == IterationStatus.Error)
				{
					subDataSet.AddResult(new AnalysisResult("Status", "Error"), AnalysisDataSet.Position.First);
				}
				subDataSet.AddResult(new AnalysisResult("Iterations", iterationCount), AnalysisDataSet.Position.First);
				subDataSet.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"),
					AnalysisDataSet.Position.First);
				dataSet.AddDataSet(subDataSet, AnalysisDataSet.Position.First);
			}

			// With ReturnPartialResults set, a cancelled or failed result is returned as well;
			// otherwise only a Finished status yields a value and every other status gives
			// Interval.None.
			return status is IterationStatus.Finished || cfg.ReturnPartialResults ? result : Interval.None;
		}
		finally
		{
			operationState.MarkCompleted();
		}
	}

	private static void PreProcessProbabilities(StateSpace.StateSpace stateSpace, string avoidStatesKey, string targetStatesKey,
		OperationState operationState)
	{
		try
		{
			UnsafeBitSet avoid = null;
			UnsafeBitSet target = null;
			using Disposer avoidDisposer = stateSpace.GetBitmap(avoidStatesKey, out avoid);
			using Disposer targetDisposer = stateSpace.GetBitmap(targetStatesKey, out target);
			using Disposer valuesDisposer = stateSpace.GetData<ValuePair>("ValuePairs", out var valuesArray);
			using Disposer statesDisposer = stateSpace.GetStates(out var states);

			for (long i = 0; i < stateSpace.StateCount; ++i)
			{
				// Target is tested first, so a state in both bitmaps gets (1, 0); a null bitmap
				// marks no states.
				if (target != null && target[i])
				{
					valuesArray[i] = new ValuePair(1, 0);
				}
				else if (avoid != null && avoid[i])
				{
					valuesArray[i] = new ValuePair(0, 0);
				}
				else
				{
					// Every state that is in neither set starts at (0, 1).
					valuesArray[i] = new ValuePair(0, 1);
				}
			}

			operationState.Progress = 1.0f;
		}
		finally
		{
			operationState.MarkCompleted();
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static bool IsBetter(NondeterminismResolution nd, double a, double b)
	{
		// Ties are never better, because both comparisons are false for equal values; any
		// resolution other than Maximum is treated as minimizing.
		return nd == NondeterminismResolution.Maximum ? a > b : a < b;
	}

	/// <summary>
	/// Returns a reference to the chosen variable, so callers can read or write it in place; for
	/// example, RefChoice(true, ref x, ref y) = 5 assigns x.
	/// </summary>
	private static ref T RefChoice<T>(bool condition, ref T a, ref T b) => ref condition ? ref a : ref b;
}
