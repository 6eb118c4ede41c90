namespace Pelrifen.Simulation
{
    using System;
    using Pelrifen.Exploration;

    /// <summary>
    /// Abstract base class for run managers.
    /// </summary>
    /// <typeparam name="T">The type of the state of the model to be simulated.</typeparam>
    internal abstract class RunManager<T>
        where T : struct, IState<T>
    {
        /// <summary>
        /// The simulation run to use. Shared with the concrete run manager.
        /// </summary>
        protected readonly SimulationRun<T> Run;

        /// <summary>
        /// Whether to collect diagnostics of the run manager.
        /// Shared with the concrete run manager.
        /// </summary>
        protected readonly bool CollectDiagnostics;

        /// <summary>
        /// Initializes a new <see cref="RunManager{T}"/> instance.
        /// </summary>
        /// <param name="run">The simulation run to use.</param>
        /// <param name="collectDiagnostics">
        /// Whether to collect diagnostics of the run manager.
        /// </param>
        protected RunManager(SimulationRun<T> run, bool collectDiagnostics)
        {
            // Run is shared with the subclasses and used in every run, so it must be set here.
            if (run == null)
            {
                throw new ArgumentNullException(nameof(run));
            }

            this.Run = run;
            this.CollectDiagnostics = collectDiagnostics;
        }

        /// <summary>
        /// Performs one simulation run.
        /// </summary>
        /// <returns>
        /// The simulation result.
        /// For single-property simulations with a fixed splitting level,
        /// a one-element array containing the probability of that property.
        /// For multi-property simulations with a fixed splitting level,
        /// an n-element array containing the probability of that property,
        /// if the index property is bound to -1, or 1 or 0 depending on
        /// whether the index property is bound to the index of the
        /// property in the array.
        /// For simulations with an importance function, currently always
        /// a one-element array containing an estimate for the probability of
        /// property number 0.
        /// </returns>
        public abstract double[] PerformRun();

        /// <summary>
        /// Gets the average run length observed. Available only if
        /// <see cref="CollectDiagnostics"/> was passed true.
        /// </summary>
        public abstract double AverageRunLength { get; }

        /// <summary>
        /// Gets a string describing the run type.
        /// </summary>
        public abstract string RunType { get; }
    }
}
