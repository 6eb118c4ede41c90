using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Pelrifen.Exploration;
using System.Reflection;
using System.IO;
using System.Globalization;

namespace Pelrifen.Simulation {
    /// <summary>
    /// A simulation thread that performs discrete-event Monte Carlo simulation.
    /// </summary>
    internal sealed class SingleThreadedWorker : Worker {
        /// <summary>Seed for the random number generator (offset by the random seed given in the job).</summary>
        private int seed;
        /// <summary>Configuration of the model to use (<c>null</c> if not set yet).</summary>
        private CompiledModelConfiguration modelConfig;
        /// <summary>Current job (<c>null</c> if none).</summary>
        private WorkerJob currentJob;
        /// <summary>Cancellation token source to signal the current job should be cancelled (<c>null</c> if none).</summary>
        private CancellationTokenSource cancelCurrentJob;
        /// <summary>Allowance to continue processing new jobs (<c>null</c> if unlimited).</summary>
        private SemaphoreSlim allowance;
        /// <summary>Configuration for tracing (<c>null</c> if not tracing).</summary>
        private TraceConfiguration traceConfig;
        /// <summary>Observer collecting all generated traces (<c>null</c> if not tracing).</summary>
        private IObserver observer;
        /// <summary>List of generated traces.</summary>
        private List<Trace> traces;
        private readonly object lockObj = new object();

        /// <summary>Creates a new simulation thread.</summary>
        /// <param name="collectDiagnostics">Collect diagnostics.</param>
        public SingleThreadedWorker(bool collectDiagnostics)
            : base(collectDiagnostics) {
          // The worker thread blocks on this token until SetJob or Stop swaps the source and
          // cancels it; Stop sets the field to null, which Run reads as a request to terminate.
          cancelCurrentJob = new CancellationTokenSource();
          var ct = cancelCurrentJob.Token;
          // The thread starts here, so all fields it reads later must be set under lockObj or
          // before the first SetJob.
          new Thread(() => Run(ct)).Start();  // we must start the underlying thread within the constructor!
        }


        /// <summary>Sets the host for the processing portion of the thread.</summary>
        /// <param name="host">Host.</param>
        public override void SetHost(IWorkerHost host, int seed) {
            base.SetHost(host, seed);
            this.seed = seed;
        }

        /// <summary>Main thread processing function.</summary>
        /// <param name="ct">Token to cancel operation.</param>
        public void Run(CancellationToken ct) {
            // wait for model and for signal to start the worker process
            ct.WaitHandle.WaitOne();
            // A cancelled token can mean either a job was set or Stop was called; only the null
            // source tells them apart.
            bool terminate = false;
            lock(lockObj)
                terminate = (cancelCurrentJob == null);
            if(terminate) {
                base.Stop();
                return;
            }

            // instantiate and run (this constructs the appropriate network type for the model)
            typeof(SingleThreadedWorker).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(modelConfig.CompiledNetwork.StateType).InvokeDirect(this, modelConfig.CompiledNetwork.Instantiate(true));
        }

        /// <summary>Main thread processing function once the model network is known.</summary>
        /// <typeparam name="T">State type.</typeparam>
        /// <param name="network">Underlying network.</param>
        private void Run<T>(Network<T> network)
            where T : struct, IState<T> {
            // construct trace observer
            if(traceConfig != null) {
                // Without a stream, traces are kept in memory and exposed through Traces; with a
                // stream, they are written out and traces stays null.
                if(traceConfig.TraceStream == null) {
                    traces = new List<Trace>();
                    observer = new TraceSetObserver(traces, traceConfig.TraceTransitionFilter);
                } else {
                    var componentNames = network.Components.SelectArray(c => c.Name);
                    observer = TraceStreamObserver.Create(traceConfig.TraceStream, traceConfig.TraceStreamFormat, componentNames, traceConfig.TraceTransitionFilter, traceConfig.TraceVariableFilter, traceConfig.TraceIncludeInitialState, traceConfig.TraceIncludeTraceEnd, false);
                }
            }

            // The loop reads the job, token and allowance together under the lock, so the three
            // always belong to the same SetJob call.
            while(true) {
                WorkerJob job;  CancellationToken ct;  SemaphoreSlim localAllowance;
                lock(lockObj) {
                    if(cancelCurrentJob == null)
                        break;
                    job = currentJob;
                    ct = cancelCurrentJob.Token;
                    localAllowance = allowance;
                }

                // With no job, this waits for the next SetJob or Stop, which cancel the token read
                // above.
                if(job == null) { // no job
                    ct.WaitHandle.WaitOne();
                    continue;
                }
                // RunJob returns only by exception or cancellation, since PerformSimulationRuns
                // loops forever; a new SetJob cancels ct and brings control back here.
                RunJob(network, job, localAllowance, ct);
            }

            // clean up and we are done
            if(observer is TraceStreamObserver tso)
                tso.Dispose();
            base.Stop();
        }

