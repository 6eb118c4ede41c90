/*
 * Builds a confidence interval for a Boolean outcome's probability and uses it either to stop once
 * a fixed run count is reached or to keep sampling until the half width drops below a target.
 * GetCurrentIntervalData is the core: it returns a centre and a half width, using an exact
 * one-sided formula when the outcomes are all failures or all successes and the Agresti–Coull
 * formula otherwise. Evaluate, IsFinished and Progress compare that half width with the target.
 * GetCurrentInterval clamps it to [0, 1] for the decision and result output, and GetData states
 * which formula applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MathNet.Numerics.Distributions;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Simulation;

namespace Pelrifen.Simulation
{
    internal sealed class ConfidenceIntervalProbabilityEvaluator : ProbabilityEvaluator
    {
        /// <summary>
        /// In sequential mode, mixed outcomes need at least this many runs before the normal
        /// approximation is trusted for stopping.
        /// </summary>
        private const long MinObservations = 50;
        private readonly long numberOfRuns;
        private readonly double unadjustedConfidence;
        /// <summary>
        /// Per-scheduler confidence used for z and the exact bounds; unadjustedConfidence keeps the
        /// caller's value for the reported α.
        /// </summary>
        private readonly double confidence;
        private readonly double halfWidth;
        private readonly bool useRelativeWidth;
        /// <summary>
        /// Two-sided normal quantile for the corrected confidence, computed once, e.g. confidence
        /// 0.95 gives InvCDF(0.975) ≈ 1.96.
        /// </summary>
        private readonly double z;
        private readonly double zSquared;
        private float lastProgress;
        /// <summary>
        /// Starts at negative infinity so the first Progress call always sets the reference
        /// distance.
        /// </summary>
        private float initialLogDistance = float.NegativeInfinity;

        public ConfidenceIntervalProbabilityEvaluator(int numberOfSchedulers, long numberOfRuns, double confidence, double halfWidth, bool useRelativeWidth, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator) : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
        {
            if (numberOfRuns < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfRuns));
            }

            if (confidence <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(confidence));
            }

            if (halfWidth < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(halfWidth));
            }

            // Exactly one of the two must be zero: numberOfRuns = 0 selects sequential sampling to
            // a half-width target, and halfWidth = 0 selects a fixed run count.
            if ((numberOfRuns == 0 ? 1 : 0) + (halfWidth == 0 ? 1 : 0) != 1)
            {
                throw new ArgumentException();
            }

            this.numberOfRuns = numberOfRuns;
            this.unadjustedConfidence = confidence;
            this.confidence = confidence;
            this.halfWidth = halfWidth;
            this.useRelativeWidth = useRelativeWidth;

            // Raises each scheduler's confidence so the product over all schedulers equals the
            // requested value, e.g. 0.95 with 2 schedulers gives 0.95^0.5 ≈ 0.9747.
            if (numberOfSchedulers != 1)
            {
                this.confidence = Math.Pow(this.confidence, 1 / (double) numberOfSchedulers);
            }

            this.z = Normal.InvCDF(0, 1, 0.5 + 0.5 * this.confidence);
            this.zSquared = this.z * this.z;
        }

        protected override bool Evaluate(bool observation, bool moreObservationsReady)
        {
            if (this.numberOfRuns == 0)
            {
                // Sequential mode: observations that are already ready are always taken before the
                // width test is applied.
                if (moreObservationsReady)
                {
                    return true;
                }

                // The 50-run minimum applies only to mixed outcomes; all-failure or all-success
                // runs use the exact bound and may stop earlier.
                if (this.SuccessCount != 0 && this.SuccessCount != this.ObservationCount && this.ObservationCount < MinObservations)
                {
                    return true;
                }

                var interval = this.GetCurrentIntervalData();

                // Continues while the half width is at least the target, which in relative mode is
                // halfWidth times the raw success ratio.
                return interval.Item2 >= (this.useRelativeWidth ? this.halfWidth * (this.SuccessCount / (double) this.ObservationCount) : this.halfWidth);
            }
            else
            {
                // Fixed mode continues until the run count is reached, and also takes any
                // observations that are already ready.
                return moreObservationsReady || this.ObservationCount < this.numberOfRuns;
            }
        }

        public override bool IsFinished
        {
            get
            {
                // Mirrors the stopping test in Evaluate without the ready-observations case, so
                // the two must change together.
                if (this.numberOfRuns == 0)
                {
                    if (this.SuccessCount != 0 && this.SuccessCount != this.ObservationCount && this.ObservationCount < MinObservations)
                    {
                        return false;
                    }

                    var interval = this.GetCurrentIntervalData();
                    return interval.Item2 < (this.useRelativeWidth ? this.halfWidth * (this.SuccessCount / (double) this.ObservationCount) : this.halfWidth);
                }
                else
                {
                    return this.ObservationCount >= this.numberOfRuns;
                }
            }
        }

        private DoubleInterval GetCurrentInterval()
        {
            var intervalData = this.GetCurrentIntervalData();
            // The Agresti–Coull centre ± half width can leave [0, 1], so both ends are clamped and
            // both bounds are closed.
            return new DoubleInterval(new DoubleLowerBound(Math.Max(0, intervalData.Item1 - intervalData.Item2), true), new DoubleUpperBound(Math.Min(1, intervalData.Item1 + intervalData.Item2), true));
        }

        private Pair<double, double> GetCurrentIntervalData()
        {
            if (this.SuccessCount == 0)
            {
                // No successes: the centre equals the half width, so the interval is [0, 1 − ((1 −
                // c)/2)^(1/n)], e.g. n = 100 and c = 0.95 gives [0, ≈0.0362].
                var halfWidth = 0.5 * (1 - Math.Pow(0.5 - 0.5 * this.confidence, 1 / (double) this.ObservationCount));
                return Pair.Create(halfWidth, halfWidth);
            }
            else if (this.SuccessCount == this.ObservationCount)
            {
                var halfWidth = 0.5 * (1 - Math.Pow(0.5 - 0.5 * this.confidence, 1 / (double) this.ObservationCount));
                // All successes mirrors the zero case, so the interval is [1 − 2·halfWidth, 1].
                return Pair.Create(1 - halfWidth, halfWidth);
            }
            else
            {
                // Agresti–Coull adds z² pseudo-observations split evenly between outcomes, e.g. 30
                // of 100 with z = 1.96 gives ñ ≈ 103.84, p̃ ≈ 0.307 and a half width of about
                // 0.0888, so roughly [0.219, 0.396].
                var correctedN = this.ObservationCount + this.zSquared;
                var correctedP = (this.SuccessCount + 0.5 * this.zSquared) / correctedN;
                var correctedHalfWidth = this.z * Math.Sqrt(correctedP * (1 - correctedP) / correctedN);
                return Pair.Create(correctedP, correctedHalfWidth);
            }
        }

        public override AnalysisResult GetPropertyResult()
        {
            if (this.ObservationCount == 0)
            {
                return null;
            }

            var interval = this.GetCurrentInterval();
            if (this.isComparison)
            {
                // Decides only when the threshold lies outside the clamped interval, then compares
                // the raw estimate; otherwise the result is undecided.
                bool? result = this.threshold < interval.LowerBound.Value || this.threshold > interval.UpperBound.Value ? this.EvaluateComparison(this.ProbabilityEstimate) : null;
                if (result != null && this.ndRes != null)
                {
                    // Scheduler sampling only bounds the true extremum from one side, so outcomes
                    // the bound cannot support are turned back into undecided.
                    if (this.ndRes == NondeterminismResolution.Maximum && result != (this.comparisonOperator == ComparisonOperator.GreaterThan || this.comparisonOperator == ComparisonOperator.GreaterThanOrEqual) || this.ndRes == NondeterminismResolution.Minimum && result == (this.comparisonOperator == ComparisonOperator.GreaterThan || this.comparisonOperator == ComparisonOperator.GreaterThanOrEqual))
                    {
                        result = null;
                    }
                }
                return new AnalysisResult("Decision", result != null ? result.Value : "undecided");
            }
            else
            {
                return new AnalysisResult("Estimated " + (this.ndRes != null ? (this.ndRes == NondeterminismResolution.Maximum ? "max. " : "min. ") : string.Empty) + "probability", this.ProbabilityEstimate.ToString(CultureInfo.InvariantCulture));
            }
        }

        public override IEnumerable<AnalysisResult> GetResults()
        {
            if (this.ObservationCount != 0)
            {
                // The prefix supplies the first letter, so this produces "Max. confidence
                // interval", "Min. confidence interval" or "Confidence interval".
                yield return new AnalysisResult((this.ndRes != null ? (this.ndRes == NondeterminismResolution.Maximum ? "Max. c" : "Min. c") : "C") + "onfidence interval", this.GetCurrentInterval().ToString(CultureInfo.InvariantCulture));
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
                // Names the formula GetCurrentIntervalData used, which depends on whether the
                // outcomes are all alike.
                bounds.Add(new AnalysisResult("Statement", "CI: 100(1 - α)% of intervals contain true probability (" + (this.SuccessCount == 0 || this.SuccessCount == this.ObservationCount ? "exact" : "Agresti-Coull") + ")"));
                // α is derived from the caller's confidence, not the per-scheduler value.
                bounds.Add(new AnalysisResult("α", 1 - this.unadjustedConfidence));

                yield return new AnalysisDataSet("Error bounds", bounds);
            }
        }

        public override float Progress
        {
            get
            {
                if (this.numberOfRuns == 0)
                {
                    // Until the width test can apply, progress reads 0.
                    if (this.ObservationCount < MinObservations || this.SuccessCount == 0 || this.SuccessCount == this.ObservationCount)
                    {
                        return 0;
                    }

                    var p = this.GetCurrentIntervalData();
                    // Log10 of the target half width; in relative mode it is scaled by the
                    // Agresti–Coull centre rather than the raw ratio.
                    var lower = (float) Math.Log10(this.halfWidth * (this.useRelativeWidth && p.Item1 != 0 ? p.Item1 : 1));
                    var upper = Math.Max(0, (float) Math.Log10(p.Item2) - lower);
                    // upper is how many decades the current half width lies above the target; the
                    // largest value seen becomes the reference distance.
                    this.initialLogDistance = Math.Max(this.initialLogDistance, upper);
                    if (this.initialLogDistance == 0)
                    {
                        return this.lastProgress;
                    }

                    var cur = upper / this.initialLogDistance;
                    // The square root makes progress rise faster early on, e.g. a target of 0.01
                    // with an initial half width of 0.1 and a current one of 0.0316 gives 1 − √0.5
                    // ≈ 0.29.
                    cur = 1 - (float) Math.Sqrt(cur);
                    this.lastProgress = Math.Min(1, Math.Max(this.lastProgress, cur));
                    return this.lastProgress;
                }
                else
                {
                    // Fixed mode reports the plain fraction of runs done.
                    return this.ObservationCount / (float) this.numberOfRuns;
                }
            }
        }
    }
}
