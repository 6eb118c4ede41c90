/*
 * Registers Unif+ settings on a property analysis task and runs an iteration that brackets a
 * time-bounded value between a lower and an upper bound, raising the uniformisation rate until the
 * bracket is narrow enough. AddUnifPlus validates and stores the settings under the "UnifPlus"
 * key, and Calculate and CalculateOuterBound read them back from there. Calculate starts the rate
 * at the largest exit rate. Each round it computes one bound and checks the width, then computes
 * the other bound, pads it and doubles the rate. Timing, rates and iteration counts go into a
 * result data set, and the bracket is returned.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;

namespace Pelrifen.ModelChecking
{
	static partial class UnifPlus
	{

		#region Configuration


		/// <summary>
		/// Immutable settings, checked once in the constructor.
		/// </summary>
		public sealed class UnifPlusConfiguration
		{


			private readonly double boundValue;
			private readonly double halfWidth;
			private readonly bool isRelativeWidth;
			private readonly double errorKappa;
			private readonly bool returnPartialResults;
			private readonly bool reportCancellation;


			public UnifPlusConfiguration(double boundValue, double halfWidth, bool isRelativeWidth, double errorKappa, bool returnPartialResults, bool reportCancellation)
			{
				// The bound must be at least 0, the half-width positive, and errorKappa strictly
				// between 0 and 1.
				if (boundValue < 0.0)
					throw new ArgumentOutOfRangeException(nameof(boundValue));
				if (halfWidth <= 0.0)
					throw new ArgumentOutOfRangeException(nameof(halfWidth));
				if (errorKappa <= 0.0 || errorKappa >= 1.0)
					throw new ArgumentOutOfRangeException(nameof(errorKappa));
				this.boundValue = boundValue;
				this.halfWidth = halfWidth;
				this.isRelativeWidth = isRelativeWidth;
				this.errorKappa = errorKappa;
				this.returnPartialResults = returnPartialResults;
				this.reportCancellation = reportCancellation;
			}


			public double BoundValue
			{
				get
				{
					return boundValue;
				}
			}


			public double HalfWidth
			{
				get
				{
					return halfWidth;
				}
			}


			public bool IsRelativeWidth
			{
				get
				{
					return isRelativeWidth;
				}
			}


			public double ErrorKappa
			{
				get
				{
					return errorKappa;
				}
			}


			public bool ReturnPartialResults
			{
				get
				{
					return returnPartialResults;
				}
			}


			public bool ReportCancellation
			{
				get
				{
					return reportCancellation;
				}
			}

		}


		/// <summary>
		/// The settings are stored under "UnifPlus"; GetUnifPlus casts whatever sits under that
		/// key, so only this type may be registered there.
		/// </summary>
		public static UnifPlusConfiguration AddUnifPlus(this PropertyAnalysisTask task, double boundValue, double halfWidth, bool isRelativeWidth, double errorKappa, bool returnPartialResults, bool reportCancellation = true)
		{
			if (task == null)
				throw new ArgumentNullException(nameof(task));
			UnifPlusConfiguration config = new UnifPlusConfiguration(boundValue, halfWidth, isRelativeWidth, errorKappa, returnPartialResults, reportCancellation);
			task.AddConfiguration("UnifPlus", config);
			return config;
		}


		public static UnifPlusConfiguration GetUnifPlus(this PropertyAnalysisTask task)
		{
			return (UnifPlusConfiguration)task.GetConfiguration("UnifPlus");
		}


		#endregion


		#region Calculation


		public static Interval Calculate(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, OperationState operationState, LocationErrorHandler leh)
		{
			operationState.Status = string.Format(statusFormat, "unif+ iteration");

			try
			{
				Stopwatch sw = Stopwatch.StartNew();
				CancellationToken ct = operationState.CancellationToken;

				// NaN exit rates are skipped when taking the maximum.
				double maxExitRate = 0.0;
				unsafe
				{
					double* exitRates;
					using (stateSpace.GetExitRates(out exitRates))
					{
						for (long s = 0; s < stateSpace.StateCount; s++)
						{
							double exitRate = exitRates[s];
							if (!double.IsNaN(exitRate) && exitRate > maxExitRate)
								maxExitRate = exitRate;
						}
					}
				}
				// With no positive exit rate, the rate falls back to 1, so it stays positive and
				// doubling it has an effect.
				if (maxExitRate == 0.0)
					maxExitRate = 1.0;

				UnifPlusConfiguration config = task.GetUnifPlus();
				// Registers an interval iteration configuration on the task before any bound is
				// computed.
				IntervalIteration.AddIntervalIteration(task, double.NaN, false, 0, false, false, Fpu.Default, FpPrecision.Double, FpRounding.Default, false);

				int iteration = 1;
				string stage = null;
				int n = 0;
				int nStep = 0;

				double unifLambda = maxExitRate;
				double finalUnifLambda = double.NaN;
				int iterations = 0;
				double finalUnifLambdaUpper = double.NaN;
				int iterationsUpper = 0;

				// Each bound is computed to a tighter tolerance than requested: half-width 0.01
				// with kappa 0.5 gives 0.005.
				double halfWidth = config.HalfWidth * config.ErrorKappa;
				double error = double.PositiveInfinity;
				double innerBound = 0.0;
				// The bracket starts as [0, 1] until the first upper bound replaces it.
				double outerBound = 1.0;

				IterationStatus status = IterationStatus.Finished;

				// The callback reads the captured locals when it is called, so it shows the
				// current round; n = -1 shows "done", and n = 0 hides the step count.
				using (operationState.SetStatusCallback(() =>
					string.Format(statusFormat,
						"unif+ iteration " + iteration.ToString(System.Globalization.CultureInfo.InvariantCulture)
							+ ", rate " + unifLambda.ToString("G4", System.Globalization.CultureInfo.InvariantCulture)
							+ (double.IsPositiveInfinity(error) ? string.Empty : ", width " + (error * 0.5).ToString("G2", System.Globalization.CultureInfo.InvariantCulture))
							+ (stage == null ? string.Empty : ", " + stage
								+ (n == 0 ? string.Empty : " (" + (n == -1 ? "done" : nStep == 0 ? "starting" : nStep.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + n.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")"))
					)
				))
				{
					do
					{
						n = 0;
						stage = "lower bound";
						try
						{
							// Under Minimum resolution the lower bound comes from the inner
							// calculation; otherwise the two calculations swap roles.
							innerBound = task.NondeterminismResolution == NondeterminismResolution.Minimum
								? CalculateInnerBound(task, stateSpace, unifLambda, halfWidth, ref n, ref nStep, leh, ct)
								: CalculateOuterBound(task, stateSpace, unifLambda, halfWidth, ref n, ref nStep, leh, ct);
							finalUnifLambda = unifLambda;
							++iterations;
						}
						catch (IterationErrorException)
						{
							status = IterationStatus.Error;
							break;
						}
						catch (OperationCanceledException)
						{
							if (config.ReportCancellation)
								leh(string.Empty, "Unif+ iteration for property \"" + task.PropertyName + "\" was aborted before convergence.", Severity.Info);
							status = IterationStatus.Cancelled;
							break;
						}
						// In relative mode the width is divided by the lower bound: 0.2 and 0.21
						// give 0.05. A lower bound of 0 gives infinity, which keeps the loop
						// running.
						double diff = outerBound - innerBound;
						if (config.IsRelativeWidth && outerBound > 0.0)
							error = diff / innerBound;
						else
							error = diff;
						// The error is the full width, so it is compared with twice the
						// half-width. Stopping here skips the upper bound for this round.
						if (error <= config.HalfWidth * 2.0)
						{
							n = -1;
							break;
						}

						n = 0;
						stage = "upper bound";
						try
						{
							outerBound = task.NondeterminismResolution == NondeterminismResolution.Minimum
								? CalculateOuterBound(task, stateSpace, unifLambda, halfWidth, ref n, ref nStep, leh, ct)
								: CalculateInnerBound(task, stateSpace, unifLambda, halfWidth, ref n, ref nStep, leh, ct);
							finalUnifLambdaUpper = unifLambda;
							++iterationsUpper;
							// The upper bound is raised by half the working half-width.
							outerBound += halfWidth * 0.5;
						}
						catch (IterationErrorException)
						{
							status = IterationStatus.Error;
							break;
						}
						catch (OperationCanceledException)
						{
							if (config.ReportCancellation)
								leh(string.Empty, "Unif+ iteration for property \"" + task.PropertyName + "\" was aborted before convergence.", Severity.Info);
							status = IterationStatus.Cancelled;
							break;
						}
						n = -1;

						bool forceIncrease = false;
						diff = outerBound - innerBound;
						if (config.IsRelativeWidth && outerBound > 0.0)
						{
							error = diff / innerBound;
							// In relative mode the working half-width is rescaled to the lower
							// bound, or to half the upper bound when the lower bound is 0. If it
							// shrinks below twice kappa times the old value, the rate is kept for
							// the next round. Example: HalfWidth 0.1, kappa 0.5, lower bound 0.2
							// and old half-width 0.05 give 0.01, below 0.05, so the rate does not
							// double.
							double nHalfWidth = config.HalfWidth * config.ErrorKappa * (innerBound == 0.0 ? outerBound * 0.5 : innerBound);
							if (nHalfWidth < halfWidth * config.ErrorKappa * 2.0)
								forceIncrease = true;
							halfWidth = nHalfWidth;
						}
						else
						{
							error = diff;
						}
						if (!forceIncrease)
							unifLambda *= 2.0;

						stage = null;
						++iteration;
					}
					while (error > config.HalfWidth * 2.0);
				}

				sw.Stop();

				AnalysisDataSet iterationDataSet = new AnalysisDataSet("Unif+");
				if (status == IterationStatus.Cancelled)
					iterationDataSet.AddResult(new AnalysisResult("Status", "Cancelled"), AnalysisDataSet.Position.First);
				else if (status == IterationStatus.Error)
					iterationDataSet.AddResult(new AnalysisResult("Status", "Error"), AnalysisDataSet.Position.First);
				iterationDataSet.AddResult(new AnalysisResult("Time", sw.Elapsed.TotalSeconds, "s"), AnalysisDataSet.Position.First);
				iterationDataSet.AddResult(new AnalysisResult("Max. exit rate", maxExitRate), AnalysisDataSet.Position.First);
				// The counts match only when the last round finished both bounds. If the first
				// lower bound is cancelled, both are 0 and finalUnifLambda is still NaN, which is
				// why it is checked.
				if (iterations == iterationsUpper)
				{
					iterationDataSet.AddResult(new AnalysisResult("Iterations", iterations), AnalysisDataSet.Position.First);
					if (!double.IsNaN(finalUnifLambda))
						iterationDataSet.AddResult(new AnalysisResult("Final unif. rate", finalUnifLambda), AnalysisDataSet.Position.First);
				}
				else
				{
					iterationDataSet.AddResult(new AnalysisResult("Iterations (lower bound)", iterations), AnalysisDataSet.Position.First);
					iterationDataSet.AddResult(new AnalysisResult("Final unif. rate (lower bound)", finalUnifLambda), AnalysisDataSet.Position.First);
					iterationDataSet.AddResult(new AnalysisResult("Iterations (upper bound)", iterationsUpper), AnalysisDataSet.Position.First);
					iterationDataSet.AddResult(new AnalysisResult("Final unif. rate (upper bound)", finalUnifLambdaUpper), AnalysisDataSet.Position.First);
				}
				// dataSet may be null; then the statistics are dropped.
				dataSet?.AddDataSet(iterationDataSet, AnalysisDataSet.Position.First);

				operationState.Progress = 1.0f;

				// After an error or a cancellation, the bracket is returned only if partial
				// results are enabled; otherwise Interval.None is returned.
				return status == IterationStatus.Finished || config.ReturnPartialResults ? new Interval(innerBound, outerBound) : Interval.None;
			}
			finally
			{
				operationState.MarkCompleted();
			}
		}


		private static double CalculateInnerBound(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, double unifLambda, double halfWidth, ref int n, ref int nStep, LocationErrorHandler leh, CancellationToken ct)
		{
			// The inner bound is the first entry of the array that CalculateBound returns with its
			// flag set to true.
			return CalculateBound(task, stateSpace, unifLambda, halfWidth, true, ref n, ref nStep, leh, ct)[0];
		}


		private static double CalculateOuterBound(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, double unifLambda, double halfWidth, ref int n, ref int nStep, LocationErrorHandler leh, CancellationToken ct)
		{
			double[] t = CalculateBound(task, stateSpace, unifLambda, halfWidth, false, ref n, ref nStep, leh, ct);
			// Marks the stage as done for the status callback before the Poisson weighting.
			n = -1;

			UnifPlusConfiguration config = task.GetUnifPlus();

			double res = 0.0;
			// Weights the k-th entry counted from the end of t by the Poisson probability of k
			// jumps, with mean rate times bound. For example, rate 2 and bound 1.5 give mean 3,
			// and k = 0 uses the last entry. The sum has exactly t.Length terms. A mean of 0 (time
			// bound 0) gives a single entry, weighted 1, since Poisson.PMF rejects a mean of 0.
			double mean = unifLambda * config.BoundValue;
			for (int k = 0; k < t.Length; ++k)
				res += (mean > 0.0 ? Poisson.PMF(mean, k) : 1.0) * t[t.Length - k - 1];
			return res;
		}


		#endregion

	}

}