        /// <summary>Process runs from a given iterator over jobs.</summary>
        /// <typeparam name="T">The type of the states in the network to process.</typeparam>
        /// <param name="network">Underlying network.</param>
        /// <param name="job">The job whose jobs should be processed.</param>
        /// <param name="allowance">Allowance to initiate the distribution of new results.</param>
        /// <param name="ct">Token to cancel operation.</param>
        private void RunJob<T>(Network<T> network, WorkerJob job, SemaphoreSlim allowance, CancellationToken ct)
            where T : struct, IState<T> {

            // The observer is shared across jobs, so each job marks its own experiment in the
            // stream.
            if(observer != null && observer is TraceStreamObserver tso)
                tso.OnStartExperiment(job.ExperimentString);

            // create runs
            var importanceFunction = (ImportanceFunction<T>) (job.IncompleteImportanceFunction ?? job.FinalImportanceFunction);
            if(importanceFunction != null)
                importanceFunction.Prepare(network);

            var runEvaluators = new PropertyRunEvaluator<T>[job.RunEvaluatorData.Length];
            // Jump expression references are deduplicated across all properties and numbered
            // densely in first-seen order, e.g. refs {7,3} then {3,9} map to 7→0, 3→1, 9→2.
            var jumpExpressions = new Dictionary<int, int>();
            var timeConstraints = new HashSet<int>();
            for(int i = 0; i < runEvaluators.Length; ++i) {
                var data = job.RunEvaluatorData[i];
                timeConstraints.AddAll(data.TimeConstraints);
                for(int j = 0; j < data.JumpExpressionRefs.Length; ++j) {
                    if(!jumpExpressions.ContainsKey(data.JumpExpressionRefs[j]))
                        jumpExpressions.Add(data.JumpExpressionRefs[j], jumpExpressions.Count);
                }
                // Each evaluator receives the dense indices of its references, not the raw ones.
                runEvaluators[i] = data.CreateRunEvaluator<T>(network, data.JumpExpressionRefs.SelectArray(jer => jumpExpressions[jer]));
                // When collecting importance bounds, every evaluator is wrapped, and
                // PerformSimulationRuns reads the bounds from the wrapper at index 0.
                if(job.CollectImportanceBounds)
                    runEvaluators[i] = new ImportanceValuesRunEvaluator<T>(network, runEvaluators[i], importanceFunction);
            }
            // Sorting by dense index turns the map into an array where position i holds the
            // reference numbered i.
            var orderedJEs = jumpExpressions.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key).ToArray();

