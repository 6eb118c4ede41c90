/*
 * Decides a probability comparison with Wald's sequential probability ratio test, stopping as soon
 * as the evidence is strong enough rather than after a fixed count. Each outcome adds a
 * log-likelihood term to a running sum, which is compared with the bounds A and B derived from
 * alpha. EvaluateResult turns the side that was crossed into a verdict for the comparison
 * operator, taking scheduler min/max into account. The results and error-bounds data are built
 * from that verdict.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation {
    // See http://en.wikipedia.org/wiki/Sequential_probability_ratio_test
    // and http://en.wikipedia.org/wiki/Sequential_analysis#Sequential_hypothesis_testing
    // and http://en.wikipedia.org/wiki/Wald%27s_equation
    internal sealed class SPRTEvaluator : ProbabilityEvaluator {
        private readonly double indifference;
        private readonly double alpha;
        private readonly double A, B;
        private readonly double successIncrement, failureIncrement;
        /// <summary>
        /// Running log-likelihood ratio sum, starting at 0.
        /// </summary>
        private double proportion;

        /// <summary>
        /// Set only when the test stopped with a verdict that EvaluateResult does not leave
        /// undecided.
        /// </summary>
        private bool isDecided;

        /// <summary>
        /// Tests p &gt; threshold + indifference against p &lt; threshold - indifference, both errors
        /// bounded by alpha. The statistic is the log likelihood ratio of the lower hypothesis.
        /// </summary>
        public SPRTEvaluator(int numberOfSchedulers, double indifference, double alpha, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator)
            : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator) {
            if (!(indifference > 0))
                throw new ArgumentOutOfRangeException(nameof(indifference));
            // Keeping alpha below 0.5 makes A positive and B negative.
            if (!(alpha > 0 && alpha < 0.5))
                throw new ArgumentOutOfRangeException(nameof(alpha));
            this.indifference = indifference;
            this.alpha = alpha;
            // Hypothesis points are clamped to [0,1]. With pHigh = 1 a single failure adds +∞, and
            // with pLow = 0 a single success adds -∞.
            double pHigh = Math.Min(threshold + indifference, 1);
            double pLow = Math.Max(threshold - indifference, 0);
            this.successIncrement = Math.Log(pLow / pHigh);
            this.failureIncrement = Math.Log((1 - pLow) / (1 - pHigh));
            // E.g. alpha 0.05 gives A = ln 19 ≈ 2.94 and B ≈ -2.94.
            this.A = Math.Log((1 - alpha) / alpha);
            this.B = Math.Log(alpha / (1 - alpha));
        }

        protected override bool Evaluate(bool observation, bool moreObservationsReady) {
            if (isDecided)
                return false;
            // A success adds a negative term, pushing toward the high hypothesis; a failure pushes
            // toward the low one.
            proportion += observation ? successIncrement : failureIncrement;
            // Stops only after at least 10 observations and when none are queued. It stops on a
            // crossing even if EvaluateResult is undecided, in which case isDecided stays false.
            if (!moreObservationsReady && ObservationCount >= 10 && (proportion < B || proportion > A)) {
                this.isDecided = this.EvaluateResult().HasValue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same crossing test, without the queued condition.
        /// </summary>
        public override bool IsFinished => ObservationCount >= 10 && (proportion < B || proportion > A);

        private bool? EvaluateResult() {
            // Falling below B favors p above the threshold, so Greater and GreaterEqual hold and
            // any other operator gives false.
            if(proportion < B) {
                // With several schedulers under Minimum, one sampled scheduler having a high p
                // does not settle the minimum.
                if(numberOfSchedulers > 1 && ndRes.Value == NondeterminismResolution.Minimum)
                    return null;
                return comparisonOperator == ComparisonOperator.Greater || comparisonOperator == ComparisonOperator.GreaterEqual;
            } else if(proportion > A) {
                if(numberOfSchedulers > 1 && ndRes.Value == NondeterminismResolution.Maximum)
                    return null;
                return comparisonOperator == ComparisonOperator.Less || comparisonOperator == ComparisonOperator.LessEqual;
            } else {
                return null;
            }
        }

        public override AnalysisResult GetPropertyResult() {
            if (ObservationCount == 0)
                return null;

            bool? res = EvaluateResult();
            // Boxes the bool, or uses the text when undecided.
            return new AnalysisResult("Decision", (object)res ?? "undecided");
        }
        
        public override IEnumerable<AnalysisResult> GetResults() {
            // The plain estimate is only given for a single scheduler.
            if (ObservationCount != 0 && numberOfSchedulers <= 1)
                yield return new AnalysisResult("Estimated probability", ProbabilityEstimate);

            foreach (var r in base.GetResults())
                yield return r;
        }

        public override IEnumerable<AnalysisDataSet> GetData() {
            foreach(AnalysisDataSet d in base.GetData())
                yield return d;

            if (ObservationCount != 0) {
                // Same clamped interval that the constructor used for the two hypotheses.
                var indifferenceInterval = new DoubleInterval(new DoubleLowerBound(Math.Max(threshold - indifference, 0), true),
                                                              new DoubleUpperBound(Math.Min(threshold + indifference, 1), true));

                if (this.EvaluateResult().HasValue) {
                    yield return
                        new AnalysisDataSet("Error bounds", new[] {
                            new AnalysisResult("Statement", "SPRT: P(error) ≤ α if true value outside indifference"),
                            new AnalysisResult("α", alpha),
                            new AnalysisResult("Indifference", indifferenceInterval.ToString(CultureInfo.InvariantCulture))
                        });
                }
            }
        }

        /// <summary>
        /// True only once the test has stopped with a verdict.
        /// </summary>
        public override bool IsSchedulerTestFinished => isDecided ? EvaluateResult().HasValue : false;
    }
}
