/*
 * Configures and runs interval iteration over an explicit state space, bounding the sought
 * probability or expected reward from below and above. A task first gets an
 * IntervalIterationConfiguration through AddIntervalIteration, and both drivers read it back with
 * GetIntervalIteration. Each driver allocates the per-state "Intervals" buffer, plus a scheduler
 * buffer filled with -1 when a scheduler is requested. It then preprocesses and calls
 * PerformUnboundedIntervalIteration, once or once per reward bound. Bounds, iteration counts and
 * timing go to the optional data set, and incomplete results are dropped unless the configuration
 * allows them.
 */
using System;
using System.Runtime.CompilerServices;

namespace Pelrifen.ModelChecking {
	using Pelrifen.Expressions;
	using Pelrifen.Modularity;
	using Pelrifen.StateSpace;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.Linq;
	using System.Text;
	
	static partial class IntervalIteration {
		
		/// <summary>
		/// Settings for one interval-iteration run, stored on a task under the key "Interval
		/// iteration". Only HalfWidth is mutable, because IterateRewardBoundedModified rescales it
		/// per bound and restores it afterwards.
		/// </summary>
		public sealed class IntervalIterationConfiguration {
			
			private double halfWidth;
			private readonly bool isRelativeWidth;
			private readonly int maximumIterationCount;
			private readonly bool reportCancellation;
			private readonly bool returnPartialResults;
			
			/// <summary>
			/// Rejects negative half-widths and iteration limits, and accepts zero for both.
			/// </summary>
			public IntervalIterationConfiguration(double halfWidth, bool isRelativeWidth, int maximumIterationCount, bool returnPartialResults, bool reportCancellation) {
				if (halfWidth < 0.0) {
					throw new ArgumentOutOfRangeException("halfWidth");
				}
				if (maximumIterationCount < 0.0) {
					throw new ArgumentOutOfRangeException("maximumIterationCount");
				}
				this.halfWidth = halfWidth;
				this.isRelativeWidth = isRelativeWidth;
				this.maximumIterationCount = maximumIterationCount;
				this.reportCancellation = reportCancellation;
				this.returnPartialResults = returnPartialResults;
			}
			
			public double HalfWidth {
				get {
					return halfWidth;
				}
				set {
					halfWidth = value;
				}
			}
			
			public bool IsRelativeWidth {
				get {
					return isRelativeWidth;
				}
			}
			
			public int MaximumIterationCount {
				get {
					return maximumIterationCount;
				}
			}
			
			public bool ReturnPartialResults {
				get {
					return returnPartialResults;
				}
			}

			public bool ReportCancellation {
				get {
					return reportCancellation;
				}
			}
		}
		
		/// <summary>
		/// Registers the configuration under the same key that GetIntervalIteration reads. It is
		/// returned so the caller can adjust HalfWidth later.
		/// </summary>
		public static IntervalIterationConfiguration AddIntervalIteration(this PropertyAnalysisTask task, double halfWidth, bool isRelativeWidth, int maximumIterationCount, bool returnPartialResults, bool reportCancellation = true) {
			if (task == null) {
				throw new ArgumentNullException("task");
			}
			var ii = new IntervalIterationConfiguration(halfWidth, isRelativeWidth, maximumIterationCount, returnPartialResults, reportCancellation);
			task.AddConfiguration("Interval iteration", ii);
			return ii;
		}
		
		public static IntervalIterationConfiguration GetIntervalIteration(this PropertyAnalysisTask task) {
			return (IntervalIterationConfiguration)task.GetConfiguration("Interval iteration");
		}
		