            // Adding the worker seed to the job seed gives each worker its own random stream for
            // the same job.
            var run = CreateRun(network, job, runEvaluators, orderedJEs, timeConstraints.ToArray(), observer, GetRNG(job.RNGType, job.Seed + seed), ct);
            int totalRunCount = 0;
            var runTime = Stopwatch.StartNew(); var waitTime = Stopwatch.StartNew();
            try {
                try {
                    // A nonzero N selects level discovery by sequential Monte Carlo instead of
                    // ordinary runs; that path requires the run to be a SimulationRun<T>, so it
                    // cannot be wrapped for rare events.
                    if(job.SequentialMonteCarloN == 0)
                        PerformSimulationRuns(network, job, run, runEvaluators, runTime, waitTime, allowance, ct, ref totalRunCount);
                    else
                        PerformSequentialMonteCarlo(network, job, (SimulationRun<T>)run, runTime, waitTime, ct);
                } finally {
                    runTime.Stop(); waitTime.Stop();
                    // An observer left open by an exception is closed here: it is cancelled if
                    // cancellation was requested, otherwise ended as an error trace.
                    if(observer != null && observer.Status != TraceStatus.Ended) {
                        if(ct.IsCancellationRequested)
                            observer.Cancel();
                        else
                            observer.OnEnd(false, TraceEnd.Error);
                    }
                }
            } catch(NondeterminismException e) {
                // Simulation faults are reported to the host instead of propagated, so the worker
                // thread survives and can take the next job.
                host.ProcessError(this, 0, e.Identifier, e.ToString(), e.Severity);
            } catch(TimelockException e) {
                host.ProcessError(this, 0, string.Empty, e.Message, Modularity.Severity.Error);
            } catch(RunLengthExceededException) {
                host.ProcessError(this, 0, string.Empty, "Run length exceeded.", Modularity.Severity.Error);
            } catch(ExplorationException e) {
                host.ProcessError(this, 0, string.Empty, e.Message, Modularity.Severity.Error);
            } catch(OverflowException) {
                host.ProcessError(this, 0, string.Empty, "Value out of range (overflow).", Modularity.Severity.Error);
            } catch(IndexOutOfRangeException) {
                host.ProcessError(this, 0, string.Empty, "Array index out of range.", Modularity.Severity.Error);
            } catch(OperationCanceledException) {
                // just exit
            } finally {
                // a little hack to visualise the number of traces written when writing to a trace log file:
                if(observer is TraceStreamObserver streamObserver) {
                    string info;
                    // The trace count is reported through the host's error channel at Info
                    // severity.
                    if(!string.IsNullOrEmpty(traceConfig.TraceStreamFileName))
                        info = $"Wrote {streamObserver.TraceCount.ToString(CultureInfo.InvariantCulture)} trace{(streamObserver.TraceCount == 1 ? string.Empty : "s")} to file \"{traceConfig.TraceStreamFileName}\"";
                    else
                        info = $"Collected {streamObserver.TraceCount.ToString(CultureInfo.InvariantCulture)} traces";
                    info += string.IsNullOrEmpty(job.ExperimentString) ? "." : $" for experiment {job.ExperimentString}.";
                    host.ProcessError(this, 0, string.Empty, info, Modularity.Severity.Info);
                    // The stream observer stays open for later jobs and is disposed when the
                    // worker loop ends.
                }
            }

            // Diagnostics are sent only for ordinary runs that produced at least one run; the
            // importance bounds and level-up modes are left out.
            if(totalRunCount != 0 && !job.CollectImportanceBounds && !job.GetLevelUpProbabilities)
                host.ProcessDiagnostics(this, 0, new ThreadJobDiagnostics(job.Id, run.RunType, totalRunCount, runTime.ElapsedMilliseconds, waitTime.ElapsedMilliseconds, run.AverageRunLength));
        }

