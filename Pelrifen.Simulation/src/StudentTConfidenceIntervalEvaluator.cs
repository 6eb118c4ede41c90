/*
 * Estimates a property's value from simulation observations and reports a Student-t confidence
 * interval for it. Exactly one of run count, confidence and half-width is zero, and that one is
 * the quantity left open. With a fixed run count, collection stops at that count. When the run
 * count is zero, runs continue until the interval's half-width drops below the target, with t
 * quantiles tabulated once per confidence level and shared by every instance. With a fixed
 * half-width, the error probability is computed for that width. When several schedulers are
 * sampled, the confidence is spread over them so the whole set keeps the requested level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrifen.Expressions;
using MathNet.Numerics.Distributions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation
{
    internal sealed class StudentTConfidenceIntervalEvaluator : ValueEvaluator
    {
        /// <summary>
        /// Below this many observations, sequential mode neither stops nor reports progress.
        /// </summary>
        private const long MinObservations = 8;
        private readonly double unadjustedConfidence, confidence, halfWidth;
        private readonly bool useRelativeWidth, rareEvent;
        /// <summary>
        /// Entry c holds the quantile for c degrees of freedom; entry 0 holds the quantile for 1000
        /// degrees of freedom, used as the fallback for large samples.
        /// </summary>
        private readonly double[]? quantiles; // 1-indexed
        /// <summary>
        /// Keyed by the per-scheduler confidence after adjustment, so equal settings share one
        /// table for the life of the process.
        /// </summary>
        private static readonly Dictionary<double, double[]> quantileTables = [];
        private static readonly object staticLockObj = new();
        
        private float lastProgress;
        /// <summary>
        /// The largest log distance to the target seen so far, which serves as the zero point for
        /// Progress.
        /// </summary>
        private float initialLogDistance = float.NegativeInfinity;
		
		public StudentTConfidenceIntervalEvaluator(int numberOfSchedulers, long numberOfRuns, double confidence, double halfWidth, bool useRelativeWidth, bool rareEvent, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator) : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
		{
			if (numberOfRuns < 0) throw new ArgumentOutOfRangeException(nameof(numberOfRuns));
			if (confidence < 0) throw new ArgumentOutOfRangeException(nameof(confidence));
			if (halfWidth < 0) throw new ArgumentOutOfRangeException(nameof(halfWidth));
			// A zero run count means running until the width target is met, a zero confidence
			// means computing the error probability for a fixed width, and a zero half-width means
			// running a fixed count.
			if ((numberOfRuns == 0 ? 1 : 0) + (confidence == 0 ? 1 : 0) + (halfWidth == 0 ? 1 : 0) != 1) throw new ArgumentException();
			
			this.NumberOfRuns = numberOfRuns;
			this.unadjustedConfidence = confidence;
			this.confidence = confidence;
			this.halfWidth = halfWidth;
			this.rareEvent = rareEvent;
			this.useRelativeWidth = useRelativeWidth;
            
            if (this.confidence != 0.0)
            {
                if (numberOfSchedulers != 1)
                    this.confidence = Math.Pow(this.confidence, 1.0 / numberOfSchedulers);

                // One table is built for each confidence, under the lock, by the first instance
                // with that confidence. Every later instance with it reads that table.
                lock (staticLockObj)
                {
                    if (!quantileTables.TryGetValue(this.confidence, out this.quantiles))
                    {
                        this.quantiles = quantileTables[this.confidence] = new double[400];
                        // A two-sided interval needs the quantile at 0.5 + 0.5·confidence, for
                        // example 0.975 for 95%.
                        this.quantiles[0] = StudentT.InvCDF(0, 1, 1000, 0.5 + 0.5 * this.confidence);
                        // StudentT.InvCDF seeks the quantile within ±800 only. A larger one, as at
                        // few degrees of freedom with many schedulers, leaves the interval unbounded.
                        for (int c = 1; c < this.quantiles.Length; ++c)
                            try { this.quantiles[c] = StudentT.InvCDF(0, 1, c, 0.5 + 0.5 * this.confidence); }
                            catch (MathNet.Numerics.NonConvergenceException) { this.quantiles[c] = double.PositiveInfinity; }
                    }
                }
            }
		}

		/// <summary>
		/// Returns true to ask for more observations. In sequential mode, collection also continues
		/// while the mean of a rare-event estimate is still zero, since its interval would then
		/// have zero width.
		/// </summary>
		protected override bool Evaluate(double observation, bool moreObservationsReady)
		{    
			if (this.NumberOfRuns == 0)
            {
                if (moreObservationsReady || this.ObservationCount < StudentTConfidenceIntervalEvaluator.MinObservations || (this.rareEvent && this.SampleDistribution.Mean == 0.0))
                    return true;
                
				// A relative target scales the half-width by the absolute mean, so a target of 0.1
				// with mean 2 requires a half-width below 0.2.
				return this.GetCurrentIntervalHalfWidth() >= (this.useRelativeWidth ? this.halfWidth * Math.Abs(this.SampleDistribution.Mean) : this.halfWidth);
            }
            else
                return moreObservationsReady || this.ObservationCount < this.NumberOfRuns;
		}
        
        /// <summary>
        /// Mirrors Evaluate without the pending-observation test, so the two must be changed
        /// together.
        /// </summary>
        public override bool IsFinished
        {
            get
            {
                if (this.NumberOfRuns == 0)
                {
                    if (this.ObservationCount < StudentTConfidenceIntervalEvaluator.MinObservations || (this.rareEvent && this.SampleDistribution.Mean == 0.0))
                        return false;
                    
                    return this.GetCurrentIntervalHalfWidth() < (this.useRelativeWidth ? this.halfWidth * Math.Abs(this.SampleDistribution.Mean) : this.halfWidth);
                }
                else
                    return this.ObservationCount >= this.NumberOfRuns;
            }
        }
		
		/// <summary>
		/// Returns the interval together with its error probability α. One observation gives no
		/// variance, so the interval is unbounded.
		/// </summary>
		private Pair<DoubleInterval, double> GetCurrentInterval()
        {
            if (this.ObservationCount == 1)
                return Pair.Create(new DoubleInterval(new DoubleLowerBound(Double.NegativeInfinity, false), new DoubleUpperBound(Double.PositiveInfinity, false)), 0.0);

            if (this.confidence == 0)
            {
				// With a fixed half-width, α is the two-sided tail probability beyond t =
				// halfWidth·√(n/variance) at n - 1 degrees of freedom, then combined over
				// schedulers as 1 - (1 - α)^k.
				var level = 2.0 * (1.0 - StudentT.CDF(0, 1, this.ObservationCount - 1, this.halfWidth * Math.Sqrt(this.ObservationCount / this.SampleDistribution.Variance)));
                if (numberOfSchedulers != 1)
                    level = 1.0 - Math.Pow(1.0 - level, numberOfSchedulers);
				return Pair.Create(new DoubleInterval(new DoubleLowerBound(this.SampleDistribution.Mean - this.halfWidth, true), new DoubleUpperBound(this.SampleDistribution.Mean + this.halfWidth, true)), level);
            }

			var currentIntervalHalfWidth = this.GetCurrentIntervalHalfWidth();
			// An infinite half-width, as from an infinite quantile or mean, gives an unbounded
			// interval with α = 1.
			if (Double.IsInfinity(currentIntervalHalfWidth))
				return Pair.Create(new DoubleInterval(new DoubleLowerBound(Double.NegativeInfinity, false), new DoubleUpperBound(Double.PositiveInfinity, false)), 1.0);
			
            // The reported α uses the requested confidence, not the per-scheduler one.
            return Pair.Create(new DoubleInterval(new DoubleLowerBound(this.SampleDistribution.Mean - currentIntervalHalfWidth, true), new DoubleUpperBound(this.SampleDistribution.Mean + currentIntervalHalfWidth, true)), 1.0 - this.unadjustedConfidence);
        }
		
		private double GetCurrentIntervalHalfWidth()
        {
            // An infinite mean is passed through as the half-width, which GetCurrentInterval turns
            // into an unbounded interval.
            if (Double.IsInfinity(this.SampleDistribution.Mean))
                return this.SampleDistribution.Mean;

            // The degrees of freedom are n - 1. With n = 10, entry 9 is used; at n = 401 or more,
            // the fallback entry 0 is used.
            long observationCount = this.ObservationCount - 1;
            double quantile = (observationCount < this.quantiles!.Length ? this.quantiles[observationCount] : this.quantiles[0]);
            return quantile * Math.Sqrt(this.SampleDistribution.Variance / this.ObservationCount);
		}
		
        public override AnalysisResult? GetPropertyResult()
        {
            if (this.ObservationCount == 0)
                return null;
            
            // When the bound lies inside the interval the result is undecided; otherwise the
            // sample mean is compared with it.
            if (this.isComparison)
            {
                var interval = GetCurrentInterval();
                bool? b = (this.threshold >= interval.Item1.LowerBound.Value && this.threshold <= interval.Item1.UpperBound.Value) ?
                          null :
                          EvaluateComparison(this.SampleDistribution.Mean);
                if (b.HasValue && this.ndRes.HasValue)
                {
                    var isUpperBoundComparison = this.comparisonOperator == ComparisonOperator.Less || this.comparisonOperator == ComparisonOperator.LessOrEqual;
                    // Under Max the estimate only bounds the true max from below, so a verdict
                    // that the value lies under the bound cannot be concluded. Under Min the
                    // opposite holds. Such verdicts become undecided.
                    if ((this.ndRes.Value == NondeterminismResolution.Max && b.Value == isUpperBoundComparison) || (this.ndRes.Value == NondeterminismResolution.Min && b.Value != isUpperBoundComparison))
                        b = null;
                }
                return new AnalysisResult("Decision", b.HasValue ? b.Value : "undecided");
            }
            else
                return new AnalysisResult("Estimated " + (this.ndRes.HasValue ? (this.ndRes.Value == NondeterminismResolution.Max ? "max. " : "min. ") : String.Empty) + "value", this.SampleDistribution.Mean.ToString(CultureInfo.InvariantCulture));
        }
        
        public override IEnumerable<AnalysisResult> GetResults()
        {
            if (this.ObservationCount != 0)
            {
                var interval = this.GetCurrentInterval().Item1;
                yield return new AnalysisResult((this.ndRes.HasValue ? (this.ndRes.Value == NondeterminismResolution.Max ? "Max. c" : "Min. c") : "C") + "onfidence interval", interval.ToString(CultureInfo.InvariantCulture));
                // For an unbounded interval this yields an infinite or undefined half-width.
                yield return new AnalysisResult("Interval half-width", ((interval.UpperBound.Value - interval.LowerBound.Value) / 2.0).ToString(CultureInfo.InvariantCulture));
            }
            
            foreach (var result in base.GetResults())
                yield return result;
        }
        
        public override IEnumerable<AnalysisDataSet> GetData()
        {
            foreach (var data in base.GetData())
                yield return data;
            
            if (this.ObservationCount != 0)
            {
                var results = new List<AnalysisResult>();
                if (this.ndRes.HasValue) results.Add(new AnalysisResult("Scheduler sampling", "The result is a" + (this.ndRes.Value == NondeterminismResolution.Max ? " lower" : "n upper") + " bound for the true " + (this.ndRes.Value == NondeterminismResolution.Max ? "max." : "min.") + " value."));
                var interval = this.GetCurrentInterval();
                results.Add(new AnalysisResult("Statement", "CI: 100(1 - α)% of intervals contain true value (CLT assumption)"));
                // The error probability from GetCurrentInterval, whichever mode produced it.
                results.Add(new AnalysisResult("α", interval.Item2));
                yield return new AnalysisDataSet("Error bounds", results);
            }
        }
        
        public override float Progress
        {
            get
            {
                if (this.NumberOfRuns == 0)
                {
                    if (this.ObservationCount < StudentTConfidenceIntervalEvaluator.MinObservations || (this.rareEvent && this.SampleDistribution.Mean == 0.0))
                        return 0;

                    // The target half-width on a log10 scale. A relative target falls back to the
                    // absolute one while the mean is zero.
                    var deltaPrev = (float)Math.Log10(this.halfWidth * (this.useRelativeWidth && this.SampleDistribution.Mean != 0.0 ? Math.Abs(this.SampleDistribution.Mean) : 1.0));
                    var logDistance = Math.Max(0, (float)Math.Log10(this.GetCurrentIntervalHalfWidth()) - deltaPrev);
                    // An infinite current half-width gives an infinite distance, and the last
                    // progress is kept.
                    if (double.IsInfinity(logDistance))
                        return this.lastProgress;
                    initialLogDistance = Math.Max(initialLogDistance, logDistance);
                    if (initialLogDistance == 0.0)
                        return this.lastProgress;
                    // Progress grows as 1 - √(distance / initial distance). With a target of 0.01
                    // and a first half-width of 1, the distance is 2; once the half-width reaches
                    // 0.1 the distance is 1 and progress is about 0.29. Taking the maximum keeps
                    // it from falling back.
                    var x = logDistance / initialLogDistance;
                    x = 1.0f - (float)Math.Sqrt(x);
                    this.lastProgress = Math.Min(1, Math.Max(this.lastProgress, x));
                    return this.lastProgress;
                }
                else
                    return (float)this.ObservationCount / this.NumberOfRuns;
            }
        }
    }
}
