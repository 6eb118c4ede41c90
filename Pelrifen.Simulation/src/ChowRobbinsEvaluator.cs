/*
 * Estimates a mean with a sequential stopping rule. Each observation updates a running mean and a
 * sum of squared deviations. Once at least 30 observations are in, sampling stops when the
 * variance term plus 1/n falls to or below n·d²/z², where d is the requested half-width. The stop
 * decision is latched in isFinished, and Progress reads the same threshold as a log-scale
 * distance. Until stopping the interval is unbounded; afterwards it is the requested half-width
 * around the mean. Info creates the evaluator only when a half-width is set and no run count is
 * fixed.
 */
using MathNet.Numerics.Distributions;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation;

internal sealed class ChowRobbinsEvaluator : ConfidenceIntervalEvaluator
{
    private readonly double z;
    private double sampleMean = 0, m2 = 0;
    private bool isFinished = false;
    private float lastProgress = 0f;
    private float initialLogDistance = float.NegativeInfinity;

    /// <summary>
    /// z is the two-sided standard normal quantile for the per-scheduler confidence from the base
    /// class; for example, 0.95 gives InvCDF(0.975) ≈ 1.96. Stopping is never considered before 30
    /// observations, and the sample distribution is tracked.
    /// </summary>
    private ChowRobbinsEvaluator(StatisticsConfiguration config) : base(config, 30, true) => z = Normal.InvCDF(0, 1, .5 + .5 * confidence);

    public override bool Evaluate(double observation, bool moreObservationsReady)
    {
        // The base call comes first because the mean update below divides by ObservationCount,
        // which must already count this observation.
        Evaluate(observation);
        // Welford update: d1 uses the old mean and d2 the new one, so m2 stays the sum of squared
        // deviations. Example: after 1 then 3, d1 = 2, the mean becomes 2, d2 = 1 and m2 = 2.
        double d1 = observation - sampleMean;
        sampleMean += d1 / ObservationCount;
        double d2 = observation - sampleMean;
        m2 += d1 * d2;
        // Asks for more observations while some are already queued, even after the stop rule
        // holds, or while the rule does not hold yet.
        return moreObservationsReady || !IsFinished;
    }

    public override double CurrentEstimate => sampleMean;

    protected override DoubleInterval CurrentConfidenceInterval
    {
        get
        {
            if (IsFinished)
            {
                // Relative error scales the half-width by the mean: HalfWidth 0.1 with mean 5
                // gives d = 0.5. The reported interval is this target width, not one computed from
                // the variance.
                double d = config.HalfWidth!.Value * (config.ErrorType == StatisticsErrorType.Relative ? sampleMean : 1);
                return new DoubleInterval(
                    new DoubleLowerBound(sampleMean - d, true),
                    new DoubleUpperBound(sampleMean + d, true));
            }
            else
            {
                return new DoubleInterval(
                    new DoubleLowerBound(double.NegativeInfinity, false),
                    new DoubleUpperBound(double.PositiveInfinity, false));
            }
        }
    }

    private (double CA, double threshold) CalculateThreshold()
    {
        // CA is the biased sample variance m2/n plus 1/n.
        double x = m2 / ObservationCount + 1.0 / ObservationCount;
        double d = config.HalfWidth!.Value * (config.ErrorType == StatisticsErrorType.Relative ? sampleMean : 1);
        // threshold = d²·n/z². For example, d = 0.1, z = 1.96 and n = 400 give about 1.04, so
        // stopping needs CA ≤ 1.04.
        return (x, d * d / z * ObservationCount / z);
    }

    public override bool IsFinished
    {
        get
        {
            // Once reached, the stop stays latched even if later observations raise the variance.
            if (isFinished)
                return true;
            if (ObservationCount < minObservations)
                return false;
            // With relative error a zero mean makes d zero, so the rule is not evaluated and
            // sampling goes on.
            if (config.ErrorType == StatisticsErrorType.Relative && CurrentEstimate == 0)
                return false;
            var (ca, threshold) = CalculateThreshold();
            return isFinished = ca <= threshold;
        }
    }

    public override float Progress
    {
        get
        {
            if (isFinished)
                return 1f;
            if (ObservationCount < minObservations)
                return Math.Max(lastProgress, 0f);
            if (config.ErrorType == StatisticsErrorType.Relative && CurrentEstimate == 0)
                return Math.Max(lastProgress, 0f);
            var (ca, threshold) = CalculateThreshold();
            // p is log2(CA/threshold), which is positive while the rule fails; initialLogDistance
            // keeps the largest p seen. Example: a largest value of 4 and a current p of 1 give 1
            // − sqrt(1/4) = 0.5.
            float p = (float)(Math.Log2(ca) - Math.Log2(threshold));
            if (p > initialLogDistance)
                initialLogDistance = p;
            // lastProgress only ever grows, so reported progress never moves backwards.
            return lastProgress = Math.Max(lastProgress, (1f - MathF.Sqrt(p / initialLogDistance)));
        }
    }

    public override StatisticalEvaluationMethod Method => StatisticalEvaluationMethod.ChowRobbins;

    public override bool IsSound => false;

    protected override string? Caveats => "CLT and large number of samples assumption; confidence level γ is only reached asymptotically as width → 0" + ((base.Caveats == null) ? "" : "; " + base.Caveats);

    public sealed class Info : PropertyEvaluatorInfo
    {
        public override PropertyEvaluator? Instantiate(StatisticsConfiguration config)
        {
            // Needs a target half-width and no fixed run count, since the number of runs is chosen
            // by the stopping rule.
            if (!config.HalfWidth.HasValue)
                return null;
            if (config.RunCount.HasValue)
                return null;
            return new ChowRobbinsEvaluator(config);
        }
    }
}
