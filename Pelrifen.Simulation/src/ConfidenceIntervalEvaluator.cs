/*
 * Shared base for interval evaluators. Subclasses supply CurrentConfidenceInterval, and the base
 * wraps it for scheduler sampling, reports it with its half-width in results, and writes the
 * coverage statement with any caveats. The configured confidence is split across schedulers. By
 * default evaluation ends at a fixed run count, which subclasses that stop by another rule
 * override. FindRunCount gives subclasses a search for the smallest sufficient even run count.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation;

internal abstract class ConfidenceIntervalEvaluator : PropertyEvaluator
{
    protected readonly double confidence;
    protected long? runCount;
    protected readonly long minObservations;

    public ConfidenceIntervalEvaluator(StatisticsConfiguration config, long minObservations, bool trackSampleDistribution = false) : base(config, trackSampleDistribution)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(minObservations);
        this.minObservations = minObservations;
        runCount = config.RunCount;
        // Per-scheduler confidence is the k-th root, so the product over k schedulers equals the
        // configured value: 0.95 with 2 schedulers gives about 0.9747 each.
        confidence = config.SchedulerCount > 1 ? Math.Pow(config.Confidence, 1.0 / config.SchedulerCount) : config.Confidence;
    }

    public override DoubleInterval CurrentInterval => MakeSchedulerSamplingInterval(CurrentConfidenceInterval);

    protected abstract DoubleInterval CurrentConfidenceInterval { get; }

    public override AnalysisDataSet? GetResult(string propertyName)
    {
        var data = base.GetResult(propertyName);
        if (data != null)
        {
            var interval = CurrentConfidenceInterval;
            data.AddResult(new AnalysisResult("Interval half-width", (interval.Width / 2).ToString()), AnalysisDataSet.Position.Start);
            // The label joins a prefix with "onfidence interval", giving "Confidence interval",
            // "Max. confidence interval" or "Min. confidence interval".
            data.AddResult(new AnalysisResult((config.NondeterminismResolution == null ? "C" :
                config.NondeterminismResolution == NondeterminismResolution.Max ? "Max. c" : "Min. c") + "onfidence interval", interval.ToString()), AnalysisDataSet.Position.Start);
        }
        return data;
    }

    public override AnalysisDataSet GetStatisticalStatement()
    {
        var data = new AnalysisDataSet(StatisticalStatementLabel);
        // Methods that are not sound get the prefix "Approx.".
        data.AddResult(new AnalysisResult("Statement", ((IsSound ? string.Empty : "Approx. ") + "100⋅γ\u202F%"
            + " of the confidence intervals contain the true probability")));
        if (Caveats != null)
            data.AddResult(new AnalysisResult("Caveats", Caveats));
        data.AddResult(new AnalysisResult("γ", config.Confidence));
        return data;
    }

    /// <summary>
    /// Requires runCount; subclasses that stop by another rule override this and Progress.
    /// </summary>
    public override bool IsFinished => ObservationCount >= runCount!.Value;

    public override float Progress => (float)ObservationCount / runCount!.Value;

    public override long NumberOfRuns => runCount ?? 0;

    protected virtual string? Caveats => null;

    /// <summary>
    /// Doubles low until the predicate is false, then bisects over even values, keeping high too
    /// low and low sufficient, until the two are at most 2 apart; the predicate must be monotone.
    /// Example, with counts below 50 too low: low reaches 64 and high starts at 32, the middles
    /// tested are 48, 56, 52 and 50, and the result is 50.
    /// </summary>
    protected static long FindRunCount(Func<long, bool> isRunCountTooLow)
    {
        long low = 2;
        while (isRunCountTooLow(low))
            low = checked(low * 2);
        long high = low / 2;
        do
        {
            long middle = (high + low) / 2;
            // Rounds the middle up to an even number so that only even counts are tested.
            if (middle % 2 == 1)
                ++middle;
            if (isRunCountTooLow(middle))
                high = middle;
            else
                low = middle;
        }
        while (high + 2 < low);
        return low;
    }
}
