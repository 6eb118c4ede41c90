/*
 * Turns a stream of simulated run outcomes into the result of a property check. Callers feed
 * batches to PropertyEvaluator.Evaluate. For each observation, the OnBeforeEvaluate chain first
 * counts it, then tallies successes in ProbabilityEvaluator or adds it to SampleDistribution's
 * moment sums in ValueEvaluator. The concrete evaluator's Evaluate then decides whether more are
 * wanted, using a fixed run count, the Okamoto bound or a sequential test. GetPropertyResult,
 * GetResults and GetData then report the estimate or decision, the runs used and any error bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Estimates the mean of a value from exactly numberOfRuns observations, with no error bound.
    /// </summary>
    internal sealed class FixedNumberOfRunsValueEvaluator : ValueEvaluator
    {
        private readonly long numberOfRuns;

        public FixedNumberOfRunsValueEvaluator(int numberOfSchedulers, long numberOfRuns, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator)
            : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
        {
            if (numberOfRuns <= 0)
                throw new ArgumentOutOfRangeException(nameof(numberOfRuns));

            this.numberOfRuns = numberOfRuns;
        }

        /// <summary>
        /// The count already includes this observation because OnBeforeEvaluate runs first; with
        /// numberOfRuns 3 the third call sees 3 and returns false, so exactly three are used.
        /// </summary>
        protected override bool Evaluate(double observation, bool moreObservationsReady)
        {
            return ObservationCount < numberOfRuns;
        }

        public override AnalysisResult GetPropertyResult()
        {
            if (ObservationCount == 0)
                return null;

            // For a comparison the property result is the decision on the mean, and the mean
            // itself moves to GetResults.
            if (isComparison)
                return new AnalysisResult("Decision", EvaluateComparison(SampleDistribution.Mean));

            return new AnalysisResult("Estimated " + (ndRes.HasValue ? (ndRes.Value == NondeterminismResolution.Maximum ? "max. " : "min. ") : string.Empty) + "value", SampleDistribution.Mean);
        }

        public override IEnumerable<AnalysisResult> GetResults()
        {
            if (ObservationCount != 0)
            {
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

                if (ndRes.HasValue)
                    errorBoundsResults.Add(new AnalysisResult("Scheduler sampling", "The result is a" + (ndRes.Value == NondeterminismResolution.Maximum ? " lower" : "n upper") + " bound for the true " + (ndRes.Value == NondeterminismResolution.Maximum ? "max." : "min.") + " value."));

                errorBoundsResults.Add(new AnalysisResult("Statement", "Point estimate: no error bounds"));
                yield return new AnalysisDataSet("Error bounds", errorBoundsResults);
            }
        }

        /// <summary>
        /// Not clamped; evaluation stops at numberOfRuns, so the value reaches 1 at the end.
        /// </summary>
        public override float Progress => (float)ObservationCount / numberOfRuns;

        public override bool IsFinished => ObservationCount >= numberOfRuns;
    }

    /// <summary>
    /// Estimates a probability from a run count tied to ε and δ by the Okamoto bound.
    /// </summary>
    internal sealed class OkamotoEvaluator : ProbabilityEvaluator
    {
        private readonly long numberOfRuns;
        private readonly double delta, epsilon;

        public OkamotoEvaluator(int numberOfSchedulers, long numberOfRuns, double delta, double epsilon, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator)
            : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
        {
            if (numberOfRuns < 0)
                throw new ArgumentOutOfRangeException(nameof(numberOfRuns));
            if (delta < 0)
                throw new ArgumentOutOfRangeException(nameof(delta));
            if (epsilon < 0)
                throw new ArgumentOutOfRangeException(nameof(epsilon));

            // Exactly one of the three must be zero, and that one is derived below from the other
            // two; runs 0, δ 0.05, ε 0.01 asks for the run count.
            if ((numberOfRuns == 0 ? 1 : 0) + (delta == 0 ? 1 : 0) + (epsilon == 0 ? 1 : 0) != 1)
                throw new ArgumentException();

            // With both n and ε given, n·ε² ≥ ln 2 / 2 keeps the derived δ = 2·exp(−2nε²) at or
            // below 1.
            if (!CanApplyOkamoto(numberOfRuns, epsilon))
                throw new ArgumentException();

            this.numberOfRuns = numberOfRuns;
            // Capping happens after validation, so a value above 1 is accepted and treated as 1.
            this.delta = Math.Min(delta, 1);
            this.epsilon = Math.Min(epsilon, 1);

            if (numberOfSchedulers == 1)
            {
                if (this.numberOfRuns == 0)
                {
                    this.numberOfRuns = CalculateNumberOfRuns(this.delta, this.epsilon);
                }
                else if (this.delta == 0)
                {
                    // exp(-2 n ε²) = δ / 2
                    this.delta = 2 * Math.Exp(this.epsilon * this.epsilon * -2 * this.numberOfRuns);
                }
                else if (this.epsilon == 0)
                {
                    // ε = sqrt( (ln 2 - ln δ) / (2 n) )
                    this.epsilon = Math.Sqrt((Math.Log(2 / this.delta)) / (2 * this.numberOfRuns));
                }
            }
            else
            {
                // These formulas use a per-scheduler δ' = 1 − (1 − δ)^(1/k) for k schedulers, so
                // the overall δ is 1 − (1 − δ')^k.
                if (this.numberOfRuns == 0)
                {
                    this.numberOfRuns = CalculateNumberOfRuns(this.delta, this.epsilon, numberOfSchedulers);
                }
                else if (this.delta == 0)
                {
                    // δ = 1 - (1 - exp(-2 n ε²) * 2)^#schedulers
                    this.delta = 1 - Math.Pow(1 - 2 * Math.Exp(this.epsilon * this.epsilon * -2 * this.numberOfRuns), numberOfSchedulers);
                }
                else if (this.epsilon == 0)
                {
                    // ε = sqrt( (ln -2 - ln ((1-δ)^(1/#schedulers) - 1)) / (2 n) )
                    this.epsilon = Math.Sqrt((Math.Log(-2 / (Math.Pow(1 - this.delta, 1d / numberOfSchedulers) - 1))) / (2 * this.numberOfRuns));
                }
            }
        }

        /// <summary>
        /// Truncating x + 1 gives a count always above the exact bound x = ln(2/δ)/(2ε²); δ 0.05
        /// and ε 0.01 give x ≈ 18444.4, so 18445 runs. For k = 2, δ' ≈ 0.0253, which gives more
        /// runs.
        /// </summary>
        public static long CalculateNumberOfRuns(double delta, double epsilon, int numberOfSchedulers = 1)
        {
            if (numberOfSchedulers == 1)
                return (long)(Math.Log(2 / delta) / (epsilon * epsilon * 2) + 1);
            else
                return (long)(Math.Log(2 / (1 - Math.Pow(1 - delta, 1d / numberOfSchedulers))) / (epsilon * epsilon * 2) + 1);
        }

        public static bool CanApplyOkamoto(long numberOfRuns, double epsilon)
        {
            // A zero argument marks a value still to be derived, so only a fully given pair is
            // checked.
            return numberOfRuns == 0 || epsilon == 0 || numberOfRuns * (epsilon * epsilon) >= Math.Log(2) / 2;
        }

        protected override bool Evaluate(bool observation, bool moreObservationsReady)
        {
            return ObservationCount < numberOfRuns;
        }

        public override AnalysisResult GetPropertyResult()
        {
            if (ObservationCount == 0)
                return null;

            double proportion = ProbabilityEstimate;

            if (isComparison)
            {
                bool? decision;
                // When the threshold lies within ε of the estimate the bound can't separate them;
                // an estimate of 0.52 with ε 0.05 and threshold 0.5 is undecided.
                if (threshold >= proportion - epsilon && threshold <= proportion + epsilon)
                {
                    decision = null;
                }
                else
                {
                    decision = EvaluateComparison(proportion);
                }

                // Under Maximum, a true Less or LessEqual verdict, or any false verdict for the
                // other operators, is turned into undecided. Minimum drops the opposite set.
                if (decision.HasValue && ndRes.HasValue)
                {
                    // decision result is only valid if decision agrees with scheduler sampling
                    var prop = (comparisonOperator == ComparisonOperator.Less || comparisonOperator == ComparisonOperator.LessEqual);
                    if ((ndRes.Value == NondeterminismResolution.Maximum && decision.Value == prop) || (ndRes.Value == NondeterminismResolution.Minimum && decision.Value != prop))
                        decision = null;
                }

                return new AnalysisResult("Decision", decision.HasValue ? decision.Value : (object)"undecided");
            }

            return new AnalysisResult("Estimated " + (ndRes.HasValue ? (ndRes.Value == NondeterminismResolution.Maximum ? "max. " : "min. ") : string.Empty) + "probability", proportion);
        }

        public override IEnumerable<AnalysisResult> GetResults()
        {
            if (ObservationCount != 0)
            {
                if (isComparison)
                    yield return new AnalysisResult("Estimated " + (ndRes.HasValue ? (ndRes.Value == NondeterminismResolution.Maximum ? "max. " : "min. ") : string.Empty) + "probability", ProbabilityEstimate);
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

                if (ndRes.HasValue)
                    errorBoundsResults.Add(new AnalysisResult("Scheduler sampling", "The result is a" + (ndRes.Value == NondeterminismResolution.Maximum ? " lower" : "n upper") + " bound for the true " + (ndRes.Value == NondeterminismResolution.Maximum ? "max." : "min.") + " probability."));

                // ε and δ are reported only after all planned runs; an early stop gives no bound.
                if (IsFinished)
                {
                    errorBoundsResults.Add(new AnalysisResult("Statement", "Okamoto bound: P(error > ε) < δ"));
                    errorBoundsResults.Add(new AnalysisResult("ε", epsilon));
                    errorBoundsResults.Add(new AnalysisResult("δ", delta));
                }
                else
                {
                    errorBoundsResults.Add(new AnalysisResult("Statement", "Aborted: no error bounds"));
                }

                yield return new AnalysisDataSet("Error bounds", errorBoundsResults);
            }
        }

        public override float Progress => Math.Min(1, (float)ObservationCount / numberOfRuns);

        public override bool IsFinished => ObservationCount >= numberOfRuns;
    }

    /// <summary>
    /// For Bernoulli outcomes an observation of exactly 1 counts as a success and any other value
    /// as a failure.
    /// </summary>
    internal abstract class ProbabilityEvaluator : PropertyEvaluator
    {
        private long successCount = 0;

        protected abstract bool Evaluate(bool observation, bool moreObservationsReady);

        protected ProbabilityEvaluator(NondeterminismResolution? ndRes, int numberOfSchedulers, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator)
            : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
        {
        }

        protected override void OnBeforeEvaluate(double observation)
        {
            base.OnBeforeEvaluate(observation);

            if (observation == 1)
                successCount++;
        }

        protected sealed override bool Evaluate(double observation, bool moreObservationsReady)
        {
            return Evaluate(observation == 1, moreObservationsReady);
        }

        public override double CurrentEstimate => ProbabilityEstimate;

        /// <summary>
        /// NaN before any observation.
        /// </summary>
        protected double ProbabilityEstimate => ObservationCount == 0 ? double.NaN : (double)successCount / ObservationCount;
        protected long SuccessCount => successCount;
    }

    /// <summary>
    /// A sequential test: each outcome moves a running score by successIncrement or
    /// failureIncrement, and sampling stops once the score leaves the band between B and A.
    /// </summary>
    internal sealed class SPRTEvaluator : ProbabilityEvaluator
    {
        private readonly double indifference;
        private readonly double alpha, A, B;
        private readonly double successIncrement, failureIncrement;

        private double proportion = 0;
        private bool isDecided;

        protected override bool Evaluate(bool observation, bool moreObservationsReady)
        {
            if (isDecided)
                return false;

            // Added for every observation, including those before the tenth.
            proportion += observation ? successIncrement : failureIncrement;

            // The bounds are checked only at the last observation of a batch and after at least
            // ten observations, so a batch is consumed whole even if the score crossed a bound
            // midway.
            if (!moreObservationsReady && ObservationCount >= 10) // assure that there are enough samples
            {
                if (proportion < B || proportion > A)
                {
                    // Stops once a bound is crossed either way; isDecided is set only when
                    // EvaluateResult yields a verdict.
                    isDecided = EvaluateResult().HasValue;
                    return false;
                }
            }

            return true;
        }

        public override bool IsFinished => ObservationCount >= 10 && (proportion < B || proportion > A);

        /// <summary>
        /// Below B the verdict is true only for Greater or GreaterEqual, and above A only for Less
        /// or LessEqual; Equal and NotEqual give false. With several schedulers, crossing B under
        /// Minimum or A under Maximum gives no verdict, and ndRes must then be set.
        /// </summary>
        private bool? EvaluateResult()
        {
            if (proportion < B)
            {
                if (numberOfSchedulers > 1 && ndRes.Value == NondeterminismResolution.Minimum)
                    return null;

                return comparisonOperator == ComparisonOperator.Greater || comparisonOperator == ComparisonOperator.GreaterEqual;
            }
            else if (proportion > A)
            {
                if (numberOfSchedulers > 1 && ndRes.Value == NondeterminismResolution.Maximum)
                    return null;

                return comparisonOperator == ComparisonOperator.Less || comparisonOperator == ComparisonOperator.LessEqual;
            }

            return null;
        }

        public override AnalysisResult GetPropertyResult()
        {
            if (ObservationCount == 0)
                return null;

            bool? decision = EvaluateResult();
            return new AnalysisResult("Decision", decision.HasValue ? decision.Value : (object)"undecided");
        }

        public override IEnumerable<AnalysisResult> GetResults()
        {
            // The estimate is shown only for a single scheduler.
            if (ObservationCount != 0 && numberOfSchedulers <= 1)
                yield return new AnalysisResult("Estimated probability", ProbabilityEstimate);

            foreach (var result in base.GetResults())
                yield return result;
        }

        public override IEnumerable<AnalysisDataSet> GetData()
        {
            foreach (var result in base.GetData())
                yield return result;

            if (ObservationCount != 0)
            {
                // A closed interval of threshold ± indifference, clipped to [0, 1]; threshold 0.95
                // and indifference 0.1 give [0.85, 1].
                var indifferenceInterval = new DoubleInterval(new DoubleLowerBound(Math.Max(threshold - indifference, 0), true),
                                                              new DoubleUpperBound(Math.Min(threshold + indifference, 1), true));

                if (EvaluateResult().HasValue)
                {
                    yield return new AnalysisDataSet("Error bounds", new AnalysisResult[]
                    {
                        new AnalysisResult("Statement", "SPRT: P(error) ≤ α if true value outside indifference"),
                        new AnalysisResult("α", alpha),
                        new AnalysisResult("Indifference", indifferenceInterval.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    });
                }
            }
        }

        /// <summary>
        /// True only after Evaluate has stopped on a verdict.
        /// </summary>
        public override bool IsSchedulerTestFinished => isDecided ? EvaluateResult().HasValue : false;
    }

    /// <summary>
    /// For real-valued observations, each one is added to a running SampleDistribution.
    /// </summary>
    internal abstract class ValueEvaluator : PropertyEvaluator
    {
        private SampleDistribution sampleDistribution = new SampleDistribution();

        protected ValueEvaluator(NondeterminismResolution? ndRes, int numberOfSchedulers, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator)
            : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
        {
        }

        public override IEnumerable<AnalysisDataSet> GetData()
        {
            if (ObservationCount != 0)
            {
                var sampleData = sampleDistribution.GetResult();
                // The title becomes "Max. sample data", "Min. sample data" or "Sample data".
                if (sampleData != null)
                    yield return new AnalysisDataSet((ndRes.HasValue ? (ndRes.Value == NondeterminismResolution.Maximum ? "Max. s" : "Min. s") : "S") + "ample data", sampleData.Results, sampleData.DataSets);
            }

            foreach (var result in base.GetData())
                yield return result;
        }

        public override double CurrentEstimate => sampleDistribution.Mean;

        protected override void OnBeforeEvaluate(double observation)
        {
            base.OnBeforeEvaluate(observation);

            sampleDistribution.AddObservation(observation);
        }

        protected SampleDistribution SampleDistribution => sampleDistribution;
    }

    /// <summary>
    /// Holds the observation count, the stop flag and the comparison fixed at construction, shared
    /// by all evaluators.
    /// </summary>
    internal abstract class PropertyEvaluator
    {
        protected readonly NondeterminismResolution? ndRes;
        protected readonly int numberOfSchedulers;
        protected readonly bool isComparison;
        protected readonly double threshold;
        protected readonly ComparisonOperator comparisonOperator;

        private long observationCount = 0;
        private bool moreObservationsNeeded = true;

        protected PropertyEvaluator(NondeterminismResolution? ndRes, int numberOfSchedulers, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator)
        {
            if (numberOfSchedulers < 1)
                throw new ArgumentOutOfRangeException(nameof(numberOfSchedulers));

            this.ndRes = ndRes;
            this.numberOfSchedulers = numberOfSchedulers;
            this.isComparison = isComparison;
            // The Rational bound is converted to double once, so every comparison runs in floating
            // point.
            this.threshold = (double)comparisonBound;
            this.comparisonOperator = comparisonOperator;
        }

        public virtual IEnumerable<AnalysisResult> GetResults()
        {
            if (observationCount != 0)
                yield return new AnalysisResult(ndRes.HasValue ? "Runs used (best scheduler)" : "Runs used", observationCount);
        }

        public virtual IEnumerable<AnalysisDataSet> GetData()
        {
            return Enumerable.Empty<AnalysisDataSet>();
        }

        public abstract double CurrentEstimate { get; }

        public abstract AnalysisResult GetPropertyResult();

        /// <summary>
        /// Returns true while more observations are wanted. Once a call returns false, later calls
        /// return false without reading their input, and observations after the stopping one in the
        /// same batch are not counted.
        /// </summary>
        public bool Evaluate(double[] observations)
        {
            if (!moreObservationsNeeded)
                return false;

            for (int i = 0; i < observations.Length; i++)
            {
                OnBeforeEvaluate(observations[i]);
                // moreObservationsReady is true for all but the last element, letting a subclass
                // defer its check to the end of a batch as SPRTEvaluator does.
                if (!(moreObservationsNeeded = Evaluate(observations[i], i != observations.Length - 1)))
                    return false;
            }

            return true;
        }

        protected abstract bool Evaluate(double observation, bool moreObservationsReady);

        /// <summary>
        /// Overrides call base first, so the count includes the current observation before Evaluate
        /// sees it.
        /// </summary>
        protected virtual void OnBeforeEvaluate(double observation)
        {
            observationCount++;
        }

        /// <summary>
        /// Without an override this reports only 0 or 1.
        /// </summary>
        public virtual float Progress => moreObservationsNeeded ? 0 : 1;
        public abstract bool IsFinished { get; }
        public long ObservationCount => observationCount;

        protected bool EvaluateComparison(double leftValue)
        {
            switch (comparisonOperator)
            {
                case ComparisonOperator.Equal:
                    // Exact double equality, so 0.49999 against 0.5 is false.
                    return leftValue == threshold;

                case ComparisonOperator.Greater:
                    return leftValue > threshold;
                case ComparisonOperator.GreaterEqual:
                    return leftValue >= threshold;

                case ComparisonOperator.Less:
                    return leftValue < threshold;
                case ComparisonOperator.LessEqual:
                    return leftValue <= threshold;

                case ComparisonOperator.NotEqual:
                    return leftValue != threshold;

                default:
                    throw new NotImplementedException();
            }
        }

        public virtual bool IsSchedulerTestFinished => false;
    }

    /// <summary>
    /// Keeps a one-pass mean and sums of powers of deviations from it (m2, m3, m4), updated per
    /// observation, so no samples are stored.
    /// </summary>
    internal sealed class SampleDistribution
    {
        private long n = 0;
        /// <summary>
        /// Only m4 has an initialiser, but as fields all four start at 0.
        /// </summary>
        private double m1, m2, m3, m4 = 0.0;

        public SampleDistribution()
        {
        }

        public void AddObservation(double x)
        {
            // n1 is the count before this observation and n the count after it.
            long n1 = n++;
            double delta, delta_n, delta_n2, term1;

            // Once any +∞ arrives the mean is pinned to +∞ and later observations only raise the
            // count; variance and higher moments then report NaN.
            if (double.IsPositiveInfinity(x))
                m1 = double.PositiveInfinity;

            if (double.IsPositiveInfinity(m1))
                return;

            delta = x - m1;
            delta_n = delta / n;
            delta_n2 = delta_n * delta_n;
            term1 = delta * delta_n * n1;
            m1 += delta_n;
            // m4 is updated before m3, and m3 before m2, because each uses the lower sums from
            // before this observation. Observations 1 then 3 give mean 2, m2 2, m3 0 and m4 2, so
            // variance 2, skewness 0 and kurtosis 1.
            m4 += term1 * delta_n2 * (n * n - 3 * n + 3) + 6 * delta_n2 * m2 - 4 * delta_n * m3;
            m3 += term1 * delta_n * (n - 2) - 3 * delta_n * m2;
            m2 += term1;
        }

        public AnalysisDataSet GetResult()
        {
            if (n == 0)
                return null;

            var dataSet = new AnalysisDataSet("Sample data");
            dataSet.AddResult(new AnalysisResult("Mean", Mean));

            var variance = Variance;
            // One sample makes the variance 0/0 = NaN and equal samples make it 0; in both cases
            // the moments that divide by m2 are left out.
            if (!double.IsNaN(variance) && variance != 0)
            {
                dataSet.AddResult(new AnalysisResult("Variance", variance));
                dataSet.AddResult(new AnalysisResult("Skewness", Skewness));
                dataSet.AddResult(new AnalysisResult("Kurtosis", Kurtosis));
            }

            return dataSet;
        }

        public long Samples => n;
        public double Mean => m1;
        public double Variance
        {
            get
            {
                // Sample variance, dividing by n − 1.
                if (!double.IsPositiveInfinity(m1))
                    return m2 / (n - 1);

                return double.NaN;
            }
        }

        public double Skewness
        {
            get
            {
                if (!double.IsPositiveInfinity(m1))
                    return Math.Sqrt(n) * m3 / Math.Pow(m2, 1.5);

                return double.NaN;
            }
        }

        public double Kurtosis
        {
            get
            {
                // Plain kurtosis, not reduced by 3.
                if (!double.IsPositiveInfinity(m1))
                    return n * m4 / (m2 * m2);

                return double.NaN;
            }
        }
    }
}
