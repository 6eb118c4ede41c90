using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Schedulers;
using Pelrifen.Serialization;
using Pelrifen.StateSpace;
using Pelrifen.WebSocket;

namespace Pelrifen.Simulation
{
    /// <summary>A <see cref="Worker"/> that operates on a single thread.</summary>
    /// <remarks>
    /// <para>Provides one, effectively infinite, execution thread.
    /// </para>
    /// </remarks>
    internal sealed class SingleThreadedWorker : Worker
    {
        /// <inheritdoc/>
        public override void SetHost(IWorkerHost host, int seed)
        {
            base.SetHost(host, seed);
            this.seed = seed;
        }

        private void Run(CancellationTokenSource cts)
        {
            // Blocks until the first SetJob or Stop cancels the source created with the field.
            // Only then are modelConfig and traceConfig read, so SetModel and EnableTracing must
            // come before the first SetJob.
            cts.Token.WaitHandle.WaitOne();
            cts.Dispose();

            bool canceled;
            // A null source here means Stop came before any job.
            lock (lockObj)
                canceled = cancelCurrentJob is null;

            if (canceled)
            {
                base.Stop();
                return;
            }

            // Reflection is slow, but may just be unavoidable here.
            DirectInvoker.InvokeDirect(GetType().GetMethod(nameof(RunGeneric), BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(modelConfig.CompiledNetwork.StateType), this, [modelConfig.CompiledNetwork.Instantiate(true)]);
        }

        private void RunGeneric<T>(Network<T> network)
            where T : struct, IState<T>
        {
            IObserver<T>? observer = null;
            // The observer is built once per thread and reused by every job.
            if (traceConfig is not null)
            {
                string[]? symbolicVariableNames = null;
                if (network.SymbolicClockVariableIndices is not null)
                {
                    symbolicVariableNames = network.SymbolicClockVariableNames.Concat(network.SymbolicContinuousVariableNames);
                    // Sorts the clock and continuous variable names into the order of their
                    // indices. Example: indices [4, 1] and [2] with names a, b, c give b, c, a.
                    Array.Sort(network.SymbolicClockVariableIndices.Concat(network.SymbolicContinuousVariableIndices), symbolicVariableNames);
                }

                if (traceConfig.TraceStream is null)
                {
                    // The list is created only when no stream is given, so Traces stays null with
                    // a trace stream.
                    traces = [];
                    observer = new TraceSetObserver<T>(traces, symbolicVariableNames, traceConfig.TraceTransitionFilter, traceConfig.TraceIntermediateDelays);
                }
                else
                {
                    string[] componentNames = network.Components.SelectArray(c => c.Name);
                    observer = TraceStreamObserver<T>.Create(traceConfig.TraceStream, traceConfig.TraceStreamFormat, componentNames, symbolicVariableNames, traceConfig.TraceTransitionFilter, traceConfig.TraceVariableFilter, traceConfig.TraceIncludeInitialState, traceConfig.TraceIncludeTraceEnd, traceConfig.TraceIntermediateDelays);
                }
            }

            // Each pass runs the latest job once. A job replaced before the worker reads it never
            // runs.
            while (true)
            {
                CancellationTokenSource? returningCancelCurrentJob = null;
                try
                {
                    WorkerJob? job;
                    SemaphoreSlim? allow;
                    lock (lockObj)
                    {
                        // Null only after Stop.
                        if (cancelCurrentJob is null)
                            break;

                        job = currentJob;
                        returningCancelCurrentJob = cancelCurrentJob; // Copying reference such that old cancel source can't be disposed by new job.
                        allow = allowance;
                    }

                    if (job is not null)
                        RunJob(network, job, observer, allow, returningCancelCurrentJob.Token);

                    // After a job completes, the worker waits here until SetJob or Stop cancels
                    // its source; a finished job is not rerun.
                    returningCancelCurrentJob.Token.WaitHandle.WaitOne();
                }
                finally
                {
                    // The worker, not SetJob or Stop, disposes each source, and only after its
                    // wait has ended.
                    returningCancelCurrentJob?.Dispose();
                }
            }

            // The observer is left open: the trace stream belongs to the caller, which closes it
            // after the run, and each trace is flushed when it ends.
            base.Stop();
        }

        private void RunJob<T>(Network<T> network, WorkerJob job, IObserver<T>? observer, SemaphoreSlim? allowance, CancellationToken ct)
            where T : struct, IState<T>
        {
            ImportanceFunction<T>? rareEventSimImportanceFunction = (ImportanceFunction<T>?)job.IncompleteImportanceFunction ?? (ImportanceFunction<T>?)job.FinalImportanceFunction; // Consider the incomplete function, even if the final function is for the job.
            if (rareEventSimImportanceFunction is not null)
                rareEventSimImportanceFunction.Prepare(network);
            StrategyObserver<T>? strategyObserver = null;

            // Setup strategy tracing [SPECIAL CASE].
            if (job.SchedulerTracingFolder is not null)
            {
                // A fresh GUID gives each job its own file name. CreateNew throws rather than
                // overwrite an existing file.
                string fileName = Path.Combine(job.SchedulerTracingFolder, "ST" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".bin");
                try
                {
                    FileStream fileStream = File.Open(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                    strategyObserver = new StrategyTraceStreamObserver<T>(network, fileStream);
                }
                catch
                {
                    // Failing to open the file is not fatal: the job runs without strategy tracing
                    // and the problem is reported only at debug level.
                    strategyObserver = null;
                    host!.ProcessError(this, 0, string.Empty, $"Error opening file {fileName} for scheduler tracing; the scheduler may be incomplete.", Severity.Debug);
                }
            }

            // Setup learning [SPECIAL CASE].
            ILearnerFactory<T>? learnerFactory = null;
            // Learner RNGs are seeded from the same job and worker seeds as the run RNG, shifted
            // by a fixed offset plus learnerSeed.
            if (job.LearningMethod != LearningMethod.None)
                learnerFactory = (ILearnerFactory<T>?)job.LearnerFactory ?? ILearnerFactory<T>.Create(job.LearningMethod, job.LearningConfiguration, (int learnerSeed) => Worker.GetRNG(job.RNGType, job.Seed + seed + 774192215 + learnerSeed), useMultithreading: false, job.LearningConfiguration.LearnDistributedScheduler ? modelConfig!.ComponentProjections : null, observableProjection: job.LearningConfiguration.LearnPartiallyObservingScheduler ? modelConfig!.ObservableProjection : null);
            Learner<T>? learner = learnerFactory?.CreateLearner(strategyObserver);

            // Setup properties and rare event simulation [SPECIAL CASES].
            PropertyRunEvaluator<T>[] runEvaluators = new PropertyRunEvaluator<T>[job.RunEvaluatorData.Length];
            // jumpExpressions maps each jump expression reference to a dense index, in order of
            // first appearance across all evaluators. Example: evaluators with refs [7, 3] and [3,
            // 9] give 7→0, 3→1, 9→2. The second evaluator gets [1, 2], and jumpExpressions_
            // becomes [7, 3, 9].
            Dictionary<int, int> jumpExpressions = [];
            HashSet<int> timeConstraints = [];
            for (int i = 0; i < runEvaluators.Length; i++)
            {
                PropertyRunEvaluatorData prd = job.RunEvaluatorData[i];
                timeConstraints.AddAll(prd.TimeConstraints);
                for (int j = 0; j < prd.JumpExpressionRefs.Length; j++)
                {
                    if (!jumpExpressions.ContainsKey(prd.JumpExpressionRefs[j]))
                        jumpExpressions.Add(prd.JumpExpressionRefs[j], jumpExpressions.Count);
                }
                // Only the first evaluator is tied to the learner.
                runEvaluators[i] = prd.CreateRunEvaluator(network, i == 0 ? learner : null, prd.JumpExpressionRefs.SelectArray(jer => jumpExpressions[jer]));
                // Needs an importance function, since the wrapper is given
                // rareEventSimImportanceFunction unchecked.
                if (job.CollectImportanceBounds)
                    runEvaluators[i] = new ImportanceValuesRunEvaluator<T>(network, runEvaluators[i], rareEventSimImportanceFunction!);
            }
            // Inverse of the map: position k holds the reference with dense index k.
            int[] jumpExpressions_ = [.. jumpExpressions.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key)] ;

            RunManager<T>? runManager = null;
            int runCount = 0; // Used only with diagnostics.
            Stopwatch totalRunTime = Stopwatch.StartNew();
            Stopwatch waitTime = new();
            observer?.OnStartExperiment(job.ExperimentString);
            try
            {
                try
                {
                    // A zero ensemble size selects plain batched runs. Any other value runs the
                    // level search instead, which uses no runManager and leaves runCount at 0, so
                    // no job diagnostics are sent for it.
                    if (job.SequentialMonteCarloN == 0)
                    {
                        runManager = CreateRunManager(network, job, runEvaluators, jumpExpressions_, [.. timeConstraints], schedulerImpl: learner, observer, strategyObserver, Worker.GetRNG(job.RNGType, job.Seed + seed), collectDiagnostics, ct);
                        PerformSimulationRuns(job, runManager, learnerFactory, learner, runEvaluators, totalRunTime, waitTime, allowance, ct, ref runCount);
                    }
                    else
                    {
                        // Same RNG seed as the batched path; no strategy is passed.
                        SimulationRun<T> run = CreateRun(network, job, runEvaluators, jumpExpressions_, [.. timeConstraints], strategy: null, observer, strategyObserver, Worker.GetRNG(job.RNGType, job.Seed + seed), ct);
                        PerformSequentialMonteCarlo(network, job, run, totalRunTime, waitTime, ct);
                    }
                }
                finally
                {
                    totalRunTime.Stop();
                    waitTime.Stop();
                    // Exceptions have not reached the catch clauses below yet, so an unfinished
                    // observer is closed first: canceled if the token fired, otherwise ended as an
                    // error.
                    if (observer is not null && observer.Status != ObserverStatus.TraceEnded)
                    {
                        if (ct.IsCancellationRequested)
                            observer.Cancel();
                        else
                            observer.OnEnd(false, TraceEnd.Error);
                    }
                }
            }
            catch (NondeterminismException e)
            {
                // Each of these failures ends only the current job. The worker thread then waits
                // for the next SetJob or Stop.
                host!.ProcessError(this, 0, e.Identifier, e.ToString(), e.Severity);
            }
            catch (TimelockException e)
            {
                host!.ProcessError(this, 0, string.Empty, e.Message, Severity.Error);
            }
            catch (RunLengthExceededException)
            {
                host!.ProcessError(this, 0, string.Empty, "Run length exceeded.", Severity.Error);
            }
            catch (ExplorationException e)
            {
                host!.ProcessError(this, 0, string.Empty, e.Message, Severity.Error);
            }
            catch (TypeInitializationException e) when (e.Message.Contains("NumberIsTooSmallException")) // This is not publicly accessible.
            {
                host!.ProcessError(this, 0, string.Empty, "Non-linear ODE integration encountered a number that is too small.", Severity.Error);
            }
            catch (OverflowException)
            {
                host!.ProcessError(this, 0, string.Empty, "Value out of range (overflow).", Severity.Error);
            }
            catch (IndexOutOfRangeException)
            {
                host!.ProcessError(this, 0, string.Empty, "Array index out of range.", Severity.Error);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Any other failure ends the job as an error, not the worker thread.
                host!.ProcessError(this, 0, string.Empty, e.ToString(), Severity.Error);
            }
            finally
            {
                // Dispose what needs to be disposed.
                learner?.Dispose();
                // The trace count is reported before the observer is disposed.
                if (observer is TraceStreamObserver<T> tso)
                {
                    // Only the file variant pluralizes "trace".
                    string GetTraceCount()
                        => (string.IsNullOrEmpty(traceConfig!.TraceStreamFileName) ? $"Collected {tso.TraceCount.ToString(CultureInfo.InvariantCulture)} traces" : $"Wrote {tso.TraceCount.ToString(CultureInfo.InvariantCulture)} trace{(tso.TraceCount == 1 ? string.Empty : "s")} to file \"{traceConfig.TraceStreamFileName}\"");

                    var reason = GetTraceCount() + (string.IsNullOrEmpty(job.ExperimentString) ? "." : $" for experiment {job.ExperimentString}.");
                    host!.ProcessError(this, 0, string.Empty, reason, Severity.Info);
                }
                strategyObserver?.Dispose();
            }

            // Send job diagnostics.
            if (runCount > 0 && runManager is not null && !job.CollectImportanceBounds && !job.GetLevelUpProbabilities)
                host!.ProcessDiagnostics(this, 0, new ThreadJobDiagnostics(job.Id, runManager.RunType, runCount, totalRunTime.ElapsedMilliseconds, waitTime.ElapsedMilliseconds, runManager.AverageRunLength));
        }

        /// <summary>
        /// Determines the importance levels for rare event simulation by sequential Monte Carlo (ensemble) simulation.
        /// </summary>
        /// <remarks>
        /// If n and k are the amounts given in job.SequentialMonteCarloN and job.SequentialMonteCarloK respectively,
        /// then the algorithm keeps an ensemble of n + k simulation states.
        /// Each of the first n states is continued until its run ends, keeping the state with the highest importance value reached.
        /// The new level is then chosen among these n results, skipping the k lowest;
        /// the first n states are resampled from the last k until they reach that level,
        /// and the last k states are refilled with copies of random states among the first n.
        /// </remarks>
        private void PerformSequentialMonteCarlo<T>(Network<T> network, WorkerJob job, SimulationRun<T> run, Stopwatch runTime, Stopwatch waitTime, CancellationToken ct)
            where T : struct, IState<T>
        {
            // To avoid confusion "ensemble size" is n, and "surplus" is k.
            int ensembleSize = job.SequentialMonteCarloN, surplus = job.SequentialMonteCarloK;

            // Requires IncompleteImportanceFunction to be set and 1 ≤ SequentialMonteCarloK ≤
            // SequentialMonteCarloN. With k = 0 or k > n, the Phase 2 index l falls outside sims.
            ImportanceFunction<T> importanceFunction = (ImportanceFunction<T>)job.IncompleteImportanceFunction!;
            bool foundtoplevel;
            int runCount = 0;
            Stopwatch stopwatch = new();
            int sw_timeoutCount = 0;
            // Resampling choices use an unseeded Random, independent of job.Seed and of the run's
            // RNG.
            Random urng = new();

            // Ensemble setup.
            SimEntry<T>[] sims = new SimEntry<T>[ensembleSize + surplus];
            List<int> levels = [];

            bool retry;
            do
            {
                retry = false;
                bool giveUp = false;
                levels.Clear();

                // Phase 0: First get the initial state.
                run.Start();
                sims[0].RunState = run.CurrentState;
                sims[0].Importance = importanceFunction.GetImportanceValue(ref sims[0].RunState.State);
                for (int i = 1; i < sims.Length; i++)
                {
                    sims[i].RunState = sims[0].RunState.Clone();
                    sims[i].Importance = sims[0].Importance;
                }
                // The first level is the initial state's importance, so importance values at or
                // below it map to level 0.
                levels.Add(sims[0].Importance);
                do
                {
                    // Phase 1: Continue each of the first n states, keeping the state with the highest importance value.
                    int s = 0;
                    for (; s < ensembleSize; s++)
                    {
                        // The entry is replaced only when a higher importance is seen, so it ends
                        // holding the run's peak state, not its final one.
                        run.CurrentState = sims[s].RunState.Clone();
                        while (!run.IsDone)
                        {
                            run.Step();
                            int newImportance = importanceFunction.GetImportanceValue(ref run.CurrentState.State);
                            if (newImportance > sims[s].Importance)
                            {
                                sims[s].RunState = run.CurrentState.Clone();
                                sims[s].Importance = newImportance;
                            }
                        }
                    }
                    // s equals ensembleSize here: one run per entry.
                    runCount += s;
                    // Progress report carrying only the run count so far.
                    host!.ProcessResult(this, 0, new ImportanceLevelsBatchResult(job.Id, levels: null, splits: null, runCount));

                    // Phase 2: Add a level.
                    // Sort by importance.
                    Array.Sort(sims, 0, ensembleSize);
                    // Skip lowest "surplus" states.
                    int l = ensembleSize - surplus;
                    // Also skip further states whose importance does not exceed the last level.
                    while (l < ensembleSize - 1 && levels[^1] >= sims[l].Importance)
                        l++;
                    // If no state exceeds the last level, no new level is found.
                    if (levels[^1] >= sims[l].Importance)
                        break; // No new level found!
                    // Good enough, take this as a new level.
                    levels.Add(sims[l].Importance);

                    // Phase 3: Resample the first n states from the last k until they reach the new level.

                    // Measure time, restart if this takes too long.
                    stopwatch.Restart();
                    // The new level was taken from the ascending sort of the first n entries,
                    // starting at index n - k. With n = 10 and k = 3, that is the 8th-lowest peak,
                    // or a higher one if it did not exceed the previous level. Each of the first n
                    // entries is now replaced by a state that reached it.
                    for (int j = 0; j < ensembleSize; j++)
                    {
                        foundtoplevel = false;
                        // A run that ends without reaching the level is discarded and another
                        // random start among the last k is tried. Every attempt counts as a run.
                        do
                        {
                            ct.ThrowIfCancellationRequested();

                            // Continue a randomly chosen state from the last k until it reaches the new level.
                            run.CurrentState = sims[urng.Next(ensembleSize, ensembleSize + surplus)].RunState.Clone();
                            while (!run.IsDone)
                            {
                                run.Step();
                                int newImportance = importanceFunction.GetImportanceValue(ref run.CurrentState.State);
                                // Reaching exactly the new level suffices. The entry keeps the
                                // first state at or above it, not the run's peak.
                                if (newImportance >= levels[^1])
                                {
                                    sims[j].RunState = run.CurrentState.Clone();
                                    sims[j].Importance = newImportance;
                                    foundtoplevel = true;
                                    break;
                                }
                            }
                            runCount++;

                            // Restart process if it's been over 30 seconds.
                            if (stopwatch.ElapsedMilliseconds > 30_000)
                            {
                                // The stopwatch is restarted once per level, so the 30 s limit
                                // covers all of Phase 3 for that level. sw_timeoutCount is never
                                // reset in this method, so the first four timeouts restart and the
                                // fifth gives up.
                                if (sw_timeoutCount > 3)
                                {
                                    host!.ProcessError(this, 0, string.Empty, "The sequential Monte Carlo algorithm failed to reach the next level (3 timeouts of 30\u202Fs observed), giving up and adding all further importance values as levels.", Severity.Warning);
                                    // Giving up keeps the levels found so far, including the one
                                    // just added. The loop after the search then adds every
                                    // further value as its own level.
                                    giveUp = true;
                                }
                                else
                                {
                                    host!.ProcessError(this, 0, string.Empty, "The sequential Monte Carlo algorithm got stuck (phase 1 timeout of 30\u202Fs) and was restarted.", Severity.Warning);
                                    sw_timeoutCount++;
                                    // A restart discards all levels and begins again from the
                                    // initial state; runCount and sw_timeoutCount carry over.
                                    retry = true;
                                }
                                break;
                            }
                        }
                        while (!foundtoplevel);

                        // These breaks leave the resampling and then the level loop. The outer
                        // do-while then either restarts (retry) or ends (giveUp).
                        if (giveUp || retry)
                            break;
                    }
                    if (giveUp || retry)
                        break;
                    stopwatch.Stop();

                    // Phase 4: Refill the last k states with copies of random states among the first n.
                    for (int j = ensembleSize; j < ensembleSize + surplus; j++)
                    {
                        // The last k entries become copies of states that reached the newest
                        // level, so the next Phase 3 starts from there.
                        int paste = urng.Next(0, ensembleSize);
                        sims[j].RunState = sims[paste].RunState.Clone();
                        sims[j].Importance = sims[paste].Importance;
                    }
                } while (levels[^1] < job.ImportanceFunctionMaxValue);
            }
            while (retry);

            // The remaining levels up to and including the max.
            for (int lvl = levels[^1] + 1; lvl <= job.ImportanceFunctionMaxValue; lvl++)
                levels.Add(lvl);

            // computing rare event importance values
            int[] rareEventImportanceValues = new int[job.ImportanceFunctionMaxValue + 1];
            {
                // Maps each importance value 0..max to the index of the first level not below it.
                // levels is strictly increasing, so the index moves by at most one per value.
                // Example: levels [0, 3, 5, 6, 7] give the values 0..7 the indices 0, 1, 1, 1, 2,
                // 2, 3, 4.
                int trueindex = 0;
                for (int i = 0; i < rareEventImportanceValues.Length; i++)
                {
                    if (i > levels[trueindex])
                        trueindex++;
                    rareEventImportanceValues[i] = trueindex;
                }
            }

            // One repetition count per level; rareEventImportanceValues[^1] is the highest level
            // index. Restart uses the job's effort for every level, the other methods 2.
            int[] importanceLevelReps = new int[rareEventImportanceValues[^1] + 1];
            for (int i = 0; i < importanceLevelReps.Length; i++)
                importanceLevelReps[i] = job.RareEventSimulationMethod == RareEventSimulationMethod.Restart ? job.RareEventSimulationEffort : 2;

            // Cycle timers.
            runTime.Stop();
            waitTime.Start();

            // Actually return the results.
            host!.ProcessResult(this, 0, new ImportanceLevelsBatchResult(job.Id, rareEventImportanceValues, importanceLevelReps, runCount));

            waitTime.Stop();
            runTime.Start();
        }

        /// <summary>
        /// Struct containing an ensemble simulation instance. It contains the full simulation state, as well as an importance value that was achieved.
        /// </summary>
        /// <typeparam name="T">The type of state; should be a struct type implementing IState.</typeparam>
        /// <remarks>
        /// To avoid copying the object when writing it, a lot of public fields are used instead.
        /// </remarks>
        private struct SimEntry<T> : IComparable<SimEntry<T>> where T : struct, IState<T>
        {
            /// <summary>
            /// Contains the current run state (including clock values and propositions).
            /// </summary>
            public RunState<T> RunState;
            /// <summary>
            /// Used to sort the ensemble (e.g. the array); compares importance values.
            /// </summary>
            public int Importance;

            /// <summary>
            /// Ensemble entry constructor; just takes parameters and uses these to construct an entry.
            /// </summary>
            /// <param name="runState">Run state (including clock and propositions).</param>
            /// <param name="importance">Importance value achieved with this run state.</param>
            public SimEntry(RunState<T> runState, int importance)
            {
                RunState = runState;
                Importance = importance;
            }

            /// <summary>
            /// Simple comparison method; just compares importance values.
            /// </summary>
            /// <param name="other">Object to compare to.</param>
            /// <returns>negative if this importance is lower; zero if both importances are equal; positive if this importance is highest.</returns>
            public int CompareTo(SimEntry<T> other)
                => Importance.CompareTo(other.Importance);

            /// <summary>
            /// Standard string-conversion method; used for debug output.
            /// </summary>
            /// <returns>ToString method of all the values combined in tuple notation.</returns>
            public override string ToString()
                => $"({Importance.ToString(CultureInfo.InvariantCulture)}, {RunState.sp.ToString()}, {RunState.State.ToString()})";
        }

        /// <summary>
        /// Zero until SetHost; added to job.Seed for every RNG of this worker.
        /// </summary>
        private int seed;
        private CompiledModelConfiguration? modelConfig;
        private WorkerJob? currentJob;
        private readonly object lockObj = new();
        /// <summary>
        /// Starts non-null so the thread has a source to wait on. Each SetJob replaces it, and Stop
        /// sets it to null, which ends the thread.
        /// </summary>
        private CancellationTokenSource? cancelCurrentJob = new();
        /// <summary>
        /// Null means batch results are sent without waiting for a permit.
        /// </summary>
        private SemaphoreSlim? allowance;
        private TraceConfiguration? traceConfig;
        private List<Trace>? traces;

        /// <summary>Creates an instance of this class.</summary>
        /// <param name="collectDiagnostics">Whether to collect diagnostics on the running time of the <see cref="Run"/> method.</param>
        public SingleThreadedWorker(bool collectDiagnostics)
            : base(collectDiagnostics)
        {
            // The thread is started in the constructor and waits on the initial source. As a
            // foreground thread, it keeps the process alive until Stop.
            CancellationTokenSource initialCancel = cancelCurrentJob!;
            new Thread(() => { Run(initialCancel); }).Start();
        }

        /// <summary>Enables tracing.</summary>
        /// <param name="traceConfig">The tracing configuration.</param>
        public void EnableTracing(TraceConfiguration traceConfig)
        {
            ArgumentNullException.ThrowIfNull(traceConfig);
            if (this.traceConfig is not null)
                throw new InvalidOperationException();
            this.traceConfig = traceConfig;
        }

        /// <inheritdoc/>
        public override bool SetModel(CompiledModelConfiguration modelConfig)
        {
            ArgumentNullException.ThrowIfNull(modelConfig);
            if (this.modelConfig is not null)
                throw new InvalidOperationException();
            this.modelConfig = modelConfig;
            return true;
        }

        /// <inheritdoc/>
        public override void SetJob(WorkerJob job, int[] threads, int initialAllowance)
        {
            ArgumentNullException.ThrowIfNull(threads);
            // Only thread index 0 exists.
            if (threads.Length != 1 || threads[0] != 0)
                throw new ArgumentException(null, nameof(threads));
            CancellationTokenSource? oldCancelTokenSrc;
            // The swap happens under the lock and the old source is canceled afterwards; that
            // wakes the worker, which then reads the new job. An initialAllowance of 0 disables
            // throttling.
            lock (lockObj)
            {
                currentJob = job;
                oldCancelTokenSrc = cancelCurrentJob;
                cancelCurrentJob = new();
                allowance = initialAllowance == 0 ? null : new(initialAllowance);
            }
            oldCancelTokenSrc?.Cancel();
        }

        /// <inheritdoc/>
        public override void IncrementAllowance(int jobId, int thread)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(jobId);
            if (thread != 0)
                throw new ArgumentException(null, nameof(thread));

            lock (lockObj)
            {
                // Increments for a job other than the current one, or with no current job or no
                // semaphore (initialAllowance 0), are ignored.
                if (currentJob?.Id == jobId)
                    allowance?.Release();
            }
        }

