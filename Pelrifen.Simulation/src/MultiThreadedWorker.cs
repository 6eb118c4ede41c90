/*
 * Spreads work over several single-threaded child workers, one per thread, and presents them to
 * its own host as one worker with many threads. Children report results, diagnostics and errors
 * back to this object as their host; these calls only enqueue events, and a dedicated dispatcher
 * thread started in the constructor takes them off the queue and forwards them with the child's
 * index as the thread number. SetHost must come before any child reports, since the dispatcher
 * forwards to the host without a check; SetModel may be called once. Stopping stops every child,
 * and the dispatcher ends after the last child goes inactive and the queue is drained.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation {
	internal sealed class MultiThreadedWorker : Worker, IWorkerHost {
		/// <summary>
		/// A one-element array holding 0: each child has a single thread, so jobs are always routed
		/// to its thread 0.
		/// </summary>
		private static readonly int[] SingleThread = new int[1];

		private readonly CancellationTokenSource cancelThread = new();
		private readonly SingleThreadedWorker[] workers;
		/// <summary>
		/// Maps each child to its index, which becomes the thread number reported upward; the
		/// thread number a child passes is always ignored.
		/// </summary>
		private readonly Dictionary<Worker, int> threadIndices;
		/// <summary>
		/// The only channel from child threads to the dispatcher thread, so the host is called from
		/// one thread in queue order.
		/// </summary>
		private readonly BlockingCollection<Event> eventQueue;
		private CompiledModelConfiguration? modelConfig;
		private bool yieldMode;

		private abstract class Event {
			protected Event() { }
		}

		private sealed class ResultEvent : Event {
			public ResultEvent(int thread, BatchResult result) {
				ArgumentOutOfRangeException.ThrowIfNegative(thread);
				ArgumentNullException.ThrowIfNull(result);
				this.Thread = thread;
				this.Result = result;
			}

			public int Thread { get; }
			public BatchResult Result { get; }
		}

		private sealed class ErrorEvent : Event {
			public ErrorEvent(int thread, string identifier, string message, Severity severity) {
				ArgumentOutOfRangeException.ThrowIfNegative(thread);
				ArgumentNullException.ThrowIfNull(identifier);
				ArgumentNullException.ThrowIfNull(message);
				this.Thread = thread;
				this.Identifier = identifier;
				this.Message = message;
				this.Severity = severity;
			}

			public int Thread { get; }
			public string Identifier { get; }
			public string Message { get; }
			public Severity Severity { get; }
		}

		private sealed class DiagnosticsEvent : Event {
			public DiagnosticsEvent(int thread, ThreadJobDiagnostics diagnostics) {
				ArgumentOutOfRangeException.ThrowIfNegative(thread);
				ArgumentNullException.ThrowIfNull(diagnostics);
				this.Thread = thread;
				this.Diagnostics = diagnostics;
			}

			public int Thread { get; }
			public ThreadJobDiagnostics Diagnostics { get; }
		}

		/// <summary>
		/// Children are registered in creation order, so their indices run 0 to threadCount - 1.
		/// </summary>
		public MultiThreadedWorker(int threadCount, bool collectDiagnostics) : base(collectDiagnostics) {
			ArgumentOutOfRangeException.ThrowIfNegativeOrZero(threadCount);
			this.workers = new SingleThreadedWorker[threadCount];
			this.threadIndices = new Dictionary<Worker, int>(this.workers.Length);
			for (int i = 0; i < this.workers.Length; i++) {
				var worker = new SingleThreadedWorker(collectDiagnostics);
				this.workers[i] = worker;
				this.threadIndices.Add(worker, this.threadIndices.Count);
			}

			this.eventQueue = new BlockingCollection<Event>();
			// Starts the dispatcher at once; it blocks on the empty queue until children report.
			var thread = new Thread(() => this.Run());
			thread.Start();
		}

		public override void SetHost(IWorkerHost host, int seed) {
			base.SetHost(host, seed);
			// Child seeds are drawn from one generator seeded with the given seed, so the same
			// seed gives every child the same seed on each run.
			var rng = new Random(seed);
			foreach (var worker in this.workers) {
				worker.SetHost(this, rng.Next());
			}
		}

		public override bool SetModel(CompiledModelConfiguration modelConfig) {
			ArgumentNullException.ThrowIfNull(modelConfig);
			if (this.modelConfig is not null) {
				throw new InvalidOperationException();
			}

			this.modelConfig = modelConfig;

			bool parallel = true;
			// Every child is given the model even after one returns false, since the compound
			// assignment does not short-circuit; the result is true only if all children return
			// true.
			foreach (var worker in this.workers) {
				parallel &= worker.SetModel(modelConfig);
			}

			return parallel;
		}

		public override void SetJob(WorkerJob? job, int[] threads, int initialAllowance) {
			ArgumentNullException.ThrowIfNull(threads);
			// A single learner factory is created here and handed to every child through the
			// shared job object, so children learn into the same factory; it is built by
			// reflection because the state type is only known from the compiled network.
			if (job is not null && job.LearningMethod != LearningMethod.None && job.LearnerFactory is null) {
				job.LearnerFactory = this.GetType()
					.GetMethod(nameof(this.CreateMultithreadedLearner), BindingFlags.NonPublic | BindingFlags.Instance)!
					.MakeGenericMethod(this.modelConfig!.CompiledNetwork.StateType)
					.Invoke(this, [job!]);
			}

			// Indices are checked one by one, so children listed before an out-of-range index
			// already hold the job when the exception is thrown.
			foreach (int thread in threads) {
				if (thread >= 0 && thread < this.workers.Length) {
					this.workers[thread].SetJob(job, SingleThread, initialAllowance);
				} else {
					throw new ArgumentException(null, nameof(threads));
				}
			}

			// A job that needs no runs switches on yielding after each result, in ProcessResult.
			this.yieldMode = job is not null && job.MaxNeededRunCount == 0;
		}

		/// <summary>
		/// The learner's random generators are seeded from the job seed plus a fixed offset plus a
		/// per-learner seed, so they are repeatable for the same job seed.
		/// </summary>
		private object CreateMultithreadedLearner<T>(WorkerJob job) where T : struct, IState<T> {
			var learningMethod = job.LearningMethod;
			var learningConfiguration = job.LearningConfiguration;

			var learnerFactory = ILearnerFactory<T>.Create(
				learningMethod,
				learningConfiguration,
				(int seed) => GetRNG(job.RNGType, job.Seed + 901507630 + seed),
				true,
				learningConfiguration.LearnDistributedScheduler ? this.modelConfig!.ComponentProjections : null,
				learningConfiguration.LearnPartiallyObservingScheduler ? this.modelConfig!.ObservableProjection : null);

			return learnerFactory;
		}

		public override void IncrementAllowance(int jobId, int thread) {
			if (thread >= 0 && thread < this.workers.Length) {
				this.workers[thread].IncrementAllowance(jobId, 0);
			} else {
				throw new ArgumentException(null, nameof(thread));
			}
		}

		private void Run() {
			while (true) {
				Event e;
				try {
					// After cancellation Take throws at once on every call, so from then on each
					// loop takes one event with TryTake; this drains the queue before the final
					// stop report.
					e = this.eventQueue.Take(this.cancelThread.Token);
				} catch (OperationCanceledException) {
					if (!this.eventQueue.TryTake(out e!)) {
						// Reports this worker's own stop to the base class only after every queued
						// event has been forwarded.
						base.Stop();
						return;
					}
				}

				switch (e) {
					case ResultEvent resultEvent:
						this.host!.ProcessResult(this, resultEvent.Thread, resultEvent.Result);
						break;
					case DiagnosticsEvent diagnosticsEvent:
						this.host!.ProcessDiagnostics(this, diagnosticsEvent.Thread, diagnosticsEvent.Diagnostics);
						break;
					case ErrorEvent errorEvent:
						this.host!.ProcessError(this, errorEvent.Thread, errorEvent.Identifier, errorEvent.Message, errorEvent.Severity);
						break;
					default:
						throw new NotSupportedException();
				}
			}
		}

		/// <summary>
		/// Only asks children to stop; the dispatcher ends later, through OnWorkerStopped.
		/// </summary>
		public override void Stop() {
			foreach (var worker in this.workers) {
				worker.Stop();
			}
		}

		public void ProcessResult(Worker worker, int thread, BatchResult result) {
			this.eventQueue.Add(new ResultEvent(this.threadIndices[worker], result));
			if (this.yieldMode) {
				Thread.Yield();
			}
		}

		public void ProcessDiagnostics(Worker worker, int thread, ThreadJobDiagnostics diagnostics) {
			this.eventQueue.Add(new DiagnosticsEvent(this.threadIndices[worker], diagnostics));
		}

		public void ProcessError(Worker worker, int thread, string identifier, string message, Severity severity) {
			this.eventQueue.Add(new ErrorEvent(this.threadIndices[worker], identifier, message, severity));
		}

		/// <summary>
		/// Called once per stopping child; the queue keeps accepting events until the dispatcher
		/// ends, so a child's last reports are not lost.
		/// </summary>
		public void OnWorkerStopped(Worker worker) {
			// Once the last child is inactive, the dispatcher is stopped; it forwards the remaining
			// events and then reports this worker's own stop.
			if (this.workers.All(w => !w.IsActive)) {
				this.cancelThread.Cancel();
			}
		}

		public override string GetThreadDescription(int thread) {
			// Thread numbers are shown 1-based, so thread 0 is described as "thread 1".
			return "thread " + (thread + 1).ToString(CultureInfo.InvariantCulture);
		}

		public override int ThreadCount => this.workers.Length;
	}
}
