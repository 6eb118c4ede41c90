namespace Pelrifen.Simulation
{
    using System;
    using Pelrifen.Exploration;

    /// <summary>
    /// Runs simulations until all property results are determined.
    /// </summary>
    /// <typeparam name="T">The type of the state of the model to be simulated.</typeparam>
    internal sealed class MonteCarloRunManager<T> : RunManager<T>
        where T : struct, IState<T>
    {
        private readonly PropertyRunEvaluator<T>[] propertyEvaluators;

        private int completedRunCount;
        private double diagnosticsAverageRunLength;

        /// <summary>
        /// Initializes a new <see cref="MonteCarloRunManager{T}"/> instance.
        /// </summary>
        /// <param name="run">The simulation run to use.</param>
        /// <param name="propertyEvaluators">An array of <see cref="PropertyRunEvaluator{T}"/> instances to evaluate.</param>
        /// <param name="collectDiagnostics">
        /// Whether to collect diagnostics of the run manager.
        /// </param>
        public MonteCarloRunManager(SimulationRun<T> run, PropertyRunEvaluator<T>[] propertyEvaluators, bool collectDiagnostics)
            : base(run, collectDiagnostics)
        {
            if (propertyEvaluators is null)
            {
                throw new ArgumentNullException(nameof(propertyEvaluators));
            }

            this.propertyEvaluators = propertyEvaluators;
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">
        /// This very run manager is recursively used (use a new instance instead,
        /// see <see cref="SimulationRun{T}.CreateClone()"/>) or a simulation step
        /// failed during the run.
        /// </exception>
        public override double[] PerformRun()
        {
            this.Run.Run();
            this.completedRunCount++;

            if (this.CollectDiagnostics)
            {
                // Running mean: each new length moves the mean by (x - mean) / n. Example: lengths
                // 4 and 8 give 4, then 4 + (8 - 4) / 2 = 6.
                this.diagnosticsAverageRunLength += (this.Run.CurrentState.currentRunLength - this.diagnosticsAverageRunLength) / this.completedRunCount;
            }

            // One value per evaluator, in the same order as the array passed to the constructor.
            return Array.ConvertAll(this.propertyEvaluators, pe => pe.CurrentValue);
        }

        /// <inheritdoc />
        public override double AverageRunLength => this.completedRunCount == 0 ? double.NaN : this.diagnosticsAverageRunLength;

        /// <inheritdoc />
        public override string RunType => this.Run.RunType;
    }
}