        /// <inheritdoc/>
        public override void Stop()
        {
            CancellationTokenSource? oldCancelTokenSrc;
            lock (lockObj)
            {
                // Clearing the source makes the worker's loop exit and call base.Stop.
                currentJob = null;
                oldCancelTokenSrc = cancelCurrentJob;
                cancelCurrentJob = null;
            }
            oldCancelTokenSrc?.Cancel();
        }

        /// <inheritdoc/>
        public override string GetThreadDescription(int thread) => "thread 1";

        /// <inheritdoc/>
        public override int ThreadCount => 1;

        /// <summary>Gets the traces that are traced.</summary>
        public IEnumerable<Trace>? Traces => traces;

        private RunManager<T> CreateRunManager<T>(Network<T> network, WorkerJob currentJob, PropertyRunEvaluator<T>[] runEvaluators, int[] jumpExpressions, int[] timeConstraints, Scheduler<T>? schedulerImpl, IObserver<T>? observer, StrategyObserver<T>? strategyObserver, Random rng, bool collectDiagnostics, CancellationToken stopToken)
            where T : struct, IState<T>
        {
            SimulationRun<T> run = CreateRun(network, currentJob, runEvaluators, jumpExpressions, timeConstraints, strategy: schedulerImpl, observer, strategyObserver, rng, stopToken);
            var importanceFunction = (ImportanceFunction<T>?)(currentJob.IncompleteImportanceFunction ?? currentJob.FinalImportanceFunction);
            if (importanceFunction is null || currentJob.RareEventSimulationMethod == RareEventSimulationMethod.None)
            {
                if (currentJob.LearningMethod != LearningMethod.None && modelConfig!.ModelType == ModelType.NonlinearSHA)
                    return new LearningRunManager<T>(run, runEvaluators, (identifier, message, severity) => host!.ProcessError(this, 0, identifier, message, severity), collectDiagnostics);
                else
                    return new MonteCarloRunManager<T>(run, runEvaluators, collectDiagnostics);
            }
            else if (currentJob.RareEventSimulationMethod == RareEventSimulationMethod.Restart)
                return new RestartRunManager<T>(run, importanceFunction, runEvaluators, currentJob.RareEventSimulationMethodParameter, collectDiagnostics);
            else if (currentJob.RareEventSimulationMethod == RareEventSimulationMethod.FixedEffort)
                return new FixedEffortRunManager<T>(run, importanceFunction, runEvaluators[0], currentJob.RareEventSimulationEffort, weighBySplittingFactor: false, collectDiagnostics);
            else if (currentJob.RareEventSimulationMethod == RareEventSimulationMethod.WeightedFixedEffort)
                return new FixedEffortRunManager<T>(run, importanceFunction, runEvaluators[0], currentJob.RareEventSimulationEffort, weighBySplittingFactor: true, collectDiagnostics);
            else
                throw new NotImplementedException();
        }

