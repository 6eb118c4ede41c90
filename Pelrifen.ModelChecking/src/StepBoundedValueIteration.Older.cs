/*
 * Computes step-bounded reachability probabilities by value iteration and records, after each
 * step, the value of state index 0, which is returned as the result. Solve reads the configuration
 * that the extension methods store on the task, seeds the "Values" and "NewValues" buffers through
 * Initialize, and then runs either the sequential loop or the barrier-synchronised parallel loop.
 * The loop's counters sit in small boxes that the progress and status callbacks read while it
 * runs. Each step writes the optimal one-step expectation of every state, taken over one buffer,
 * into the other, and then the two buffers swap. Only probability properties are handled; any
 * other kind throws NotSupportedException.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Pelrifen.ModelChecking
{
    public static partial class StepBoundedValueIteration
    {
        /// <summary>
        /// Settings for one run, stored on a task by AddStepBoundedValueIteration and read back by
        /// Solve.
        /// </summary>
        public sealed class StepBoundedValueIterationConfiguration
        {
            /// <summary>
            /// Number of steps after which the iteration stops; the progress shown is the iteration
            /// count divided by this value.
            /// </summary>
            public long BoundValue { get; }
            public bool ReportCancellation { get; }
            /// <summary>
            /// When set, Solve also returns the interval of a run that did not finish, instead of
            /// Interval.None.
            /// </summary>
            public bool ReturnPartialResults { get; }
            /// <summary>
            /// Zero makes Solve use Environment.ProcessorCount threads, and one selects the
            /// sequential loop.
            /// </summary>
            public int ThreadCount { get; }

            public StepBoundedValueIterationConfiguration(long boundValue, bool returnPartialResults, bool reportCancellation, int threadCount = 0)
            {
                BoundValue = boundValue;
                ReturnPartialResults = returnPartialResults;
                ReportCancellation = reportCancellation;
                ThreadCount = threadCount;
            }
        }

        /// <summary>
        /// Box for a counter that the parallel loop updates while the progress and status callbacks
        /// read it; the sequential loop writes its field through an out argument.
        /// </summary>
        private sealed class LongRef
        {
            public long Value;
        }

        /// <summary>
        /// Box for the latest value of state index 0, shown by the status callback.
        /// </summary>
        private sealed class DoubleRef
        {
            public double Value;
        }

        public static StepBoundedValueIterationConfiguration AddStepBoundedValueIteration(this PropertyAnalysisTask task, long boundValue, bool returnPartialResults, bool reportCancellation, int threadCount = 0)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }
            StepBoundedValueIterationConfiguration result = new StepBoundedValueIterationConfiguration(boundValue, returnPartialResults, reportCancellation, threadCount);
            // The key must match the one in GetStepBoundedValueIteration, which casts whatever is
            // stored under it.
            task.AddConfiguration("Step-bounded value iteration", result);
            return result;
        }

        public static StepBoundedValueIterationConfiguration GetStepBoundedValueIteration(this PropertyAnalysisTask task)
        {
            return (StepBoundedValueIterationConfiguration)task.GetConfiguration("Step-bounded value iteration");
        }

        public static Interval Solve(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, OperationState operationState, LocationErrorHandler leh)
        {
            StepBoundedValueIterationConfiguration configuration = task.GetStepBoundedValueIteration();
            int numberOfThreads = configuration.ThreadCount;
            if (numberOfThreads == 0)
            {
                numberOfThreads = Environment.ProcessorCount;
            }

            try
            {
                Stopwatch sw = Stopwatch.StartNew();

                // Initialisation gets 1 part of the progress and the iteration gets 99.
                OperationState[] substates = operationState.Bind(1f, 99f);

                // Both buffers have one entry per state; the iteration reads one and writes the
                // other, swapping them after every step.
                stateSpace.AllocateData<double>("Values", stateSpace.StateCount, false);
                stateSpace.AllocateData<double>("NewValues", stateSpace.StateCount, false);
                if (task.IsProbability)
                {
                    Initialize(stateSpace, task.AvoidStatesKey, task.TargetStatesKey, substates[0]);
                }
                else
                {
                    throw new NotSupportedException();
                }

                // Placeholders 1 and 2 receive the iteration count and the current value of state
                // index 0, formatted by the status callback.
                statusFormat = Utilities.NestFormatString(statusFormat, "step-bounded value iteration ({1}, p\u2009=\u2009{2})", 3);
                LongRef iterationCount = new LongRef();
                DoubleRef currentValue = new DoubleRef();
                // Collects (step, value) points of the initial value, which are written to the
                // data set as the "CDF" result.
                List<Pair<long, double>> distribution = new List<Pair<long, double>>();

                IterationResult iterationResult;
                try
                {
                    using (substates[1].SetProgressCallback(() => (float)iterationCount.Value / (float)configuration.BoundValue))
                    using (substates[1].SetStatusCallback(() => string.Format(statusFormat, string.Empty, iterationCount.Value.ToString(CultureInfo.InvariantCulture), currentValue.Value.ToString("G3", CultureInfo.InvariantCulture))))
                    {
                        // A single thread avoids the Barrier and partitioning overhead of
                        // IterateParallel.
                        if (numberOfThreads == 1)
                        {
                            iterationResult = IterateSequential(task, stateSpace, configuration.BoundValue, distribution, configuration.ReportCancellation, out iterationCount.Value, out currentValue.Value, leh, substates[1].CancellationToken);
                        }
                        else
                        {
                            iterationResult = IterateParallel(task, stateSpace, configuration.BoundValue, distribution, numberOfThreads, configuration.ReportCancellation, iterationCount, currentValue, leh, substates[1].CancellationToken);
                        }
                    }
                    if (iterationResult.Status == IterationStatus.Finished)
                    {
                        substates[1].Progress = 1f;
                    }
                }
                finally
                {
                    substates[1].MarkCompleted();
                }

                sw.Stop();

                if (dataSet != null)
                {
                    if (distribution.Count != 0)
                    {
                        dataSet.AddResult(new AnalysisResult("CDF", FunctionToString(distribution)), AnalysisDataSet.Position.First);
                    }

                    AnalysisDataSet iterationDataSet = new AnalysisDataSet("Step-bounded value iteration");
                    // A status entry is added only for Cancelled or Error; finished and stuck runs
                    // report just iterations, time and, with diagnostics, threads.
                    if (iterationResult.Status == IterationStatus.Cancelled)
                    {
                        iterationDataSet.AddResult(new AnalysisResult("Status", "Cancelled"), AnalysisDataSet.Position.First);
                    }
                    else if (iterationResult.Status == IterationStatus.Error)
                    {
                        iterationDataSet.AddResult(new AnalysisResult("Status", "Error"), AnalysisDataSet.Position.First);
                    }
                    iterationDataSet.AddResult(new AnalysisResult("Iterations", iterationCount.Value), AnalysisDataSet.Position.First);
                    if (task.CollectDiagnostics)
                    {
                        iterationDataSet.AddResult(new AnalysisResult("Threads", numberOfThreads), AnalysisDataSet.Position.First);
                    }
                    iterationDataSet.AddResult(new AnalysisResult("Time", sw.Elapsed.TotalSeconds, "s"), AnalysisDataSet.Position.First);
                    dataSet.AddDataSet(iterationDataSet, AnalysisDataSet.Position.First);
                }

                // Unless partial results are requested, a run that did not finish yields
                // Interval.None, even though its interval is a valid bound.
                return iterationResult.Status == IterationStatus.Finished || configuration.ReturnPartialResults ? iterationResult.Interval : Interval.None;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Seeds "Values" with 1 for target states and 0 for all others, which is the step-0
        /// probability. In "NewValues" only target (1) and avoid (0) entries are set, so those
        /// fixed values are present in whichever buffer serves as input after a swap.
        /// </summary>
        private static unsafe void Initialize(StateSpace.StateSpace stateSpace, string avoidStatesKey, string targetStatesKey, OperationState operationState)
        {
            try
            {
                UnsafeBitSet targetStates;
                using (stateSpace.GetBitmap(targetStatesKey, out targetStates))
                {
                    State* states;
                    double* values;
                    using (stateSpace.GetStates(out states))
                    using (stateSpace.GetData<double>("Values", out values))
                    {
                        for (long j = 0; j < stateSpace.StateCount; j++)
                        {
                            values[j] = targetStates[j] ? 1.0 : 0.0;
                        }
                    }

                    // The first pass counts as about two thirds of the initialisation progress.
                    operationState.Progress = 0.67f;

                    UnsafeBitSet avoidStates;
                    using (stateSpace.GetBitmap(avoidStatesKey, out avoidStates))
                    {
                        double* alternativeValues;
                        using (stateSpace.GetData<double>("NewValues", out alternativeValues))
                        {
                            for (long j = 0; j < stateSpace.StateCount; j++)
                            {
                                if (targetStates[j])
                                {
                                    alternativeValues[j] = 1.0;
                                }
                                else if (avoidStates != null && avoidStates[j])
                                {
                                    alternativeValues[j] = 0.0;
                                }
                            }
                        }
                    }
                }

                operationState.Progress = 1.0f;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Splits the states into threadCount contiguous partitions, one per thread, with the
        /// calling thread taking the last. A Barrier separates the steps, and its post-phase
        /// action, which runs once per phase after every thread has signalled, records the step,
        /// swaps the buffers and decides whether to stop.
        /// </summary>
        private unsafe static IterationResult IterateParallel(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, long boundValue, List<Pair<long, double>> distribution, int threadCount, bool reportCancellation, LongRef iterationCount, DoubleRef currentValue, LocationErrorHandler leh, CancellationToken ct)
        {
            State* states;
            Transition* transitions;
            Branch* branches;
            double* probabilities;
            UnsafeBitSet avoid, target;
            double* values, newValues;
            using (stateSpace.GetStates(out states))
            using (stateSpace.GetTransitions(out transitions))
            using (stateSpace.GetBranches(out branches))
            using (stateSpace.GetDoubleProbabilities(out probabilities))
            using (stateSpace.GetBitmap(task.AvoidStatesKey, out avoid))
            using (stateSpace.GetBitmap(task.TargetStatesKey, out target))
            using (stateSpace.GetData<double>("Values", out values))
            using (stateSpace.GetData<double>("NewValues", out newValues))
            {
                // The step-0 point is the seeded value of state index 0.
                distribution.Add(Pair.Create<long, double>(0, *values));

                bool changed = false;

                CancellationTokenSource end = new CancellationTokenSource();
                CancellationToken endCt = end.Token;
                // values and newValues are variables shared with ThreadProc, so the swap done here
                // is seen by every thread in its next pass.
                Barrier barrier = new Barrier(threadCount, delegate (Barrier b)
                {
                    distribution.Add(Pair.Create<long, double>(iterationCount.Value + 1, *newValues));
                    currentValue.Value = *newValues;
                    ++iterationCount.Value;

                    double* temp = newValues;
                    newValues = values;
                    values = temp;

                    // Stopping conditions: no state changed, so later steps repeat the same
                    // values; the initial value has reached 1; the bound is reached; or
                    // cancellation was requested. The check reads the freshly swapped buffer.
                    if (!changed || *values == 1 || iterationCount.Value >= boundValue || ct.IsCancellationRequested)
                    {
                        end.Cancel();
                    }
                    // Reset for the next phase; threads only ever set the flag to true.
                    changed = false;
                });

                if (!ct.IsCancellationRequested)
                {
                    // Integer division sends the remainder to the last partition. Example: 10
                    // states and 4 threads give a size of 2, so threads 0 to 2 get states 0–1, 2–3
                    // and 4–5, and the last thread gets states 6–9.
                    long partitionSize = stateSpace.StateCount / threadCount;

                    void ThreadProc(object param)
                    {
                        StateSpace.StateSpace.Partition partition = (StateSpace.StateSpace.Partition)param;

                        double current = values[partition.FirstIndex];
                        for (; ; )
                        {
                            // A new scheduler is built in each pass so that it uses the buffer
                            // that is current after the previous swap.
                            Scheduler scheduler = new Scheduler(states, transitions, branches, probabilities, values, not: true);
                            for (int j = 0; j < partition.StateCount; j++)
                            {
                                new State(states, j + partition.FirstIndex).FindBestScheduler(scheduler, task.Resolution);
                                // Once the end is signalled, no more results are written, so the
                                // buffers keep the values of the last completed step.
                                if (!endCt.IsCancellationRequested)
                                {
                                    // Target and avoid states keep their fixed values of 1 and 0
                                    // instead of the scheduler's expectation.
                                    if (target[j + partition.FirstIndex])
                                    {
                                        newValues[j + partition.FirstIndex] = 1.0;
                                    }
                                    else if (avoid != null && avoid[j + partition.FirstIndex])
                                    {
                                        newValues[j + partition.FirstIndex] = 0.0;
                                    }
                                    else
                                    {
                                        newValues[j + partition.FirstIndex] = scheduler.Evaluate();
                                    }

                                    if (values[j + partition.FirstIndex] != newValues[j + partition.FirstIndex])
                                    {
                                        changed = true;
                                    }
                                    current = newValues[j + partition.FirstIndex];
                                }
                            }
                            // Every thread must reach this point before the post-phase action
                            // swaps the buffers, so no thread reads a buffer that another thread
                            // is still writing.
                            barrier.SignalAndWait();
                            if (endCt.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                    }

                    for (int i = 0; i < (threadCount - 1); i++)
                    {
                        new Thread(ThreadProc).Start(new StateSpace.StateSpace.Partition(i, i * partitionSize, partitionSize, null, stateSpace));
                    }
                    // The calling thread runs the last partition itself and returns only after the
                    // final barrier phase, by which time every thread has stopped writing.
                    ThreadProc(new StateSpace.StateSpace.Partition(threadCount - 1, (threadCount - 1) * partitionSize, stateSpace.StateCount - ((threadCount - 1) * partitionSize), null, stateSpace));
                }
                // The swaps happened only on local pointers. After an odd number of them, the
                // newest values lie in the buffer named "NewValues", so the names are exchanged to
                // make "Values" hold the result.
                if ((iterationCount.Value % 2) == 1)
                {
                    stateSpace.SwapData("NewValues", "Values");
                }

                // A run cancelled before the bound gives [current, 1], because further steps can
                // only add probability. Reaching the bound, or stopping early at a fixed point or
                // at 1, gives an exact point interval.
                if (ct.IsCancellationRequested && iterationCount.Value < boundValue)
                {
                    if (reportCancellation)
                    {
                        leh(string.Empty, FormattableString.Invariant($"Step-bounded value iteration for property \"{task.PropertyName}\" was aborted with {boundValue - iterationCount.Value} of {boundValue} iterations remaining."), Severity.Warning);
                    }
                    return new IterationResult(new Interval(*values, 1.0), IterationStatus.Cancelled);
                }
                else
                {
                    return new IterationResult(new Interval(*values, *values), IterationStatus.Finished);
                }
            }
        }

        /// <summary>
        /// Minimum prefers strictly smaller values, and any other resolution strictly larger ones,
        /// so on a tie the earlier candidate stays.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsBetter(NondeterminismResolution nd, double a, double b)
        {
            return nd == NondeterminismResolution.Minimum ? a < b : a > b;
        }

        /// <summary>
        /// Clamps rounding overshoot above 1 down to 1; the warning is issued at most once per task
        /// because the flag stays set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void CheckProbabilityLessThanOne(PropertyAnalysisTask task, ref double v, LocationErrorHandler leh)
        {
            if (v > 1)
            {
                if (!task.FloatingPointErrorReported)
                {
                    leh(string.Empty, "Encountered a value greater than 1 during step-bounded value iteration. The final result for property \"" + task.PropertyName + "\" is likely affected by floating-point errors.", Severity.Warning);
                }
                v = 1;
                task.FloatingPointErrorReported = true;
            }
        }

        /// <summary>
        /// Formats the points as "{ (k, p), ... }", collapsing each run of equal values into its
        /// first and last points with "..., " between them, and stopping after the first value of
        /// at least 1. Example: p = 0, 0.5, 0.5, 0.5, 0.5, 1 gives (0, 0), (1, 0.5), ..., (4, 0.5),
        /// (5, 1).
        /// </summary>
        private static string FunctionToString(List<Pair<long, double>> sortedPoints)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{ ");
            bool ellipsis = false;
            for (int i = 0; i < sortedPoints.Count; i++)
            {
                // A point is hidden only if it is neither the first nor the last and equals both
                // of its neighbours; the run's last point differs from its successor, so it is
                // printed.
                if (i != 0 && i != sortedPoints.Count - 1 && sortedPoints[i].Item2 == sortedPoints[i - 1].Item2 && sortedPoints[i].Item2 == sortedPoints[i + 1].Item2)
                {
                    if (!ellipsis)
                    {
                        sb.Append("..., ");
                        ellipsis = true;
                    }
                }
                else
                {
                    ellipsis = false;
                    // "G17" round-trips the double exactly, and a narrow no-break space follows
                    // the comma.
                    sb.Append('(').Append(sortedPoints[i].Item1.ToString(CultureInfo.InvariantCulture)).Append(",\u202F").Append(sortedPoints[i].Item2.ToString("G17", CultureInfo.InvariantCulture)).Append("), ");
                }
                // Once a probability of 1 is reached, later points cannot differ, so they are
                // dropped.
                if (sortedPoints[i].Item2 >= 1)
                {
                    break;
                }
            }
            if (sortedPoints.Count != 0)
            {
                // Removes the trailing ", "; an empty list yields "{  }".
                sb.Remove(sb.Length - 2, 2);
            }
            sb.Append(" }");
            return sb.ToString();
        }
    }
}
