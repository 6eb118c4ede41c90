/*
 * Estimates a probability from exactly numberOfRuns Boolean observations and reports the plain
 * ratio with no error bounds. Evaluate, IsFinished and Progress all compare ObservationCount with
 * numberOfRuns. For comparisons, the decision always comes straight from the estimate and is never
 * undecided.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Simulation;

namespace Pelrifen.Simulation
{
    internal sealed class FixedNumberOfRunsProbabilityEvaluator : ProbabilityEvaluator
    {
        private readonly long numberOfRuns;

        public FixedNumberOfRunsProbabilityEvaluator(int numberOfSchedulers, long numberOfRuns, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator) : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
        {
            // A run count of zero would make Progress divide by zero and leave no estimate, so at
            // least one run is required.
            if (numberOfRuns <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfRuns));
            }

            this.numberOfRuns = numberOfRuns;
        }

        protected override bool Evaluate(bool observation, bool moreObservationsReady)
        {
            // Unlike the other evaluators, ready observations are not taken once the run count is
            // reached.
            return this.ObservationCount < this.numberOfRuns;
        }

        public override AnalysisResult GetPropertyResult()
        {
            if (this.ObservationCount == 0)
            {
                return null;
            }

            if (this.isComparison)
            {
                // No interval is computed, so a comparison always yields true or false, never
                // undecided.
                return new AnalysisResult("Decision", this.EvaluateComparison(this.ProbabilityEstimate));
            }
            else
            {
                return new AnalysisResult("Estimated " + (this.ndRes != null ? (this.ndRes == NondeterminismResolution.Maximum ? "max. " : "min. ") : string.Empty) + "probability", this.ProbabilityEstimate);
            }
        }

        public override IEnumerable<AnalysisResult> GetResults()
        {
            // For comparisons the estimate itself is added here, since the property result carries
            // only the decision.
            if (this.ObservationCount != 0 && this.isComparison)
            {
                yield return new AnalysisResult("Estimated " + (this.ndRes != null ? (this.ndRes == NondeterminismResolution.Maximum ? "max. " : "min. ") : string.Empty) + "probability", this.ProbabilityEstimate);
            }

            foreach (var result in base.GetResults())
            {
                yield return result;
            }
        }

        public override IEnumerable<AnalysisDataSet> GetData()
        {
            foreach (var result in base.GetData())
            {
                yield return result;
            }

            if (this.ObservationCount != 0)
            {
                var bounds = new List<AnalysisResult>();
                if (this.ndRes != null)
                {
                    bounds.Add(new AnalysisResult("Scheduler sampling", "The result is a" + (this.ndRes == NondeterminismResolution.Maximum ? " lower" : "n upper") + " bound for the true " + (this.ndRes == NondeterminismResolution.Maximum ? "max." : "min.") + " probability."));
                }
                // Without an interval, the data set can only state that no error bound applies.
                bounds.Add(new AnalysisResult("Statement", "Point estimate: no error bounds"));

                yield return new AnalysisDataSet("Error bounds", bounds);
            }
        }

        /// <summary>
        /// The cast to float happens before the division, so this is a fractional ratio, e.g. 25 of
        /// 100 gives 0.25.
        /// </summary>
        public override float Progress => (float) this.ObservationCount / this.numberOfRuns;

        public override bool IsFinished => this.ObservationCount >= this.numberOfRuns;
    }
}
