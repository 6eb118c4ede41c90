/*
 * Decides when to stop sampling a real-valued quantity and reports a normal-approximation
 * confidence interval around the sample mean held in SampleDistribution. The constructor takes a
 * run count, a confidence and a half-width, of which exactly one must be zero, and that one is
 * what the evaluator works out. With runs zero it samples sequentially until z·sqrt(variance/n)
 * drops below the requested half-width. Otherwise it stops after the fixed count, and
 * GetCurrentInterval derives the missing half-width or error level. Evaluate, IsFinished and
 * Progress share one stopping test, and the interval feeds the decision, the results and the
 * error-bounds data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MathNet.Numerics.Distributions;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation {
    internal sealed class NormalConfidenceIntervalEvaluator : ValueEvaluator {
        /// <summary>
        /// In sequential mode no stopping check is made before this many observations, because a
        /// handful of samples gives an unreliable variance and could end sampling at once.
        /// </summary>
        private const long MinObservations = 50L;
        /// <summary>
        /// Confidence as the caller gave it; the reported alpha is 1 minus this, while the
        /// confidence field below may be raised per scheduler.
        /// </summary>
        private readonly double unadjustedConfidence;
        private readonly double confidence;
        private readonly double halfWidth;
        private readonly bool useRelativeWidth;
        private readonly bool rareEvent;
        private readonly double z;
        /// <summary>
        /// Highest progress reported so far, so Progress never goes backwards.
        /// </summary>
        private float lastProgress = 0f;
        /// <summary>
        /// Largest log10 gap between the current and target half-width seen so far; it starts at
        /// negative infinity so that the first finite gap sets it.
        /// </summary>
        private float initialLogDistance = float.NegativeInfinity;

        public NormalConfidenceIntervalEvaluator(int numberOfSchedulers, long numberOfRuns, double confidence, double halfWidth, bool useRelativeWidth, bool rareEvent, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator)
            : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator) {
            if (numberOfRuns < 0)
                throw new ArgumentOutOfRangeException("numberOfRuns");
            else if (confidence < 0)
                throw new ArgumentOutOfRangeException("confidence");
            else if (halfWidth < 0)
                throw new ArgumentOutOfRangeException("halfWidth");
            else if ((numberOfRuns == 0 ? 1 : 0) + (confidence == 0 ? 1 : 0) + (halfWidth == 0 ? 1 : 0) != 1)
                throw new ArgumentException();

            this.NumberOfRuns = numberOfRuns;
            this.unadjustedConfidence = confidence;
            this.confidence = confidence;
            this.halfWidth = halfWidth;
            this.rareEvent = rareEvent;
            this.useRelativeWidth = useRelativeWidth;
            if (this.confidence != 0) {
                // With k schedulers each interval gets confidence c^(1/k), so the product of the k
                // levels is c, e.g. 0.95 over 2 schedulers gives about 0.9747.
                if (numberOfSchedulers != 1)
                    this.confidence = Math.Pow(this.confidence, 1D / numberOfSchedulers);
                // Two-sided quantile: 0.95 maps to the 0.975 point, so z is about 1.96. When
                // confidence is zero, z stays 0; it is only read on paths where confidence is
                // nonzero.
                this.z = Normal.InvCDF(0, 1, (.5 + .5 * this.confidence));
            }
        }

        /// <summary>
        /// Returns true while more observations are wanted. Already queued observations are always
        /// consumed. In sequential mode it also continues below 50 samples, and while a rare-event
        /// mean is still 0 (its zero variance would give width 0). It also continues while the
        /// half-width is at least the target, which in relative mode is halfWidth·|mean|.
        /// </summary>
        protected override bool Evaluate(double observation, bool moreObservationsReady) {
            if (this.NumberOfRuns == 0) {
                if (moreObservationsReady || ObservationCount < MinObservations || (rareEvent && SampleDistribution.Mean == 0))
                    return true;

                return GetCurrentIntervalHalfWidth() >= (useRelativeWidth ? halfWidth * Math.Abs(SampleDistribution.Mean) : halfWidth);
            }
            else
                return moreObservationsReady || ObservationCount < this.NumberOfRuns;
        }

        /// <summary>
        /// Same stopping test as Evaluate, but queued observations are ignored.
        /// </summary>
        public override bool IsFinished {
            get {
                if (this.NumberOfRuns == 0) {
                    if (ObservationCount < MinObservations || (rareEvent && SampleDistribution.Mean == 0))
                        return false;

                    return GetCurrentIntervalHalfWidth() < (useRelativeWidth ? halfWidth * Math.Abs(SampleDistribution.Mean) : halfWidth);
                }
                else
                    return ObservationCount >= this.NumberOfRuns;
            }
        }

        /// <summary>
        /// Returns the interval together with its error level alpha.
        /// </summary>
        private Pair<DoubleInterval, double> GetCurrentInterval() {
            // One observation gives no variance (division by n-1 = 0), so the interval is
            // unbounded with alpha 0.
            if(ObservationCount == 1)
                return Pair.Create(new DoubleInterval(new DoubleLowerBound(Double.NegativeInfinity, false), new DoubleUpperBound(Double.PositiveInfinity, false)), 0d);

            if(confidence == 0) {
                // Half-width fixed, alpha derived as 2(1-Φ(hw·sqrt(n/var))); e.g. hw 0.1, n 400
                // and variance 1 give Φ(2) ≈ 0.977 and alpha ≈ 0.046.
                double t = 2 * (1 - Normal.CDF(0, 1, halfWidth * Math.Sqrt(ObservationCount / SampleDistribution.Variance)));
                // Across k schedulers, the chance that at least one interval misses is 1-(1-t)^k.
                if (numberOfSchedulers != 1)
                    t = 1 - Math.Pow(1 - t, numberOfSchedulers);
                return Pair.Create(new DoubleInterval(new DoubleLowerBound(SampleDistribution.Mean - halfWidth, true),
                                                      new DoubleUpperBound(SampleDistribution.Mean + halfWidth, true)), t);
            }

            double hw = GetCurrentIntervalHalfWidth();
            // An infinite mean makes the width infinite, so the whole line is reported with alpha
            // 1.
            if (Double.IsInfinity(hw))
                return Pair.Create(new DoubleInterval(new DoubleLowerBound(Double.NegativeInfinity, false), new DoubleUpperBound(Double.PositiveInfinity, false)), 1d);

            // Alpha comes from the caller's confidence, not from the per-scheduler level used for
            // z.
            return Pair.Create(new DoubleInterval(new DoubleLowerBound(SampleDistribution.Mean - hw, true),
                                                  new DoubleUpperBound(SampleDistribution.Mean + hw, true)), 1 - unadjustedConfidence);
        }

        /// <summary>
        /// Half-width is z·sqrt(variance/n). A mean of +∞ is passed through as an infinite width,
        /// so the stopping tests keep sampling.
        /// </summary>
        private double GetCurrentIntervalHalfWidth() {
            if (Double.IsInfinity(SampleDistribution.Mean))
                return SampleDistribution.Mean;
            return z * Math.Sqrt(SampleDistribution.Variance / ObservationCount);
        }

        public override AnalysisResult GetPropertyResult() {
            if (ObservationCount == 0)
                return null;

            Pair<DoubleInterval, double> ci = GetCurrentInterval();

            if (isComparison) {
                // Undecided when the threshold lies inside the interval; otherwise the mean is
                // compared.
                bool? res = threshold >= ci.Item1.LowerBound.Value && threshold <= ci.Item1.UpperBound.Value ? null : EvaluateComparison(SampleDistribution.Mean);
                // With scheduler sampling the estimate is a lower bound on the max. and an upper
                // bound on the min., so verdicts the bound cannot support are dropped. Under
                // Maximum, a verdict equal to whether the operator is Less or LessEqual is
                // discarded, e.g. a true "mean < threshold". Under Minimum, the opposite verdicts
                // are discarded.
                if (res.HasValue && ndRes.HasValue) {
                    if ((ndRes.Value == NondeterminismResolution.Maximum && res.Value == (comparisonOperator == ComparisonOperator.Less || comparisonOperator == ComparisonOperator.LessEqual)) ||
                        (ndRes.Value == NondeterminismResolution.Minimum && res.Value != (comparisonOperator == ComparisonOperator.Less || comparisonOperator == ComparisonOperator.LessEqual)))

                        res = null;
                }
                return new AnalysisResult("Decision", res.HasValue ? res.Value : "undecided");
            }
            else
                return new AnalysisResult("Estimated " + (ndRes.HasValue ? (ndRes.Value == NondeterminismResolution.Maximum ? "max. " : "min. ") : String.Empty) + "value",
                                             SampleDistribution.Mean.ToString(CultureInfo.InvariantCulture));
        }

        public override IEnumerable<AnalysisResult> GetResults() {
            if(ObservationCount != 0) {
                var ci = this.GetCurrentInterval();
                var interval = ci.Item1;
                yield return new AnalysisResult((ndRes.HasValue ? (ndRes.Value == NondeterminismResolution.Maximum ? "Max. c" : "Min. c") : "C") +
                                                "onfidence interval", interval.ToString(CultureInfo.InvariantCulture));
                // Half the interval length, which is infinite for the unbounded intervals.
                yield return new AnalysisResult("Interval half-width", ((interval.UpperBound.Value - interval.LowerBound.Value) / 2).ToString(CultureInfo.InvariantCulture));
            }
            foreach (var r in base.GetResults())
                yield return r;
        }

        public override IEnumerable<AnalysisDataSet> GetData() {
            foreach (var d in base.GetData())
                yield return d;

            if (ObservationCount != 0) {
                var list = new List<AnalysisResult>();
                if (ndRes.HasValue)
                    list.Add(new AnalysisResult("Scheduler sampling", "The result is a" + (ndRes.Value == NondeterminismResolution.Maximum ? " lower" : "n upper") + " bound for the true " + (ndRes.Value == NondeterminismResolution.Maximum ? "max." : "min.") + " value."));
                var ci = GetCurrentInterval();
                list.Add(new AnalysisResult("Statement", "CI: 100(1 - α)% of intervals contain true value (CLT and large number of samples assumptions)"));
                // ci.Item2 is the alpha computed by GetCurrentInterval.
                list.Add(new AnalysisResult("α", ci.Item2));
                yield return new AnalysisDataSet("Error bounds", list);
            }
        }

        public override float Progress {
            get {
                if (this.NumberOfRuns == 0) {
                    if (ObservationCount < MinObservations || (rareEvent && SampleDistribution.Mean == 0))
                        return 0;

                    // Target width on a log10 scale; in relative mode a zero mean falls back to
                    // factor 1 to avoid the log of zero.
                    float maxLog = (float)Math.Log10(halfWidth * (useRelativeWidth && SampleDistribution.Mean != 0 ? Math.Abs(SampleDistribution.Mean) : 1));
                    // Decades still to go, never below 0.
                    float distance = Math.Max(0, (float)Math.Log10(GetCurrentIntervalHalfWidth()) - maxLog);
                    // An infinite width gives no usable distance, so the last value is kept.
                    if (Double.IsInfinity(distance))
                        return lastProgress;
                    
                    initialLogDistance = Math.Max(initialLogDistance, distance);
                    // If no gap was ever seen there is no scale to measure against.
                    if (initialLogDistance == 0)
                        return lastProgress;

                    float cap = distance / initialLogDistance;
                    // E.g. an initial gap of 2 decades and a current gap of 1 give 1 - sqrt(0.5) ≈
                    // 0.29.
                    cap = 1 - (float)(Math.Sqrt(cap));

                    // Clamped to 1 and never below an earlier value.
                    lastProgress = Math.Min(1, Math.Max(lastProgress, cap));
                    return lastProgress;
                }
                else
                    return (float)ObservationCount / this.NumberOfRuns;
            }
        }
    }
}
