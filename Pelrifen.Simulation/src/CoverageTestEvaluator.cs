/*
 * Checks how often an interval method covers a known reference value. Observations are fed to one
 * inner evaluator at a time, made by the factory; each time it asks for no more, its interval and
 * estimate are recorded and a new one starts, until the set number of experiments is done. Results
 * combine the current inner evaluator's report with a Clopper–Pearson interval over the covering
 * count at testConfidence, its comparison verdict and diagnostics. Estimate, interval, method and
 * soundness come from the current inner evaluator, which after the last experiment is the final
 * finished one.
 */
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Simulation;

internal sealed class CoverageTestEvaluator : PropertyEvaluator
{
    private readonly Func<PropertyEvaluator> createPropertyEvaluator;
    private readonly double testConfidence;
    private readonly double referenceValue;
    private readonly bool collectDiagnostics;
    /// <summary>
    /// One slot per experiment; currentExperiment is both the number of finished experiments and
    /// the next slot to fill.
    /// </summary>
    private readonly DoubleInterval[] intervals;
    private int currentExperiment = 0;
    private PropertyEvaluator currentPropertyEvaluator;
    private int coveringIntervalCount = 0;
    /// <summary>
    /// Running mean of the inner estimates over finished experiments.
    /// </summary>
    private double metaEstimate;

    /// <summary>
    /// The outer configuration describes a Bernoulli "coverage probability" with a
    /// greater-than-or-equal comparison, built from propertyConfidence and testConfidence.
    /// </summary>
    public CoverageTestEvaluator(Func<PropertyEvaluator> createPropertyEvaluator,
        double propertyConfidence, double testConfidence, double referenceValue, int numberOfExperiments,
        bool collectDiagnostics)
        : base(new StatisticsConfiguration(DistributionSupport.Bernoulli, "coverage probability",
        StatisticsErrorType.Absolute, ComparisonOperator.GreaterThanEqual, propertyConfidence, 1, null, null, 1.0, testConfidence)
        { CollectDiagnostics = collectDiagnostics }, false)
    {
        ArgumentNullException.ThrowIfNull(createPropertyEvaluator);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(testConfidence, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(propertyConfidence, 0);
        if (double.IsNaN(referenceValue))
            throw new ArgumentOutOfRangeException(nameof(referenceValue));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numberOfExperiments);
        this.createPropertyEvaluator = createPropertyEvaluator;
        this.testConfidence = testConfidence;
        this.referenceValue = referenceValue;
        this.collectDiagnostics = collectDiagnostics;
        intervals = new DoubleInterval[numberOfExperiments];
        // The first inner evaluator is created here so that Evaluate can forward from the very
        // first observation.
        currentPropertyEvaluator = createPropertyEvaluator();
    }

    public override bool Evaluate(double observation, bool moreObservationsReady)
    {
        // The outer base count spans all experiments, while each inner evaluator counts only its
        // own.
        Evaluate(observation);
        // A false return from the inner evaluator ends the current experiment.
        if (!currentPropertyEvaluator.Evaluate(observation, moreObservationsReady))
        {
            intervals[currentExperiment] = currentPropertyEvaluator.CurrentInterval;
            // Incremental mean: estimates 0.4 then 0.6 give 0.4, then 0.4 + 0.2/2 = 0.5.
            metaEstimate += (currentPropertyEvaluator.CurrentEstimate - metaEstimate) / (currentExperiment + 1);
            if (intervals[currentExperiment].Contains(referenceValue))
                ++coveringIntervalCount;
            ++currentExperiment;
            // After the last experiment no replacement is made, so the finished evaluator stays in
            // place for results and IsFinished.
            if (currentExperiment < intervals.Length)
                currentPropertyEvaluator = createPropertyEvaluator();
        }
        return currentExperiment < intervals.Length;
    }

    public override AnalysisDataSet? GetResult(string propertyName)
    {
        var data = currentPropertyEvaluator.GetResult(propertyName);
        // The coverage section appears only after at least one experiment, since the coverage
        // interval needs n > 0.
        if (currentExperiment != 0)
        {
            var coverageInterval = ClopperPearsonInterval.GetInterval(currentExperiment, coveringIntervalCount, testConfidence);
            var testData = new AnalysisDataSet("Coverage Test");
            // A null comparison result is shown as "Undecided".
            testData.AddResult(new AnalysisResult("Result", EvaluateComparison(coverageInterval)?.ToString() ?? "Undecided"));
            testData.AddResult(new AnalysisResult("Confidence interval", coverageInterval.ToString()));
            testData.AddResult(new AnalysisResult("Estimated coverage probability", (double)coveringIntervalCount / currentExperiment));
            testData.AddResult(new AnalysisResult("Repetitions", currentExperiment));
            testData.AddResult(new AnalysisResult("Reference value", referenceValue));
            testData.AddResult(new AnalysisResult("Mean mean value", metaEstimate));
            if (collectDiagnostics)
                testData.AddResult(new AnalysisResult("Intervals", intervals[..currentExperiment].Select(interval => interval.ToString()).Implode()));
            testData.AddDataSet(GetTestStatisticalStatement());
            if (data == null)
                data = new AnalysisDataSet(propertyName);
            data.AddDataSet(testData);
        }
        return data;
    }

    public override AnalysisDataSet GetStatisticalStatement() => currentPropertyEvaluator.GetStatisticalStatement();

    private AnalysisDataSet GetTestStatisticalStatement()
    {
        var data = new AnalysisDataSet(StatisticalStatementLabel);
        data.AddResult(new AnalysisResult("Method", StatisticalEvaluation.ToShortName(StatisticalEvaluationMethod.ClopperPearson, "")));
        data.AddResult(new AnalysisResult("Statement", "100⋅γ\u202F%"
            + " of the confidence intervals contain the true probability"));
        data.AddResult(new AnalysisResult("γ", config.Confidence));
        return data;
    }

    public override bool IsFinished => currentExperiment == intervals.Length && currentPropertyEvaluator.IsFinished;

    /// <summary>
    /// Finished experiments plus the fraction of the current one: 3 of 10 done with the current one
    /// at 0.5 gives 0.35.
    /// </summary>
    public override float Progress => (currentExperiment + currentPropertyEvaluator.Progress) / intervals.Length;

    public override double CurrentEstimate => currentPropertyEvaluator.CurrentEstimate;

    public override DoubleInterval CurrentInterval => currentPropertyEvaluator.CurrentInterval;

    public override StatisticalEvaluationMethod Method => currentPropertyEvaluator.Method;

    public override bool IsSound => currentPropertyEvaluator.IsSound;
}
