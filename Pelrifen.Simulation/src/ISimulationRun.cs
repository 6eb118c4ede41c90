using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Method called when results of a simulation run of a property are
    /// ready. The result is only valid if there are no errors.
    /// </summary>
    public delegate void SimulationRunResultHandler(int propertyEvaluatorIndex, double result);

    /// <summary>
    /// Provides the interface to perform simulation runs of a property.
    /// </summary>
    public interface ISimulationRun
    {
        /// <summary>
        /// Performs a simulation run and reports the results to the given handler.
        /// </summary>
        void PerformRun(SimulationRunResultHandler resultHandler);

        /// <summary>
        /// RunType names the kind of run; AverageRunLength reports the mean length of runs
        /// performed.
        /// </summary>
        string RunType { get; }
        double AverageRunLength { get; }
    }
}
