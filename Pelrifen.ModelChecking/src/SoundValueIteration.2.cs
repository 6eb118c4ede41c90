/*
 * Registers and reads the per-task settings for sound value iteration, and runs its unbounded
 * driver for reachability probabilities or expected rewards. IterateUnbounded first fetches the
 * settings stored by AddSoundValueIteration. It then allocates one ValuePair per state under the
 * state-space data key "ValuePairs" and fills that table in a preprocessing pass. Next it hands
 * the task to PerformUnboundedSoundValueIteration, while a status callback reports the iteration
 * count and current width. The resulting interval, iteration count, elapsed time and any non-OK
 * status go into the optional data set. The interval is then returned or withheld according to the
 * ReturnPartialResults setting.
 */
using Pelrifen.StateSpace;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Pelrifen.ModelChecking
{
    internal static partial class SoundValueIteration
    {
        #region Configuration

        /// <summary>
        /// Builds a validated configuration from the arguments and stores it on the task under the
        /// name "Sound value iteration". It returns that same instance, whose HalfWidth can still
        /// be changed afterwards. A null task throws before any configuration is built.
        /// </summary>
        public static SoundValueIteration.SoundValueIterationConfiguration AddSoundValueIteration(
            this PropertyAnalysisTask task,
            double halfWidth,
            bool isRelativeWidth,
            int maximumIterationCount,
            bool returnPartialResults,
            bool reportCancellation = true)
        {
            if (task == null)
            {
                throw new ArgumentNullException(
                    nameof(task));
            }

            var configuration = new SoundValueIterationConfiguration(
                halfWidth,
                isRelativeWidth,
                maximumIterationCount,
                returnPartialResults,
                reportCancellation);

            task.AddConfiguration(
                "Sound value iteration",
                configuration);

            return configuration;
        }

        /// <summary>
        /// Looks the configuration up by the same name that AddSoundValueIteration stores it under,
        /// then casts it to the configuration type. The two name strings have to stay identical for
        /// the lookup to find the stored object.
        /// </summary>
        public static SoundValueIteration.SoundValueIterationConfiguration GetSoundValueIteration(
            this PropertyAnalysisTask task)
        {
            return (SoundValueIteration.SoundValueIterationConfiguration)task
                .GetConfiguration("Sound value iteration");
        }

        /// <summary>
        /// Holds the settings read by IterateUnbounded. ReportCancellation is passed into the
        /// iteration, and ReturnPartialResults decides whether a run that did not finish OK still
        /// yields its interval.
        /// </summary>
        public sealed class SoundValueIterationConfiguration
        {
            public SoundValueIterationConfiguration(
                double halfWidth,
                bool isRelativeWidth,
                int maximumIterationCount,
                bool returnPartialResults,
                bool reportCancellation)
            {
                // A half-width of exactly zero passes this check; only negative values are
                // rejected here.
                if (halfWidth < 0)
                {
                    throw(new ArgumentOutOfRangeException(
                        nameof(halfWidth)));
                }

                // A maximum iteration count of zero is accepted; only negative counts throw.
                if (maximumIterationCount < 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(maximumIterationCount));
                }

                this.halfWidth = halfWidth;
                this.isRelativeWidth = isRelativeWidth;
                this.maximumIterationCount = maximumIterationCount;
                this.returnPartialResults = returnPartialResults;
                this.reportCancellation = reportCancellation;
            }

            /// <summary>
            /// Unlike the other fields this one is not readonly, because the HalfWidth setter
            /// writes it after construction.
            /// </summary>
            private double halfWidth;
            private readonly bool isRelativeWidth;
            private readonly int maximumIterationCount;
            private readonly bool returnPartialResults;
            private readonly bool reportCancellation;

            public double HalfWidth
            {
                get
                {
                    return this.halfWidth;
                }

                set
                {
                    this.halfWidth = value;
                }
            }

            public bool IsRelativeWidth
            {
                get
                {
                    return this.isRelativeWidth;
                }
            }

            public int MaximumIterationCount
            {
                get
                {
                    return this.maximumIterationCount;
                }
            }

            public bool ReturnPartialResults
            {
                get
                {
                    return this.returnPartialResults;
                }
            }

            public bool ReportCancellation
            {
                get
                {
                    return this.reportCancellation;
                }
            }
        }

        #endregion
        #region Iteration

        /// <summary>
        /// Returns the bounds for the task, or null when the run did not finish OK and
        /// ReturnPartialResults is false. The outer finally marks the caller's operation state
        /// completed on every exit. That includes the NotImplementedException thrown for tasks that
        /// are neither probability nor expected-reward tasks.
        /// </summary>
        public static unsafe Interval? IterateUnbounded(
            PropertyAnalysisTask task,
            StateSpace.StateSpace stateSpace,
            Modularity.AnalysisDataSet dataSet,
            string statusFormat,
            Modularity.LocationErrorHandler leh,
            Modularity.OperationState operationState)
        {
            var svi = task.GetSoundValueIteration();
            try
            {
                var timer = Stopwatch.StartNew();

                // The nested format is later filled with String.Empty, the iteration count and a
                // width suffix as arguments {0}, {1} and {2}.
                statusFormat = Utilities.NestFormatString(statusFormat, "sound value iteration ({1}{2})", 3);
                // Of the sub-states returned by Bind, index 0 tracks the preprocessing pass and
                // index 1 tracks the iteration itself.
                var operationStates = operationState.Bind(1, 99);
                // Reserves StateCount * sizeof(ValuePair) bytes, one ValuePair per state, which
                // the preprocessing pass then fills by state index.
                stateSpace.AllocateData("ValuePairs", stateSpace.StateCount * sizeof(ValuePair), false);
                MAModelChecker.GetComputeScheduler(task);

                if (task.IsProbability)
                {
                    PreProcessProbabilities(
                        stateSpace,
                        task.AvoidStatesKey,
                        task.TargetStatesKey,
                        operationStates[0]);
                }
                else if (task.IsExpectedReward)
                {
                    // Expected-reward preprocessing also receives the key of the S1 set, taken
                    // from the task's S1 precomputation.
                    PreProcessExpectedRewards(
                        stateSpace,
                        task.AvoidStatesKey,
                        task.TargetStatesKey,
                        Precomputations.GetS1Precomputation(task).S1Key,
                        operationStates[0]);
                }
                else
                {
                    throw(new NotImplementedException());
                }

                // Both locals are captured by the status callback and passed to the iteration as
                // out arguments. As a result, the callback reads whatever values the iteration has
                // written to them so far.
                long iterationCount = 0;
                double error = Double.PositiveInfinity;
                ValueTuple<Interval, IterationStatus> result;
                try
                {
                    // The displayed width is half the error, so an error of 0.004 shows as ",
                    // width 0.002". While the error is still infinite, the suffix is empty.
                    using (var statusKey = operationStates[1].SetStatusCallback(() =>
                        String.Format(
                            statusFormat,
                            String.Empty,
                            iterationCount.ToString(CultureInfo.InvariantCulture),
                            Double.IsPositiveInfinity(error) ? String.Empty : ", width " + ((0.5 * error).ToString("G2", CultureInfo.InvariantCulture)))))
                    {
                        result = PerformUnboundedSoundValueIteration(
                            task,
                            stateSpace,
                            leh,
                            operationStates[1].CancellationToken,
                            svi.ReportCancellation,
                            out iterationCount,
                            out error);

                        // Progress is set to 1 only for an OK run; cancelled or failed runs leave
                        // it unchanged here.
                        if (result.Item2 == IterationStatus.OK)
                        {
                            operationStates[1].Progress = 1;
                        }
                    }
                }
                finally
                {
                    // This runs even if the iteration throws, so the iteration's sub-state is
                    // closed before the outer state.
                    operationStates[1].MarkCompleted();
                }

                timer.Stop();

                // An OK run records only the bounds, iteration count and time; Cancelled and Error
                // statuses additionally add a Status entry.
                if (dataSet != null)
                {
                    dataSet.AddResult(new Modularity.AnalysisResult(
                        "Bounds",
                        result.Item1.ToString(CultureInfo.InvariantCulture)));

                    var adminDataSet = new Modularity.AnalysisDataSet("Sound value iteration");

                    if (result.Item2 == IterationStatus.Cancelled)
                    {
                        adminDataSet.AddResult(new Modularity.AnalysisResult(
                            "Status",
                            "Cancelled"));
                    }
                    else if (result.Item2 == IterationStatus.Error)
                    {
                        adminDataSet.AddResult(new Modularity.AnalysisResult(
                            "Status",
                            "Error"));
                    }

                    adminDataSet.AddResult(new Modularity.AnalysisResult(
                        "Iterations",
                        iterationCount));
                    adminDataSet.AddResult(new Modularity.AnalysisResult(
                        "Time",
                        timer.Elapsed.TotalSeconds,
                        "s"));
                    dataSet.AddDataSet(adminDataSet);
                }

                if (result.Item2 != IterationStatus.OK && !svi.ReturnPartialResults)
                {
                    return null;
                }
                else
                {
                    return result.Item1;
                }
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Initialises each state's ValuePair: target states get (1, 0), avoid states (0, 0), and
        /// every other state (0, 1). A state in both sets counts as a target because that test
        /// comes first. A null bitmap is treated as an empty set.
        /// </summary>
        private static unsafe void PreProcessProbabilities(
            StateSpace.StateSpace stateSpace,
            string avoidStatesKey,
            string targetStatesKey,
            Modularity.OperationState operationState)
        {
            try
            {
                UnsafeBitSet avoidStates, targetStates;
                using (stateSpace.GetBitmap(avoidStatesKey, out avoidStates))
                using (stateSpace.GetBitmap(targetStatesKey, out targetStates))
                using (stateSpace.GetData("ValuePairs", out var data))
                {
                    var table = (ValuePair*)data;

                    using (stateSpace.GetStates(out var states))
                    {
                        for (long state = 0; state < stateSpace.StateCount; ++state)
                        {
                            if (targetStates != null && targetStates[state])
                            {
                                table[state] = new ValuePair(1, 0);
                            }
                            else if (avoidStates != null && avoidStates[state])
                            {
                                table[state] = new ValuePair(0, 0);
                            }
                            else
                            {
                                table[state] = new ValuePair(0, 1);
                            }
                        }
                    }
                }

                // Progress is reported only after the whole table is written. An exception skips
                // this line, but the finally still marks the state completed.
                operationState.Progress = 1;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }
        #endregion

        /// <summary>
        /// Returns whether a improves on b: strictly larger under Maximum resolution, strictly
        /// smaller under any other resolution. Equal values never count as better. For example,
        /// under Maximum, IsBetter(nd, 0.7, 0.5) is true, while under Minimum it is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsBetter(
            NondeterminismResolution nd,
            double a,
            double b)
        {
            return nd != NondeterminismResolution.Maximum
                ? a < b
                : a > b;
        }

        /// <summary>
        /// Returns a reference to a when condition holds and to b otherwise. A write through the
        /// result therefore lands in the chosen variable itself rather than in a copy.
        /// </summary>
        private static ref T RefChoice<T>(
            bool condition,
            ref T a,
            ref T b)
        {
            return ref condition ? ref a : ref b;
        }
    }
}
