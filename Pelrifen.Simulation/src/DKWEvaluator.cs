/*
 * Bounds the mean of a bounded distribution with the DKW inequality. Every observation up to the
 * fixed run count is stored, and the interval moves ε of probability mass from the empirical
 * distribution to the support bounds a and b, taking it from the largest values for the lower
 * bound and from the smallest for the upper bound. The running mean is the estimate, and with
 * diagnostics the results also list the empirical CDF. Info needs finite, ordered bounds and a run
 * count without a half-width. The lower-bound-only variant needs a finite lower bound not above
 * the upper one, so an infinite b leaves the upper bound open.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Simulation;

internal sealed class DKWEvaluator : ConfidenceIntervalEvaluator
{
    private readonly bool lowerBoundOnly;
    private readonly double[] observations;
    private readonly double a;
    private readonly double b;
    private double sampleMean = 0;

    private DKWEvaluator(StatisticsConfiguration config, bool lowerBoundOnly = false) : base(config, 0)
    {
        this.lowerBoundOnly = lowerBoundOnly;
        // Sized to the run count, so at most that many observations can be stored.
        observations = new double[runCount!.Value];
        a = config.DistributionSupport.LowerBound;
        b = config.DistributionSupport.UpperBound;
    }

    public override bool Evaluate(double observation, bool moreObservationsReady)
    {
        // Stored before the base call, so the index is the count of earlier observations.
        observations[ObservationCount] = observation;
        Evaluate(observation);
        sampleMean += (observation - sampleMean) / ObservationCount;
        return !IsFinished;
    }

    public override double CurrentEstimate => sampleMean;

    public override AnalysisDataSet? GetResult(string propertyName)
    {
        var data = base.GetResult(propertyName);
        if (data != null && ObservationCount > 0 && config.CollectDiagnostics)
        {
            // Sorting reorders the stored prefix in place; the mean is kept separately and is
            // unaffected.
            Array.Sort(observations!, 0, (int)ObservationCount);
            var ePDF = new List<(double, double)>();
            // Each distinct value is paired with the fraction of observations at or below it,
            // after a leading (a, 0) unless the smallest value equals a. Example with a = 0 and
            // sorted [1, 1, 3]: (0, 0), (1, 2/3), (3, 1).
            var x = a;
            long cumulative = 0;
            for (int i = 0; i < ObservationCount; i++)
            {
                if (observations![i] != x)
                {
                    ePDF.Add((x, (double)cumulative / ObservationCount));
                    x = observations![i];
                }
                ++cumulative;
            }
            ePDF.Add((x, (double)cumulative / ObservationCount));
            data.AddResult(new AnalysisResult("Empirical CDF",
                ePDF.Select(op => $"({op.Item1}, {op.Item2})").Implode()));

        }
        return data;
    }

    protected override DoubleInterval CurrentConfidenceInterval
    {
        get
        {
            var epsilon = DKWInequality.CalculateEpsilon(ObservationCount, confidence);
            var d = 1.0 / ObservationCount;
            // jump is the number of observations kept at full weight 1/n. Example with n = 10 and
            // ε = 0.25: jump = 7, the eighth observation gets weight 0.1 − 0.05 = 0.05, and a or b
            // gets 0.25, for a total of 1.
            var jump = (long)(ObservationCount - epsilon / d);
            Array.Sort(observations!, 0, (int)ObservationCount);
            // The lower bound moves ε of mass to a in place of the largest values, and the upper
            // bound moves it to b in place of the smallest.
            var low = a * epsilon;
            var high = b * epsilon;
            for (long i = 0; i < jump; ++i)
            {
                low += observations![i] * d;
                high += observations[ObservationCount - i - 1] * d;
            }
            if (jump < ObservationCount)
            {
                var remainder = d - epsilon % d;
                low += observations[jump] * remainder;
                high += observations[ObservationCount - jump - 1] * remainder;
            }
            // An infinite bound, such as b in the lower-bound-only variant, is marked open.
            return new DoubleInterval(
                new DoubleLowerBound(low, double.IsFinite(low)),
                new DoubleUpperBound(high, double.IsFinite(high)));
        }
    }

    public override StatisticalEvaluationMethod Method => lowerBoundOnly ? StatisticalEvaluationMethod.DKWLowerBound : StatisticalEvaluationMethod.DKW;

    public override bool IsSound => true;

    public sealed class Info : PropertyEvaluatorInfo
    {
        public override PropertyEvaluator? Instantiate(StatisticsConfiguration config)
        {
            if (!double.IsFinite(config.DistributionSupport.LowerBound) || !double.IsFinite(config.DistributionSupport.UpperBound) ||
                config.DistributionSupport.LowerBound > config.DistributionSupport.UpperBound)
                return null;
            if (config.HalfWidth.HasValue || !config.RunCount.HasValue)
                return null;
            return new DKWEvaluator(config);
        }
    }

    public sealed class LowerBoundOnlyInfo : PropertyEvaluatorInfo
    {
        public override PropertyEvaluator? Instantiate(StatisticsConfiguration config)
        {
            if (!double.IsFinite(config.DistributionSupport.LowerBound) ||
                config.DistributionSupport.LowerBound > config.DistributionSupport.UpperBound)
                return null;
            if (config.HalfWidth.HasValue || !config.RunCount.HasValue)
                return null;
            return new DKWEvaluator(config, true);
        }
    }
}
