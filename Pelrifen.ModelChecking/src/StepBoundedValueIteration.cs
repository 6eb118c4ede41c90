using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

using State = Pelrifen.StateSpace.State;
using Transition = Pelrifen.StateSpace.Transition;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Provides operations for step-bounded value iteration.
    /// </summary>
    public static partial class StepBoundedValueIteration
    {
        /// <summary>
        /// Adds propperties for step-bounded value iteration to the solver configuration.
        /// </summary>
        /// <param name="task">The property analysis task.</param>
        /// <param name="boundValue">The bound on the number of steps.</param>
        /// <param name="returnPartialResults">
        /// If <see langword="true"/>, a partial result is returned when the model checking operation is aborted before the specified number of steps have been performed.
        /// </param>
        /// <param name="reportCancellation">
        /// If <see langword="true"/>, model checking operations that are aborted are reported via the error handler before the analysis method returns.
        /// </param>
        /// <param name="threadCount">
        /// The number of threads to be used by multithreaded operations. If this argument is zero,
        /// the number of processors as returned by <see cref="Environment.ProcessorCount"/> is used.
        /// </param>
        /// <returns>The configuration object for the solver.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="task"/> is <see langword="null"/>.</exception>
        public static StepBoundedValueIterationConfiguration AddStepBoundedValueIteration(this PropertyAnalysisTask task, long boundValue, bool returnPartialResults, bool reportCancellation, int threadCount = 0)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));

            StepBoundedValueIterationConfiguration config = new StepBoundedValueIterationConfiguration(boundValue, returnPartialResults, reportCancellation, threadCount);
            task.AddConfiguration("Step-bounded value iteration", config);
            return config;
        }

        /// <summary>
        /// Gets the configuration object for the step-bounded value iteration solver.
        /// </summary>
        /// <param name="task">The property analysis task.</param>
        /// <returns>The configuration object for the solver, or <see langword="null"/> if step-bounded value iteration is not enabled.</returns>
        public static StepBoundedValueIterationConfiguration GetStepBoundedValueIteration(this PropertyAnalysisTask task) => (StepBoundedValueIterationConfiguration)task.GetConfiguration("Step-bounded value iteration");

        /// <summary>
        /// Solves a model-checking problem using <a href="https://doi.org/10.1007/978-3-540-31980-1_20">step-bounded value iteration.</a>
        /// </summary>
        /// <param name="task">The property analysis task.</param>
        /// <param name="stateSpace">The state space.</param>
        /// <param name="dataSet">A container for the result. If this argument is <see langword="null"/>, no result is reported.</param>
        /// <param name="statusFormat">A format string for status messages, or <see langword="null"/>. Must contain placeholders <c>{0}</c> for additional text that gets inserted at the position of the placeholder.</param>
        /// <param name="operationState">An object allowing to track and abort the operation.</param>
        /// <param name="leh">The error handler to report any errors to.</param>
        /// <returns>
        /// An interval containing the probability that the given property is satisfied, or <see cref="Interval.None"/> if the operation is aborted before the configured number of steps have been performed and partial results are not enabled.
        /// </returns>
        public static unsafe Interval Solve(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, OperationState operationState, LocationErrorHandler leh)
        {
            StepBoundedValueIterationConfiguration sbviConfig = task.GetStepBoundedValueIteration();
            int threadCount = sbviConfig.ThreadCount;
            if (threadCount == 0)
            {
                // A configured count of zero means one thread per processor; every later step,
                // including partition sizing, assumes at least one thread.
                threadCount = Environment.ProcessorCount;
            }
            Debug.Assert(threadCount > 0);

            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                // Step one of the bound operation tracks initialization and step two tracks the
                // iteration itself, so progress and completion are reported separately for each.
                var states = operationState.Bind(1, 99);
                // Both arrays hold one value per state; the iteration reads from one and writes
                // the other, then swaps the roles each step.
                stateSpace.AllocateData<double>("Values", stateSpace.StateCount, false);
                stateSpace.AllocateData<double>("NewValues", stateSpace.StateCount, false);

                if (task.IsProbability)
                {
                    // Only reachability probabilities are handled; any other kind of property is
                    // rejected below.
                    Initialize(stateSpace, task.AvoidStatesKey, task.TargetStatesKey, states[0]);
                }
                else
                {
                    throw new NotSupportedException();
                }

                // Prepare the status callback method.
                statusFormat = Utilities.NestFormatString(statusFormat, "step-bounded value iteration ({1}, p\u2009=\u2009{2})", 3);
                // These values live in reference objects so the progress and status callbacks
                // always read the counters as they are at that moment, including while the
                // parallel path is updating them.
                LongRef iterationCount = new LongRef();
                DoubleRef currentValue = new DoubleRef();
                List<Pair<long, double>> distribution = new List<Pair<long, double>>();

                // Iterate until the model's states have converged.
                IterationResult result;
                try
                {
                    using (states[1].SetProgressCallback(() => (float)iterationCount.Value / sbviConfig.BoundValue))
                    using (states[1].SetStatusCallback(() => string.Format(statusFormat, string.Empty, iterationCount.Value.ToString(CultureInfo.InvariantCulture), currentValue.Value.ToString("G3", CultureInfo.InvariantCulture))))
                    {
                        if (threadCount == 1)
                        {
                            result = IterateSequential(task, stateSpace, sbviConfig.BoundValue, distribution, sbviConfig.ReportCancellation, out iterationCount.Value, out currentValue.Value, leh, states[1].CancellationToken);
                        }
                        else
                        {
                            result = IterateParallel(task, stateSpace, sbviConfig.BoundValue, distribution, threadCount, sbviConfig.ReportCancellation, iterationCount, currentValue, leh, states[1].CancellationToken);
                        }
                    }

                    // Progress is forced to complete only on a finished run, so a cancelled run
                    // keeps showing how far it got.
                    if (result.Status == IterationStatus.Finished)
                    {
                        states[1].Progress = 1;
                    }
                }
                finally
                {
                    states[1].MarkCompleted();
                }

                watch.Stop();
                if (dataSet != null)
                {
                    // The distribution is empty only if iteration never started, and then no CDF
                    // entry is reported.
                    if (distribution.Count != 0)
                    {
                        dataSet.AddResult(new AnalysisResult("CDF", FunctionToString(distribution)), AnalysisDataSet.Position.BeforeDataSets);
                    }

                    AnalysisDataSet solverResults = new AnalysisDataSet("Step-bounded value iteration");
                    if (result.Status == IterationStatus.Cancelled)
                    {
                        solverResults.AddResult(new AnalysisResult("Status", "Cancelled"), AnalysisDataSet.Position.BeforeDataSets);
                    }
                    if (result.Status == IterationStatus.Error)
                    {
                        solverResults.AddResult(new AnalysisResult("Status", "Error"), AnalysisDataSet.Position.BeforeDataSets);
                    }

                    solverResults.AddResult(new AnalysisResult("Iterations", iterationCount.Value), AnalysisDataSet.Position.BeforeDataSets);
                    if (task.CollectDiagnostics)
                    {
                        solverResults.AddResult(new AnalysisResult("Threads", threadCount), AnalysisDataSet.Position.BeforeDataSets);
                    }

                    solverResults.AddResult(new AnalysisResult("Time", watch.Elapsed.TotalSeconds, "s"), AnalysisDataSet.Position.BeforeDataSets);
                    dataSet.AddDataSet(solverResults, AnalysisDataSet.Position.BeforeDataSets);
                }

                // A cancelled run returns the interval from its last values to 1 only when partial
                // results are enabled; otherwise it returns Interval.None.
                return result.Status == IterationStatus.Finished || sbviConfig.ReturnPartialResults ? result.Interval : Interval.None;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Wraps a long so lambdas and worker threads share one mutable counter.
        /// </summary>
        private sealed class LongRef
        {
            public long Value;
        }

        /// <summary>
        /// Wraps a double so the status callback sees the latest value that worker threads wrote.
        /// </summary>
        private sealed class DoubleRef
        {
            public double Value;
        }

        /// <summary>
        /// Seeds both arrays: target states get 1 and all others 0 in "Values", while in
        /// "NewValues" only target and avoid states are fixed. Those fixed entries are never
        /// rewritten, so they must already hold correct values before the first swap.
        /// </summary>
        private static unsafe void Initialize(StateSpace.StateSpace stateSpace, string avoidStatesKey, string targetStatesKey, OperationState operationState)
        {
            try
            {
                using (stateSpace.GetBitmap(targetStatesKey, out UnsafeBitSet target))
                {
                    using (Disposer states = stateSpace.GetStates(out State* pStates))
                    using (Disposer values = stateSpace.GetData("Values", out double* pValues))
                    {
                        for (long i = 0; i < stateSpace.StateCount; i++)
                        {
                            pValues[i] = target[i] ? 1 : 0;
                        }
                    }

                    operationState.Progress = 0.67f;

                    using (stateSpace.GetBitmap(avoidStatesKey, out UnsafeBitSet avoid))
                    using (Disposer values = stateSpace.GetData("NewValues", out double* pValues))
                    {
                        for (long i = 0; i < stateSpace.StateCount; i++)
                        {
                            // Target takes precedence over avoid when a state is in both sets.
                            if (target[i])
                            {
                                pValues[i] = 1;
                            }
                            else if (avoid != null && avoid[i])
                            {
                                pValues[i] = 0;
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
        /// Performs value iteration without using any additional threads. While this method uses unsafe pointers, it
        /// does not access the state space concurrently.
        /// </summary>
        /// <param name="task">The property analysis task.</param>
        /// <param name="stateSpace">The state space.</param>
        /// <param name="boundValue">The bound on the number of steps.</param>
        /// <param name="distribution">A list receiving the computed distribution.</param>
        /// <param name="reportCancellation">Determines whether a cancellation is reported as a warning.</param>
        /// <param name="leh">The error handler.</param>
        /// <param name="ct">The cancellation token given to the operation.</param>
        /// <returns>An iteration result that contains the computed interval as well as the outcome status.</returns>
        private static unsafe IterationResult IterateSequential(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace,
            long boundValue, List<Pair<long, double>> distribution, bool reportCancellation,
            out long iterationCount, out double currentValue, LocationErrorHandler leh, CancellationToken ct)
        {
            currentValue = 0;
            using (stateSpace.GetStates(out State* states))
            using (stateSpace.GetTransitions(out Transition* transitions))
            using (stateSpace.GetBranches(out Branch* branches))
            using (stateSpace.GetDoubleProbabilities(out double* probabilities))
            using (stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet avoid))
            using (stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet target))
            using (stateSpace.GetData("Values", out double* values))
            using (stateSpace.GetData("NewValues", out double* newValues))
            {
                // Step 0 of the distribution is the value of state 0, which is treated as the
                // initial state here and below.
                distribution.Add(Pair.Create(0L, *values));

                bool changed = true;
                for (iterationCount = 0; iterationCount < boundValue; iterationCount++)
                {
                    // If no value changed in the last step, further steps would give the same
                    // result, so iteration stops early and still counts as finished.
                    if (!changed)
                    {
                        // After an odd number of swaps the local pointers are the reverse of the
                        // stored names, so the names are swapped back so that "Values" holds the
                        // result.
                        if (iterationCount % 2 == 1)
                        {
                            // The result values are currently stored in "NewValues".
                            stateSpace.SwapData("NewValues", "Values");
                        }

                        return new IterationResult(new Interval(*values), IterationStatus.Finished);
                    }

                    changed = false;
                    // A value of 1 in the initial state cannot improve, so later steps are
                    // skipped.
                    if (*values == 1)
                    {
                        // If the initial value of Pr(pi) was 1, we cannot find a better one.
                        if (iterationCount % 2 == 1)
                        {
                            // The result values are currently stored in "NewValues".
                            stateSpace.SwapData("NewValues", "Values");
                        }

                        return new IterationResult(new Interval(1), IterationStatus.Finished);
                    }

                    if (ct.IsCancellationRequested)
                    {
                        if (reportCancellation)
                        {
                            leh(string.Empty, FormattableString.Invariant($"Step-bounded value iteration for property \"{task.PropertyName}\" was aborted with {boundValue - iterationCount} of {boundValue} iterations remaining."), Severity.Warning);
                        }

                        if (iterationCount % 2 == 1)
                        {
                            // The result values are currently stored in "NewValues".
                            stateSpace.SwapData("NewValues", "Values");
                        }

                        // On cancellation the true bounded probability lies between the current
                        // lower value and 1.
                        return new IterationResult(new Interval(*values, 1), IterationStatus.Cancelled);
                    }

                    for (long state = 0; state < stateSpace.StateCount; state++)
                    {
                        // Target and avoid states keep their fixed values and are never
                        // recomputed.
                        if (!target[state] && (avoid == null || !avoid[state]))
                        {
                            // Initialize the value to the first successor.
                            Multiply(transitions, states[state].TransitionIndex, branches, probabilities, values, out double value);

                            // Determine the new value taking the nondeterministic choice into account.
                            for (long transition = states[state].TransitionIndex + 1, limit = states[state].TransitionIndex + states[state].TransitionCount; transition < limit; transition++)
                            {
                                Multiply(transitions, transition, branches, probabilities, values, out double newValue);
                                if (IsBetter(task.NondeterminismResolution, newValue, value))
                                {
                                    value = newValue;
                                }
                            }

                            // Values above 1 can only arise from rounding; they are clamped so the
                            // error cannot build up over the steps.
                            CheckProbabilityLessThanOne(task, ref value, leh);
                            if (newValues[state] != value)
                            {
                                // New values means we need to do another iteration.
                                changed = true;
                                newValues[state] = value;
                            }
                        }
                    }

                    distribution.Add(Pair.Create(iterationCount + 1, newValues[0]));
                    currentValue = newValues[0];
                    // Only the local pointers are swapped here; the stored names are corrected
                    // once, at exit.
                    double* swap = newValues;
                    newValues = values;
                    values = swap;
                }

                if (iterationCount % 2 == 1)
                {
                    // The result values are currently stored in "NewValues".
                    stateSpace.SwapData("NewValues", "Values");
                }

                return new IterationResult(new Interval(*values, *values), IterationStatus.Finished);
            }
        }

        /// <summary>
        /// Runs each step over fixed state partitions on separate threads, joined by a barrier. The
        /// calling thread works the last partition itself.
        /// </summary>
        private static unsafe IterationResult IterateParallel(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace,
            long boundValue, List<Pair<long, double>> distribution, int threadCount, bool reportCancellation,
            LongRef iterationCount, DoubleRef currentValue, LocationErrorHandler leh, CancellationToken ct)
        {
            using (stateSpace.GetStates(out State* states))
            using (stateSpace.GetTransitions(out Transition* transitions))
            using (stateSpace.GetBranches(out Branch* branches))
            using (stateSpace.GetDoubleProbabilities(out double* probabilities))
            using (stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet avoid))
            using (stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet target))
            using (stateSpace.GetData("Values", out double* values))
            using (stateSpace.GetData("NewValues", out double* newValues))
            {
                distribution.Add(Pair.Create(0L, *values));

                // Local variable captured in lambdas.
                bool changed = false;

                // Cancellation source to cancel after the last iteration, and corresponding cancellation token.
                CancellationTokenSource end = new CancellationTokenSource();
                CancellationToken endCt = end.Token;

                // Execute the last task, then swap the working arrays, terminate when no useful progress is made.
                Barrier barrier = new Barrier(threadCount, b =>
                {
                    // The task in the barrier is only executed by one thread, and all other threads are waiting.

                    distribution.Add(Pair.Create(iterationCount.Value + 1, newValues[0]));
                    currentValue.Value = newValues[0];
                    ++iterationCount.Value;
                    double* swap = newValues;
                    newValues = values;
                    values = swap;

                    // Ending the run here lets every thread see endCt after the same barrier, so
                    // all stop after the same step.
                    if (!changed || *values == 1 || ct.IsCancellationRequested)
                    {
                        end.Cancel();
                    }

                    // Reset after the check so the next step starts tracking changes afresh; the
                    // threads only set this flag to true.
                    changed = false;
                });

                // Start the threads on a region of the set.
                void ThreadBody(object partitionObj)
                {
                    var partition = (StateSpace.StateSpace.Partition)partitionObj;
                    long offset = partition.StateOffset;
                    long end = offset + partition.StateCount;
                    // This bound ends the loop when no early stop occurs. All threads run the same
                    // number of steps, so the barrier's participant count stays valid.
                    for (long iterations = 0; iterations < boundValue; iterations++)
                    {
                        for (long state = offset; state < end; state++)
                        {
                            if (!target[state] && (avoid == null || !avoid[state]))
                            {
                                // Initialize the value to the first successor.
                                Multiply(transitions, states[state].TransitionIndex, branches, probabilities, values, out double value);

                                for (long transition = states[state].TransitionIndex + 1, limit = states[state].TransitionIndex + states[state].TransitionCount; transition < limit; transition++)
                                {
                                    // Determine the new value taking the nondeterministic choice into account.
                                    Multiply(transitions, transition, branches, probabilities, values, out double newValue);
                                    if (IsBetter(task.NondeterminismResolution, newValue, value))
                                    {
                                        value = newValue;
                                    }
                                }

                                CheckProbabilityLessThanOne(task, ref value, leh);
                                if (newValues[state] != value)
                                {
                                    // New values means we need to do another iteration.
                                    changed = true;
                                    newValues[state] = value;
                                }
                            }
                        }

                        barrier.SignalAndWait();
                        if (endCt.IsCancellationRequested)
                        {
                            return;
                        }
                    }
                }

                if (!ct.IsCancellationRequested)
                {
                    // The last partition takes the remainder: with 10 states and 3 threads the
                    // partitions hold 3, 3 and 4 states.
                    long partitionSize = stateSpace.StateCount / threadCount;

                    for (int thr = 0; thr < threadCount - 1; thr++)
                    {
                        Thread thread = new Thread(new ParameterizedThreadStart(ThreadBody));
                        thread.Start(new StateSpace.StateSpace.Partition(thr, thr * partitionSize, partitionSize, null, stateSpace));
                    }

                    ThreadBody(new StateSpace.StateSpace.Partition(threadCount - 1, (threadCount - 1) * partitionSize, stateSpace.StateCount - (threadCount - 1) * partitionSize, null, stateSpace));
                }

                // The result value is stored in "NewValues".
                if (iterationCount.Value % 2 == 1)
                {
                    stateSpace.SwapData("NewValues", "Values");
                }

                // A cancellation that arrives after the last step has run still counts as
                // finished.
                if (ct.IsCancellationRequested && iterationCount.Value < boundValue)
                {
                    if (reportCancellation)
                    {
                        leh(string.Empty, FormattableString.Invariant($"Step-bounded value iteration for property \"{task.PropertyName}\" was aborted with {boundValue - iterationCount.Value} of {boundValue} iterations remaining."), Severity.Warning);
                    }

                    return new IterationResult(new Interval(*values, 1), IterationStatus.Cancelled);
                }

                return new IterationResult(new Interval(*values, *values), IterationStatus.Finished);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsBetter(NondeterminismResolution nd, double a, double b)
        {
            switch (nd)
            {
                case NondeterminismResolution.Maximum:
                    return a > b;
                default:
                    return a < b;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void CheckProbabilityLessThanOne(PropertyAnalysisTask task, ref double v, LocationErrorHandler leh)
        {
            if (v > 1)
            {
                // The warning is given once per task, but the value is clamped every time.
                if (!task.FloatingPointErrorReported)
                {
                    leh(string.Empty, "Encountered a value greater than 1 during step-bounded value iteration. " +
                        "The final result for property \"" + task.PropertyName + "\" is likely affected by floating-point errors.", Severity.Warning);
                }
                v = 1;
                task.FloatingPointErrorReported = true;
            }
        }

        /// <summary>
        /// Writes the distribution as a list of points, replacing a run of equal values with "...".
        /// It stops after the first point that reaches 1, because the cumulative values cannot rise
        /// past that.
        /// </summary>
        private static string FunctionToString(List<Pair<long, double>> sortedPoints)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{ ");

            bool everyOtherWasElided = false;
            for (int i = 0; i < sortedPoints.Count; i++)
            {
                if (i != 0 && i != sortedPoints.Count - 1)
                {
                    // A point is left out only when it equals both of its neighbours, so the first
                    // and last points of each run stay visible. For example, values 0, 0.5, 0.5,
                    // 0.5, 0.7 print as points 0, 1, "...", 3, 4.
                    if (sortedPoints[i].Item2 == sortedPoints[i - 1].Item2 && sortedPoints[i].Item2 == sortedPoints[i + 1].Item2)
                    {
                        if (!everyOtherWasElided)
                        {
                            sb.Append("..., ");
                            everyOtherWasElided = true;
                        }

                        continue;
                    }
                }

                everyOtherWasElided = false;
                sb.Append('(').Append(sortedPoints[i].Item1.ToString(CultureInfo.InvariantCulture)).Append(",\u202F").
                    Append(sortedPoints[i].Item2.ToString("G17", CultureInfo.InvariantCulture)).Append("), ");

                if (sortedPoints[i].Item2 >= 1)
                {
                    break;
                }
            }

            if (sortedPoints.Count != 0)
            {
                // Removes the trailing ", " left by the last appended item.
                sb.Remove(sb.Length - 2, 2);
            }
            sb.Append(" }");

            return sb.ToString();
        }

        /// <summary>
        /// The configuration for the step-bounded value iteration solver.
        /// </summary>
        public sealed class StepBoundedValueIterationConfiguration
        {
            /// <summary>
            /// Gets the bound value (normally, number of time steps).
            /// </summary>
            public long BoundValue { get; }

            /// <summary>
            /// Gets a value indicating whether model checking operations that are aborted are reported as warnings.
            /// </summary>
            public bool ReportCancellation { get; }

            /// <summary>
            /// Gets a value indicating whether a partial result is returned when a model checking operation is aborted before the specified number of steps have been performed.
            /// </summary>
            public bool ReturnPartialResults { get; }

            /// <summary>
            /// Gets the number of threads to be used by multithreaded operations.
            /// </summary>
            public int ThreadCount { get; }

            /// <summary>
            /// Creates a new step-bounded value iteration configuration.
            /// </summary>
            /// <param name="boundValue">The bound on the number of steps.</param>
            /// <param name="returnPartialResults">
            /// If <see langword="true"/>, a partial result is returned when the model checking operation is aborted before the specified number of steps have been performed.
            /// </param>
            /// <param name="reportCancellation">
            /// If <see langword="true"/>, model checking operations that are aborted are reported via the error handler before the analysis method returns.
            /// </param>
            /// <param name="threadCount">
            /// The number of threads to be used by multithreaded operations. If this argument is zero,
            /// the number of processors as returned by <see cref="Environment.ProcessorCount"/> is used.
            /// </param>
            public StepBoundedValueIterationConfiguration(long boundValue, bool returnPartialResults, bool reportCancellation, int threadCount = 0)
            {
                this.BoundValue = boundValue;
                this.ReturnPartialResults = returnPartialResults;
                this.ReportCancellation = reportCancellation;
                this.ThreadCount = threadCount;
            }
        }
    }
}
