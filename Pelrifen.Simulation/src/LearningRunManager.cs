/*
 * Drives a nonlinear simulation run that must first finish a learning phase. The first PerformRun
 * call while the run is in that phase executes all learning runs, reports progress and elapsed
 * time through the error handler, and clears the phase flag. Every call then performs one run and
 * returns one value per property evaluator, in their order. With diagnostics enabled, run lengths
 * are averaged.
 */
using System.Diagnostics;
using System.Globalization;
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation;

internal sealed class LearningRunManager<T> : RunManager<T> where T : struct, IState<T>
{
    private readonly NonlinearSHASimulationRun<T> run;
    private readonly PropertyRunEvaluator<T>[] propertyEvaluators;
    private readonly Action<string, string, Severity> errorHandler;
    private int completedRunCount = 0;
    private double diagnosticsAverageRunLength = 0;

    public LearningRunManager(SimulationRun<T> run, PropertyRunEvaluator<T>[] propertyEvaluators,
        Action<string, string, Severity> errorHandler, bool collectDiagnostics) : base(run, collectDiagnostics)
    {
        ArgumentNullException.ThrowIfNull(propertyEvaluators);
        // The cast throws InvalidCastException for any other run type.
        this.run = (NonlinearSHASimulationRun<T>)run;
        this.propertyEvaluators = propertyEvaluators;
        this.errorHandler = errorHandler;
    }

    public override double[] PerformRun()
    {
        if (run.isInLearningPhase)
        {
            var watch = Stopwatch.StartNew();
            // Loops while the counter is at least 0, so N remaining runs give N + 1 runs and leave
            // the counter at −1.
            while (run.remainingLearningRuns >= 0)
            {
                run.Run();
                // Reports at each nonzero multiple of 1000.
                if (run.remainingLearningRuns % 1000 == 0 && run.remainingLearningRuns != 0)
                    errorHandler.Invoke(string.Empty, run.remainingLearningRuns.ToString(CultureInfo.InvariantCulture) + " learning runs remaining.", Severity.Info);
                --run.remainingLearningRuns;
            }
            run.isInLearningPhase = false;
            watch.Stop();
            // Rounded to tenths of a second: 1234 ms gives 1284 / 100 = 12, shown as 1.2 s.
            errorHandler.Invoke(string.Empty, "Learning runs took "
                + ((watch.ElapsedMilliseconds + 50) / 100 / 10d).ToString("F1", CultureInfo.InvariantCulture) + "\u202Fs to complete.", Severity.Info);
        }

        run.Run();
        ++completedRunCount;
        if (CollectDiagnostics)
            diagnosticsAverageRunLength += (run.CurrentState.currentRunLength - diagnosticsAverageRunLength) / completedRunCount;

        return Array.ConvertAll(propertyEvaluators, pe => pe.CurrentValue);
    }

    public override string RunType => Run.RunType;

    /// <summary>
    /// Returns NaN before any measured run.
    /// </summary>
    public override double AverageRunLength => completedRunCount == 0 ? double.NaN : diagnosticsAverageRunLength;
}
