/*
 * Produces a point estimate without error bounds. Observations are counted until the run count is
 * reached, the estimate is the mean of the tracked sample distribution, and the interval is that
 * single value passed through scheduler sampling.
 */
using System;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation;

internal sealed class FixedNumberOfRunsEvaluator : PropertyEvaluator
{
    public const long DefaultRunCount = 10000;
    internal const string DefaultRunCountString = "10000";

    private readonly long runCount;

    /// <summary>
    /// Falls back to 10000 runs when none is configured.
    /// </summary>
    public FixedNumberOfRunsEvaluator(StatisticsConfiguration config) : base(config, true) =>
        runCount = config.RunCount ?? DefaultRunCount;

    public override bool Evaluate(double observation, bool moreObservationsReady)
    {
        Evaluate(observation);
        return !IsFinished;
    }

    public override double CurrentEstimate => sampleDistribution.Mean;

    public override DoubleInterval CurrentInterval => MakeSchedulerSamplingInterval(new DoubleInterval(CurrentEstimate));

    public override AnalysisDataSet GetStatisticalStatement() => new(StatisticalStatementLabel,
        new AnalysisResult("Statement", "No error bounds (point estimate)"));

    public override bool IsFinished => ObservationCount >= runCount;

    /// <summary>
    /// Capped at 1 when the observations exceed the run count.
    /// </summary>
    public override float Progress => MathF.Min(1, (float)ObservationCount / runCount);

    public override long NumberOfRuns => runCount;

    public override StatisticalEvaluationMethod Method => StatisticalEvaluationMethod.None;

    public override bool IsSound => false;

    public sealed class Info : PropertyEvaluatorInfo
    {
        /// <summary>
        /// Accepts any configuration.
        /// </summary>
        public override PropertyEvaluator? Instantiate(StatisticsConfiguration config) => new FixedNumberOfRunsEvaluator(config);
    }
}
