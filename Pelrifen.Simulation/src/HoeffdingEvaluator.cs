/*
 * Bounds the mean of a distribution on [a, b] with Hoeffding's inequality. With a fixed run count
 * the half-width follows from the inequality; with a target half-width the run count is derived
 * instead, and base IsFinished then stops at that count. The interval is the running mean ± ε,
 * recomputed from the current observation count, so it narrows as observations arrive. Info needs
 * finite, ordered bounds and absolute error.
 */
namespace Pelrifen.Simulation;

internal sealed class HoeffdingEvaluator : ConfidenceIntervalEvaluator
{
    private readonly double epsilon;
    private readonly double a; // lower bound
    private readonly double b; // upper bound
    private double sampleMean = 0;

    private HoeffdingEvaluator(StatisticsConfiguration config) : base(config, 0)
    {
        a = config.DistributionSupport.LowerBound;
        b = config.DistributionSupport.UpperBound;
        if (runCount == null)
        {
            // Assumes  config.ErrorType == StatisticsErrorType.Absolute (see Info)
            epsilon = Math.Min(config.HalfWidth!.Value, 1);
            // Example on [0, 1] at 0.95 with ε = 0.05: ln 40 / 0.005 ≈ 737.8, which gives 738
            // runs.
            runCount = HoeffdingsInequality.CalculateNumberOfRuns(confidence, epsilon, a, b);
        }
        else
        {
            epsilon = HoeffdingsInequality.CalculateEpsilon(runCount.Value, confidence, a, b);
        }
    }

    public override bool Evaluate(double observation, bool moreObservationsReady)
    {
        Evaluate(observation);
        // The running mean divides by ObservationCount, which must already include this
        // observation, hence the base call comes first.
        sampleMean += (observation - sampleMean) / ObservationCount;
        return !IsFinished;
    }

    public override double CurrentEstimate => sampleMean;

    protected override DoubleInterval CurrentConfidenceInterval
    {
        get
        {
            var epsilon = HoeffdingsInequality.CalculateEpsilon(ObservationCount, confidence, a, b);
            var estimate = CurrentEstimate;
            return new DoubleInterval(estimate - epsilon, estimate + epsilon);
        }
    }

    public override StatisticalEvaluationMethod Method => StatisticalEvaluationMethod.Hoeffding;

    public override bool IsSound => true;

    public sealed class Info : PropertyEvaluatorInfo
    {
        public override PropertyEvaluator? Instantiate(StatisticsConfiguration config)
        {
            if (!double.IsFinite(config.DistributionSupport.LowerBound) || !double.IsFinite(config.DistributionSupport.UpperBound) ||
                config.DistributionSupport.LowerBound > config.DistributionSupport.UpperBound)
                return null;
            if (config.ErrorType != StatisticsErrorType.Absolute)
                return null;
            return new HoeffdingEvaluator(config);
        }
    }
}
