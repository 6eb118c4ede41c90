/*
 * Turns the observation stream into yes/no outcomes: an observation of exactly 1 counts as a
 * success, and anything else as a failure. The estimate is successes over observations. Subclasses
 * implement the bool Evaluate, to which the sealed double override forwards.
 */
using System;
using Pelrifen.Expressions;

namespace Pelrifen.Simulation {
    internal abstract class ProbabilityEvaluator : PropertyEvaluator {
        private long successCount;

        protected abstract bool Evaluate(bool observation, bool moreObservationsReady);

        protected ProbabilityEvaluator(NondeterminismResolution? ndRes, int numberOfSchedulers, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator) :
            base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator) {
        }
        
        protected override void OnBeforeEvaluate(double observation) {
            // The base call increments the observation count first.
            base.OnBeforeEvaluate(observation);
            if (observation == 1)
                successCount += 1;
        }

        protected sealed override bool Evaluate(double observation, bool moreObservationsReady) {
            return Evaluate(observation == 1, moreObservationsReady);
        }

        public override double CurrentEstimate => ProbabilityEstimate;

        protected double ProbabilityEstimate {
            get {
                // NaN before any observation.
                return ObservationCount == 0 ? Double.NaN : (double)successCount / ObservationCount;
            }
        }

        protected long SuccessCount => successCount;
    }
}