        /// <summary>Executes the rare event sampling preprocessing (sequential Monte Carlo).</summary>
        /// <param name="network">Model to simulate.</param>
        /// <param name="job">Job with information to construct the run.</param>
        /// <param name="run">Underlying (discrete event) run.</param>
        /// <param name="runTime">Stopwatch for the runtime diagnostics (to be paused during waiting when importance thresholds are sent).</param>
        /// <param name="ct">Token to cancel the simulation.</param>
        private void PerformSequentialMonteCarlo<T>(Network<T> network, WorkerJob job, SimulationRun<T> run, Stopwatch runTime, Stopwatch waitTime, CancellationToken ct)
            where T : struct, IState<T> {
            // N states are simulated per round and K further slots act as restart seeds, so sim
            // holds N + K entries.
            int N = job.SequentialMonteCarloN, K = job.SequentialMonteCarloK;
            var iFun = (ImportanceFunction<T>) job.IncompleteImportanceFunction;

            var innerRuns = 0;
            var timerR = new Stopwatch();
            int restarts = 0;
            // This generator is unseeded and separate from the job's generator, so level discovery
            // does not repeat from the job seed.
            var rng = new Random();
            var sim = new SimEntry<T>[N + K];
            var thresholds = new List<int>();
            int idx = -1, idx2 = -1;
            bool found = false, giveUp = false;
            // Each pass of the outer loop starts again from level 0; it is left once the maximum
            // importance is reached, a round finds no higher level, or the search gives up.
            while(true) { // no direct termination condition, rather restart from level 0 on timeout within the second phase
                // initial states
                network.GetInitialState(rng, out sim[0].State);
                sim[0].Predicates = StatePredicates.Initial;
                sim[0].Importance = iFun.GetImportanceValue(ref sim[0].State);
                for(int i = 1; i < sim.Length; ++i) {
                    // Every entry, including the K seed slots, starts as a copy of one initial
                    // state with its importance.
                    sim[0].State.CopyTo(out sim[i].State);
                    sim[i].Predicates = StatePredicates.Initial;
                    sim[i].Importance = sim[0].Importance;
                }

                // start sequential Monte Carlo
                thresholds.Clear();
                thresholds.Add(sim[0].Importance);
                idx = -1;
                // Each run starts from sim[idx], so idx must be set to a valid slot before every
                // PerformRun call.
                run.OverrideInitialStateCreation((Random initialRng, out T initialState, out StatePredicates sp) => {
                    sim[idx].State.CopyTo(out initialState);
                    sp = sim[idx].Predicates;
                });
                idx2 = -1;
                bool restart = false;
                do {
                    // run simulation for all initial setting with increased importance values
                    run.SetJumpHandler((ref T previousState, ref T newState, StatePredicates newStatePredicates) => {
                        var newImportance = iFun.GetImportanceValue(ref newState);
                        // The jump handler keeps the highest-importance state reached by each run;
                        // returning false lets the run continue.
                        if(newImportance > sim[idx].Importance) {
                            newState.CopyTo(out sim[idx].State);
                            sim[idx].Predicates = newStatePredicates;
                            sim[idx].Importance = newImportance;
                        }
                        return false;
                    });
                    for(idx = 0; idx < N; ++idx)
                        run.PerformRun((i, result) => { });
                    innerRuns += idx;
                    idx = -1;
                    host.ProcessResult(this, 0, new ImportanceLevelsBatchResult(job.Id, null, null, innerRuns));

                    // find new level (lower bound on sim[N - K..N-1].Importance)
                    Array.Sort(sim, 0, N);
                    // The new threshold is the lowest importance among the top K states, moved up
                    // until it exceeds the last threshold; e.g. N=10, K=3 with sorted tail (4,5,5)
                    // and last threshold 4 gives 5.
                    int i0 = N - K;
                    while(i0 < N - 1 && thresholds[thresholds.Count - 1] >= sim[i0].Importance)
                        ++i0;
                    // give up in the unlikely case that no state with a higher importance value exists -> no level will be added
                    if(thresholds[thresholds.Count - 1] >= sim[i0].Importance)
                        break;
                    thresholds.Add(sim[i0].Importance);
                    // continue simulation for all initial states of the prior iteration until they reach the new level thresholds

                    run.SetJumpHandler((ref T previousState, ref T newState, StatePredicates newStatePredicates) => {
                        var newImportance = iFun.GetImportanceValue(ref newState);
                        // In this phase a run stops once it reaches the newest threshold, and its
                        // state replaces entry idx2.
                        if(newImportance < thresholds[thresholds.Count - 1])
                            return false;
                        newState.CopyTo(out sim[idx2].State);
                        sim[idx2].Predicates = newStatePredicates;
                        sim[idx2].Importance = newImportance;
                        found = true;
                        return true;
                    });
                    timerR.Restart();
                    for(idx2 = 0; idx2 < N; ++idx2) {
                        found = false;
                        do { // continue with this seed as long as new thresholds could not be reached
                            ct.ThrowIfCancellationRequested();
                            // Each attempt restarts from a random seed slot in [N, N+K), which
                            // holds states of the previous level.
                            idx = rng.Next(N, N + K);
                            run.PerformRun((i, result) => { });
                            ++innerRuns;
                            // time makes us restart from level 0 (up to a few times)
                            if(timerR.ElapsedMilliseconds > 30_000) {
                                // Restarts are counted across the whole call, so the search gives
                                // up on the fifth timeout and not after three.
                                if(restarts > 3) {
                                    host.ProcessError(this, 0, string.Empty, "The sequential Monte Carlo algorithm failed to reach the next level (3 timeouts of 30\u202Fs observed), giving up and adding all further importance values as levels.", Modularity.Severity.Warning);
                                    giveUp = true;
                                } else {
                                    host.ProcessError(this, 0, string.Empty, "The sequential Monte Carlo algorithm got stuck (phase 1 timeout of 30\u202Fs) and was restarted.", Modularity.Severity.Warning);
                                    ++restarts;
                                    restart = true;
                                }
                                break;
                            }
                        } while(!found);
                        if(giveUp || restart)
                            break;
                    }
                    if(giveUp || restart)
                        break;
                    timerR.Stop();

                    // reset simulations for initial states to only continue in states above the new threshold
                    for(int i = N; i < N + K; ++i) {
                        // The seed slots are refilled from random entries that reached the new
                        // threshold, to be used as the starting pool of the next level.
                        var sis = rng.Next(0, N);
                        sim[sis].State.CopyTo(out sim[i].State);
                        sim[i].Predicates = sim[sis].Predicates;
                        sim[i].Importance = sim[sis].Importance;
                    }
                    idx = -1;
                    idx2 = -1;
                } while(thresholds[thresholds.Count - 1] < job.ImportanceFunctionMaxValue);
                if(!restart)
                    break;
            }

            // fill to all importance values
            for(int i = thresholds[thresholds.Count - 1] + 1; i <= job.ImportanceFunctionMaxValue; ++i)
                thresholds.Add(i);

            // compute mapping from importance values -> levels
            var levels = new int[job.ImportanceFunctionMaxValue + 1];
            // The levels array maps each importance value to a level, increasing the level just
            // after each threshold; e.g. thresholds (0,2,5) and max 5 give 0,1,1,2,2,2. This
            // assumes thresholds[0] is at least 0.
            for(int val = 0, level = 0; val < levels.Length; ++val) {
                if(val > thresholds[level])
                    ++level;
                levels[val] = level;
            }

            // we do not know the redundant paths yet, so assume 2 downstream processed branches per level transition
            var redundancy = new int[levels[levels.Length - 1] + 1];
            for(int i = 0; i < redundancy.Length; ++i)
                redundancy[i] = job.RareEventSimulationMethod == RareEventSimulationMethod.Restart ? job.RareEventSimulationMethodParameter : 2;

            // send new importance levels & redundancy factors
            runTime.Stop(); waitTime.Start();
            host.ProcessResult(this, 0, new ImportanceLevelsBatchResult(job.Id, levels, redundancy, innerRuns));
            waitTime.Stop(); runTime.Start();
        }

