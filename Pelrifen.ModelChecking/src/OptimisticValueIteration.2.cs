/*
 * Computes interval bounds for unbounded probability and expected-reward properties by optimistic
 * value iteration over an explicit state space. The task's registered configuration is read first.
 * Two per-state double arrays named "Values" and "UpperValues" are then allocated and seeded by a
 * preprocessing pass. The iteration itself runs while a status callback reports its progress, and
 * the outcome is written into an optional analysis data set. Ownership of the operation state is
 * split: sub-state 0 goes to the preprocessing, sub-state 1 to the iteration, and every one of
 * them is marked completed in finally blocks, even when an exception escapes.
 */
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Pelrifen.ModelChecking
{
    internal static partial class OptimisticValueIteration
    {
        /// <summary>
        /// Builds a configuration from the given settings and registers it on the task under the
        /// key that GetOptimisticValueIteration and IterateUnbounded read back. Constructor
        /// validation runs first, so a negative half width or iteration count throws before
        /// anything is registered.
        /// </summary>
        public static OptimisticValueIterationConfiguration AddOptimisticValueIteration(this PropertyAnalysisTask task,
            double halfWidth,
            bool isRelativeWidth,
            double convergenceEpsilon,
            bool isRelativeEpsilon,
            int maximumIterationCount,
            bool returnPartialResults,
            bool reportCancellation = true)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }
            var config = new OptimisticValueIterationConfiguration(halfWidth, isRelativeWidth, 
                convergenceEpsilon, isRelativeEpsilon, maximumIterationCount, returnPartialResults, reportCancellation);
            // The key string must match the one in GetOptimisticValueIteration exactly, or the
            // later lookup will not find this configuration.
            task.AddConfiguration("Optimistic value iteration", config);
            return config;
        }

        public static OptimisticValueIterationConfiguration GetOptimisticValueIteration(this PropertyAnalysisTask task)
        {
            // The direct cast throws an InvalidCastException if something other than an
            // OptimisticValueIterationConfiguration is stored under this key.
            return (OptimisticValueIterationConfiguration)task.GetConfiguration("Optimistic value iteration");
        }

        /// <summary>
        /// The first tuple item is the computed interval, or null when the iteration did not finish
        /// and partial results are disabled. The second item is true only when an unfinished result
        /// is returned anyway.
        /// </summary>
        public static (Interval?, bool) IterateUnbounded(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace,
            AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
        {
            var config = task.GetOptimisticValueIteration();
            try
            {
                var clock = Stopwatch.StartNew();

                // The callback below supplies four arguments: an empty {0}, the iteration count, a
                // phase label and either the epsilon or the attempt count. A status could
                // therefore read "(120, iterating (1E-06))".
                statusFormat = Utilities.NestFormatString(statusFormat,
                    "optimistic value iteration ({1}, {2}{3})", 4);

                // subStates[0] is handed to the preprocessing and subStates[1] to the iteration,
                // so progress is reported separately for each phase.
                var subStates = operationState.Bind(1, 99);

                // Each array holds one double per state, so a space with 1000 states needs 8000
                // bytes per array. Both arrays must exist before the preprocessing methods open
                // them by name.
                stateSpace.AllocateData($"Values", stateSpace.StateCount * sizeof(double), false);
                stateSpace.AllocateData($"UpperValues", stateSpace.StateCount * sizeof(double), false);

                var scheduler = task.GetComputeScheduler();

                // pre-processing (set target states to 1 and otherwise to 0 or infinity)
                if (task.IsProbability)
                {
                    PreProcessProbabilities(stateSpace, task.TargetStatesKey,
                        subStates[0]);
                }
                else if (task.IsExpectedReward)
                {
                    PreProcessExpectedRewards(stateSpace, task.GetS1Precomputation().S1Key,
                        subStates[0]);
                }
                else
                {
                    // Only probability and expected-reward properties are supported; any other
                    // kind of task ends here.
                    throw new NotImplementedException();
                }

                // These locals are captured by the status lambda and also passed as out arguments
                // below. The callee therefore writes into the very variables the callback reads,
                // and the callback shows whatever values they hold when it is invoked.
                var iterationPhase = true;
                long attemptCount = 0;
                long iterationCount = 0;
                long lastVerificationIterationCount = 0;
                var maxDelta = double.PositiveInfinity;
                var epsilon = config.ConvergenceEpsilon;

                (Interval, IterationStatus) result;
                try
                {
                    using (subStates[1].SetStatusCallback(() =>
                    {
                        return string.Format(statusFormat,
                            string.Empty,
                            iterationCount.ToInvariantString(),
                            iterationPhase ? "iterating (" : "verifying (",
                            iterationPhase ? epsilon.ToString("G2", CultureInfo.InvariantCulture) + ")" : attemptCount.ToInvariantString() + ")");
                    }))
                    {
                        result = PerformUnboundedOptimisticValueIteration(task, stateSpace,
                            leh, subStates[1].CancellationToken, config.ReportCancellation,
                            out iterationPhase, out attemptCount, out iterationCount, 
                            out lastVerificationIterationCount, out epsilon, out maxDelta);
                        // Progress is completed only on a normal finish; a cancelled run or one
                        // ending in error leaves the progress at its last value.
                        if(result.Item2 == IterationStatus.Finished)
                        {
                            subStates[1].Progress = 1;
                        }
                    }
                }
                finally
                {
                    // Marking the iteration sub-state completed in a finally block keeps the
                    // status reporting consistent even if the iteration throws.
                    subStates[1].MarkCompleted();
                }

                clock.Stop();

                // The bounds are always recorded when a data set is given. They are recorded even
                // for cancelled or failed runs, so a reader has to check the Status entry.
                if (dataSet != null)
                {
                    dataSet.AddResult(new AnalysisResult("Bounds", result.Item1.ToString(CultureInfo.InvariantCulture)));
                    var sub = new AnalysisDataSet("Optimistic value iteration");
                    // Only Cancelled and Error produce a Status entry; a finished run adds none.
                    if(result.Item2 == IterationStatus.Cancelled)
                    {
                        sub.AddResult(new AnalysisResult("Status", "Cancelled"));
                    }
                    else if(result.Item2 == IterationStatus.Error)
                    {
                        sub.AddResult(new AnalysisResult("Status", "Error"));
                    }
                    sub.AddResult(new AnalysisResult("Total iterations", iterationCount));
                    sub.AddResult(new AnalysisResult("Verif. attempts", attemptCount));
                    sub.AddResult(new AnalysisResult("Verif. iterations", lastVerificationIterationCount));
                    sub.AddResult(new AnalysisResult("Final epsilon", epsilon));
                    sub.AddResult(new AnalysisResult("Time", clock.Elapsed.TotalSeconds, "s"));
                    dataSet.AddDataSet(sub);
                }
                // With Cancelled and ReturnPartialResults true, the result is (interval, true).
                // With Cancelled and ReturnPartialResults false, it is (null, false). With
                // Finished it is always (interval, false).
                return (result.Item2 != IterationStatus.Finished && !config.ReturnPartialResults ? 
                    null : new Interval?(result.Item1), result.Item2 != IterationStatus.Finished && config.ReturnPartialResults);
            }
            finally
            {
                // This runs even when configuration lookup, allocation or preprocessing throws, so
                // the caller's operation is always closed.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Seeds both value arrays identically: 1 for states in the target bitmap and 0 for all
        /// others. When the bitmap is null, every state starts at 0.
        /// </summary>
        private unsafe static void PreProcessProbabilities(StateSpace.StateSpace stateSpace,
            string targetStatesKey, OperationState operationState)
        {
            try
            {
                using (stateSpace.GetBitmap(targetStatesKey, out var targetStates))
                {
                    using (stateSpace.GetData("Values", out var values_))
                    {
                        using (stateSpace.GetData("UpperValues", out var upperValues_))
                        {
                            var values = (double*)values_;
                            var upperValues = (double*)upperValues_; 
                            using (stateSpace.GetStates(out var states))
                            {
                                for (var i = 0L; i < stateSpace.StateCount; ++i)
                                {
                                    // The chained assignment writes the same start value into both
                                    // arrays, so the lower and upper vectors begin equal.
                                    upperValues[i] = values[i] = targetStates != null && targetStates[i] ? 1 : 0;
                                }
                            }
                        }
                    }
                }
                operationState.Progress = 1;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Seeds both value arrays for expected rewards: 0 for states in the S1 bitmap and positive
        /// infinity for all others. An infinite start is what marks a state as not yet bounded.
        /// </summary>
        private unsafe static void PreProcessExpectedRewards(StateSpace.StateSpace stateSpace,
            string s1Key, OperationState operationState)
        {
            try
            {
                using (stateSpace.GetBitmap(s1Key, out var s1States))
                {
                    using (stateSpace.GetData("Values", out var values_))
                    {
                        using (stateSpace.GetData("UpperValues", out var upperValues_))
                        {
                            var values = (double*)values_;
                            var upperValues = (double*)upperValues_;
                            using (stateSpace.GetStates(out var states))
                            {
                                for (var i = 0L; i < stateSpace.StateCount; ++i)
                                {
                                    upperValues[i] = values[i] = s1States[i] ? 0 : double.PositiveInfinity;
                                }
                            }
                        }
                    }
                }
                operationState.Progress = 1;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// The comparison used when choosing between values. Under Max, a=0.7 beats b=0.5. Under
        /// any other resolution the smaller value wins, so a=0.5 beats b=0.7.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsBetter(NondeterminismResolution nd, double a, double b)
        {
            return nd == NondeterminismResolution.Max ? a > b : a < b;
        }

        /// <summary>
        /// Clamps a probability that has drifted above 1 back to 1. This applies only when the task
        /// has no expected-reward index, that is, only for probability properties.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void CheckProbabilityLessThanOne(PropertyAnalysisTask task, ref double v, LocationErrorHandler leh)
        {
            if (task.ExpectedRewardIndex == -1 && v > 1)
            {
                // The warning is emitted at most once per task. The flag set below suppresses
                // every later occurrence, but each value above 1 is still clamped.
                if (!task.FloatingPointErrorReported)
                {
                    leh(string.Empty, $"Encountered a value greater than 1 during optimistic value iteration. The final result for property \"{task.PropertyName}\" is likely affected by floating-point errors.");
                }
                v = 1;
                task.FloatingPointErrorReported = true;
            }
        }

        /// <summary>
        /// Returns a reference to a when the condition holds and to b otherwise. A write through
        /// the result therefore changes the chosen caller variable itself.
        /// </summary>
        private static ref T RefChoice<T>(bool condition, ref T a, ref T b)
        {
            if(condition)
            {
                return ref a;
            }
            else
            {
                return ref b;
            }
        }

        /// <summary>
        /// Holds the settings read back by IterateUnbounded: interval half width, convergence
        /// epsilon (each absolute or relative), iteration cap, whether unfinished results are
        /// returned, and whether cancellation is reported.
        /// </summary>
        public sealed class OptimisticValueIterationConfiguration
        {
            private double halfWidth;
            private readonly bool isRelativeWidth;
            private double convergenceEpsilon;
            private readonly bool isRelativeEpsilon;
            private readonly int maximumIterationCount;
            private readonly bool reportCancellation;
            private readonly bool returnPartialResults;

            public OptimisticValueIterationConfiguration(double halfWidth, bool isRelativeWidth, 
                double convergenceEpsilon, bool isRelativeEpsilon, int maximumIterationCount, bool returnPartialResults,
                bool reportCancellation)
            {
                // Negative half widths and negative iteration counts are rejected. No other
                // argument is range-checked here.
                if(halfWidth < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(halfWidth));
                }
                if(maximumIterationCount < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(maximumIterationCount));
                }
                this.halfWidth = halfWidth;
                this.isRelativeWidth = isRelativeWidth;
                this.convergenceEpsilon = convergenceEpsilon;
                this.isRelativeEpsilon = isRelativeEpsilon;
                this.maximumIterationCount = maximumIterationCount;
                this.returnPartialResults = returnPartialResults;
                this.reportCancellation = reportCancellation;
            }

            public double HalfWidth => halfWidth;

            public bool IsRelativeWidth => isRelativeWidth;

            public double ConvergenceEpsilon => convergenceEpsilon;

            public bool IsRelativeEpsilon => isRelativeEpsilon;

            public int MaximumIterationCount => maximumIterationCount;

            public bool ReturnPartialResults => returnPartialResults;

            public bool ReportCancellation => reportCancellation;
        }
    }
}
