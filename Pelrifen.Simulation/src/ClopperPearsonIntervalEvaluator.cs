/*
 * Computes exact binomial confidence intervals from beta quantiles and uses them in a Bernoulli
 * evaluator that counts nonzero observations as successes and stops at the run count checked by
 * the base class. The interval is recomputed from the two counters on each request.
 */
using MathNet.Numerics.Distributions;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation;

public static class ClopperPearsonInterval
{
    public static DoubleInterval GetInterval(long observations, long successes, double confidence)
    {
        if (successes == 0)
        {
            // With no successes the lower bound is 0 and the upper bound has the closed form 1 −
            // (α/2)^(1/n), where α = 1 − confidence; n = 10 at 0.95 gives about 0.308.
            var upper = 1 - Math.Pow(0.5 - 0.5 * confidence, 1.0 / observations);
            return new DoubleInterval(0, upper);
        }
        else if (successes == observations)
        {
            // All successes mirror that case: the lower bound is (α/2)^(1/n) and the upper bound
            // is 1.
            return new DoubleInterval(Math.Pow(0.5 - 0.5 * confidence, 1.0 / observations), 1.0);
        }
        // Otherwise the bounds are the α/2 quantile of Beta(k, n−k+1) and the 1−α/2 quantile of
        // Beta(k+1, n−k).
        var low = (Beta.InvCDF(successes, observations - successes + 1, 0.5 - 0.5 * confidence));
        var high = (Beta.InvCDF(successes + 1, observations - successes, 0.5 + 0.5 * confidence));
        return new DoubleInterval(low, high);
    }
}

internal sealed partial class ClopperPearsonIntervalEvaluator : ConfidenceIntervalEvaluator
{
    private long successCount = 0;

    public override bool Evaluate(double observation, bool moreObservationsReady)
    {
        Evaluate(observation);
        // Any nonzero value counts as a success, not only 1.
        if (observation != 0)
            ++successCount;
        return !IsFinished;
    }

    public override double CurrentEstimate
    {
        get
        {
            return (double)successCount / ObservationCount;
        }
    }

    protected override DoubleInterval CurrentConfidenceInterval => ClopperPearsonInterval.GetInterval(ObservationCount, successCount, confidence);

    public override StatisticalEvaluationMethod Method => StatisticalEvaluationMethod.ClopperPearson;

    /// <summary>
    /// Reported as sound only when the run count was fixed in advance.
    /// </summary>
    public override bool IsSound => runCount != null;

    public sealed class Info : PropertyEvaluatorInfo
    {
        public override PropertyEvaluator? Instantiate(StatisticsConfiguration config)
        {
            if (!DistributionSupport.Bernoulli.Equals(config.DistributionSupport))
                return null;
            // Without a fixed run count, only absolute error is accepted.
            if (config.RunCount == null && config.ErrorType != StatisticsErrorType.Absolute)
                return null;
            return new ClopperPearsonIntervalEvaluator(config);
        }
    }
}