        /// <summary>Process runs from a given iterator over jobs.</summary>
        /// <typeparam name="T">The type of the states in the network to process.</typeparam>
        /// <param name="network">Underlying network.</param>
        /// <param name="job">The job whose jobs should be processed.</param>
        /// <param name="run">Discrete event simulator.</param>
        /// <param name="runEvaluators">Run evaluators for each property.</param>
        /// <param name="runTime">Processing time of this worker on this job, collected for diagnostics.</param>
        /// <param name="waitTime">Wait time of this worker on this job, collected for diagnostics.</param>
        /// <param name="allowance">Allowance to initiate the sending of new results.</param>
        /// <param name="ct">Token to cancel operation.</param>
        /// <param name="totalRunCount">Output param: New results processed.</param>
        private void PerformSimulationRuns<T>(Network<T> network, WorkerJob job, ISimulationRun run, PropertyRunEvaluator<T>[] runEvaluators, Stopwatch runTime, Stopwatch waitTime, SemaphoreSlim allowance, CancellationToken ct, ref int totalRunCount)
            where T : struct, IState<T> {
            // When diagnostics are off, waitTime is never stopped and runTime is never stopped, so
            // both keep running and their totals overlap.
            void SendResult(BatchResult result) {
                if(collectDiagnostics)
                    runTime.Stop();
                waitTime.Start();
                if(allowance != null)
                    allowance.Wait(ct);
                if(collectDiagnostics)
                    waitTime.Stop();
                runTime.Start();
                host.ProcessResult(this, 0, result);
            }

            // collect and batch results
            int perBatchCount = 0;
            List<double>[] observations = null;
            if(!job.CollectImportanceBounds) {
                observations = new List<double>[job.RunEvaluatorData.Length];
                for(int i = 0; i < observations.Length; ++i)
                    observations[i] = new List<double>(job.BatchSize);
            }

            double[][] levelUpObs = null;
            if(job.GetLevelUpProbabilities)
                levelUpObs = new double[job.BatchSize][];

            while(true) {
                // perform the run
                ct.ThrowIfCancellationRequested();
                // A result arrives per property index; a batch is sent only once every property
                // has BatchSize values, so each batch holds a full tuple per property.
                run.PerformRun((i, result) => {
                    if(!job.CollectImportanceBounds) {
                        observations[i].Add(result);
                        // In level-up mode, observations go out with the level-up batch instead of
                        // on their own.
                        if(!job.GetLevelUpProbabilities && observations[i].Count == job.BatchSize) {
                            if(observations.All(o => o.Count == job.BatchSize)) { // always send tuples of observations (one value per property)
                                var arr = Array.ConvertAll(observations, obs => obs.ToArray());
                                SendResult(new RunBatchResult(job.Id, arr));
                                foreach(var o in observations)
                                    o.Clear();
                            }
                        }
                    }
                });
                totalRunCount += 1; perBatchCount++;

                BatchResult br = null;
                if(job.GetLevelUpProbabilities) {
                    // always send tuple of level up probabilities (one value per level)
                    levelUpObs[perBatchCount - 1] = ((FixedEffortRun<T>) run).GetLevelUpProbabilities();
                    if(perBatchCount == job.BatchSize) {
                        var arrL = Array.ConvertAll(observations, obs => obs.ToArray());
                        br = new LevelUpProbabilitiesBatchResult(job.Id, arrL, levelUpObs);
                        foreach(var o in observations)
                            o.Clear();
                    }
                }
                // Importance bounds are read cumulatively from the wrapper, so each batch reports
                // the bounds found so far.
                if(job.CollectImportanceBounds && perBatchCount == job.BatchSize) {
                    var ivre = (ImportanceValuesRunEvaluator<T>) runEvaluators[0];
                    br = new ImportanceBoundsBatchResult(job.Id, ivre.InitialStateImportance, ivre.TargetSetImportance);
                }
                if(br != null) {
                    SendResult(br);
                    perBatchCount = 0;
                    if(observations != null)
                        foreach(var o in observations)
                            o.Clear();
                }
            }
        }

