// FixedNumberOfRunsValueEvaluator, taken from StandardEvaluation.cs: that file holds older copies of
// the other evaluators (each in its own file) and stays out of the build.
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Estimator that stops after a fixed count of observations and reports their sample mean as a
    /// point estimate with no error bounds.
    /// </summary>
    internal sealed class FixedNumberOfRunsValueEvaluator : ValueEvaluator
    {
        /// <summary>
        /// Number of runs to collect. The constructor rejects zero and negative counts, so Progress
        /// never divides by zero.
        /// </summary>
        private readonly long numberOfRuns;

        public FixedNumberOfRunsValueEvaluator(int numberOfSchedulers, long numberOfRuns, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator)
            : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
        {
            if (numberOfRuns <= 0)
                throw new ArgumentOutOfRangeException(nameof(numberOfRuns));

            this.numberOfRuns = numberOfRuns;
        }

        protected override bool Evaluate(double observation, bool moreObservationsReady)
        {
            // Only the count matters: observation and moreObservationsReady are not used. With 100
            // runs, this returns true until ObservationCount reaches 100.
            return ObservationCount < numberOfRuns;
        }

        public override AnalysisResult GetPropertyResult()
        {
            // Without observations there is no mean, so there is no result.
            if (ObservationCount == 0)
                return null;

            // For a comparison, the property result is the decision on the mean against the bound,
            // and GetResults reports the mean itself.
            if (isComparison)
                return new AnalysisResult("Decision", EvaluateComparison(SampleDistribution.Mean));

            // The label gets "max. " or "min. " when a resolution is set, for example "Estimated
            // max. value".
            return new AnalysisResult("Estimated " + (ndRes.HasValue ? (ndRes.Value == NondeterminismResolution.Maximum ? "max. " : "min. ") : string.Empty) + "value", SampleDistribution.Mean);
        }

        public override IEnumerable<AnalysisResult> GetResults()
        {
            if (ObservationCount != 0)
            {
                // Only comparisons add the estimate here, because for quantitative properties
                // GetPropertyResult already holds it.
                if (isComparison)
                    yield return new AnalysisResult("Estimated " + (ndRes.HasValue ? (ndRes.Value == NondeterminismResolution.Maximum ? "max. " : "min. ") : string.Empty) + "value", SampleDistribution.Mean);
            }

            foreach (var result in base.GetResults())
                yield return result;
        }

        public override IEnumerable<AnalysisDataSet> GetData()
        {
            foreach (var result in base.GetData())
                yield return result;

            if (ObservationCount != 0)
            {
                var errorBoundsResults = new List<AnalysisResult>();

                // With Maximum, the string reads "a lower bound for the true max. value"; with
                // Minimum, "an upper bound for the true min. value".
                if (ndRes.HasValue)
                    errorBoundsResults.Add(new AnalysisResult("Scheduler sampling", "The result is a" + (ndRes.Value == NondeterminismResolution.Maximum ? " lower" : "n upper") + " bound for the true " + (ndRes.Value == NondeterminismResolution.Maximum ? "max." : "min.") + " value."));

                errorBoundsResults.Add(new AnalysisResult("Statement", "Point estimate: no error bounds"));
                yield return new AnalysisDataSet("Error bounds", errorBoundsResults);
            }
        }

        /// <summary>
        /// For example, 25 of 100 runs gives 0.25.
        /// </summary>
        public override float Progress => (float)ObservationCount / numberOfRuns;

        public override bool IsFinished => ObservationCount >= numberOfRuns;
    }

}