		/// <summary>
		/// Writes -1 into every scheduler entry. The buffer is laid out as consecutive layers of
		/// StateCount ints, one layer per reward bound.
		/// </summary>
		private static void PreProcessSchedulers(StateSpace stateSpace, string schedulerKey, int rewardBoundValue) {
			unsafe {
				byte* ptr;
				using (Disposer _ = stateSpace.GetData(schedulerKey, out ptr)) {
					// At least one layer is cleared. A bound of -1 gives one layer, matching the
					// allocation in IterateUnbounded, while a bound of 3 gives four, matching the
					// (BoundValue + 1) layers allocated in IterateRewardBoundedModified.
					for (int bound = Math.Max(1, rewardBoundValue + 1), z = 0; z < bound; z++) {
						int* ptr2 = (int*)(ptr + z * stateSpace.StateCount * 4L);
						for (long i = 0L; i < stateSpace.StateCount; i++) {
							*ptr2 = -1;
							ptr2++;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Runs a single unbounded iteration, with progress split into a preprocessing stage and an
		/// iteration stage weighted 1 to 99. The outer finally marks the whole operation completed
		/// even if preprocessing throws.
		/// </summary>
		public static unsafe Interval? IterateUnbounded(PropertyAnalysisTask task, StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState) {
			try {
				var sw = Stopwatch.StartNew();
				var operationStates = operationState.Bind(1.0f, 99.0f);
				stateSpace.AllocateData("Intervals", (long)stateSpace.StateCount * sizeof(Interval), false);
				var configS = MAModelChecker.GetComputeScheduler(task);
				if (configS != null) {
					stateSpace.AllocateData(configS.SchedulerKey, (long)stateSpace.StateCount * sizeof(int), false);
				}
				if (configS != null) {
					PreProcessSchedulers(stateSpace, configS.SchedulerKey, -1);
				}
				// Only probability and expected-reward properties are handled; any other kind
				// throws before iteration starts.
				if (task.IsProbability) {
					PreProcessProbabilities(stateSpace, task.AvoidStatesKey, task.TargetStatesKey, operationStates[0]);
				} else if (task.IsExpectedReward) {
					PreProcessExpectedRewards(stateSpace, "Intervals", task.AvoidStatesKey, task.TargetStatesKey, task.ExpectedRewardIndex, Utilities.NestFormatString(statusFormat, "interval iteration ({0})", 1), operationStates[0]);
				} else {
					throw new NotImplementedException();
				}
				// The nested status line takes three arguments: an empty slot, the iteration count
				// and half the current error.
				statusFormat = Utilities.NestFormatString(statusFormat, "interval iteration ({1}, width {2})", 3);
				long iterationCount = 0L;
				double error = double.PositiveInfinity;
				(Interval Bounds, IterationStatus Status) result;
				try {
					// The callback captures iterationCount and error, which are passed by
					// reference as out arguments below. The status therefore shows whatever the
					// iteration has written into them.
					using (operationStates[1].SetStatusCallback(() => string.Format(statusFormat, string.Empty, iterationCount.ToString(CultureInfo.InvariantCulture), (error * 0.5).ToString("G2", CultureInfo.InvariantCulture)))) {
						result = IntervalIteration.PerformUnboundedIntervalIteration(task, stateSpace, -1, leh, operationStates[1].CancellationToken, IntervalIteration.GetIntervalIteration(task).ReportCancellation, out iterationCount, out error);
						// Progress is forced to full only on completion. A cancelled or failed run
						// is still marked completed in the finally.
						if (result.Status == IterationStatus.Complete) {
							operationStates[1].Progress = 1.0f;
						}
					}
				} finally {
					operationStates[1].MarkCompleted();
				}
				sw.Stop();
				if (dataSet != null) {
					dataSet.AddResult(new AnalysisResult("Bounds", result.Bounds.ToString(CultureInfo.InvariantCulture)));
					var ds = new AnalysisDataSet("Interval iteration");
					if (result.Status == IterationStatus.Cancelled) {
						ds.AddResult(new AnalysisResult("Status", "Cancelled"));
					} else if (result.Status == IterationStatus.Error) {
						ds.AddResult(new AnalysisResult("Status", "Error"));
					}
					ds.AddResult(new AnalysisResult("Iterations", iterationCount));
					ds.AddResult(new AnalysisResult("Time", sw.Elapsed.TotalSeconds, "s"));
					dataSet.AddDataSet(ds);
				}
				// The data set gets the bounds in every case. The caller gets null for a cancelled
				// or failed run unless ReturnPartialResults is set.
				if (result.Status != IterationStatus.Complete && !IntervalIteration.GetIntervalIteration(task).ReturnPartialResults) {
					return null;
				}
				return result.Bounds;
			} finally {
				operationState.MarkCompleted();
			}
		}
		
		/// <summary>
		/// Runs one unbounded iteration per bound, from 0 up to BoundValue in order, carrying
		/// results between bounds through the old-interval queues. Each bound's interval is also
		/// recorded for the "CDF" output.
		/// </summary>
		public static unsafe Interval? IterateRewardBoundedModified(PropertyAnalysisTask task, StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState) {
			var configII = IntervalIteration.GetIntervalIteration(task);
			// The configured half-width is saved here and restored in the outer finally, since the
			// loop overwrites it.
			var widthRef = configII.HalfWidth;
			var configB = ValueIteration.GetBranchRewardBound(task);
			try {
				var sw = Stopwatch.StartNew();
				statusFormat = Utilities.NestFormatString(statusFormat, "interval iteration for bound {0} ({1}, width {2})", 3);
				var operationStates = operationState.Bind(1.0f, 99.0f);
				stateSpace.AllocateData("Intervals", (long)stateSpace.StateCount * sizeof(Interval), false);
				var configS = MAModelChecker.GetComputeScheduler(task);
				if (configS != null) {
					stateSpace.AllocateData(configS.SchedulerKey, (long)(configB.BoundValue + 1) * stateSpace.StateCount * sizeof(int), false);
				}
				IntervalIteration.CreateOldIntervalQueues(stateSpace, configB.RewardIndex);
				if (configS != null) {
					IntervalIteration.PreProcessSchedulers(stateSpace, configS.SchedulerKey, configB.BoundValue);
				}
				IntervalIteration.PreProcessProbabilities(stateSpace, task.AvoidStatesKey, task.TargetStatesKey, operationStates[0]);
				long iterationCount = 0L;
				var plot = new List<Pair<int, Interval>>();
				(Interval? Bounds, IterationStatus Status) result = default((Interval?, IterationStatus));
				try {
					var operationStates1 = operationStates[1].Bind(configB.BoundValue + 1);
					for (int bound = 0; bound <= configB.BoundValue; bound++) {
						try {
							long localIterationCount = 0L;
							double error = 1.0;
							// The tolerance grows linearly so that the last bound uses the full
							// width. With width 1e-6 and BoundValue 3, bounds 0 to 3 use 2.5e-7,
							// 5e-7, 7.5e-7 and 1e-6.
							configII.HalfWidth = widthRef * ((double)(bound + 1) / (configB.BoundValue + 1));
							using (operationStates1[bound].SetStatusCallback(() => string.Format(statusFormat, bound.ToString(CultureInfo.InvariantCulture), localIterationCount.ToString(CultureInfo.InvariantCulture), (error * 0.5).ToString("G2", CultureInfo.InvariantCulture)))) {
								result = IntervalIteration.PerformUnboundedIntervalIteration(task, stateSpace, bound, leh, operationStates1[bound].CancellationToken, configII.ReportCancellation, out localIterationCount, out error);
							}
							iterationCount += localIterationCount;
							plot.Add(Pair.Create(bound, result.Bounds.Value));
							// The last bound keeps its bounds and status as they are. An earlier
							// complete bound updates the queues and resets upper bounds before the
							// next bound. An earlier incomplete bound discards the bounds and
							// breaks, so the method returns null.
							if (bound == configB.BoundValue) {
								result = (result.Bounds, result.Status);
							} else if (result.Status == IterationStatus.Complete) {
								IntervalIteration.UpdateOldIntervalQueues(stateSpace, configB.RewardIndex);
								IntervalIteration.ResetUpperBounds(stateSpace, task.AvoidStatesKey);
							} else {
								result = (null, result.Status);
								break;
							}
							operationStates1[bound].Progress = 1.0f;
						} finally {
							operationStates1[bound].MarkCompleted();
						}
					}
				} finally {
					operationStates[1].MarkCompleted();
				}
				sw.Stop();
				if (dataSet != null) {
					if (result.Bounds.HasValue) {
						dataSet.AddResult(new AnalysisResult("Bounds", result.Bounds.Value.ToString(CultureInfo.InvariantCulture)));
					}
					if (plot.Count > 0) {
						dataSet.AddResult(new AnalysisResult("CDF", FunctionToString(plot)));
					}
					var ds = new AnalysisDataSet("Interval iteration");
					if (result.Status == IterationStatus.Cancelled) {
						ds.AddResult(new AnalysisResult("Status", "Cancelled"));
					} else if (result.Status == IterationStatus.Error) {
						ds.AddResult(new AnalysisResult("Status", "Error"));
					}
					ds.AddResult(new AnalysisResult("Iterations", iterationCount));
					ds.AddResult(new AnalysisResult("Time", sw.Elapsed.TotalSeconds, "s"));
					dataSet.AddDataSet(ds);
				}
				if (result.Status != IterationStatus.Complete && !configII.ReturnPartialResults) {
					return null;
				}
				return result.Bounds;
			} finally {
				configII.HalfWidth = widthRef;
				operationState.MarkCompleted();
			}
		}

		/// <summary>
		/// For Max the larger value is better; for Min or any other resolution, the smaller one is.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool IsBetter(NondeterminismResolution nd, double a, double b) {
			return nd != NondeterminismResolution.Max ? a < b : a > b;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void CheckProbabilityLessThanOne(PropertyAnalysisTask task, ref double v, LocationErrorHandler leh) {
			if (task.ExpectedRewardIndex == -1 && v > 1.0) {
				if (!task.FloatingPointErrorReported) {
					leh.Invoke(string.Empty, "Encountered a value greater than 1 during interval iteration. The final result for property \"" + task.PropertyName + "\" is likely affected by floating-point errors.", Severity.Warning);
				}
				v = 1.0;
				task.FloatingPointErrorReported = true;
			}
		}
		
		/// <summary>
		/// Renders the per-bound intervals as (bound, interval) pairs, stopping after the first
		/// point whose interval equals [1, 1].
		/// </summary>
		private static string FunctionToString(List<Pair<int, Interval>> sortedPoints) {
			var sb = new StringBuilder();
			sb.Append("{ ");
			bool ellipseWritten = false;
			for (int i = 0; i < sortedPoints.Count; i++) {
				// An interior point equal to both of its neighbours becomes one ellipsis per run,
				// while the run's first and last points stay visible. For intervals A, A, A, A, B
				// at bounds 0 to 4 the output is { (0, A), ..., (3, A), (4, B) }.
				if (i != 0 && i != sortedPoints.Count - 1 && sortedPoints[i].Item2 == sortedPoints[i - 1].Item2 && sortedPoints[i].Item2 == sortedPoints[i + 1].Item2) {
					if (ellipseWritten) {
						continue;
					}
					sb.Append("..., ");
					ellipseWritten = true;
					continue;
				}
				ellipseWritten = false;
				sb.Append('(').Append(sortedPoints[i].Item1.ToString(CultureInfo.InvariantCulture)).Append(",\u202F").Append(sortedPoints[i].Item2.ToString(CultureInfo.InvariantCulture)).Append("), ");
				if (sortedPoints[i].Item2 == new Interval(1.0, 1.0)) {
					break;
				}
			}
			// Drops the trailing ", " after the last item; an empty list yields "{  }".
			if (sortedPoints.Any()) {
				sb.Remove(sb.Length - 2, 2);
			}
			sb.Append(" }");
			return sb.ToString();
		}
	}
}