        private SimulationRun<T> CreateRun<T>(Network<T> network, WorkerJob currentJob, PropertyRunEvaluator<T>[] runEvaluators, int[] jumpExpressions, int[] timeConstraints, Scheduler<T>? strategy, IObserver<T>? observer, StrategyObserver<T>? strategyObserver, Random rng, CancellationToken stopToken)
            where T : struct, IState<T>
        {
            // For MDP and MA models, a scheduler id or the uniform resolver replaces the passed-in
            // strategy, including a learner. Other model types never use strategy.
            if (modelConfig!.ModelType is ModelType.MDP or ModelType.MA)
            {
                if (currentJob.SchedulerId is not null)
                {
                    strategy = currentJob.UseDistributedSchedulers
                             ? new DistributedScheduler<T>(currentJob.SchedulerId.Value, modelConfig.ComponentProjections!, strategyObserver)
                             : new LightweightScheduler<T>(currentJob.SchedulerId.Value, strategyObserver, !currentJob.UsePartiallyObservingSchedulers ? DefaultStateEqualityComparer<T>.Instance : new ProjectionEqualityComparer<T>(modelConfig.ObservableProjection!));
                }
                else if (currentJob.Resolver == Resolver.Uniform)
                    strategy = new UniformRandomStrategy<T>(rng);
            }

            if (modelConfig.ModelType == ModelType.MDP)
                return new MDPSimulationRun<T>(network, runEvaluators, jumpExpressions, strategy, currentJob.SchedulerId, rng, observer, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            else if (modelConfig.ModelType == ModelType.MA)
                return new MASimulationRun<T>(network, runEvaluators, jumpExpressions, strategy, currentJob.SchedulerId, rng, observer, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            else if (modelConfig.ModelType == ModelType.SingularSHA)
                return new SHASimulationRun<T>(network, runEvaluators, jumpExpressions, timeConstraints, currentJob.SchedulerId, currentJob.Scheduler, currentJob.Resolver, currentJob.STASchedulerClass, rng, observer, strategyObserver, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            else if (modelConfig.ModelType == ModelType.NonlinearSHA)
                return new NonlinearSHASimulationRun<T>(network, runEvaluators, jumpExpressions, timeConstraints, currentJob.Integrator, currentJob.IntegrationSpec, currentJob.RootFinding, currentJob.RootFindingSpec, currentJob.LearningMethod == LearningMethod.QLearning ? currentJob.LearningConfiguration : null, currentJob.Scheduler, currentJob.Resolver, rng, observer, strategyObserver, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            else if (modelConfig.ModelType == ModelType.RegionPTA)
                return new RegionPTASimulationRun<T>(network, runEvaluators, jumpExpressions, currentJob.SchedulerId, currentJob.Scheduler, currentJob.Resolver, rng, observer, strategyObserver, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            else if (modelConfig.ModelType == ModelType.RepresentativePTA)
                return new RepresentativePTASimulationRun<T>(network, runEvaluators, jumpExpressions, timeConstraints, currentJob.SchedulerId, currentJob.Scheduler, currentJob.Resolver, rng, observer, strategyObserver, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            else if (modelConfig.ModelType == ModelType.ZonePTA)
                return new ZonePTASimulationRun<T>(network, runEvaluators, jumpExpressions, currentJob.SchedulerId, currentJob.Scheduler, currentJob.Resolver, rng, observer, strategyObserver, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            else
                throw new NotImplementedException();
        }

        /// <param name="allowance">If this is not <see langword="null"/>, <see cref="SemaphoreSlim.Wait"/> is called on it before each batch result is sent.</param>
        /// <remarks>
        /// Runs are performed and sent in batches of <see cref="WorkerJob.BatchSize"/> runs.
        /// This method returns when <paramref name="ct"/> is signaled; once <see cref="WorkerJob.MaxNeededRunCount"/> runs have been performed, it waits for that signal first.
        /// </remarks>
        private void PerformSimulationRuns<T>(WorkerJob job, RunManager<T> runManager, ILearnerFactory<T>? learnerFactory, Learner<T>? learner, PropertyRunEvaluator<T>[] runEvaluators, Stopwatch runTime, Stopwatch waitTime, SemaphoreSlim? allowance, CancellationToken ct, ref int totalRunCount)
            where T : struct, IState<T>
        {
            int batchCount = 0;
            int learningRunCount = 0;
            // Per-run results are kept only when importance bounds are not collected. In that mode
            // the batch reports values held by the wrapping evaluator instead.
            double[][]? importanceBounds = job.CollectImportanceBounds ? null : new double[job.BatchSize][];
            double[][]? levelUpProbabilities = job.GetLevelUpProbabilities ? new double[job.BatchSize][] : null;
            while (true)
            {
                // Checked between runs only.
                if (ct.IsCancellationRequested)
                    return;

                double[] perRunResult = runManager.PerformRun();
                ++totalRunCount;

                if (learnerFactory is not null)
                {
                    // While the learner is still learning, runs count toward totalRunCount, but
                    // neither toward MaxNeededRunCount nor into batches.
                    if (learner!.IsLearning)
                    {
                        ++learningRunCount;
                        if (learnerFactory.IsTimeForDiagnostics())
                        {
                            host!.ProcessError(this, 0, string.Empty, FormattableString.Invariant($"{learnerFactory.Name}: {learnerFactory.EpisodeCount} episodes done, storing {learnerFactory.StateCount} states and {learnerFactory.ValueCount} values with current value {learnerFactory.Value}."), Severity.Info);
                        }
                        continue;
                    }
                    else
                    {
                        if (learnerFactory.IsTimeForDiagnostics())
                        {
                            host!.ProcessError(this, 0, string.Empty, FormattableString.Invariant($"{learnerFactory.Name} finished after {learnerFactory.EpisodeCount} episodes, storing {learnerFactory.StateCount} states and {learnerFactory.ValueCount} values with current value {learnerFactory.Value}."), Severity.Info);
                        }
                    }
                }

                if (importanceBounds is not null)
                    importanceBounds[batchCount] = perRunResult;

                // Requires a FixedEffortRunManager and CollectImportanceBounds off, since the
                // batch below also uses importanceBounds.
                if (job.GetLevelUpProbabilities)
                    levelUpProbabilities![batchCount] = ((FixedEffortRunManager<T>)runManager).GetLevelUpProbabilities();

                // Only full batches are sent; a partial batch is dropped when the token fires.
                if (++batchCount == job.BatchSize)
                {
                    BatchResult batchResult;
                    if (job.CollectImportanceBounds)
                    {
                        var runEvaluator = (ImportanceValuesRunEvaluator<T>)runEvaluators[0];
                        batchResult = new ImportanceBoundsBatchResult(job.Id, runEvaluator.InitialStateImportance, runEvaluator.TargetSetImportance);
                    }
                    else if (job.GetLevelUpProbabilities)
                    {
                        batchResult = new LevelUpProbabilitiesBatchResult(job.Id, importanceBounds!, levelUpProbabilities!);
                        // New arrays are allocated instead of overwriting the ones just handed to
                        // batchResult.
                        levelUpProbabilities = new double[job.BatchSize][];
                        importanceBounds = new double[job.BatchSize][];
                    }
                    else
                    {
                        batchResult = new RunBatchResult(job.Id, importanceBounds!);
                        importanceBounds = new double[job.BatchSize][];
                    }

                    if (allowance is not null)
                    {
                        if (collectDiagnostics)
                        {
                            runTime.Stop();
                            waitTime.Start();
                        }

                        // Takes one permit per batch. Cancellation throws
                        // OperationCanceledException, which RunJob swallows.
                        allowance.Wait(ct);
                            
                        if (collectDiagnostics)
                        {
                            waitTime.Stop();
                            runTime.Start();
                        }
                    }

                    host!.ProcessResult(this, 0, batchResult);

                    // MaxNeededRunCount 0 means no limit. The check runs per batch, so the count
                    // can pass the limit by part of a batch.
                    if (job.MaxNeededRunCount != 0 && totalRunCount - learningRunCount >= job.MaxNeededRunCount && !ct.IsCancellationRequested)
                    {
                        if (collectDiagnostics)
                        {
                            runTime.Stop();
                            waitTime.Start();
                        }

                        // Waiting here instead of returning leaves the token canceled when
                        // RunJob's finally runs, so an unfinished observer is canceled rather than
                        // ended as an error.
                        ct.WaitHandle.WaitOne();

                        if (collectDiagnostics)
                        {
                            waitTime.Stop();
                            runTime.Start();
                        }

                        return;
                    }
                    
                    batchCount = 0;
                }
            }
        }
    }
}
