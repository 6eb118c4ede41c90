/*
 * A work item that carries a parent job, a positive weight and a non-negative parallelism cap.
 * Each job gets an id from a shared counter. NullJob is a sentinel with id -1 and every field -1,
 * and it is the only instance that bypasses the constructor checks.
 */
using System;

namespace Pelrifen.Simulation
{
    sealed class SimulationJob : WorkerJob
    {
        /// <summary>
        /// Pre-increment makes the first regular job's id 1; NullJob takes its -1 directly and uses
        /// no counter value.
        /// </summary>
        static int nextId = 0;
        public static readonly SimulationJob NullJob = new SimulationJob();

        readonly int parentJob;
        readonly int weight;
        readonly int maxParallelism;
        
        // NullJob constructor
        SimulationJob()
            : base(-1)
        {
            this.parentJob = -1;
            this.weight = -1;
            this.maxParallelism = -1;
        }

        public SimulationJob(int parentJob, int weight = 1, int maxParallelism = 0)
            : base(++nextId)
        {
            if (parentJob < 0)
                throw new ArgumentOutOfRangeException(nameof(parentJob));
            if (weight <= 0)
                throw new ArgumentOutOfRangeException(nameof(weight));
            if (maxParallelism < 0)
                throw new ArgumentOutOfRangeException(nameof(maxParallelism));
            this.parentJob = parentJob;
            this.weight = weight;
            this.maxParallelism = maxParallelism;
        }

        public int ParentJob => parentJob;
        public int Weight => weight;
        public int MaxParallelism => maxParallelism;
    }

}
