/*
 * Abstract simulation worker that is connected to one IWorkerHost, then given a model and jobs
 * with run allowances per thread, and reports back through that host. SetHost can succeed only
 * once, and Stop clears IsActive and notifies the host. GetRNG builds the seeded random generator
 * that a job's RNGType names.
 */
using MathNet.Numerics.LinearAlgebra.Double;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using System;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.ExceptionServices;

namespace Pelrifen.Simulation {
    internal abstract class Worker {
        protected readonly bool collectDiagnostics;
        protected IWorkerHost host;
        private bool isActive = true;

        protected Worker(bool collectDiagnostics) {
            this.collectDiagnostics = collectDiagnostics;
        }

        /// <summary>
        /// The base ignores seed; a second call throws InvalidOperationException, even with the
        /// same host.
        /// </summary>
        public virtual void SetHost(IWorkerHost host, int seed) {
            if (host == null) throw new ArgumentNullException(nameof(host));
            if (this.host != null) throw new InvalidOperationException();
            this.host = host;
        }

        public abstract bool SetModel(CompiledModelConfiguration modelConfig);

        public abstract void SetJob(WorkerJob job, int[] threads, int initialAllowance);

        public abstract void IncrementAllowance(int jobId, int thread);

        /// <summary>
        /// Before SetHost the host is null, and Stop only clears IsActive.
        /// </summary>
        public virtual void Stop() {
            isActive = false;
            host?.OnWorkerStopped(this);
        }

        public bool IsActive => isActive;

        public abstract string GetThreadDescription(int thread);

        public abstract int ThreadCount { get; }
        
        /// <summary>
        /// Every RNGType member has a case, so the NotImplementedException is reached only by
        /// values outside the enum, such as a bad byte read by WorkerJob.
        /// </summary>
        protected static System.Random GetRNG(RNGType type, int seed) {
            switch (type) {
                // The false argument creates MathNet generators without their thread-safe locking,
                // so each instance must stay on one thread.
                case RNGType.MersenneTwister: return new MathNet.Numerics.Random.MersenneTwister(seed, false);
                case RNGType.XorShift: return new MathNet.Numerics.Random.Xorshift(seed, false);
                case RNGType.MCG31: return new MathNet.Numerics.Random.Mcg31m1(seed, false);
                case RNGType.MCG59: return new MathNet.Numerics.Random.Mcg59(seed, false);
                case RNGType.WH1982: return new MathNet.Numerics.Random.WH1982(seed, false);
                case RNGType.WH2006: return new MathNet.Numerics.Random.WH2006(seed, false);
                case RNGType.MRG32: return new MathNet.Numerics.Random.Mrg32k3a(seed, false);
                case RNGType.Fibonacci: return new MathNet.Numerics.Random.Palf(seed, false);
                case RNGType.Subtractive: return new System.Random(seed);
                default: throw new NotImplementedException();
            }
        }
    }
}
