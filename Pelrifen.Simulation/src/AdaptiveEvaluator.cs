/*
 * Runs the adaptive stopping rule for Boolean outcomes: it recomputes the number of observations
 * it needs from the running probability estimate, for either an absolute error ε or an error
 * relative to the estimate. The constructor fixes δ and ε and precomputes a log term.
 * CalculateBound combines that term with ObservationCount and ProbabilityEstimate from the base
 * class, and Evaluate, IsFinished and Progress all compare the count against the result. The
 * reporting members turn the estimate into a decision or a value and add an error-bounds data set.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Simulation;

namespace Pelrifen.Simulation
{
    internal sealed class AdaptiveEvaluator : ProbabilityEvaluator
    {
        /// <summary>
        /// Per-scheduler error probability after the multi-scheduler correction; uncorrectedDelta
        /// keeps the caller's value for reporting.
        /// </summary>
        private readonly double delta;
        private readonly double uncorrectedDelta;
        private readonly double epsilon;
        private readonly bool useRelativeError;
        /// <summary>
        /// Precomputed log term shared by both branches of CalculateBound; its sign differs by mode
        /// so that the bound comes out positive in each.
        /// </summary>
        private readonly double logDelta;
        /// <summary>
        /// Highest progress reported so far, kept so that Progress never moves backwards as the
        /// bound shifts.
        /// </summary>
        private float lastProgress;

        public AdaptiveEvaluator(int numberOfSchedulers, double delta, double epsilon, bool useRelativeError, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator) : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
        {
            if (delta < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(delta));
            }

            if (epsilon < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(epsilon));
            }

            // Either parameter at zero would demand infinite precision, so zero is rejected after
            // the sign checks.
            if (delta == 0 || epsilon == 0)
            {
                throw new ArgumentException();
            }

            this.delta = Math.Min(delta, 1);
            this.uncorrectedDelta = this.delta;
            this.epsilon = Math.Min(epsilon, 1);
            this.useRelativeError = useRelativeError;

            // Spreads δ over all schedulers so the combined error stays at δ, e.g. δ = 0.05 with 2
            // schedulers gives 1 − 0.95^0.5 ≈ 0.0253 each.
            if (numberOfSchedulers != 1)
            {
                this.delta = 1 - Math.Pow(1 - this.delta, 1 / (double) numberOfSchedulers);
            }

            // Relative mode takes ln(δ/2), which is negative; absolute mode takes ln(2/δ), which
            // is positive, e.g. δ = 0.05 gives about 3.689.
            this.logDelta = useRelativeError ? Math.Log(0.5 * this.delta) : Math.Log(2 / this.delta);
        }

        /// <summary>
        /// The observation value itself is ignored; the result is true while observations are ready
        /// or the count is below the bound recomputed from the current estimate.
        /// </summary>
        protected override bool Evaluate(bool observation, bool moreObservationsReady)
        {
            return moreObservationsReady || this.ObservationCount < this.CalculateBound();
        }

        private double CalculateBound()
        {
            // With no data there is no estimate, so an infinite bound keeps Evaluate true and
            // IsFinished false.
            if (this.ObservationCount == 0)
            {
                return double.PositiveInfinity;
            }

            var sPrime = this.ProbabilityEstimate;
            if (this.useRelativeError)
            {
                var lowerP = sPrime / (1 + this.epsilon);

                // A zero estimate, meaning no successes yet, would make the relative bound
                // undefined, so sampling continues without limit until a success arrives.
                if (lowerP == 0)
                {
                    return double.PositiveInfinity;
                }

                // Since sPrime + 2·lowerP < 3, the denominator is negative and so is threshold,
                // which makes the quotient with the negative logDelta positive; e.g. p̂ = 0.5, ε =
                // 0.1, δ = 0.05 gives threshold ≈ −0.00415 and a bound of about 890.
                var threshold = 9 * (sPrime - lowerP) * (sPrime - lowerP) / (2 * (sPrime + 2 * lowerP) * (sPrime + 2 * lowerP - 3));
                return this.logDelta / threshold;
            }
            else
            {
                // The bound is largest when the estimate is near 0.5 and shrinks as it moves away;
                // e.g. p̂ = 0.5, ε = 0.01, δ = 0.05 gives γ ≈ −0.0067 and a bound of about 18,441
                // runs.
                var gamma = Math.Abs(sPrime - 0.5) - 2 * this.epsilon / 3;

                return 2 * this.logDelta / (this.epsilon * this.epsilon) * (0.25 - gamma * gamma);
            }
        }

        public override bool IsFinished => this.ObservationCount >= this.CalculateBound();

        public override AnalysisResult GetPropertyResult()
        {
            if (this.ObservationCount == 0)
            {
                return null;
            }

            var probabilityEstimate = this.ProbabilityEstimate;
            if (this.isComparison)
            {
                // A decision is made only when the threshold lies more than ε from the estimate;
                // otherwise the result stays null and is reported as undecided.
                bool? result = this.threshold < probabilityEstimate - this.epsilon || this.threshold > probabilityEstimate + this.epsilon ? this.EvaluateComparison(probabilityEstimate) : null;
                if (result != null && this.ndRes != null)
                {
                    // With scheduler sampling, a maximum keeps only outcomes that agree with a
                    // greater-than operator (true for >, ≥; false for <, ≤), and a minimum keeps
                    // only the opposite; every other outcome becomes undecided.
                    if (this.ndRes == NondeterminismResolution.Maximum && result != (this.comparisonOperator == ComparisonOperator.GreaterThan || this.comparisonOperator == ComparisonOperator.GreaterThanOrEqual) || this.ndRes == NondeterminismResolution.Minimum && result == (this.comparisonOperator == ComparisonOperator.GreaterThan || this.comparisonOperator == ComparisonOperator.GreaterThanOrEqual))
                    {
                        result = null;
                    }
                }
                return new AnalysisResult("Decision", result != null ? result.Value : "undecided");
            }
            else
            {
                return new AnalysisResult("Estimated " + (this.ndRes != null ? (this.ndRes == NondeterminismResolution.Maximum ? "max. " : "min. ") : string.Empty) + "probability", probabilityEstimate);
            }
        }

        public override IEnumerable<AnalysisResult> GetResults()
        {
            // For comparisons the property result holds only the decision, so the estimate is
            // added here.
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
                if (this.IsFinished)
                {
                    bounds.Add(new AnalysisResult("Statement", "Adaptive: P(error > ε" + (this.useRelativeError ? "p̂" : string.Empty) + ") < δ"));
                    bounds.Add(new AnalysisResult("ε", this.epsilon));
                    // Reports the user's δ, not the per-scheduler value used in the bound.
                    bounds.Add(new AnalysisResult("δ", this.uncorrectedDelta));
                }
                else
                {
                    bounds.Add(new AnalysisResult("Statement", "Aborted: no error bounds"));
                }

                yield return new AnalysisDataSet("Error bounds", bounds);
            }
        }

        public override float Progress
        {
            get
            {
                // Progress stays at 0 for the first 50 runs and while the outcomes are all alike;
                // after that, e.g. 500 runs against a bound of 950, it is (500 − 50)/(950 − 50) =
                // 0.5, held monotone and capped at 1.
                if (this.ObservationCount < 50 || this.SuccessCount == 0 || this.SuccessCount == this.ObservationCount)
                {
                    return 0;
                }

                var bound = this.CalculateBound();
                var cur = (this.ObservationCount - 50) / (float)(bound - 50);
                return this.lastProgress = Math.Min(1, Math.Max(this.lastProgress, cur));
            }
        }
    }
}