        /// <summary>Enables tracing (call before starting the job).</summary>
        /// <param name="traceConfig">Configuration for tracing.</param>
        public void EnableTracing(TraceConfiguration traceConfig) {
            if(traceConfig == null)
                throw new ArgumentNullException("traceConfig");
            if(this.traceConfig != null)
                throw new InvalidOperationException();
            this.traceConfig = traceConfig;
        }

        /// <summary>Sets the configuration for the model to check (call before starting the job).</summary>
        /// <param name="modelConfig">Modified model (in a compatible state).</param>
        /// <returns><c>true</c> iff the operation was successful.</returns>
        public override bool SetModel(CompiledModelConfiguration modelConfig) {
            if(modelConfig == null)
                throw new ArgumentNullException("modelConfig");
            if(this.modelConfig != null)
                throw new InvalidOperationException();
            this.modelConfig = modelConfig;
            return true;
        }

        /// <summary>Starts simulation on all cores.</summary>
        /// <param name="job">Simulation job (<c>null</c> for no simulation).</param>
        /// <param name="threads">Which threads to use (offset by global first index).</param>
        /// <param name="initialAllowance">Maximum number of results to buffer or <c>0</c> for unlimited.</param>
        public override void SetJob(WorkerJob job, int[] threads, int initialAllowance) {
            if(threads == null)
                throw new ArgumentNullException("threads");
            // This worker has exactly one thread, with local index 0.
            if(threads.Length != 1 || threads[0] != 0)
                throw new ArgumentException();
            CancellationTokenSource cs;
            lock(lockObj) {
                currentJob = job;
                cs = cancelCurrentJob;
                // A fresh token source is installed before the old one is cancelled, so the worker
                // wakes and reads the new job with an uncancelled token.
                cancelCurrentJob = new CancellationTokenSource();
                // An allowance of 0 means unlimited, stored as null, so SendResult never blocks.
                allowance = initialAllowance == 0 ? null : new SemaphoreSlim(initialAllowance);
            }
            if(cs != null) {
                cs.Cancel();
            }
        }

