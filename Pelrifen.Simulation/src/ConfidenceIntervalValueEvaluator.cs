/*
 * Builds a normal-approximation confidence interval for the mean of real-valued observations and
 * supports three modes, chosen by which one of run count, confidence and half width is zero.
 * Sequential mode samples until the half width falls below a fixed or mean-relative target. The
 * other two modes stop at a fixed run count and either report the interval for a given confidence
 * or report the α achieved by a given half width. GetCurrentIntervalHalfWidth supplies the
 * standard-error width that Evaluate, IsFinished and Progress all use. GetCurrentInterval pairs an
 * interval with an α that GetData reports and GetPropertyResult uses for decisions.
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
    internal sealed class ConfidenceIntervalValueEvaluator : ValueEvaluator
    {
        private const long MinObservations = 50;
        private readonly long numberOfRuns;
        private readonly double unadjustedConfidence;
        private readonly double confidence;
        private readonly double halfWidth;
        private readonly bool useRelativeWidth;
        /// <summary>
        /// When set, sequential sampling does not stop while the sample mean is still exactly zero.
        /// </summary>
        private readonly bool rareEvent;
        /// <summary>
        /// Left at zero when confidence is zero, since that mode derives α from the half width
        /// instead.
        /// </summary>
        private readonly double z;
        private float lastProgress;
        private float initialLogDistance = float.NegativeInfinity;

        public ConfidenceIntervalValueEvaluator(int numberOfSchedulers, long numberOfRuns, double confidence, double halfWidth, bool useRelativeWidth, bool rareEvent, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator) : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
        {
            if (numberOfRuns < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfRuns));
            }

            if (confidence < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(confidence));
            }

            if (halfWidth < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(halfWidth));
            }

            // Exactly one of the three must be zero: runs = 0 means sequential, confidence = 0
            // means fixed runs reporting the achieved α, and halfWidth = 0 means fixed runs at a
            // given confidence.
            if ((numberOfRuns == 0 ? 1 : 0) + (confidence == 0 ? 1 : 0) + (halfWidth == 0 ? 1 : 0) != 1)
            {
                throw new ArgumentException();
            }

            this.numberOfRuns = numberOfRuns;
            this.unadjustedConfidence = confidence;
            this.confidence = confidence;
            this.halfWidth = halfWidth;
            this.rareEvent = rareEvent;
            this.useRelativeWidth = useRelativeWidth;

            // Same per-scheduler correction as the probability evaluator, e.g. 0.95 with 2
            // schedulers gives about 0.9747 each, before the quantile is taken.
            if (this.confidence != 0)
            {
                if (numberOfSchedulers != 1)
                {
                    this.confidence = Math.Pow(this.confidence, 1 / (double) numberOfSchedulers);
                }

                this.z = Normal.InvCDF(0, 1, 0.5 + 0.5 * this.confidence);
            }
        }

        protected override bool Evaluate(double observation, bool moreObservationsReady)
        {
            if (this.numberOfRuns == 0)
            {
                // Keeps sampling while observations are ready, before 50 runs, and in rare-event
                // mode while every observation so far has averaged to zero.
                if (moreObservationsReady || this.ObservationCount < MinObservations || this.rareEvent && this.SampleDistribution.Mean == 0)
                {
                    return true;
                }

                // With relative width the target scales with the magnitude of the mean.
                return this.GetCurrentIntervalHalfWidth() >= (this.useRelativeWidth ? this.halfWidth * Math.Abs(this.SampleDistribution.Mean) : this.halfWidth);
            }
            else
            {
                return moreObservationsReady || this.ObservationCount < this.numberOfRuns;
            }
        }

        public override bool IsFinished
        {
            get
            {
                if (this.numberOfRuns == 0)
                {
                    if (this.ObservationCount < MinObservations || this.rareEvent && this.SampleDistribution.Mean == 0)
                    {
                        return false;
                    }

                    // Must match the stopping test in Evaluate, minus the ready-observations case.
                    return this.GetCurrentIntervalHalfWidth() < (this.useRelativeWidth ? this.halfWidth * Math.Abs(this.SampleDistribution.Mean) : this.halfWidth);
                }
                else
                {
                    return this.ObservationCount >= this.numberOfRuns;
                }
            }
        }

        private Pair<DoubleInterval, double> GetCurrentInterval()
        {
            if (this.confidence == 0)
            {
                // Despite the local name this is a two-sided α for the fixed half width, e.g. h =
                // 0.1, n = 400, variance 1 gives 2(1 − Φ(2)) ≈ 0.0455; zero variance makes the
                // argument infinite and α zero.
                var confidence = 2 * (1 - Normal.CDF(0, 1, this.halfWidth * Math.Sqrt(this.ObservationCount / this.SampleDistribution.Variance)));
                if (this.numberOfSchedulers != 1)
                {
                    // Combines the per-scheduler α into an overall one, e.g. 0.0455 with 2
                    // schedulers gives 1 − 0.9545² ≈ 0.089.
                    confidence = 1 - Math.Pow(1 - confidence, this.numberOfSchedulers);
                }
                return Pair.Create(new DoubleInterval(new DoubleLowerBound(this.SampleDistribution.Mean - this.halfWidth, true), new DoubleUpperBound(this.SampleDistribution.Mean + this.halfWidth, true)), confidence);
            }
            var hw = this.GetCurrentIntervalHalfWidth();
            if (double.IsInfinity(hw))
            {
                // An infinite mean yields an unbounded open interval with α reported as 1.
                return Pair.Create(new DoubleInterval(new DoubleLowerBound(double.NegativeInfinity, false), new DoubleUpperBound(double.PositiveInfinity, false)), 1.0);
            }
            // The second item is α, taken from the caller's confidence rather than the corrected
            // one.
            return Pair.Create(new DoubleInterval(new DoubleLowerBound(this.SampleDistribution.Mean - hw, true), new DoubleUpperBound(this.SampleDistribution.Mean + hw, true)), 1 - this.unadjustedConfidence);
        }

        private double GetCurrentIntervalHalfWidth()
        {
            // Returns the infinite mean itself so that callers see an infinite width.
            if (double.IsInfinity(this.SampleDistribution.Mean))
            {
                return this.SampleDistribution.Mean;
            }
            else
            {
                // z times the standard error of the mean, e.g. z = 1.96, variance 4 and 100 runs
                // give 0.392.
                return this.z * Math.Sqrt(this.SampleDistribution.Variance / this.ObservationCount);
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
                // Decides only when the threshold lies outside the interval, comparing the sample
                // mean; otherwise the result is undecided.
                bool? result = this.threshold < interval.Item1.LowerBound.Value || this.threshold > interval.Item1.UpperBound.Value ? this.EvaluateComparison(this.SampleDistribution.Mean) : null;
                if (result != null && this.ndRes != null)
                {
                    // Same one-sided filter as for probabilities: with scheduler sampling,
                    // conclusions the bound cannot support become undecided.
                    if (this.ndRes == NondeterminismResolution.Maximum && result != (this.comparisonOperator == ComparisonOperator.GreaterThan || this.comparisonOperator == ComparisonOperator.GreaterThanOrEqual) || this.ndRes == NondeterminismResolution.Minimum && result == (this.comparisonOperator == ComparisonOperator.GreaterThan || this.comparisonOperator == ComparisonOperator.GreaterThanOrEqual))
                    {
                        result = null;
                    }
                }
                return new AnalysisResult("Decision", result != null ? result.Value : "undecided");
            }
            else
            {
                return new AnalysisResult("Estimated " + (this.ndRes != null ? (this.ndRes == NondeterminismResolution.Maximum ? "max. " : "min. ") : string.Empty) + "value", this.SampleDistribution.Mean.ToString(CultureInfo.InvariantCulture));
            }
        }

        public override IEnumerable<AnalysisResult> GetResults()
        {
            if (this.ObservationCount != 0)
            {
                yield return new AnalysisResult((this.ndRes != null ? (this.ndRes == NondeterminismResolution.Maximum ? "Max. c" : "Min. c") : "C") + "onfidence interval", this.GetCurrentInterval().Item1.ToString(CultureInfo.InvariantCulture));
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
                    bounds.Add(new AnalysisResult("Scheduler sampling", "The result is a" + (this.ndRes == NondeterminismResolution.Maximum ? " lower" : "n upper") + " bound for the true " + (this.ndRes == NondeterminismResolution.Maximum ? "max." : "min.") + " value."));
                }
                var intervalResult = this.GetCurrentInterval();
                bounds.Add(new AnalysisResult("Statement", "CI: 100(1 - α)% of intervals contain true value (CLT assumption)"));
                // Reports the α computed by GetCurrentInterval, so in confidence-zero mode it is
                // the achieved α, not a requested one.
                bounds.Add(new AnalysisResult("α", intervalResult.Item2));

                yield return new AnalysisDataSet("Error bounds", bounds);
            }
        }

        public override float Progress
        {
            get
            {
                if (this.numberOfRuns == 0)
                {
                    if (this.ObservationCount < MinObservations || this.rareEvent && this.SampleDistribution.Mean == 0)
                    {
                        return 0;
                    }

                    // Log10 of the target half width; the relative scaling falls back to 1 when
                    // the mean is zero, avoiding log10(0).
                    var lower = (float) Math.Log10(this.halfWidth * (this.useRelativeWidth && this.SampleDistribution.Mean != 0 ? Math.Abs(this.SampleDistribution.Mean) : 1));
                    var upper = Math.Max(0, (float) Math.Log10(this.GetCurrentIntervalHalfWidth()) - lower);
                    // An infinite half width gives no usable distance, so the last value is
                    // returned unchanged.
                    if (double.IsInfinity(upper))
                    {
                        return this.lastProgress;
                    }
                    this.initialLogDistance = Math.Max(this.initialLogDistance, upper);
                    if (this.initialLogDistance == 0)
                    {
                        return this.lastProgress;
                    }

                    // Same square-root curve and monotone cap as the probability evaluator,
                    // measured in decades above the target.
                    var cur = upper / this.initialLogDistance;
                    cur = 1 - (float) Math.Sqrt(cur);
                    this.lastProgress = Math.Min(1, Math.Max(this.lastProgress, cur));
                    return this.lastProgress;
                }
                else
                {
                    // Fixed-run modes report the fraction of runs done.
                    return this.ObservationCount / (float) this.numberOfRuns;
                }
            }
        }
    }
}
