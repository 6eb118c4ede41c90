using System;

namespace Pelrifen.Simulation {

    // worker job that additionally stores a parent job, weight, and max parallelism value
    internal sealed class SimulationJob : WorkerJob {

        private readonly int parentJob;
        private readonly int weight;
        private readonly int maxParallelism;

        // private constructor for the job terminator
        private SimulationJob()
            : base(-1) {
            parentJob = -1;
            weight = -1;
            maxParallelism = -1;
        }

        // real constructor with parameter checks
        public SimulationJob(int parentJob, int weight = 1, int maxParallelism = 0)
            : base(nextId = nextId + 1) {
            // The weight must be positive. A maxParallelism of 0 is allowed.
            if (parentJob < 0) throw new ArgumentOutOfRangeException("parentJob");
            if (weight <= 0) throw new ArgumentOutOfRangeException("weight");
            if (maxParallelism < 0) throw new ArgumentOutOfRangeException("maxParallelism");
            this.parentJob = parentJob;
            this.weight = weight;
            this.maxParallelism = maxParallelism;
        }

        // properties only return field variables
        public int ParentJob { get { return parentJob; } }
        public int Weight { get { return weight; } }
        public int MaxParallelism { get { return maxParallelism; } }

        // singleton representing a job terminator
        public static readonly SimulationJob NullJob = new SimulationJob();

        static int nextId = 0;
    }
}