        /// <summary>Allows a thread to distribute another computation result.</summary>
        /// <param name="jobId">Id of the job for whose results to increment.</param>
        /// <param name="thread">Local index of thread.</param>
        public override void IncrementAllowance(int jobId, int thread) {
            if(jobId < 0)
                throw new ArgumentOutOfRangeException("jobId");
            if(thread != 0)
                throw new ArgumentException();
            lock(lockObj) {
                // Releases for an outdated job id are dropped so that they cannot raise the new
                // job's allowance.
                if(currentJob != null && currentJob.Id == jobId)
                    // release allowance of one, i.e. distribute one further result
                    allowance?.Release();
                // else ignore as we ignore computations results of unknown jobs
            }
        }

        /// <summary>Stops everything eventually.</summary>
        public override void Stop() {
            CancellationTokenSource cs;
            lock(lockObj) {
                currentJob = null;
                cs = cancelCurrentJob;
                // Clearing the source signals the worker loop to terminate, not just to switch
                // jobs.
                cancelCurrentJob = null;
            }
            if(cs != null)
                cs.Cancel();
        }

        /// <summary>Get the description of a thread used for diagnostics messages.</summary>
        /// <param name="thread">Local index of thread.</param>
        /// <returns>Description of thread.</returns>
        public override string GetThreadDescription(int thread) {
            return "thread 1";
        }

        /// <summary>The number of independent threads this processor has.</summary>
        public override int ThreadCount => 1;

        /// <summary>Generated traces.</summary>
        public IEnumerable<Trace> Traces => traces;


        /// <summary>Creates a random number generator of the given type.</summary>
        private static Random GetRNG(RNGType type, int seed) {
            switch(type) {
                // The false argument creates the MathNet generators without thread safety, which
                // is enough for this single-threaded worker.
                case RNGType.MersenneTwister: return new MathNet.Numerics.Random.MersenneTwister(seed, false);
                case RNGType.XorShift: return new MathNet.Numerics.Random.Xorshift(seed, false);
                case RNGType.MCG31: return new MathNet.Numerics.Random.Mcg31m1(seed, false);
                case RNGType.MCG59: return new MathNet.Numerics.Random.Mcg59(seed, false);
                case RNGType.WH1982: return new MathNet.Numerics.Random.WH1982(seed, false);
                case RNGType.WH2006: return new MathNet.Numerics.Random.WH2006(seed, false);
                case RNGType.MRG32: return new MathNet.Numerics.Random.Mrg32k3a(seed, false);
                case RNGType.Fibonacci: return new MathNet.Numerics.Random.Palf(seed, false);
                // The framework's System.Random serves as the subtractive generator.
                case RNGType.Subtractive: return new Random(seed);
                default: throw new NotImplementedException();
            }
        }

