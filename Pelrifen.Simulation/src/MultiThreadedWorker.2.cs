/*
 * Runs several single-threaded workers side by side and presents them to its own host as one
 * worker, with one thread per inner worker. It acts as host for every inner worker: their result,
 * diagnostics and error callbacks are wrapped as events in a blocking queue. One dedicated thread,
 * started by the constructor, takes those events in order and forwards them to the outer host, so
 * the outer host receives these calls from that thread alone. SetHost passes this object, with a
 * derived seed, to each inner worker. Once every inner worker is inactive, the dispatcher is
 * cancelled and the base Stop runs; the dispatcher still forwards events that were already queued
 * before it returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;
using Pelrifen.StateSpace;
using Pelrifen.Modularity;
using System.Globalization;
using System.Linq;

namespace Pelrifen.Simulation
{
  internal sealed class MultiThreadedWorker : Worker, IWorkerHost
  {
    private readonly SingleThreadedWorker[] workers;
    /// <summary>
    /// Maps each inner worker to its position in workers; reported thread numbers come from here,
    /// not from the thread argument the worker passes in.
    /// </summary>
    private readonly Dictionary<Worker, int> threadIndices;

    /// <summary>
    /// Base of the three kinds of queued callback; each subclass carries the outer thread index and
    /// the callback's arguments.
    /// </summary>
    private abstract class Event
    {
      protected Event()
      { }
    }

    private sealed class ResultEvent : Event
    {
      private readonly int thread;
      private readonly BatchResult result;


      public ResultEvent(int thread, BatchResult result)
      {
        if (thread < 0)
          throw new ArgumentOutOfRangeException(nameof(thread));
        if (result == null)
          throw new ArgumentNullException(nameof(result));

        this.thread = thread;
        this.result = result;
      }

      public int Thread { get { return thread; } }
      public BatchResult Result { get { return result; } }
    }

    private sealed class ErrorEvent : Event
    {
      private readonly int thread;
      private readonly string identifier;
      private readonly string message;
      private readonly Severity severity;


      public ErrorEvent(int thread, string identifier, string message, Severity severity)
      {
        if (thread < 0)
          throw new ArgumentOutOfRangeException(nameof(thread));
        if (identifier == null)
          throw new ArgumentNullException(nameof(identifier));
        if (message == null)
          throw new ArgumentNullException(nameof(message));

        this.thread = thread;
        this.identifier = identifier;
        this.message = message;
        this.severity = severity;
      }

      public int Thread { get { return thread; } }
      public string Identifier { get { return identifier; } }
      public string Message { get { return message; } }
      public Severity Severity { get { return severity; } }
    }

    private sealed class DiagnosticsEvent : Event
    {
      private readonly int thread;
      private readonly ThreadJobDiagnostics diagnostics;


      public DiagnosticsEvent(int thread, ThreadJobDiagnostics diagnostics)
      {
        if (thread < 0)
          throw new ArgumentOutOfRangeException(nameof(thread));
        if (diagnostics == null)
          throw new ArgumentNullException(nameof(diagnostics));

        this.thread = thread;
        this.diagnostics = diagnostics;
      }

      public int Thread { get { return thread; } }
      public ThreadJobDiagnostics Diagnostics { get { return diagnostics; } }
    }


    private readonly BlockingCollection<Event> eventQueue;
    private readonly CancellationTokenSource cancelThread = new CancellationTokenSource();


    public MultiThreadedWorker(int threadCount, bool collectDiagnostics)
      : base(collectDiagnostics)
    {
      if (threadCount <= 0)
        throw new ArgumentOutOfRangeException(nameof(threadCount));

      this.workers = new SingleThreadedWorker[threadCount];
      this.threadIndices = new Dictionary<Worker, int>(this.workers.Length);
      for (int i = 0; i < workers.Length; i++)
      {
        var worker = new SingleThreadedWorker(collectDiagnostics);
        this.workers[i] = worker;
        // threadIndices.Count equals i at this point, so each worker's index is its array
        // position.
        this.threadIndices.Add(worker, this.threadIndices.Count);
      }
      this.eventQueue = new BlockingCollection<Event>();
      // The dispatcher is a foreground thread and keeps running until OnWorkerStopped cancels it
      // and the queue has been emptied.
      var workerThread = new Thread(() => this.Run());
      workerThread.Start();
    }

    public override void SetHost(IWorkerHost host, int seed)
    {
      base.SetHost(host, seed);
      // All inner seeds come from one Random seeded with seed, so the same seed always yields the
      // same per-worker seeds: worker 0 gets the first Next(), worker 1 the second, and so on.
      var rand = new Random(seed);
      foreach (var worker in this.workers)
        worker.SetHost(this, rand.Next());
    }

    public override bool SetModel(CompiledModelConfiguration modelConfig)
    {
      bool success = true;
      foreach (var worker in this.workers)
      {
        // &= does not short-circuit, so every worker receives the model even after one fails; the
        // result is true only if all of them succeed.
        success &= worker.SetModel(modelConfig);
      }
      return success;
    }

    private static readonly int[] SingleThread = new int[] { 0 };
    public override void SetJob(WorkerJob job, int[] threads, int initialAllowance)
    {
      if (threads == null)
        throw new ArgumentNullException(nameof(threads));

      foreach (var thread in threads)
      {
        if (thread < 0 || thread >= this.workers.Length)
          throw new ArgumentException();
        // Each inner worker has one thread, so the outer index selects the worker and the job
        // always goes to that worker's thread 0. An out-of-range index throws only when it is
        // reached, after earlier listed workers already have the job.
        this.workers[thread].SetJob(job, SingleThread, initialAllowance);
      }
    }

    public override void IncrementAllowance(int jobId, int thread)
    {
      if (thread < 0 || thread >= this.workers.Length)
        throw new ArgumentException();
      this.workers[thread].IncrementAllowance(jobId, 0);
    }

    private void Run()
    {
      while (true)
      {
        Event evt;
        try
        {
          // Blocks until an event arrives. After cancellation, the catch takes whatever is still
          // queued one event at a time and returns only when the queue is empty, so events added
          // before cancellation are still forwarded.
          evt = this.eventQueue.Take(this.cancelThread.Token);
        }
        catch (OperationCanceledException)
        {
          if (!this.eventQueue.TryTake(out evt))
            return;
        }
        if (evt is ResultEvent resultEvent)
        {
          this.host.ProcessResult(this, resultEvent.Thread, resultEvent.Result);
        }
        else if (evt is DiagnosticsEvent diagnosticsEevent)
        {
          this.host.ProcessDiagnostics(this, diagnosticsEevent.Thread, diagnosticsEevent.Diagnostics);
        }
        else if (evt is ErrorEvent errorEvent)
        {
          this.host.ProcessError(this, errorEvent.Thread, errorEvent.Identifier, errorEvent.Message, errorEvent.Severity);
        }
        else
        {
          // Any event that is not one of the three known kinds ends the loop and throws.
          break;
        }
      }
      throw new InvalidOperationException();
    }

    public override void Stop()
    {
      foreach (SingleThreadedWorker worker in this.workers)
      {
        worker.Stop();
      }
    }

    public void ProcessResult(Worker worker, int thread, BatchResult result)
    {
      eventQueue.Add(new ResultEvent(this.threadIndices[worker], result));
      // Gives up the rest of the time slice after queuing a result, letting other threads such as
      // the dispatcher run.
      Thread.Yield();
    }

    public void ProcessDiagnostics(Worker worker, int thread, ThreadJobDiagnostics diagnostics)
    {
      eventQueue.Add(new DiagnosticsEvent(this.threadIndices[worker], diagnostics));
    }

    public void ProcessError(Worker worker, int thread, string identifier, string message, Severity severity)
    {
      eventQueue.Add(new ErrorEvent(this.threadIndices[worker], identifier, message, severity));
    }

    public void OnWorkerStopped(Worker worker)
    {
      // Only the call that finds every worker inactive cancels the dispatcher and stops the base
      // worker; earlier calls do nothing.
      if (this.workers.All(w => !w.IsActive))
      {
        this.cancelThread.Cancel();
        base.Stop();
      }
    }

    public override string GetThreadDescription(int thread)
    {
      // Thread indices are zero-based, but descriptions count from one, so thread 0 is described
      // as "thread 1".
      return "thread " + (thread + 1).ToString(CultureInfo.InvariantCulture);
    }

    public override int ThreadCount { get { return this.workers.Length; } }
  }
}
