/*
 * Defines the abstract base for simulation workers. A host is attached once through SetHost. After
 * that, the model, jobs and per-thread allowances are passed in through the abstract members. Stop
 * marks the worker inactive and tells the host.
 */
using System;

namespace Pelrifen.Simulation
{
    internal delegate bool PropertyTask(BatchResult result);

    internal abstract class Worker
    {
        protected readonly bool collectDiagnostics;
        protected IWorkerHost host;

        private bool isActive = true;

        protected Worker(bool collectDiagnostics)
        {
            this.collectDiagnostics = collectDiagnostics;
        }

        public virtual void SetHost(IWorkerHost host, int seed)
        {
            if (host == null)
                throw new ArgumentNullException("host");
            // A host can be attached only once; a second call throws even if it passes the same
            // host.
            if (this.host != null)
                throw new InvalidOperationException();

            this.host = host;            
        }

        /// <summary>
        /// Stop the job. No result will be available.
        /// All worker jobs must terminate after finitely many steps (after the workers stopped communication with the host).
        /// </summary>
        public virtual void Stop()
        {
            isActive = false;
            // A worker stopped before SetHost only becomes inactive, because there is no host to
            // notify.
            if (host != null)
                host.OnWorkerStopped(this);
        }
        public bool IsActive { get { return isActive; } }

        public abstract bool SetModel(CompiledModelConfiguration modelConfig);
        public abstract void SetJob(WorkerJob job, int[] threads, int initialAllowance);
        public abstract void IncrementAllowance(int jobId, int thread);
        public abstract string GetThreadDescription(int thread);
        public abstract int ThreadCount { get; }
    }
}