        /// <summary>Creates a run with the currently set discrete event simulator.</summary>
        /// <typeparam name="T">State type.</typeparam>
        /// <param name="network">Underlying network.</param>
        /// <param name="currentJob">Current job.</param>
        /// <param name="runEvaluators">Run evaluators for all properties.</param>
        /// <param name="observer">Observer to monitor runs.</param>
        /// <param name="rng">Random number generator.</param>
        private ISimulationRun CreateRun<T>(Network<T> network, WorkerJob currentJob, PropertyRunEvaluator<T>[] runEvaluators, int[] jumpExpressions, int[] timeConstraints, IObserver observer, Random rng, CancellationToken stopToken)
            where T : struct, IState<T> {
            SimulationRun<T> res;
            // SchedulerId must have a value whenever distributed schedulers are requested.
            DistributedScheduler ds = currentJob.UseDistributedSchedulers ? new DistributedScheduler(currentJob.SchedulerId.Value, modelConfig.ComponentProjections, rng) : null;
            if(modelConfig.ModelType == ModelType.MDP) {
                res = new MDPSimulationRun<T>(network, runEvaluators, jumpExpressions, currentJob.SchedulerId, ds, currentJob.Scheduler, currentJob.Resolver, rng, observer, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            } else if(modelConfig.ModelType == ModelType.MA) {
                res = new MASimulationRun<T>(network, runEvaluators, jumpExpressions, timeConstraints, currentJob.SchedulerId, ds, currentJob.Scheduler, currentJob.Resolver, rng, observer, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            } else if(modelConfig.ModelType == ModelType.SHA) {
                res = new SHASimulationRun<T>(network, runEvaluators, jumpExpressions, timeConstraints, currentJob.SchedulerId, currentJob.Scheduler, currentJob.Resolver, currentJob.STASchedulerClass, rng, observer, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            } else if(modelConfig.ModelType == ModelType.RegionPTA) {
                res = new RegionPTASimulationRun<T>(network, runEvaluators, jumpExpressions, currentJob.SchedulerId, currentJob.Scheduler, currentJob.Resolver, rng, observer, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            } else if(modelConfig.ModelType == ModelType.RepresentativePTA) {
                res = new RepresentativePTASimulationRun<T>(network, runEvaluators, jumpExpressions, timeConstraints, currentJob.SchedulerId, currentJob.Scheduler, currentJob.Resolver, rng, observer, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            } else if(modelConfig.ModelType == ModelType.ZonePTA) {
                res = new ZonePTASimulationRun<T>(network, runEvaluators, jumpExpressions, currentJob.SchedulerId, currentJob.Scheduler, currentJob.Resolver, rng, observer, currentJob.MaxRunLength, currentJob.MaxCycleLength, collectDiagnostics, stopToken);
            } else {
                throw new NotImplementedException();
            }

            // wrap rare event simulation if requested (for evaluating a single property only)
            var importanceFunction = (ImportanceFunction<T>) (currentJob.IncompleteImportanceFunction ?? currentJob.FinalImportanceFunction);
            // Every rare event method except Restart works on the first evaluator only.
            if(importanceFunction == null || currentJob.RareEventSimulationMethod == RareEventSimulationMethod.None)
                return res;
            else if(currentJob.RareEventSimulationMethod == RareEventSimulationMethod.Restart)
                return new RestartRun<T>(res, importanceFunction, runEvaluators, collectDiagnostics);
            else if(currentJob.RareEventSimulationMethod == RareEventSimulationMethod.FixedEffort)
                return new FixedEffortRun<T>(res, importanceFunction, runEvaluators[0], currentJob.RareEventSimulationMethodParameter, false, collectDiagnostics);
            else if(currentJob.RareEventSimulationMethod == RareEventSimulationMethod.WeightedFixedEffort)
                return new FixedEffortRun<T>(res, importanceFunction, runEvaluators[0], currentJob.RareEventSimulationMethodParameter, true, collectDiagnostics);
            else if(currentJob.RareEventSimulationMethod == RareEventSimulationMethod.FixedSuccess)
                return new FixedSuccessRun<T>(res, importanceFunction, runEvaluators[0], currentJob.RareEventSimulationMethodParameter, collectDiagnostics);
            else
                throw new NotImplementedException();
        }

        /// <summary>Entry in the simulation set (state, importance pair).</summary>
        private struct SimEntry<T> : IComparable<SimEntry<T>>
            where T : struct, IState<T> {
            /// <summary>State.</summary>
            public T State;
            /// <summary>
            /// The predicates of the state, carried along so that a run can resume from it.
            /// </summary>
            public StatePredicates Predicates;
            /// <summary>Importance value.</summary>
            public int Importance;
            /// <summary>Initialises an entry.</summary>
            public SimEntry(T state, StatePredicates sp, int importance) {
                State = state;
                Predicates = sp;
                Importance = importance;
            }
            public int CompareTo(SimEntry<T> other) {
                // Entries are ordered by importance alone, which is what Array.Sort in level
                // discovery relies on.
                return Importance.CompareTo(other.Importance);
            }
            public override string ToString() {
                return "(" + Importance.ToString(CultureInfo.InvariantCulture) + ", " + Predicates.ToString() + ", " + State.ToString() + ")";
            }
        }
    }
}
