/*
 * Coordinates simulation across a set of workers, each contributing a number of threads that the
 * master numbers globally in the order the workers were added. Run prepares the importance
 * functions that rare-event properties need, sends the model to every worker, groups properties
 * that can share runs into property jobs, and then drives a single event loop. The job
 * registration and Process* methods only update the job tables or enqueue events. The loop in Run
 * is the one consumer of that queue: it hands idle threads to registered simulation jobs on
 * reallocation events and passes worker results through per-job sequentializers into the property
 * jobs. Once no simulation jobs remain, the loop ends and per-job results, diagnostics and status
 * are merged into one data set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Represents a simulation master controlling a collection of independently running workers that perform simulations
    /// and provide results which the master compiles.
    /// The master usually runs on the client side.
    /// </summary>
    internal sealed class Master : IWorkerHost
    {
        /// <summary>
        /// Initializes a new <see cref="Master"/> instance.
        /// </summary>
        /// <param name="threadAllowance">The number of threads that need to use a simulation job before it is assigned another thread, or 0 to disable the allowance mechanism.</param>
        /// <param name="collectDiagnostics">Whether to collect diagnostics.</param>
        /// <param name="experimentString">A string that, if non-<see cref="string.Empty"/>, identifies the experiment made by the command that results are being collected for.</param>
        /// <param name="extraStatusString">A string to be added to status strings output by the analysis routines.</param>
        /// <exception cref="ArgumentNullException"><paramref name="extraStatusString"/> is <see langword="null"/>.</exception>
        public Master(int threadAllowance, bool collectDiagnostics, string experimentString, string extraStatusString)
        {
            // Only the status suffix is checked here because it is concatenated into every status
            // string; the experiment string may be null, since Run tests it with IsNullOrEmpty
            // before use.
            ArgumentNullException.ThrowIfNull(extraStatusString, nameof(extraStatusString));
            this.threadAllowance = threadAllowance;
            this.collectDiagnostics = collectDiagnostics;
            this.experimentString = experimentString;
            this.extraStatusString = extraStatusString;
        }

        /// <summary>
        /// Adds a worker to the simulation.
        /// </summary>
        /// <param name="worker">The worker.</param>
        /// <exception cref="ArgumentNullException"><paramref name="worker"/> is <see langword="null"/>.</exception>
        /// <exception cref="InvalidOperationException">The simulation is running.</exception>
        public void AddWorker(Worker worker)
        {
            // Workers may only be added between runs, because the event loop reads the worker and
            // thread index tables while it runs.
            if (isRunning)
            {
                throw new InvalidOperationException();
            }
            // The worker's first global thread index is the running total so far. For example, a
            // first worker with 4 threads gets base 0 and global threads 0 to 3, and a second
            // worker with 2 threads gets base 4 and threads 4 and 5. Adding the same worker twice
            // fails in Dictionary.Add.
            workers.Add(worker, nextThreadIndex);
            int workerSeed;
            // Seeds come from one fixed-seed generator, so the seed each worker receives depends
            // only on the order in which workers are added to this master.
            lock (workerSeedRng)
            {
                workerSeed = workerSeedRng.Next();
            }
            // The worker is given this master as its host together with its seed. From then on its
            // results, errors and diagnostics arrive through the Process* methods below.
            worker.SetHost(this, workerSeed);
            // Each worker-local thread is mapped to its global index and starts idle. A null entry
            // in threadJobs means the thread has no simulation job.
            for (int i = nextThreadIndex; i < nextThreadIndex + worker.ThreadCount; i++)
            {
                threads.Add(i, worker);
                threadJobs.Add(i, null);
            }
            // Advancing by the thread count keeps every worker's global thread range contiguous
            // and disjoint from the others.
            nextThreadIndex += worker.ThreadCount;
        }

        /// <summary>
        /// Adds a collection of workers to the simulation.
        /// </summary>
        /// <param name="workers">The workers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="workers"/> is <see langword="null"/>.</exception>
        /// <exception cref="InvalidOperationException">The simulation is running.</exception>
        public void AddWorkers(Worker[] workers)
        {
            // Each worker is also checked again inside AddWorker; this early check only avoids
            // starting the loop while a run is active.
            if (isRunning)
            {
                throw new InvalidOperationException();
            }
            foreach (Worker worker in workers)
            {
                AddWorker(worker);
            }
        }

        /// <summary>
        /// Commands the simulation master to compute results for a given configuration of the model and properties.
        /// Returns the results in an <see cref="AnalysisDataSet"/> list.
        /// </summary>
        /// <typeparam name="T">The type of states being simulated.</typeparam>
        /// <param name="modelConfig">A configuration for the model.</param>
        /// <param name="propertyConfigs">Configurations for the properties.</param>
        /// <param name="timeout">The simulation timeout in seconds, or 0 for no timeout.</param>
        /// <param name="modelLocation">A source code location to associate with the model, or <see langword="null"/> if not available.</param>
        /// <param name="operationState">A <see cref="OperationState"/> instance for reporting progress on the simulation routine, or <see langword="null"/> if progress does not matter.</param>
        /// <param name="ceh">Delegate for handling evaluation errors.</param>
        /// <returns>The results.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="modelConfig"/>, <paramref name="propertyConfigs"/>, <paramref name="operationState"/>, or <paramref name="ceh"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException">There are no property configurations to analyse.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="timeout"/> is negative.</exception>
        /// <exception cref="InvalidOperationException">The simulation is running.</exception>
        public AnalysisDataSet Run<T>(CompiledModelConfiguration modelConfig, CompiledPropertyConfiguration[] propertyConfigs, int timeout, ILocation modelLocation, OperationState operationState, ComponentErrorHandler ceh)
            where T : struct, IState<T>
        {
            ArgumentNullException.ThrowIfNull(modelConfig, nameof(modelConfig));
            ArgumentNullException.ThrowIfNull(propertyConfigs, nameof(propertyConfigs));
            if (propertyConfigs.Length == 0) { throw new ArgumentException(default, nameof(propertyConfigs)); }
            ArgumentOutOfRangeException.ThrowIfNegative(timeout, nameof(timeout));
            ArgumentNullException.ThrowIfNull(operationState, nameof(operationState));
            ArgumentNullException.ThrowIfNull(ceh, nameof(ceh));
            // Rare-event properties split into two kinds. Those with an importance expression
            // index get an ad hoc function built from that expression. Those with index -1 need an
            // automatic compositional function, which requires exploring each component's state
            // space first.
            int adhocImportanceFunctionCount = propertyConfigs.Count(cpc => cpc.RareEventSimulationMethod != RareEventSimulationMethod.None && cpc.ImportanceExpressionIndex != -1);
            int automaticCompositionalImportanceFunctionCount = propertyConfigs.Count(cpc => cpc.RareEventSimulationMethod != RareEventSimulationMethod.None && cpc.ImportanceExpressionIndex == -1);
            // Compositional preparation is costly, so it gets a large weight only when it will
            // actually run. Otherwise it is a token share next to the 98 given to simulation.
            float modelPreparationProportion = automaticCompositionalImportanceFunctionCount == 0 ? 0.01f : 1f;
            // These four sub-states are, in order: importance function preparation, sending the
            // model to the workers, simulating, and stopping and processing results.
            OperationState[] mainOperationState = operationState.Bind(modelPreparationProportion, 0.5f, 98f, 0.5f);
            LocationErrorHandler leh = ceh.GetLocationErrorHandler(modelLocation);
            // The flag is set before the try block so that the finally block clears it on every
            // exit path, including early null returns and exceptions. While it is set, AddWorker
            // and AddWorkers refuse new workers.
            isRunning = true;
            try
            {
                CompiledModelConfiguration<T> modelConfigT = new(modelConfig);
                if (adhocImportanceFunctionCount != 0)
                {
                    // The status is pluralised by count. With two ad hoc properties it reads
                    // "Preparing ad hoc importance functions" followed by the status suffix and an
                    // ellipsis.
                    mainOperationState[0].Status = "Preparing ad hoc importance function" + (adhocImportanceFunctionCount == 1 ? string.Empty : "s") + extraStatusString + "...";
                    if (!PrepareAdHocImportanceFunctions<T>(propertyConfigs))
                    {
                        // Returning null still passes through the finally block, which marks the
                        // operation completed and clears the running flag.
                        return null;
                    }
                }
                if (automaticCompositionalImportanceFunctionCount != 0)
                {
                    // The format keeps a {0} placeholder that
                    // PrepareCompositionalImportanceFunctions fills with the current step, such as
                    // "calculating values" or "discretising" for a named property.
                    if (!PrepareCompositionalImportanceFunctions(modelConfigT, propertyConfigs, "Preparing compositional importance function" + (automaticCompositionalImportanceFunctionCount == 1 ? string.Empty : "s") + " ({0})" + extraStatusString + "...", mainOperationState[0], leh))
                    {
                        return null;
                    }
                }
                else
                {
                    // With no compositional functions to build, the preparation stage is closed at
                    // once so that overall progress can move on to the sending stage.
                    mainOperationState[0].Progress = 1f;
                    mainOperationState[0].MarkCompleted();
                }
                mainOperationState[1].Status = "Sending model to workers" + extraStatusString + "...";
                int workersSent = 0;
                // Every worker is tried even after a failure. Progress counts only successful
                // sends, and any shortfall aborts the run below.
                foreach (Worker worker in workers.Keys)
                {
                    if (worker.SetModel(modelConfigT))
                    {
                        workersSent++;
                        mainOperationState[1].Progress = (float)workersSent / workers.Count;
                    }
                }
                if (workersSent != workers.Count)
                {
                    // The model location is used because a send failure cannot be attributed to
                    // any narrower source location.
                    ceh(string.Empty, "Error sending model to workers.", Severity.Error, modelLocation);
                    return null;
                }
                mainOperationState[1].Progress = 1f;
                mainOperationState[1].MarkCompleted();
                CancellationToken ct = operationState.CancellationToken;
                CancellationToken? timeoutCt = null;
                // A timeout of 0 leaves only the caller's token in effect. Otherwise the seconds
                // are converted to milliseconds under checked arithmetic, so values above about
                // 2,147,483 seconds throw OverflowException. The catch block then stops the
                // workers.
                if (timeout != 0)
                {
                    // The timer starts at construction, so the timeout counts from after the model
                    // has been sent rather than from the start of Run.
                    CancellationTokenSource cts = new(checked(timeout * 1000));
                    // The timeout token is kept on its own so that the final status can tell a
                    // timeout apart from a user cancellation; the linked token fires on either.
                    timeoutCt = cts.Token;
                    ct = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token).Token;
                }
                mainOperationState[2].Status = "Simulating" + extraStatusString + "...";
                // Properties are grouped first-fit: each property joins the first group whose
                // first member can share runs with it, or else starts a new group. For example,
                // with P1, P2 sharing with P1, and P3 sharing with neither, the groups are [P1,
                // P2] and [P3]. Each group becomes one property job.
                List<List<CompiledPropertyConfiguration>> propertyJobProperties = [];
                foreach (CompiledPropertyConfiguration cpc in propertyConfigs)
                {
                    bool done = false;
                    foreach (List<CompiledPropertyConfiguration> lcpc in propertyJobProperties)
                    {
                        if (lcpc[0].CanShareRunsWith(cpc))
                        {
                            lcpc.Add(cpc);
                            done = true;
                            break;
                        }
                    }
                    if (!done)
                    {
                        propertyJobProperties.Add(new List<CompiledPropertyConfiguration>(1) { cpc });
                    }
                }
                // This total equals the number of entries in the global thread table. It is given
                // to every property job.
                int totalThreadCount = workers.Sum(kvp => kvp.Key.ThreadCount);
                PropertyJob<T>[] propertyJobs = new PropertyJob<T>[propertyJobProperties.Count];
                // These counters hold how many threads are currently assigned to each property
                // job's simulation jobs. The reallocation step updates them, and the status
                // callback reads them.
                int[] propertyJobActiveSimulationThreads = new int[propertyJobs.Length];
                Dictionary<int, ThreadJobDiagnostics>[] propertyJobThreadDiagnostics = new Dictionary<int, ThreadJobDiagnostics>[propertyJobs.Length];
                for (int i = 0; i < propertyJobProperties.Count; i++)
                {
                    // The property job's index is the same as its position in propertyJobs, which
                    // is how the loop later finds it from a simulation job's ParentJob.
                    propertyJobs[i] = new PropertyJob<T>(this, i, modelConfigT.CompiledNetwork, propertyJobProperties[i].ToArray(), totalThreadCount, collectDiagnostics, experimentString);
                    propertyJobs[i].Start();
                    propertyJobThreadDiagnostics[i] = [];
                }
                // This is the idle wait per poll, longer when any remote worker is present. The
                // loop only exits after one such wait times out, which is why this amount is
                // subtracted from the reported simulation time.
                int sleepTime = workers.Keys.Any(w => w is RemoteWorker) ? 2000 : 500;
                bool hasError = false;
                HashSet<string> errorIdentifiers = [];
                Stopwatch sw = Stopwatch.StartNew();
                string extraStatus = string.Empty;
                string previousStatus = "Simulating" + extraStatusString + "...";
                // Overall simulation progress is the plain mean of the property jobs' progress
                // values, so each job counts equally regardless of its size.
                using (mainOperationState[2].SetProgressCallback(() => propertyJobs.Average(pj => pj.Progress)))
                using (mainOperationState[2].SetStatusCallback(() =>
                {
                    // After an error the status is frozen at its last value instead of showing
                    // jobs that are being stopped.
                    if (hasError)
                    {
                        return previousStatus;
                    }
                    // Only property jobs that currently hold threads are listed. For example, it
                    // might read "A on 3 threads / B on 1 thread" with thin spaces around the
                    // slash. When none hold threads, the suffix set during reallocation, such as "
                    // (finishing)", is shown instead.
                    string activePropertyJobStatus = propertyJobs.Where(pj => propertyJobActiveSimulationThreads[pj.Index] != 0).Select(pj => pj.Status + " on " + propertyJobActiveSimulationThreads[pj.Index].ToString(CultureInfo.InvariantCulture) + " thread" + (propertyJobActiveSimulationThreads[pj.Index] == 1 ? string.Empty : "s")).Implode("\u2009/\u2009");
                    return previousStatus = "Simulating"
                        + (activePropertyJobStatus.Length == 0 ? extraStatus : " (" + activePropertyJobStatus + ")")
                        + extraStatusString + "...";
                }))
                {
                    while (true)
                    {
                        // This is the only place the loop can exit: a wait of sleepTime elapses
                        // with no event and no simulation jobs are registered. While jobs remain
                        // and nothing has gone wrong, the loop then blocks until an event or
                        // cancellation arrives.
                        if (!eventQueue.TryTake(out Event e, sleepTime))
                        {
                            if (simulationJobs.Count == 0)
                            {
                                break;
                            }
                            if (!hasError && !ct.IsCancellationRequested)
                            {
                                try
                                {
                                    e = eventQueue.Take(ct);
                                }
                                catch (OperationCanceledException)
                                {
                                    // Cancellation during the blocking wait goes back to the top,
                                    // where the timed wait is used again, so the loop can drain
                                    // remaining events and detect that the job table has emptied.
                                    continue;
                                }
                            }
                        }
                        // Once an error or cancellation occurs, every still-active property job is
                        // stopped on each pass. Events keep being processed so that terminations
                        // and late results can drain the job table. A null event means the timed
                        // wait expired with nothing to process.
                        if (hasError || ct.IsCancellationRequested)
                        {
                            foreach (PropertyJob<T> pj in propertyJobs)
                            {
                                if (pj.IsActive)
                                {
                                    pj.Stop();
                                }
                            }
                            if (e == null)
                            {
                                continue;
                            }
                        }
                        if (e is ResultEvent re)
                        {
                            BatchResult result = re.Result;
                            // A worker reports its local thread index, so the worker's base index
                            // is added to get the global index used by the sequentializers and the
                            // allocation tables.
                            int resultThreadIndex = workers[re.Worker] + re.Thread;
                            if (!simulationJobs.TryGetValue(result.Job, out SimulationJob? job))
                            {
                                // Results for a job that has already been terminated are dropped.
                                continue;
                            }
                            PropertyJob<T> propertyJob = propertyJobs[job.ParentJob];
                            // The sequentializer returns the results it releases, each paired with
                            // its global thread index, and they are passed on in that order. When
                            // the property job refuses a result, the rest of this batch is not
                            // processed.
                            foreach (Pair<int, BatchResult> p in sequentializers[job].AddResult(resultThreadIndex, result))
                            {
                                if (!propertyJob.ProcessRunResult(p.Item2))
                                {
                                    break;
                                }
                                if (threadAllowance != 0)
                                {
                                    // With allowances enabled, each accepted result raises the
                                    // allowance of the thread that produced it. The call goes to
                                    // that thread's worker with the worker-local index, obtained
                                    // by subtracting the worker's base index.
                                    threads[p.Item1].IncrementAllowance(result.Job, p.Item1 - workers[threads[p.Item1]]);
                                }
                            }
                        }
                        else if (e is ReallocationEvent rae)
                        {
                            // Each reallocation event carries the phase that was current when it
                            // was queued, and handling one advances the phase. Several requests
                            // queued before one reallocation therefore collapse into that single
                            // reallocation. For example, two jobs registered at phase 3 queue two
                            // events; the first sets the phase to 4, and the second, which still
                            // carries 3, is ignored.
                            if (rae.CurrentPhase >= currentAllocationPhase)
                            {
                                currentAllocationPhase = checked(currentAllocationPhase + 1);
                                HashSet<int> workerThreads = [];
                                List<int> idleThreads = [];
                                // Threads are scanned from the highest index down, so idleThreads
                                // ends up in descending order and taking from its end hands out
                                // the lowest free index first. A thread whose job is no longer in
                                // jobThreads, because it was terminated, is freed and recorded as
                                // changed so that its worker is told.
                                foreach (int thread in threads.Keys.OrderByDescending(t => t))
                                {
                                    SimulationJob? threadJob = threadJobs[thread];
                                    if (threadJob != null && !jobThreads.ContainsKey(threadJob))
                                    {
                                        propertyJobActiveSimulationThreads[threadJob.ParentJob]--;
                                        threadJobs[thread] = null;
                                        threadJob = null;
                                        workerThreads.Add(thread);
                                    }
                                    if (threadJob == null)
                                    {
                                        idleThreads.Add(thread);
                                    }    
                                }
                                if (idleThreads.Count != 0 && simulationJobs.Count != 0)
                                {
                                    // Heavier jobs come first, both in the round-robin quota pass
                                    // and when idle threads are handed out.
                                    IOrderedEnumerable<SimulationJob> orderedSimulationJobs = simulationJobs.Values.OrderByDescending(sj => sj.Weight);
                                    Dictionary<SimulationJob, int> maxParallelThreadAllocations = simulationJobs.Values.ToDictionary(sj => sj, sj => 0);
                                    int availableAllocations = 0;
                                    // This computes how many thread slots to share out. Any job
                                    // with MaxParallelism 0 is unbounded and makes it every
                                    // thread; otherwise it is the sum of the caps limited to the
                                    // thread count. For example, with 8 threads and caps 2 and 3
                                    // it is 5.
                                    foreach (SimulationJob sj in simulationJobs.Values)
                                    {
                                        if (sj.MaxParallelism == 0)
                                        {
                                            availableAllocations = threads.Count;
                                        }
                                        else
                                        {
                                            availableAllocations = Math.Min(availableAllocations + sj.MaxParallelism, threads.Count);
                                        }
                                        if (availableAllocations == threads.Count)
                                        {
                                            break;
                                        }
                                    }
                                    // Quotas are dealt one slot at a time over the jobs in weight
                                    // order, skipping any job that has reached its cap, until the
                                    // slots run out. For example, with 8 threads, unbounded job A
                                    // weighted above job B capped at 2, A receives 6 and B
                                    // receives 2.
                                    foreach (SimulationJob sj in orderedSimulationJobs.Cycle())
                                    {
                                        if (sj.MaxParallelism == 0 || maxParallelThreadAllocations[sj] < sj.MaxParallelism)
                                        {
                                            maxParallelThreadAllocations[sj]++;
                                            if (--availableAllocations == 0)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    // Quotas include threads a job already holds, so only the
                                    // shortfall is filled from idle threads. Threads that are
                                    // still busy with live jobs are never moved here.
                                    foreach (SimulationJob sj in orderedSimulationJobs)
                                    {
                                        while (idleThreads.Count != 0 && jobThreads[sj].Count < maxParallelThreadAllocations[sj])
                                        {
                                            int thread = idleThreads[^1];
                                            idleThreads.RemoveAt(idleThreads.Count - 1);
                                            jobThreads[sj].Add(thread);
                                            threadJobs[thread] = sj;
                                            // Each newly assigned thread is registered with the
                                            // job's sequentializer before the worker starts on the
                                            // job, so its results can be placed in order.
                                            sequentializers[sj].AddThread(thread);
                                            propertyJobActiveSimulationThreads[sj.ParentJob]++;
                                            workerThreads.Add(thread);
                                        }
                                        if (idleThreads.Count == 0)
                                        {
                                            break;
                                        }
                                    }
                                }
                                // Changed threads are grouped by worker and then by job, using
                                // worker-local indices, so each worker gets one SetJob call per
                                // job. Freed threads that received no new job are grouped under
                                // SimulationJob.NullJob, because a dictionary key cannot be null,
                                // and are sent a null job.
                                Dictionary<Worker, Dictionary<SimulationJob, List<int>>> workerThreadAllocations = [];
                                foreach (int thread in workerThreads)
                                {
                                    Worker worker = threads[thread];
                                    if (!workerThreadAllocations.ContainsKey(worker))
                                    {
                                        workerThreadAllocations.Add(worker, []);
                                    }
                                    Dictionary<SimulationJob, List<int>> simulationJobThreadSubAllocation = workerThreadAllocations[worker];
                                    SimulationJob job = threadJobs[thread] ?? SimulationJob.NullJob;
                                    if (!simulationJobThreadSubAllocation.ContainsKey(job))
                                    {
                                        simulationJobThreadSubAllocation.Add(job, []);
                                    }
                                    simulationJobThreadSubAllocation[job].Add(thread - workers[worker]);
                                }
                                foreach (KeyValuePair<Worker, Dictionary<SimulationJob, List<int>>> kvp in workerThreadAllocations)
                                {
                                    foreach (KeyValuePair<SimulationJob, List<int>> kvp2 in kvp.Value)
                                    {
                                        kvp.Key.SetJob(kvp2.Key == SimulationJob.NullJob ? null : kvp2.Key, kvp2.Value.ToArray(), threadAllowance);
                                    }
                                }
                                // From the first reallocation onward, the status shows "
                                // (finishing)" whenever no property job holds a thread.
                                extraStatus = " (finishing)";
                            }
                        }
                        else if (e is DiagnosticsEvent de)
                        {
                            ThreadJobDiagnostics d = de.Diagnostics;
                            int resultThreadIndex = workers[de.Worker] + de.Thread;
                            // The job-to-property-job table keeps its entries after a job is
                            // terminated, so diagnostics that arrive late can still be attributed.
                            int propertyJobIndex = simulationJobPropertyJobs[d.Job];
                            Dictionary<int, ThreadJobDiagnostics> pjd = propertyJobThreadDiagnostics[propertyJobIndex];
                            if (!pjd.ContainsKey(resultThreadIndex))
                            {
                                pjd.Add(resultThreadIndex, new ThreadJobDiagnostics());
                            }
                            // Diagnostics are merged per property job and per global thread,
                            // starting from an empty record the first time a thread reports.
                            pjd[resultThreadIndex] = pjd[resultThreadIndex].Merge(d);
                        }
                        else if (e is ErrorEvent ee)
                        {
                            // Errors are reported once per identifier, or once per message when
                            // the identifier is empty. Repeats are not reported again, but any
                            // repeat of Error severity still sets hasError.
                            string identifier = string.IsNullOrEmpty(ee.Identifier) ? ee.Message : ee.Identifier;
                            if (errorIdentifiers.Add(identifier))
                            {
                                // Worker errors carry no location, so the model location is used
                                // for them.
                                ceh(ee.Identifier, ee.Message, ee.Severity, ee.Location ?? modelLocation);
                            }
                            // Only Error severity stops the simulation; lower severities are
                            // reported and the run continues.
                            hasError |= ee.Severity == Severity.Error;
                        }
                    }
                }
                sw.Stop();
                mainOperationState[2].MarkCompleted();
                // The finishing status is only set on a clean end, so the last status of an error
                // or cancellation stays visible.
                if (!hasError && !ct.IsCancellationRequested)
                {
                    mainOperationState[3].Status = "Simulating (stopping workers)...";
                }
                // Property jobs that are still active are stopped before each worker is stopped.
                // On a normal finish there may be none left active.
                foreach (PropertyJob<T> pj in propertyJobs)
                {
                    if (pj.IsActive)
                    {
                        pj.Stop();
                    }
                }
                foreach (Worker worker in workers.Keys)
                {
                    worker.Stop();
                }
                // A property job's data set is kept only if it has at least one result or subset;
                // the other entries become null and are filtered out below.
                AnalysisDataSet?[] propertyJobResults = Array.ConvertAll(propertyJobs, pj =>
                {
                    AnalysisDataSet? r = pj.GetResults();
                    if (r != null && (r.Results.Any() || r.DataSets.Any()))
                    {
                        Dictionary<int, ThreadJobDiagnostics> pjd = propertyJobThreadDiagnostics[pj.Index];
                        if (collectDiagnostics)
                        {
                            double totalAverageRunLength = 0d;
                            long totalRunsGenerated = 0L;
                            // Per-thread diagnostics are added in global thread order. Threads
                            // with no runs are skipped, which also keeps the divisions below away
                            // from zero.
                            foreach (KeyValuePair<int, ThreadJobDiagnostics> d in pjd.OrderBy(kvp2 => kvp2.Key))
                            {
                                if (d.Value.RunsGenerated != 0)
                                {
                                    AnalysisDataSet threadDiagnostics = new("Diagnostics for " + threads[d.Key].GetThreadDescription(d.Key - workers[threads[d.Key]]));
                                    if (pj.DidLevelCalculation)
                                    {
                                        threadDiagnostics.AddResult(new AnalysisResult("Note", "Level calculation not included"));
                                    }
                                    // Run and wait times are divided by 1000 to show seconds, so
                                    // they are held in milliseconds.
                                    threadDiagnostics.AddResult(new AnalysisResult("Time active", d.Value.RunTime / 1000.0, "s"));
                                    threadDiagnostics.AddResult(new AnalysisResult("Time blocked", d.Value.WaitTime / 1000.0, "s"));
                                    threadDiagnostics.AddResult(new AnalysisResult("Runs generated", d.Value.RunsGenerated));
                                    // This is the integer mean rounded to the nearest whole value.
                                    // Small means fall back to the exact quotient. For example, 25
                                    // ms over 10 runs gives (25 + 5) / 10 = 3, which is below 10,
                                    // so 2.5 ms is shown. 1234 ms over 100 runs gives 12 ms.
                                    long averageRunTime = (d.Value.RunTime + d.Value.RunsGenerated / 2) / d.Value.RunsGenerated;
                                    if (averageRunTime < 10L)
                                    {
                                        threadDiagnostics.AddResult(new AnalysisResult("Time per run", (double)d.Value.RunTime / d.Value.RunsGenerated, "ms"));
                                    }
                                    else
                                    {
                                        threadDiagnostics.AddResult(new AnalysisResult("Time per run", averageRunTime, "ms"));
                                    }
                                    r.AddDataSet(threadDiagnostics);
                                    long newTotalRunsGenerated = totalRunsGenerated + d.Value.RunsGenerated;
                                    if (!double.IsNaN(d.Value.AverageRunLength))
                                    {
                                        // This updates a running run-weighted mean. For example,
                                        // 100 runs averaging 10, then 300 runs averaging 20, give
                                        // 10 × 100/400 + 20 × 300/400 = 17.5. A NaN average leaves
                                        // the mean unchanged, although its runs still count toward
                                        // the total.
                                        totalAverageRunLength = totalAverageRunLength * totalRunsGenerated / newTotalRunsGenerated + d.Value.AverageRunLength * d.Value.RunsGenerated / newTotalRunsGenerated;
                                    }
                                    totalRunsGenerated = newTotalRunsGenerated;
                                }
                            }
                            if (totalRunsGenerated != 0L)
                            {
                                r.AddResult(new AnalysisResult("Runs generated", totalRunsGenerated));
                            }
                            if (totalAverageRunLength != 0d)
                            {
                                // The average run length is shown with one decimal, and the raw
                                // value is kept alongside it. A mean of exactly zero is left out.
                                r.AddResult(new AnalysisResult("Avg. run length", totalAverageRunLength, null, totalAverageRunLength.ToString("F1", CultureInfo.InvariantCulture)));
                            }
                        }
                        if (pjd.Count != 0)
                        {
                            // The run type is taken from the first thread diagnostics record in
                            // the dictionary's enumeration.
                            r.AddResult(new AnalysisResult("Run type", pjd.Values.First().RunType));
                        }
                        // Status precedence is finished, error, user cancellation, then timeout.
                        // User cancellation is read from the caller's token rather than the linked
                        // one, so a timeout is not reported as a cancellation. A percentage
                        // appears from 0.5% upward; for example, progress 0.437 gives "Cancelled
                        // (44% done)".
                        if (pj.IsFinished)
                        {
                            r.AddResult(new AnalysisResult("Status", "Finished"));
                        }
                        else if (hasError)
                        {
                            r.AddResult(new AnalysisResult("Status", "Error"));
                        }
                        else if (operationState.CancellationToken.IsCancellationRequested)
                        {
                            r.AddResult(new AnalysisResult("Status", "Cancelled" + (pj.Progress < 0.005f ? string.Empty : " (" + (pj.Progress * 100f).ToString("F0", CultureInfo.InvariantCulture) + "% done)")));
                        }
                        else if (timeoutCt != null)
                        {
                            if (timeoutCt.Value.IsCancellationRequested)
                            {
                                r.AddResult(new AnalysisResult("Status", "Timeout" + (pj.Progress < 0.005f ? string.Empty : " (" + (pj.Progress * 100f).ToString("F0", CultureInfo.InvariantCulture) + "% done)")));
                            }
                        }
                        return r;
                    }
                    return null;
                });
                if (!hasError && !ct.IsCancellationRequested)
                {
                    mainOperationState[3].Status = "Simulating (processing results)...";
                }
                // The compositional state space data set comes first. It is null when no
                // compositional preparation ran, and WhereNotNull then drops it along with any
                // empty property job results.
                IEnumerable<AnalysisDataSet> dataSets = new AnalysisDataSet[] { modelConfigT.CompositionalStateSpaceData! }.Concat(propertyJobResults).WhereNotNull();
                AnalysisDataSet results = new(string.IsNullOrEmpty(experimentString) ? string.Empty : "Experiment " + experimentString, null, dataSets);
                // The overall status follows the same precedence as each job's, but uses the mean
                // simulation progress. For example, a 60-second timeout at 25% reads "Timeout (60
                // s, 25% done)" with a thin space before the s.
                if (propertyJobs.All(pj => pj.IsFinished))
                {
                    results.AddResult(new AnalysisResult("Status", "Finished"));
                }
                else if (hasError)
                {
                    results.AddResult(new AnalysisResult("Status", "Error"));
                }
                else if (operationState.CancellationToken.IsCancellationRequested)
                {
                    results.AddResult(new AnalysisResult("Status", "Cancelled" + (mainOperationState[2].Progress < 0.005f ? string.Empty : " (" + (mainOperationState[2].Progress * 100f).ToString("F0", CultureInfo.InvariantCulture) + "% done)")));
                }
                else if (timeoutCt != null)
                {
                    if (timeoutCt.Value.IsCancellationRequested)
                    {
                        results.AddResult(new AnalysisResult("Status", "Timeout (" + timeout.ToString(CultureInfo.InvariantCulture) + "\u2009s" + (mainOperationState[2].Progress < 0.005f ? string.Empty : ", " + (mainOperationState[2].Progress * 100f).ToString("F0", CultureInfo.InvariantCulture) + "% done") + ")"));
                    }
                }
                // One poll interval is subtracted because the loop only exits after a full wait
                // with no events. The result is clamped at zero.
                results.AddResult(new AnalysisResult("Simulation time", Math.Max(0d, sw.Elapsed.TotalSeconds - sleepTime / 1000.0), "s"));
                // The final stage is only closed here on a clean end. The finally block still
                // marks the whole operation completed in every case.
                if (!hasError)
                {
                    if (!operationState.CancellationToken.IsCancellationRequested)
                    {
                        mainOperationState[3].Progress = 1f;
                        mainOperationState[3].Status = string.Format("Simulating (done).");
                        mainOperationState[3].MarkCompleted();
                    }
                }
                return results;
            }
            catch
            {
                // An error that ends the simulation stops the workers too, as the end of a run does.
                foreach (Worker worker in workers.Keys)
                {
                    worker.Stop();
                }
                throw;
            }
            finally
            {
                // This runs on every exit path, so a failed or aborted run can never leave the
                // master refusing new workers.
                operationState.MarkCompleted();
                isRunning = false;
            }
        }

        /// <summary>
        /// Registers a new simulation job and requests a reallocation of threads.
        /// </summary>
        /// <param name="simJob">The simulation job.</param>
        public void ProcessSimulationJob(SimulationJob simJob)
        {
            // Each new simulation job gets an empty thread list and its own sequentializer. No
            // threads are assigned here; the queued reallocation event, tagged with the current
            // phase, makes the event loop hand out idle threads. A duplicate job id fails in
            // Dictionary.Add.
            simulationJobs.Add(simJob.Id, simJob);
            simulationJobPropertyJobs.Add(simJob.Id, simJob.ParentJob);
            jobThreads.Add(simJob, []);
            sequentializers.Add(simJob, new Sequentializer(this));
            eventQueue.Add(new ReallocationEvent(currentAllocationPhase));
        }

        /// <summary>
        /// Removes a simulation job and requests a reallocation of threads.
        /// </summary>
        /// <param name="simJob">The simulation job.</param>
        public void TerminateSimulationJob(SimulationJob simJob)
        {
            // Removing the job from jobThreads is what lets the next reallocation find its threads
            // and free them. Later results for the job are dropped by the event loop. Its entry in
            // simulationJobPropertyJobs is kept for late diagnostics.
            simulationJobs.Remove(simJob.Id);
            jobThreads.Remove(simJob);
            sequentializers.Remove(simJob);
            eventQueue.Add(new ReallocationEvent(currentAllocationPhase));
        }

        /// <summary>
        /// Queues a batch result reported by a worker thread.
        /// </summary>
        /// <param name="worker">The worker.</param>
        /// <param name="thread">The worker-local thread index.</param>
        /// <param name="result">The batch result.</param>
        public void ProcessResult(Worker worker, int thread, BatchResult result)
        {
            // Only the event is queued here. Translating the thread index and routing the result
            // happen in Run's loop.
            eventQueue.Add(new ResultEvent(worker, thread, result));
        }

        /// <summary>
        /// Queues an error reported by a property job.
        /// </summary>
        /// <param name="propertyJob">The index of the property job.</param>
        /// <param name="identifier">The error identifier.</param>
        /// <param name="message">The error message.</param>
        /// <param name="severity">The severity of the error.</param>
        /// <param name="location">The location associated with the error, or <see langword="null"/> if not available.</param>
        public void ProcessError(int propertyJob, string identifier, string message, Severity severity, ILocation? location = null)
        {
            // The property job index is not stored; the error is routed and reported the same way
            // as worker errors, but keeps its own location.
            eventQueue.Add(new ErrorEvent(identifier, message, severity, location));
        }

        /// <summary>
        /// Queues an error reported by a worker thread.
        /// </summary>
        /// <param name="worker">The worker.</param>
        /// <param name="thread">The worker-local thread index.</param>
        /// <param name="identifier">The error identifier.</param>
        /// <param name="message">The error message.</param>
        /// <param name="severity">The severity of the error.</param>
        public void ProcessError(Worker worker, int thread, string identifier, string message, Severity severity)
        {
            // The worker and thread are not kept. The null location makes Run report the error at
            // the model location.
            eventQueue.Add(new ErrorEvent(identifier, message, severity, null));
        }

        /// <summary>
        /// Queues diagnostics reported by a worker thread.
        /// </summary>
        /// <param name="worker">The worker.</param>
        /// <param name="thread">The worker-local thread index.</param>
        /// <param name="diagnostics">The diagnostics.</param>
        public void ProcessDiagnostics(Worker worker, int thread, ThreadJobDiagnostics diagnostics)
        {
            // The worker-local thread index is turned into a global index when Run handles this
            // event.
            eventQueue.Add(new DiagnosticsEvent(worker, thread, diagnostics));
        }

        /// <summary>
        /// Called when a worker has stopped.
        /// </summary>
        /// <param name="worker">The worker.</param>
        public void OnWorkerStopped(Worker worker)
        {
        }

        /// <summary>
        /// Builds automatic compositional importance functions. Each component's state space is
        /// explored once; then, for each target literal owned by a component, a value is computed
        /// per component state by iteration, made relative to component state 0, and turned into
        /// compact integer levels. The target formula combines the per-literal maxima into the
        /// function's maximum value. Returns false if exploration fails, and Run then returns null.
        /// </summary>
        private bool PrepareCompositionalImportanceFunctions<T>(CompiledModelConfiguration<T> modelConfig, CompiledPropertyConfiguration[] propertyConfigs, string statusFormat, OperationState operationState, LocationErrorHandler leh)
            where T : struct, IState<T>
        {
            // First we create an instance of the model, i.e., a network, so that we can evaluate expressions on the state space.
            Network<T> nw = (Network<T>)modelConfig.CompiledNetwork.Instantiate(true);
            // The two sub-states split the work between component exploration, weighted 8, and
            // per-property function calculation, weighted 2.
            OperationState[] mainOperationSubstates = operationState.Bind(8f, 2f);
            try
            {
                // The data set is created before exploration so that exploration can add its
                // results to it; Run later places it first among the run's data sets.
                modelConfig.CompositionalStateSpaceData = new("Compositional state space");

                // Component-wise exploration.
                Tuple<SmallStateSet<T>[], SmallStateSpace[]>? statesAndStateSpaces = ComponentExploration.ExploreComponents(nw, modelConfig.GlobalProjection!, modelConfig.ComponentProjections!, modelConfig.CompositionalStateSpaceData, collectDiagnostics, statusFormat, mainOperationSubstates[0], leh);
                if (statesAndStateSpaces == null) { return false; }
                modelConfig.ComponentStates = statesAndStateSpaces.Item1;
                SmallStateSpace[] componentStateSpaces = statesAndStateSpaces.Item2;

                Stopwatch swCis = Stopwatch.StartNew();

                // There is one sub-state per automatic compositional property. ifIndex advances
                // for every such property, whether its function is shared or computed, so the
                // sub-states stay aligned with the properties.
                OperationState[] mainOperationSubstates2 = mainOperationSubstates[1].Bind(propertyConfigs.Count(cpc => cpc.RareEventSimulationMethod != RareEventSimulationMethod.None && cpc.ImportanceExpressionIndex == -1));
                int ifIndex = 0;
                for (int i = 0; i < propertyConfigs.Length; i++)
                {
                    CompiledPropertyConfiguration cpc = propertyConfigs[i];

                    if (cpc.RareEventSimulationMethod != RareEventSimulationMethod.None && cpc.ImportanceExpressionIndex == -1)
                    {
                        // Possibly copy previously calculated importance function values.
                        bool shared = false;
                        // Only earlier properties are checked, and they have already been filled
                        // in this loop. A property that can share takes that property's maximum
                        // value and function instead of computing its own.
                        for (int j = 0; j < i; j++)
                        {
                            CompiledPropertyConfiguration p = propertyConfigs[j];
                            if (cpc.CanShareImportanceFunctionWith(p))
                            {
                                cpc.ImportanceFunctionMaxValue = p.ImportanceFunctionMaxValue;
                                cpc.ImportanceFunctionData = new("Importance function");
                                cpc.ImportanceFunctionData.AddResult(new("Type", "Automatic compositional"));
                                cpc.ImportanceFunctionData.AddResult(new("Note", "Shared with property \"" + p.Name + "\""));
                                cpc.IncompleteImportanceFunction = p.IncompleteImportanceFunction;
                                mainOperationSubstates2[ifIndex].Progress = 1f;
                                mainOperationSubstates2[ifIndex].MarkCompleted();
                                shared = true;
                                break;
                            }
                        }
                        if (shared)
                        {
                            ifIndex++;
                            continue;
                        }
                        string targetSetString = " for property \"" + cpc.Name + "\"";

                        // Within each property, value iteration is weighted 7 and discretisation
                        // 3.
                        OperationState[] mainOperationSubstates3 = mainOperationSubstates2[ifIndex].Bind(7f, 3f);
                        OperationState valueIterationOperationState = mainOperationSubstates3[0];
                        OperationState discretisationOperationState = mainOperationSubstates3[1];

                        // Initialise the value calculation computations.
                        valueIterationOperationState.Status = string.Format(statusFormat, "calculating values" + targetSetString);
                        double unsatisfiedVal, divergeVal;
                        Func<double, double, double, double> aggrStep;
                        Func<double, double, double> aggrClose;
                        double convergence;
                        bool getMax;
                        // For Distance, satisfied states hold 0, other states start at infinity,
                        // and each step takes the minimum of target + 1. This yields the fewest
                        // transitions to a satisfying state; for example, in s0 → s1 → s2 with s2
                        // satisfied, the values are 2, 1, 0. For Probability, satisfied states
                        // hold 1, others start at 0, branches sum probability × target value, and
                        // transitions take the maximum.
                        switch (cpc.ImportanceFunctionCalculation)
                        {
                            case ImportanceFunctionCalculation.Distance:
                                // Importance 0 means closest, so we get min of all.
                                unsatisfiedVal = 0d;
                                divergeVal = double.PositiveInfinity;
                                aggrStep = (double currentValue, double probability, double targetValue) => Math.Min(currentValue, targetValue + 1);
                                aggrClose = Math.Min;
                                convergence = 0d; // distances typically have small integer values, so we cannot set this to be non-zero
                                getMax = true;
                                break;
                            case ImportanceFunctionCalculation.Probability:
                                // Importance 0 means least probable, so we get max of all.
                                unsatisfiedVal = 1d;
                                divergeVal = 0d;
                                aggrStep = (double currentValue, double probability, double targetValue) => currentValue + probability * targetValue;
                                aggrClose = Math.Max;
                                convergence = 0.001;
                                getMax = false;
                                break;
                            default:
                                throw new NotSupportedException();
                        }

                        // Evaluate the target set formula for each state of the various components.
                        BitSet[][] componentLiteralSatisfied = new BitSet[nw.Components.Length][];
                        double[][][] componentStateLiteralValues = new double[nw.Components.Length][][];
                        int literalCount = cpc.TargetSetLiteralOwners!.Length;
                        for (int component = 0; component < nw.Components.Length; component++)
                        {
                            componentLiteralSatisfied[component] = new BitSet[literalCount];
                            componentStateLiteralValues[component] = new double[literalCount][];
                            foreach (int literalIndex in CompositionalImportanceFunction.GetComponentLiterals(cpc.TargetSetLiteralOwners, component))
                            {
                                componentLiteralSatisfied[component][literalIndex] = new BitSet(modelConfig.ComponentStates![component].Count);
                                componentStateLiteralValues[component][literalIndex] = new double[modelConfig.ComponentStates[component].Count];
                                for (int compStateId = 0; compStateId < modelConfig.ComponentStates[component].Count; compStateId++)
                                {
                                    // Each owned literal is evaluated on every explored state of
                                    // the component. Satisfying states are fixed at the satisfied
                                    // value, and all other states start at the value used for
                                    // unreached states.
                                    if (nw.GetBooleanExpressionValue(ref modelConfig.ComponentStates[component][compStateId], cpc.TargetSetLiteralIndices![literalIndex]))
                                    {
                                        componentLiteralSatisfied[component][literalIndex][compStateId] = true;
                                        componentStateLiteralValues[component][literalIndex][compStateId] = unsatisfiedVal;
                                    }
                                    else
                                    {
                                        componentStateLiteralValues[component][literalIndex][compStateId] = divergeVal;
                                    }
                                }
                            }
                        }

                        // Calculate each component's state space contribution.
                        double maxChange;
                        for (int component = 0; component < nw.Components.Length; component++)
                        {
                            SmallStateSpace componentStateSpace = componentStateSpaces[component];
                            foreach (int literalIndex in CompositionalImportanceFunction.GetComponentLiterals(cpc.TargetSetLiteralOwners, component))
                            {
                                BitSet slSatisfied = componentLiteralSatisfied[component][literalIndex];
                                double[] slValues = componentStateLiteralValues[component][literalIndex];
                                // States are swept from the highest index down and updated in
                                // place, so values computed earlier in a sweep feed the same
                                // sweep. Sweeps repeat until the largest relative change is at
                                // most the convergence threshold. Satisfied states and states
                                // without transitions keep their initial values.
                                do
                                {
                                    maxChange = 0d;
                                    for (int stateIndex = componentStateSpace.States.Length - 1; stateIndex >= 0; stateIndex--)
                                    {
                                        if (!slSatisfied[stateIndex])
                                        {
                                            double oldVal = divergeVal;
                                            // Branch values within one transition are combined
                                            // with the step function, and the per-transition
                                            // results are combined with the close function. For
                                            // example, a transition with probability 0.3 to a
                                            // satisfied state and 0.7 to a dead state gives 0.3
                                            // under Probability.
                                            for (int transitionIndex = componentStateSpace.States[stateIndex].TransitionIndex; transitionIndex < componentStateSpace.States[stateIndex].TransitionIndex + componentStateSpace.States[stateIndex].TransitionCount; transitionIndex++)
                                            {
                                                double groupMax = divergeVal;
                                                for (int branchIndex = componentStateSpace.Transitions[transitionIndex].BranchIndex; branchIndex < componentStateSpace.Transitions[transitionIndex].BranchIndex + componentStateSpace.Transitions[transitionIndex].BranchCount; branchIndex++)
                                                {
                                                    groupMax = aggrStep(groupMax, componentStateSpace.Branches[branchIndex].Probability, slValues[componentStateSpace.Branches[branchIndex].TargetStateIndex]);
                                                }
                                                oldVal = aggrClose(groupMax, oldVal);
                                            }
                                            if (componentStateSpace.States[stateIndex].TransitionCount != 0)
                                            {
                                                if (slValues[stateIndex] != oldVal)
                                                {
                                                    // The change is measured relative to the new value.
                                                    // An infinite change, as when a distance first drops
                                                    // from infinity, simply forces another sweep.
                                                    maxChange = Math.Max(maxChange, Math.Abs((slValues[stateIndex] - oldVal) / oldVal));
                                                }
                                                slValues[stateIndex] = oldVal;
                                            }
                                        }
                                    }
                                }
                                while (maxChange > convergence);
                            }
                        }

                        // Discretise
                        valueIterationOperationState.Progress = 1f;
                        valueIterationOperationState.MarkCompleted();
                        discretisationOperationState.Status = string.Format(statusFormat, "discretising" + targetSetString);

                        for (int component = 0; component < nw.Components.Length; component++)
                        {
                            foreach (int literalIndex in CompositionalImportanceFunction.GetComponentLiterals(cpc.TargetSetLiteralOwners, component))
                            {
                                double[] slValues = componentStateLiteralValues[component][literalIndex];
                                // All values are taken relative to component state 0. Its value is
                                // read before the loop overwrites it with 0.
                                double minVal = slValues[0];
                                for (int stateIndex = 0; stateIndex < slValues.Length; stateIndex++)
                                {
                                    // Distances become how much closer a state is than state 0.
                                    // For example, with state 0 at 3, a state at 1 becomes 2, and
                                    // farther or unreachable states clamp to 0. Probabilities
                                    // become the gain over state 0, so with state 0 at 0.01, a
                                    // state at 0.05 becomes 0.04. Math.Max passes NaN through, as
                                    // from infinity minus infinity, which is why NaN is reset to 0
                                    // below.
                                    slValues[stateIndex] = Math.Max(0d, getMax ? minVal - slValues[stateIndex] : slValues[stateIndex] - minVal);
                                    if (double.IsNaN(slValues[stateIndex]))
                                    {
                                        slValues[stateIndex] = 0d;
                                    }
                                }
                            }
                        }

                        int[][][] componentStateValues = new int[nw.Components.Length][][];
                        int[][] maxValues = new int[nw.Components.Length][];
                        int[][] minValues = new int[nw.Components.Length][];
                        for (int component = 0; component < componentStateValues.Length; component++)
                        {
                            componentStateValues[component] = new int[literalCount][];
                            maxValues[component] = new int[literalCount];
                            minValues[component] = new int[literalCount];
                            foreach (int literalIndex in CompositionalImportanceFunction.GetComponentLiterals(cpc.TargetSetLiteralOwners, component))
                            {
                                double[] slValues = componentStateLiteralValues[component][literalIndex];
                                int[] slIntValues = componentStateValues[component][literalIndex] = new int[slValues.Length];
                                int localMaxValue = 0;
                                for (int k = 0; k < slValues.Length; k++)
                                {
                                    // Each value becomes a level of 1 or more: round(value /
                                    // precision) + 1. For example, with precision 0.01, 0.04
                                    // becomes level 5 and 0 becomes level 1.
                                    slIntValues[k] = (int)Math.Round(slValues[k] / cpc.ImportanceFunctionPrecision) + 1;
                                    localMaxValue = Math.Max(localMaxValue, slIntValues[k]);
                                }
                                // Level L is marked at bit L − 1. The translation entry for each
                                // level counts the unused levels below it, so subtracting it makes
                                // the used levels consecutive from 1. For example, levels {1, 3,
                                // 6} have unused levels 2, 4 and 5, and map to {1, 2, 3}.
                                BitSet localValueUsed = new(localMaxValue);
                                for (int k = 0; k < slIntValues.Length; k++)
                                {
                                    localValueUsed[slIntValues[k] - 1] = true;
                                }
                                int[] localValueTranslation = new int[localMaxValue];
                                for (int k = 1; k < localValueTranslation.Length; k++)
                                {
                                    localValueTranslation[k] = localValueTranslation[k - 1] + (localValueUsed[k] ? 0 : 1);
                                }
                                for (int k = 0; k < slIntValues.Length; k++)
                                {
                                    slIntValues[k] -= localValueTranslation[slIntValues[k] - 1];
                                }
                                maxValues[component][literalIndex] = slIntValues.Max();
                                minValues[component][literalIndex] = slIntValues.Min();
                            }
                        }
                        // The maximum importance value is the target formula evaluated with each
                        // literal replaced by its component's maximum level. A literal with owner
                        // −1 is replaced by the sum of that literal's maxima over all components.
                        cpc.ImportanceFunctionMaxValue = (int)(Rational)cpc.TargetSetFormula!.Evaluate(vi => cpc.TargetSetLiteralOwners[vi] != -1 ? (Rational)maxValues[cpc.TargetSetLiteralOwners[vi]][vi] : (Rational)maxValues.Sum(mvs => mvs[vi]));
                        swCis.Stop();

                        // Statistics
                        cpc.ImportanceFunctionData = new("Importance function");
                        cpc.ImportanceFunctionData.AddResult(new("Type", "Automatic compositional"));
                        // Timing and the maximum value are only recorded in diagnostics mode; the
                        // type entry is always present.
                        if (collectDiagnostics)
                        {
                            cpc.ImportanceFunctionData.AddResult(new("Value calc. time", swCis.Elapsed.TotalSeconds, "s"));
                            cpc.ImportanceFunctionData.AddResult(new("Max. value", cpc.ImportanceFunctionMaxValue));
                        }
                        discretisationOperationState.Progress = 1f;
                        discretisationOperationState.MarkCompleted();

                        // Final construction
                        cpc.IncompleteImportanceFunction = new CompositionalImportanceFunction<T>(modelConfig.ComponentStates!, literalCount, cpc.TargetSetFormula, cpc.TargetSetLiteralOwners, componentStateValues, null, null);
                        ifIndex++;
                    }
                }
                // The formulas, owner lists and literal indices are cleared only after every
                // property has been handled, so they stay available for the whole loop above.
                foreach (CompiledPropertyConfiguration cpc in propertyConfigs)
                {
                    if (cpc.RareEventSimulationMethod != RareEventSimulationMethod.None && cpc.ImportanceExpressionIndex == -1)
                    {
                        // To save memory, we no longer keep these formulas and literal owner lists.
                        cpc.TargetSetFormula = null;
                        cpc.TargetSetLiteralOwners = null;
                        cpc.TargetSetLiteralIndices = null;
                    }
                }
                return true;
            }
            finally
            {
                // The finally block marks the preparation stage completed even when exploration
                // fails or an exception is thrown.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Gives each rare-event property that has an importance expression an ad hoc function over
        /// that expression, reusing the function of an earlier property when the two can share. As
        /// shown, it has no failure path.
        /// </summary>
        private static bool PrepareAdHocImportanceFunctions<T>(CompiledPropertyConfiguration[] propertyConfigs)
            where T : struct, IState<T>
        {
            for (int i = 0; i < propertyConfigs.Length; i++)
            {
                CompiledPropertyConfiguration cpc = propertyConfigs[i];

                if (cpc.RareEventSimulationMethod != RareEventSimulationMethod.None && cpc.ImportanceExpressionIndex != -1)
                {
                    // Possibly copy previously calculated importance function values.
                    bool shared = false;
                    for (int j = 0; j < i; j++)
                    {
                        CompiledPropertyConfiguration p = propertyConfigs[j];
                        if (cpc.CanShareImportanceFunctionWith(p))
                        {
                            cpc.IncompleteImportanceFunction = p.IncompleteImportanceFunction;
                            shared = true;
                            break;
                        }
                    }
                    if (shared)
                    {
                        continue;
                    }

                    // Only the expression index is passed; the function is built on the expression
                    // at that index.
                    cpc.IncompleteImportanceFunction = new AdHocImportanceFunction<T>(cpc.ImportanceExpressionIndex, null, null);
                }
            }
            return true;
        }

        // Represents an event processed in Run.
        private abstract class Event
        {
            /// <summary>
            /// The base has no members; Run tells events apart only by their concrete type.
            /// </summary>
            protected Event() { }
        }
        private sealed class ResultEvent : Event // a worker completed a batch run
        {    
            public Worker Worker
            {
                get;
            }
    
            public int Thread
            {
                get;
            }
    
            public BatchResult Result
            {
                get;
            }

            /// <summary>
            /// The thread is the worker-local index and must not be negative. Run adds the worker's
            /// base index to get the global index.
            /// </summary>
            public ResultEvent(Worker worker, int thread, BatchResult result)
            {
                ArgumentNullException.ThrowIfNull(worker, nameof(worker));
                ArgumentOutOfRangeException.ThrowIfNegative(thread, nameof(thread));
                ArgumentNullException.ThrowIfNull(result, nameof(result));
                this.Worker = worker;
                Thread = thread;
                Result = result;
            }
        }
        private sealed class ReallocationEvent : Event // request thread reallocation
        {
            /// <summary>
            /// The allocation phase that was current when the event was queued; Run acts on the
            /// event only if this is not behind the current phase.
            /// </summary>
            public int CurrentPhase
            {
                get;
            }
            public ReallocationEvent(int currentPhase)
            {
                // Phases start at 0 and only increase under checked arithmetic, so a negative
                // phase cannot come from this class's own counter.
                ArgumentOutOfRangeException.ThrowIfNegative(currentPhase, nameof(currentPhase));
                CurrentPhase = currentPhase;
            }
        }
        private sealed class ErrorEvent : Event // a worker encountered an error
        {
            public string Identifier
            {
                get;
            }

            public string Message
            {
                get;
            }

            public Severity Severity
            {
                get;
            }

            public ILocation? Location
            {
                get;
            }

            /// <summary>
            /// Identifier and message must not be null. An empty identifier is allowed, and Run
            /// then uses the message to detect duplicates. A null location means the model location
            /// is used.
            /// </summary>
            public ErrorEvent(string identifier, string message, Severity severity, ILocation? location)
            {
                ArgumentNullException.ThrowIfNull(identifier, nameof(identifier));
                ArgumentNullException.ThrowIfNull(message, nameof(message));
                Identifier = identifier;
                Message = message;
                Severity = severity;
                Location = location;
            }
        }
        private sealed class DiagnosticsEvent : Event // runtime diagnostics
        {
            public Worker Worker
            {
                get;
            }

            public int Thread
            {
                get;
            }

            public ThreadJobDiagnostics Diagnostics
            {
                get;
            }

            /// <summary>
            /// The thread is the worker-local index; Run converts it to a global index to merge
            /// diagnostics per thread.
            /// </summary>
            public DiagnosticsEvent(Worker worker, int thread, ThreadJobDiagnostics diagnostics)
            {
                ArgumentNullException.ThrowIfNull(worker, nameof(worker));
                ArgumentOutOfRangeException.ThrowIfNegative(thread, nameof(thread));
                ArgumentNullException.ThrowIfNull(diagnostics, nameof(diagnostics));
                this.Worker = worker;
                Thread = thread;
                Diagnostics = diagnostics;
            }
        }

        /// <summary>
        /// Seed generator for workers. It is created with a fixed seed, so worker seeds depend only
        /// on the order in which workers are added.
        /// </summary>
        private readonly Random workerSeedRng = new(191069576);
        /// <summary>
        /// True while Run is executing; AddWorker and AddWorkers refuse to add workers while it is
        /// set.
        /// </summary>
        private bool isRunning;

        /// <summary>
        /// Maps each worker to its first global thread index. Adding a worker's local thread index
        /// to this base gives the global index.
        /// </summary>
        private readonly Dictionary<Worker, int> workers = [];
        /// <summary>
        /// Maps each global thread index to the worker that owns it.
        /// </summary>
        private readonly Dictionary<int, Worker> threads = [];
        /// <summary>
        /// Total number of threads added so far, which is also the base index the next worker will
        /// receive.
        /// </summary>
        private int nextThreadIndex;

        /// <summary>
        /// The single queue through which every Process* method and job registration hands work to
        /// Run's loop, in the order the events were added.
        /// </summary>
        private readonly BlockingCollection<Event> eventQueue = new();

        /// <summary>
        /// Live simulation jobs by id. Run's loop exits once this is empty at the end of an idle
        /// wait.
        /// </summary>
        private readonly Dictionary<int, SimulationJob> simulationJobs = [];
        /// <summary>
        /// Job id to property job index. Entries are kept after termination so late diagnostics can
        /// still be attributed.
        /// </summary>
        private readonly Dictionary<int, int> simulationJobPropertyJobs = [];
        /// <summary>
        /// Per-job sequentializer that receives newly assigned threads and orders results before
        /// they reach the property job.
        /// </summary>
        private readonly Dictionary<SimulationJob, Sequentializer> sequentializers = [];

        /// <summary>
        /// Global thread indices assigned to each live job. Having a key here is what marks a job
        /// as live during reallocation.
        /// </summary>
        private readonly Dictionary<SimulationJob, List<int>> jobThreads = [];
        /// <summary>
        /// The job assigned to each global thread, or null while the thread is idle.
        /// </summary>
        private readonly Dictionary<int, SimulationJob?> threadJobs = [];
        /// <summary>
        /// Advanced once per handled reallocation, so that reallocation requests queued under an
        /// older phase are skipped.
        /// </summary>
        private int currentAllocationPhase;

        /// <summary>
        /// When 0, no allowance increments are sent; otherwise the value is passed to workers with
        /// every job assignment.
        /// </summary>
        private readonly int threadAllowance;
        private readonly bool collectDiagnostics;
        private readonly string experimentString;
        private readonly string extraStatusString;
    }
}
