using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;

using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation {
	/// <summary>
	/// A class that is responsible for distributing simulation jobs to a number of workers and collecting
	/// back the results.
	/// </summary>
	internal sealed class Master : IWorkerHost {
		/// <summary>
		/// A class representing an event that occurs during estimation.
		/// </summary>
		private abstract class Event {
			protected Event() {}
		}

		/// <summary>
		/// A class representing a simulation run result returned by a worker.
		/// </summary>
		private sealed class ResultEvent : Event {
			private readonly Worker worker;
			private readonly int thread;
			private readonly BatchResult result;

			public ResultEvent(Worker worker, int thread, BatchResult result) {
				if(worker == null) {
					throw new ArgumentNullException(nameof(worker));
				} else if(thread < 0) {
					throw new ArgumentOutOfRangeException(nameof(thread));
				} else if(result == null) {
					throw new ArgumentNullException(nameof(result));
				}

				this.worker = worker;
				this.thread = thread;
				this.result = result;
			}

			public Worker Worker { get { return worker; } }
			public int Thread { get { return thread; } }
			public BatchResult Result { get { return result; } }
		}

		/// <summary>
		/// A class representing a reallocation event, which triggers a reallocation of threads to simulation jobs, if
		/// currentPhase is greater than or equal to currentAllocationPhase.
		/// </summary>
		private sealed class ReallocationEvent : Event {
			private readonly int currentPhase;

			public ReallocationEvent(int currentPhase) {
				if(currentPhase < 0) {
					throw new ArgumentOutOfRangeException(nameof(currentPhase));
				}

				this.currentPhase = currentPhase;
			}

			public int CurrentPhase { get { return currentPhase; } }
		}

		/// <summary>
		/// A class representing a simulation error returned by a worker.
		/// </summary>
		private sealed class ErrorEvent : Event {
			private readonly string identifier;
			private readonly string message;
			private readonly Severity severity;
			private readonly ILocation location;

			public ErrorEvent(string identifier, string message, Severity severity, ILocation location) {
				if(identifier == null) {
					throw new ArgumentNullException(nameof(identifier));
				} else if(message == null) {
					throw new ArgumentNullException(nameof(message));
				}

				this.identifier = identifier;
				this.message = message;
				this.severity = severity;
				this.location = location;
			}

			public string Identifier { get { return identifier; } }
			public string Message { get { return message; } }
			public Severity Severity { get { return severity; } }
			public ILocation Location { get { return location; } }
		}

		/// <summary>
		/// A class representing diagnostics information returned by a worker.
		/// </summary>
		private sealed class DiagnosticsEvent : Event {
			private readonly Worker worker;
			private readonly int thread;
			private readonly ThreadJobDiagnostics diagnostics;

			public DiagnosticsEvent(Worker worker, int thread, ThreadJobDiagnostics diagnostics) {
				if(worker == null) {
					throw new ArgumentNullException(nameof(worker));
				} else if(thread < 0) {
					throw new ArgumentOutOfRangeException(nameof(thread));
				} else if(diagnostics == null) {
					throw new ArgumentNullException(nameof(diagnostics));
				}

				this.worker = worker;
				this.thread = thread;
				this.diagnostics = diagnostics;
			}

			public Worker Worker { get { return worker; } }
			public int Thread { get { return thread; } }
			public ThreadJobDiagnostics Diagnostics { get { return diagnostics; } }
		}

		private readonly bool generateUnsafeCode;
		private readonly int threadAllowance;
		private readonly bool collectDiagnostics;
		private readonly string experimentString;
		private readonly string extraStatusString;

		/// <summary>
		/// A fixed seed makes the seeds given to workers, and so their runs, repeatable across
		/// executions when the same workers are added in the same order.
		/// </summary>
		private readonly Random workerSeedRng = new Random(191069576);
		private readonly Dictionary<Worker, int> workers = new Dictionary<Worker, int>();
		private readonly Dictionary<int, Worker> threads = new Dictionary<int, Worker>();
		private int nextThreadIndex = 0;
		private bool isRunning = false;

		private readonly BlockingCollection<Event> eventQueue = new BlockingCollection<Event>();

		private readonly Dictionary<int, SimulationJob> simulationJobs = new Dictionary<int, SimulationJob>();
		private readonly Dictionary<int, int> simulationJobPropertyJobs = new Dictionary<int, int>();
		private readonly Dictionary<SimulationJob, Sequentializer> sequentializers = new Dictionary<SimulationJob, Sequentializer>();
		private readonly Dictionary<SimulationJob, List<int>> jobThreads = new Dictionary<SimulationJob, List<int>>();
		private readonly Dictionary<int, SimulationJob> threadJobs = new Dictionary<int, SimulationJob>();
		private int currentAllocationPhase = 0;

		/// <summary>
		/// Constructs a new Master instance.
		/// </summary>
		///
		/// <param name="generateUnsafeCode">True to allow unsafe code to be generated for compiled expressions, false otherwise.</param>
		/// <param name="threadAllowance">A nonnegative integer indicating how many threads a simulation job that is not allocated
		/// any threads after reallocation is allowed to use before being put to sleep.</param>
		/// <param name="collectDiagnostics">True to collect diagnostics information during simulation, false otherwise.</param>
		/// <param name="experimentString">A string to append to the title of the analysis data set outputted after simulation,
		/// typically to distinguish it from other similar analyses. This string may be empty but not null.</param>
		/// <param name="extraStatusString">A string to append to the end of the statuses outputted during estimation.</param>
		///
		/// <exception cref="ArgumentNullException"><paramref name="extraStatusString"/> is null.</exception>
		public Master(bool generateUnsafeCode, int threadAllowance, bool collectDiagnostics, string experimentString, string extraStatusString) {
			if(extraStatusString == null) {
				throw new ArgumentNullException(nameof(extraStatusString));
			}

			this.generateUnsafeCode = generateUnsafeCode;
			this.threadAllowance = threadAllowance;
			this.collectDiagnostics = collectDiagnostics;
			this.experimentString = experimentString;
			this.extraStatusString = extraStatusString;
		}

		/// <summary>
		/// Adds a new worker. This method must not be called once simulation (that is, <see cref="Run{T}"/> has been
		/// called.
		/// </summary>
		///
		/// <param name="worker">The new worker. All workers must be constructed before being added, but their
		/// <see cref="Worker.SetHost"/> method must not be called. This master takes responsibility for (eventually)
		/// disposing the worker.</param>
		///
		/// <exception cref="ArgumentNullException"><paramref name="worker"/> is null.</exception>
		/// <exception cref="InvalidOperationException">Simulation is already running.</exception>
		public void AddWorker(Worker worker) {
			if(isRunning) {
				throw new InvalidOperationException();
			}

			// Each worker maps to the global index of its first thread; global thread index = that
			// offset + the worker-local thread number.
			workers.Add(worker, nextThreadIndex);
			int seed;
			lock(workerSeedRng) {
				seed = workerSeedRng.Next();
			}
			worker.SetHost(this, seed);

			for(int threadIndex = nextThreadIndex; threadIndex < nextThreadIndex + worker.ThreadCount; threadIndex++) {
				threads.Add(threadIndex, worker);
				threadJobs.Add(threadIndex, null);
			}

			nextThreadIndex += worker.ThreadCount;
		}

		/// <summary>
		/// Adds a batch of new workers. This method must not be called once estimation (that is, <see cref="Run{T}"/> has been
		/// called.
		/// </summary>
		///
		/// <param name="workers">An array of new workers. All workers must be constructed before being added, but
		/// their <see cref="Worker.SetHost"/> method must not be called. This master takes responsibility for
		/// (eventually) disposing all the workers.</param>
		///
		/// <exception cref="InvalidOperationException">Estimation is already running.</exception>
		public void AddWorkers(Worker[] workers) {
			if(isRunning) {
				throw new InvalidOperationException();
			}

			foreach(var worker in workers) {
				AddWorker(worker);
			}
		}

		/// <summary>
		/// Runs a simulation to estimate the property results for a given compiled model via the given compiled properties.
		/// This method should only be called once (for a specific master).
		/// </summary>
		///
		/// <param name="modelConfig">The compiled model.</param>
		/// <param name="propertyConfigs">An array of compiled properties.</param>
		/// <param name="timeout">A timeout value (seconds). If zero, no timeout is used.</param>
		/// <param name="modelLocation">The model location, used for reporting errors.</param>
		/// <param name="operationState">A binder for the estimator operation.</param>
		/// <param name="ceh">A component error handler to which errors that occur during the estimation are delegated.</param>
		///
		/// <returns>An analysis data set containing the results of the estimation, or null if no results are available.</returns>
		///
		/// <exception cref="ArgumentNullException"><paramref name="modelConfig"/>, <paramref name="propertyConfigs"/>,
		/// <paramref name="operationState"/>, or <paramref name="ceh"/> is null.</exception>
		/// <exception cref="ArgumentException"><paramref name="propertyConfigs"/> is empty.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="timeout"/> is negative.</exception>
		public AnalysisDataSet Run<T>(CompiledModelConfiguration modelConfig, CompiledPropertyConfiguration[] propertyConfigs, int timeout, ILocation modelLocation, OperationState operationState, ComponentErrorHandler ceh) where T : struct, IState<T> {
			if(modelConfig == null) {
				throw new ArgumentNullException(nameof(modelConfig));
			} else if(propertyConfigs == null) {
				throw new ArgumentNullException(nameof(propertyConfigs));
			} else if(propertyConfigs.Length == 0) {
				throw new ArgumentException();
			} else if(timeout < 0) {
				throw new ArgumentOutOfRangeException(nameof(timeout));
			} else if(operationState == null) {
				throw new ArgumentNullException(nameof(operationState));
			} else if(ceh == null) {
				throw new ArgumentNullException(nameof(ceh));
			}

			int adhocCount = propertyConfigs.Count(
				cpc => cpc.RareEventSimulationMethod != RareEventSimulationMethod.None && cpc.ImportanceExpressionIndex != -1);
			int autoCount = propertyConfigs.Count(
				cpc => cpc.RareEventSimulationMethod != RareEventSimulationMethod.None && cpc.ImportanceExpressionIndex == -1);

			// Four substates: importance function preparation, sending the model, simulation and
			// finishing. Preparation gets almost no weight unless compositional functions must be
			// computed.
			OperationState[] substates = operationState.Bind(autoCount == 0 ? 0.01f : 1f, 0.5f, 98f, 0.5f);
			LocationErrorHandler leh = ceh.GetLocationErrorHandler(modelLocation);

			try {
				isRunning = true;
				var modelConfig2 = new CompiledModelConfiguration<T>(modelConfig);

				if(adhocCount != 0) {
					substates[0].Status = "Preparing ad hoc importance function" + (adhocCount == 1 ? string.Empty : "s") + extraStatusString + "...";
					if(!PrepareAdHocImportanceFunctions<T>(propertyConfigs)) {
						return null;
					}
				}

				if(autoCount != 0) {
					if(!PrepareCompositionalImportanceFunctions(modelConfig2, propertyConfigs, "Preparing compositional importance function" + (autoCount == 1 ? string.Empty : "s") + " ({0})" + extraStatusString + "...", substates[0], leh)) {
						return null;
					}
				} else {
					substates[0].Progress = 1f;
					substates[0].MarkCompleted();
				}

				substates[1].Status = "Sending model to workers" + extraStatusString + "...";
				int workerIndex = 0;
				foreach(var worker in workers.Keys) {
					if(worker.SetModel(modelConfig2)) {
						workerIndex++;
						substates[1].Progress = (float)workerIndex / (float)workers.Count;
					}
				}
				if(workerIndex != workers.Count) {
					ceh(string.Empty, "Error sending model to workers.", Severity.Error, modelLocation);
					return null;
				}
				substates[1].Progress = 1f;
				substates[1].MarkCompleted();

				CancellationToken cancellationToken = operationState.CancellationToken;
				CancellationToken? timeoutCt = null;
				if(timeout != 0) {
					// The timeout is given in seconds, while the token source takes milliseconds.
					// timeoutCt is kept separately so the report can tell a timeout apart from a
					// user cancellation.
					var timeoutCts = new CancellationTokenSource(1000 * timeout);
					timeoutCt = timeoutCts.Token;
					cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token).Token;
				}

				substates[2].Status = "Simulating" + extraStatusString + "...";

				var combinedBuilders = new List<List<CompiledPropertyConfiguration>>();
				// Each property joins the first group whose first member can share runs with it,
				// so properties can share simulation runs; a property that fits no group starts a
				// new one.
				foreach(var propertyConfig in propertyConfigs) {
					bool added = false;
					foreach(var builder in combinedBuilders) {
						if(builder[0].CanShareRunsWith(propertyConfig)) {
							builder.Add(propertyConfig);
							added = true;
							break;
						}
					}
					if(!added) {
						combinedBuilders.Add(new List<CompiledPropertyConfiguration>(1) { propertyConfig });
					}
				}

				int threadCount = workers.Sum(kvp => kvp.Key.ThreadCount);
				PropertyJob<T>[] propertyJobs = new PropertyJob<T>[combinedBuilders.Count];
				int[] propertyJobActiveSimulationThreads = new int[propertyJobs.Length];
				var propertyJobThreadDiagnostics = new Dictionary<int, ThreadJobDiagnostics>[propertyJobs.Length];
				for(int k = 0; k < combinedBuilders.Count; k++) {
					propertyJobs[k] = new PropertyJob<T>(this, k, modelConfig2.CompiledNetwork, combinedBuilders[k].ToArray(), threadCount, collectDiagnostics, experimentString);
					propertyJobs[k].Start();
					propertyJobThreadDiagnostics[k] = new Dictionary<int, ThreadJobDiagnostics>();
				}

				// Remote workers are polled less often; the same interval is later subtracted from
				// the reported simulation time.
				int pollInterval = workers.Keys.Any(w => w is RemoteWorker) ? 2000 : 500;

				bool hasError = false;
				var errorIdentifiers = new HashSet<string>();

				var swJob = Stopwatch.StartNew();

				string extraStatus = string.Empty;
				string previousStatus = "Simulating" + extraStatusString + "...";

				using(substates[2].SetProgressCallback(() => {
					return propertyJobs.Average(pj => pj.Progress);
				}))
				using(substates[2].SetStatusCallback(() => {
					// Display running statuses, but fall back on previous status during error handling
					if(hasError) {
						return previousStatus;
					}
					string activeJobsString = propertyJobs.Where(pj => propertyJobActiveSimulationThreads[pj.Index] != 0).Select(pj => pj.Status + " on " + propertyJobActiveSimulationThreads[pj.Index].ToString(CultureInfo.InvariantCulture) + " thread" + (propertyJobActiveSimulationThreads[pj.Index] == 1 ? string.Empty : "s")).Implode("\u2009/\u2009");
					return previousStatus = "Simulating" + (activeJobsString.Length == 0 ? (extraStatus) : (" (" + activeJobsString + ")")) + extraStatusString + "...";
				})) {
					while(true) {
						Event evt;
						// Waits briefly first, so the loop can end once no simulation jobs are
						// left; otherwise it blocks until an event arrives or cancellation is
						// requested.
						if(!eventQueue.TryTake(out evt, pollInterval)) {
							if(simulationJobs.Count == 0) {
								break;
							}

							if(!hasError && !cancellationToken.IsCancellationRequested) {
								try {
									evt = eventQueue.Take(cancellationToken);
								} catch(OperationCanceledException) {
									continue;
								}
							}
						}

						// After an error or cancellation the loop keeps draining events until
						// every simulation job has ended, so workers are never cut off while
						// sending.
						if(hasError || cancellationToken.IsCancellationRequested) {
							foreach(var propertyJob in propertyJobs) {
								if(propertyJob.IsActive) {
									propertyJob.Stop();
								}
							}

							// Do not break, to avoid crashes on remote workers
							if(evt == null) {
								continue;
							}
						}

						var resultEvent = evt as ResultEvent;
						if(resultEvent != null) {
							var rawResult = resultEvent.Result;
							var ti = workers[resultEvent.Worker] + resultEvent.Thread;

							// Make sure the simulation job for the incoming result has not been terminated
							// This may happen if an error occurred when processing a previous result on a different thread
							if(!simulationJobs.ContainsKey(rawResult.Job)) {
								continue;
							}
							var simJob = simulationJobs[rawResult.Job];
							var propertyJob = propertyJobs[simJob.ParentJob];

							// The sequentializer may release results from several threads in a
							// fixed order; if the property job rejects one, the rest of this batch
							// is not processed.
							foreach(var pair in sequentializers[simJob].AddResult(ti, rawResult)) {
								if(!propertyJob.ProcessRunResult(pair.Item2)) {
									break;
								}

								// Let waiting threads know they can start simulating again
								if(threadAllowance != 0) {
									Worker worker = threads[pair.Item1];
									worker.IncrementAllowance(rawResult.Job, pair.Item1 - workers[worker]);
								}
							}

							continue;
						}

						var reallocationEvent = evt as ReallocationEvent;
						if(reallocationEvent != null) {
							// Use a phase number to discard superfluous events
							if(reallocationEvent.CurrentPhase >= currentAllocationPhase) {
								currentAllocationPhase++;

								// 1. Terminate finished threads (because it may happen that no results are outstanding
								//    when boundaries are deemed to be met)
								var timeJobsDone = new HashSet<int>();
								var waitingThreads = new List<int>();
								// Threads are visited from the highest index down and waiting
								// threads are taken from the end of the list, so the lowest free
								// indices are assigned first.
								foreach(int thread in threads.Keys.OrderByDescending(t => t)) {
									var simJob = threadJobs[thread];
									// A job that no longer has an entry in jobThreads was ended by
									// TerminateSimulationJob; its threads are freed here and added
									// to timeJobsDone so their workers get a null job.
									if(simJob != null && !jobThreads.ContainsKey(simJob)) {
										propertyJobActiveSimulationThreads[simJob.ParentJob]--;
										simJob = null;
										threadJobs[thread] = null;
										timeJobsDone.Add(thread);
									}

									if(simJob == null) {
										waitingThreads.Add(thread);
									}
								}

								// 2. Allocate waiting threads to existing or new simulation jobs
								if(waitingThreads.Count != 0 && simulationJobs.Count != 0) {
									var jobsSorted = simulationJobs.Values.OrderByDescending(sj => sj.Weight).ToList();

									var simJobsPerThread = simulationJobs.Values.ToDictionary(sj => sj, sj => 0);
									int allocableThreads = 0;
									// allocableThreads is capped at the total thread count; a job
									// with MaxParallelism 0 means it has no limit.
									foreach(var simJob in simulationJobs.Values) {
										if(simJob.MaxParallelism == 0) {
											// This job can be allocated any number of additional threads, so terminate early
											allocableThreads = threads.Count;
											break;
										}

										allocableThreads = Math.Min(allocableThreads + simJob.MaxParallelism, threads.Count);
										if(allocableThreads == threads.Count) {
											break;
										}
									}

									// Ensure all simulation jobs get access to at least 1 thread each if possible
									foreach(var simJob in jobsSorted.Cycle()) {
										if(simJob.MaxParallelism == 0 || simJobsPerThread[simJob] < simJob.MaxParallelism) {
											simJobsPerThread[simJob]++;

											if(--allocableThreads == 0) {
												break;
											}
										}
									}

									foreach(var simJob in jobsSorted) {
										// Jobs keep their existing threads; only the shortfall up
										// to the target count is filled, heavier jobs first, until
										// no threads are left waiting.
										while(waitingThreads.Count != 0 && jobThreads[simJob].Count < simJobsPerThread[simJob]) {
											// Allocate a thread to the simulation job
											int thread = waitingThreads[waitingThreads.Count - 1];
											waitingThreads.RemoveAt(waitingThreads.Count - 1);
											jobThreads[simJob].Add(thread);
											threadJobs[thread] = simJob;
											sequentializers[simJob].AddThread(thread);
											propertyJobActiveSimulationThreads[simJob.ParentJob]++;
											timeJobsDone.Add(thread);
										}
									}
								}

								// 3. Distribute allocations to workers
								var dic = new Dictionary<Worker, Dictionary<SimulationJob, List<int>>>();
								// Only threads whose assignment changed in this phase are sent to
								// workers, grouped per worker and job, with thread indices
								// converted back to worker-local numbers.
								foreach(int thread in timeJobsDone) {
									var worker = threads[thread];
									if(!dic.ContainsKey(worker)) {
										dic.Add(worker, new Dictionary<SimulationJob, List<int>>());
									}

									var curDic = dic[worker];
									// NullJob stands in for null because a dictionary key cannot
									// be null; it is turned back into null when SetJob is called.
									var simJob = threadJobs[thread] ?? SimulationJob.NullJob;
									if(!curDic.ContainsKey(simJob)) {
										curDic.Add(simJob, new List<int>());
									}

									curDic[simJob].Add(thread - workers[worker]);
								}

								foreach(var kvp in dic) {
									foreach(var kvp2 in kvp.Value) {
										kvp.Key.SetJob(kvp2.Key == SimulationJob.NullJob ? null : kvp2.Key, kvp2.Value.ToArray(), threadAllowance);
									}
								}

								extraStatus = " (finishing)";
							}

							continue;
						}

						var diagnosticsEvent = evt as DiagnosticsEvent;
						if(diagnosticsEvent != null) {
							var diagnostics = diagnosticsEvent.Diagnostics;
							var ti = workers[diagnosticsEvent.Worker] + diagnosticsEvent.Thread;
							var propertyJobIndex = simulationJobPropertyJobs[diagnostics.Job];

							var tjdic = propertyJobThreadDiagnostics[propertyJobIndex];
							if(!tjdic.ContainsKey(ti)) {
								tjdic.Add(ti, new ThreadJobDiagnostics());
							}
							tjdic[ti] = tjdic[ti].Merge(diagnostics);

							continue;
						}

						var errorEvent = evt as ErrorEvent;
						if(errorEvent != null) {
							string identifier = string.IsNullOrEmpty(errorEvent.Identifier) ? errorEvent.Message : errorEvent.Identifier;
							if(errorIdentifiers.Add(identifier)) {
								ceh(errorEvent.Identifier, errorEvent.Message, errorEvent.Severity, errorEvent.Location ?? modelLocation);
							}
							hasError |= errorEvent.Severity == Severity.Error;

							continue;
						}

						throw new InvalidOperationException();
					}
				}

				swJob.Stop();
				substates[2].MarkCompleted();

				if(!hasError && !cancellationToken.IsCancellationRequested) {
					substates[3].Status = "Simulating (stopping workers)...";
				}

				foreach(var propertyJob in propertyJobs) {
					if(propertyJob.IsActive) {
						propertyJob.Stop();
					}
				}

				foreach(var worker in workers.Keys) {
					worker.Stop();
				}

				AnalysisDataSet[] childDataSets = Array.ConvertAll(propertyJobs, pj => {
					var cdr = pj.GetResults();
					if(cdr == null || (!cdr.Results.Any() && !cdr.DataSets.Any())) {
						return null;
					}

					var tjdic = propertyJobThreadDiagnostics[pj.Index];
					if(collectDiagnostics) {
						double averageRunLength = 0.0;
						long totalRunsGenerated = 0;
						foreach(var kvp in tjdic.OrderBy(kvp2 => kvp2.Key)) {
							if(kvp.Value.RunsGenerated == 0) {
								continue;
							}

							var tjDataSet = new AnalysisDataSet("Diagnostics for " + threads[kvp.Key].GetThreadDescription(kvp.Key - workers[threads[kvp.Key]]));
							if(pj.DidLevelCalculation) {
								tjDataSet.AddResult(new AnalysisResult("Note", "Level calculation not included"));
							}
							tjDataSet.AddResult(new AnalysisResult("Time active", kvp.Value.RunTime / 1000.0, "s"));
							tjDataSet.AddResult(new AnalysisResult("Time blocked", kvp.Value.WaitTime / 1000.0, "s"));
							tjDataSet.AddResult(new AnalysisResult("Runs generated", kvp.Value.RunsGenerated));
							// Rounds to the nearest millisecond: RunTime 25 over 10 runs gives (25
							// + 5) / 10 = 3. Entries with zero runs are skipped above, so the
							// division is never by zero. Under 10 ms the exact fraction is shown
							// instead.
							long timePerRun = (kvp.Value.RunTime + kvp.Value.RunsGenerated / 2) / kvp.Value.RunsGenerated;
							if(timePerRun < 10) {
								tjDataSet.AddResult(new AnalysisResult("Time per run", ((double)kvp.Value.RunTime) / ((double)kvp.Value.RunsGenerated), "ms"));
							} else {
								tjDataSet.AddResult(new AnalysisResult("Time per run", timePerRun, "ms"));
							}
							cdr.AddDataSet(tjDataSet);

							long newTotalRunsGenerated = totalRunsGenerated + kvp.Value.RunsGenerated;
							if(!double.IsNaN(kvp.Value.AverageRunLength)) {
								// A running mean weighted by run count. Example: 100 runs
								// averaging 4 plus 300 runs averaging 8 gives (400 + 2400) / 400 =
								// 7.
								averageRunLength = (averageRunLength * totalRunsGenerated + kvp.Value.AverageRunLength * kvp.Value.RunsGenerated) / newTotalRunsGenerated;
							}
							totalRunsGenerated = newTotalRunsGenerated;
						}

						if(totalRunsGenerated != 0) {
							cdr.AddResult(new AnalysisResult("Runs generated", totalRunsGenerated));
						}
						if(averageRunLength != 0.0) {
							cdr.AddResult(new AnalysisResult("Avg. run length", averageRunLength, null, averageRunLength.ToString("F1", CultureInfo.InvariantCulture)));
						}
					}
					if(tjdic.Count != 0) {
						cdr.AddResult(new AnalysisResult("Run type", tjdic.Values.First().RunType));
					}

					if(pj.IsFinished) {
						cdr.AddResult(new AnalysisResult("Status", "Finished"));
					} else if(hasError) {
						cdr.AddResult(new AnalysisResult("Status", "Error"));
					} else if(operationState.CancellationToken.IsCancellationRequested) {
						cdr.AddResult(new AnalysisResult("Status", "Cancelled" + (pj.Progress < 0.005f ? string.Empty : " (" + (pj.Progress * 100f).ToString("F0", CultureInfo.InvariantCulture) + "% done)")));
					} else if(timeoutCt != null) {
						 if(timeoutCt.Value.IsCancellationRequested) {
							 cdr.AddResult(new AnalysisResult("Status", "Timeout" + (pj.Progress < 0.005f ? string.Empty : " (" + (pj.Progress * 100f).ToString("F0", CultureInfo.InvariantCulture) + "% done)")));
						 }
					}

					return cdr;
				});

				if(!hasError && !cancellationToken.IsCancellationRequested) {
					substates[3].Status = "Simulating (processing results)...";
				}

				var dataSets = new AnalysisDataSet[] { modelConfig2.CompositionalStateSpaceData }.Concat(childDataSets).WhereNotNull();
				var analysisDataSet = new AnalysisDataSet(string.IsNullOrEmpty(experimentString) ? string.Empty : "Experiment " + experimentString, null, dataSets);

				if(propertyJobs.All(pj => pj.IsFinished)) {
					analysisDataSet.AddResult(new AnalysisResult("Status", "Finished"));
				} else if(hasError) {
					analysisDataSet.AddResult(new AnalysisResult("Status", "Error"));
				} else if(operationState.CancellationToken.IsCancellationRequested) {
					analysisDataSet.AddResult(new AnalysisResult("Status", "Cancelled" + (substates[2].Progress < 0.005f ? string.Empty : " (" + (substates[2].Progress * 100f).ToString("F0", CultureInfo.InvariantCulture) + "% done)")));
				} else if(timeoutCt != null) {
					if(timeoutCt.Value.IsCancellationRequested) {
						analysisDataSet.AddResult(new AnalysisResult("Status", "Timeout (" + timeout.ToString(CultureInfo.InvariantCulture) + "\u2009s" + (substates[2].Progress < 0.005f ? string.Empty : ", " + (substates[2].Progress * 100f).ToString("F0", CultureInfo.InvariantCulture) + "% done") + ")"));
					}
				}

				// The final poll wait that ended the loop is not counted as simulation time; the
				// result is clamped at 0.
				analysisDataSet.AddResult(new AnalysisResult("Simulation time", Math.Max(0.0, swJob.Elapsed.TotalSeconds - pollInterval / 1000.0), "s"));

				if(!hasError) {
					if(!operationState.CancellationToken.IsCancellationRequested) {
						substates[3].Progress = 1f;
						substates[3].Status = "Simulating (done).";
						substates[3].MarkCompleted();
					}
				}

				// Only the compositional state space data and result sets that are not empty are
				// counted; with none of them the run yields null.
				return analysisDataSet.DataSets.Any() ? analysisDataSet : null;
			} finally {
				isRunning = false;

				// In case an unhandled exception is thrown, prevent other analyses from crashing
				operationState.MarkCompleted();
			}
		}

		/// <summary>
		/// Creates the ad hoc importance functions for all properties that use rare event simulation with a given
		/// importance expression.
		/// </summary>
		private bool PrepareAdHocImportanceFunctions<T>(CompiledPropertyConfiguration[] propertyConfigs) where T : struct, IState<T> {
			for(int i = 0; i < propertyConfigs.Length; i++) {
				var propertyConfig = propertyConfigs[i];
				if(propertyConfig.RareEventSimulationMethod == RareEventSimulationMethod.None || propertyConfig.ImportanceExpressionIndex == -1) {
					continue;
				}

				// Reuse the importance function of an earlier property if possible
				bool shared = false;
				for(int j = 0; j < i; j++) {
					var otherConfig = propertyConfigs[j];
					if(propertyConfig.CanShareImportanceFunctionWith(otherConfig)) {
						propertyConfig.IncompleteImportanceFunction = otherConfig.IncompleteImportanceFunction;
						shared = true;
						break;
					}
				}

				if(!shared) {
					propertyConfig.IncompleteImportanceFunction = new AdHocImportanceFunction<T>(propertyConfig.ImportanceExpressionIndex, null, null);
				}
			}

			return true;
		}

		/// <summary>
		/// Explores the components of the model and derives compositional importance functions for all properties
		/// that use rare event simulation without a given importance expression.
		/// </summary>
		private bool PrepareCompositionalImportanceFunctions<T>(CompiledModelConfiguration<T> modelConfig, CompiledPropertyConfiguration[] propertyConfigs, string statusFormat, OperationState operationState, LocationErrorHandler leh) where T : struct, IState<T> {
			var network = (Network<T>)modelConfig.CompiledNetwork.Instantiate(true);
			OperationState[] substates = operationState.Bind(8f, 2f);

			try {
				modelConfig.CompositionalStateSpaceData = new AnalysisDataSet("Compositional state space");
				var exploration = ComponentExploration.ExploreComponents(network, modelConfig.GlobalProjection, modelConfig.ComponentProjections, modelConfig.CompositionalStateSpaceData, collectDiagnostics, statusFormat, substates[0], leh);
				if(exploration == null) {
					return false;
				}
				modelConfig.ComponentStates = exploration.Item1;
				SmallStateSpace[] componentStateSpaces = exploration.Item2;

				var swCalculation = Stopwatch.StartNew();
				OperationState[] propertySubstates = substates[1].Bind(propertyConfigs.Count(
					cpc => cpc.RareEventSimulationMethod != RareEventSimulationMethod.None && cpc.ImportanceExpressionIndex == -1));

				int substateIndex = 0;
				for(int i = 0; i < propertyConfigs.Length; i++) {
					var propertyConfig = propertyConfigs[i];
					if(propertyConfig.RareEventSimulationMethod == RareEventSimulationMethod.None || propertyConfig.ImportanceExpressionIndex != -1) {
						continue;
					}

					// Reuse the importance function of an earlier property if possible
					bool shared = false;
					// Only earlier properties are searched, so each shared function already exists
					// when it is reused; the shared property's progress substate is completed here
					// so the substate counter stays aligned.
					for(int j = 0; j < i; j++) {
						var otherConfig = propertyConfigs[j];
						if(propertyConfig.CanShareImportanceFunctionWith(otherConfig)) {
							propertyConfig.ImportanceFunctionMaxValue = otherConfig.ImportanceFunctionMaxValue;
							propertyConfig.ImportanceFunctionData = new AnalysisDataSet("Importance function");
							propertyConfig.ImportanceFunctionData.AddResult(new AnalysisResult("Type", "Automatic compositional"));
							propertyConfig.ImportanceFunctionData.AddResult(new AnalysisResult("Note", "Shared with property \"" + otherConfig.Name + "\""));
							propertyConfig.IncompleteImportanceFunction = otherConfig.IncompleteImportanceFunction;
							propertySubstates[substateIndex].Progress = 1f;
							propertySubstates[substateIndex].MarkCompleted();
							shared = true;
							break;
						}
					}
					if(shared) {
						substateIndex++;
						continue;
					}

					string propertyString = " for property \"" + propertyConfig.Name + "\"";
					OperationState[] stepStates = propertySubstates[substateIndex].Bind(7f, 3f);
					stepStates[0].Status = string.Format(statusFormat, "calculating values" + propertyString);

					double targetStateValue;
					double otherStateValue;
					Func<double, double, double, double> combineBranch;
					Func<double, double, double> combineTransitions;
					double convergenceThreshold;
					bool invertValues;
					switch(propertyConfig.ImportanceFunctionCalculation) {
						case ImportanceFunctionCalculation.Distance:
							// Distance counts the fewest steps to the target: target states are 0,
							// the others start at infinity, each branch adds one step, and the
							// smallest value over branches and transitions wins. It converges
							// exactly, so the threshold is 0.
							targetStateValue = 0.0;
							otherStateValue = double.PositiveInfinity;
							combineBranch = (currentValue, probability, targetValue) => Math.Min(currentValue, targetValue + 1.0);
							combineTransitions = Math.Min;
							convergenceThreshold = 0.0;
							invertValues = true;
							break;
						case ImportanceFunctionCalculation.Probability:
							// Probability estimates the reachability probability: target states
							// are 1, the others start at 0, branches add up weighted by
							// probability and the best transition wins. It converges only
							// approximately, so it stops below a 0.1% relative change.
							targetStateValue = 1.0;
							otherStateValue = 0.0;
							combineBranch = (currentValue, probability, targetValue) => currentValue + probability * targetValue;
							combineTransitions = Math.Max;
							convergenceThreshold = 0.001;
							invertValues = false;
							break;
						default:
							throw new InvalidOperationException();
					}

					// Initialise the values of the component states for each literal of the target set
					int componentCount = network.Components.Length;
					var targetStates = new BitSet[componentCount][];
					var values = new double[componentCount][][];
					int literalCount = propertyConfig.TargetSetLiteralOwners.Length;
					for(int c = 0; c < componentCount; c++) {
						targetStates[c] = new BitSet[literalCount];
						values[c] = new double[literalCount][];
						foreach(int literal in CompositionalImportanceFunction.GetComponentLiterals(propertyConfig.TargetSetLiteralOwners, c)) {
							targetStates[c][literal] = new BitSet(modelConfig.ComponentStates[c].Count);
							values[c][literal] = new double[modelConfig.ComponentStates[c].Count];
							for(int s = 0; s < modelConfig.ComponentStates[c].Count; s++) {
								if(network.GetBooleanExpressionValue(ref modelConfig.ComponentStates[c][s], propertyConfig.TargetSetLiteralIndices[literal])) {
									targetStates[c][literal][s] = true;
									values[c][literal][s] = targetStateValue;
								} else {
									values[c][literal][s] = otherStateValue;
								}
							}
						}
					}

					// Iterate the values until they converge
					for(int c = 0; c < componentCount; c++) {
						SmallStateSpace stateSpace = componentStateSpaces[c];
						foreach(int literal in CompositionalImportanceFunction.GetComponentLiterals(propertyConfig.TargetSetLiteralOwners, c)) {
							BitSet isTarget = targetStates[c][literal];
							double[] componentValues = values[c][literal];
							double maxChange;
							do {
								maxChange = 0.0;
								// Updating in place in reverse order lets values computed in this
								// sweep feed earlier states at once (Gauss-Seidel style), which
								// usually needs fewer sweeps than a full copy.
								for(int s = stateSpace.States.Length - 1; s >= 0; s--) {
									if(isTarget[s]) {
										continue;
									}

									double stateValue = otherStateValue;
									for(int t = stateSpace.States[s].TransitionIndex; t < stateSpace.States[s].TransitionIndex + stateSpace.States[s].TransitionCount; t++) {
										double transitionValue = otherStateValue;
										for(int b = stateSpace.Transitions[t].BranchIndex; b < stateSpace.Transitions[t].BranchIndex + stateSpace.Transitions[t].BranchCount; b++) {
											transitionValue = combineBranch(transitionValue, stateSpace.Branches[b].Probability, componentValues[stateSpace.Branches[b].TargetStateIndex]);
										}
										stateValue = combineTransitions(transitionValue, stateValue);
									}

									// A state with no transitions (a deadlock) keeps its initial
									// value instead of being overwritten with otherStateValue.
									if(stateSpace.States[s].TransitionCount != 0) {
										// The change is relative to the new value; an unchanged
										// value (such as 0 or positive infinity for a state that
										// cannot reach the target) adds no change.
										if(componentValues[s] != stateValue) {
											maxChange = Math.Max(maxChange, Math.Abs((componentValues[s] - stateValue) / stateValue));
										}
										componentValues[s] = stateValue;
									}
								}
							} while(maxChange > convergenceThreshold);
						}
					}

					stepStates[0].Progress = 1f;
					stepStates[0].MarkCompleted();
					stepStates[1].Status = string.Format(statusFormat, "discretising" + propertyString);

					// Make the values relative to the initial state
					for(int c = 0; c < componentCount; c++) {
						foreach(int literal in CompositionalImportanceFunction.GetComponentLiterals(propertyConfig.TargetSetLiteralOwners, c)) {
							double[] componentValues = values[c][literal];
							// State 0 of each component state space is taken as the initial state.
							double initialStateValue = componentValues[0];
							for(int s = 0; s < componentValues.Length; s++) {
								// Values are shifted so the initial state is 0 and anything less
								// important than it is clamped to 0. For Distance the sign is
								// flipped, so a state 3 steps from the target, when the initial
								// state is 5 steps away, gets 2.
								componentValues[s] = Math.Max(0.0, invertValues ? initialStateValue - componentValues[s] : componentValues[s] - initialStateValue);
								// Infinity minus infinity (an unreachable target in both the state
								// and the initial state) gives NaN, which would break the rounding
								// below.
								if(double.IsNaN(componentValues[s])) {
									componentValues[s] = 0.0;
								}
							}
						}
					}

					// Discretise the values into consecutive importance levels
					var importanceValues = new int[componentCount][][];
					var maxValues = new int[componentCount][];
					for(int c = 0; c < importanceValues.Length; c++) {
						importanceValues[c] = new int[literalCount][];
						maxValues[c] = new int[literalCount];
						foreach(int literal in CompositionalImportanceFunction.GetComponentLiterals(propertyConfig.TargetSetLiteralOwners, c)) {
							double[] componentValues = values[c][literal];
							int[] levels = importanceValues[c][literal] = new int[componentValues.Length];
							int maxLevel = 0;
							for(int s = 0; s < componentValues.Length; s++) {
								// Levels start at 1, so a state valued 0 (the initial state, or
								// anything below it) sits on level 1. Example: with precision
								// 0.25, a value of 0.6 rounds to 2 and lands on level 3.
								levels[s] = (int)Math.Round(componentValues[s] / propertyConfig.ImportanceFunctionPrecision) + 1;
								maxLevel = Math.Max(maxLevel, levels[s]);
							}

							// Remove levels that no state uses
							var usedLevels = new BitSet(maxLevel);
							for(int s = 0; s < levels.Length; s++) {
								// A value of l maps to level l + 1, so unused levels are recorded
								// at index l - 1; levelShifts[l] counts the unused levels below
								// level l + 1, so subtracting it closes the gaps. Example: levels
								// {1, 3, 4} give shifts {0, 1, 1, 1} and become {1, 2, 3}.
								usedLevels[levels[s] - 1] = true;
							}
							var levelShifts = new int[maxLevel];
							for(int l = 1; l < levelShifts.Length; l++) {
								levelShifts[l] = levelShifts[l - 1] + (usedLevels[l] ? 0 : 1);
							}
							for(int s = 0; s < levels.Length; s++) {
								levels[s] -= levelShifts[levels[s] - 1];
							}

							maxValues[c][literal] = levels.Max();
						}
					}

					// The maximum of the whole importance function comes from evaluating the
					// target set formula over the per-literal maxima. A literal with no single
					// owner (-1) is spread over all components, so its maxima are summed.
					propertyConfig.ImportanceFunctionMaxValue = (int)(Rational)propertyConfig.TargetSetFormula.Evaluate(literal => {
						if(propertyConfig.TargetSetLiteralOwners[literal] != -1) {
							return (Rational)maxValues[propertyConfig.TargetSetLiteralOwners[literal]][literal];
						}
						return (Rational)maxValues.Sum(mvs => mvs[literal]);
					});

					swCalculation.Stop();
					propertyConfig.ImportanceFunctionData = new AnalysisDataSet("Importance function");
					propertyConfig.ImportanceFunctionData.AddResult(new AnalysisResult("Type", "Automatic compositional"));
					if(collectDiagnostics) {
						propertyConfig.ImportanceFunctionData.AddResult(new AnalysisResult("Value calc. time", swCalculation.Elapsed.TotalSeconds, "s"));
						propertyConfig.ImportanceFunctionData.AddResult(new AnalysisResult("Max. value", propertyConfig.ImportanceFunctionMaxValue));
					}

					stepStates[1].Progress = 1f;
					stepStates[1].MarkCompleted();

					propertyConfig.IncompleteImportanceFunction = new CompositionalImportanceFunction<T>(modelConfig.ComponentStates, literalCount, propertyConfig.TargetSetFormula, propertyConfig.TargetSetLiteralOwners, importanceValues, null, null);
					substateIndex++;
				}

				// The target set information is no longer needed
				foreach(var propertyConfig in propertyConfigs) {
					if(propertyConfig.RareEventSimulationMethod != RareEventSimulationMethod.None && propertyConfig.ImportanceExpressionIndex == -1) {
						propertyConfig.TargetSetFormula = null;
						propertyConfig.TargetSetLiteralOwners = null;
						propertyConfig.TargetSetLiteralIndices = null;
					}
				}

				return true;
			} finally {
				operationState.MarkCompleted();
			}
		}

		/// <summary>
		/// Called by property jobs and queues a reallocation. These maps are read by the event
		/// loop, which handles all reallocation.
		/// </summary>
		public void ProcessSimulationJob(SimulationJob simJob) {
			simulationJobs.Add(simJob.Id, simJob);
			simulationJobPropertyJobs.Add(simJob.Id, simJob.ParentJob);
			jobThreads.Add(simJob, new List<int>());

			sequentializers.Add(simJob, new Sequentializer(this));

			eventQueue.Add(new ReallocationEvent(currentAllocationPhase));
		}

		/// <summary>
		/// Removing the job from jobThreads is what lets the next reallocation find and free its
		/// threads.
		/// </summary>
		public void TerminateSimulationJob(SimulationJob simJob) {
			simulationJobs.Remove(simJob.Id);
			jobThreads.Remove(simJob);
			sequentializers.Remove(simJob);

			eventQueue.Add(new ReallocationEvent(currentAllocationPhase));
		}

		public void ProcessResult(Worker worker, int thread, BatchResult result) {
			eventQueue.Add(new ResultEvent(worker, thread, result));
		}

		public void ProcessError(int propertyJob, string identifier, string message, Severity severity, ILocation location = null) {
			eventQueue.Add(new ErrorEvent(identifier, message, severity, location));
		}

		public void ProcessError(Worker worker, int thread, string identifier, string message, Severity severity) {
			eventQueue.Add(new ErrorEvent(identifier, message, severity, null));
		}

		public void ProcessDiagnostics(Worker worker, int thread, ThreadJobDiagnostics diagnostics) {
			eventQueue.Add(new DiagnosticsEvent(worker, thread, diagnostics));
		}

		public void OnWorkerStopped(Worker worker) {
			// Ignore
		}
	}
}
