/*
 * Estimates a probability from a fixed number of runs and attaches an Okamoto error bound
 * P(|estimate - p| > ε) < δ, where δ = 2·exp(-2nε²). The constructor accepts a run count, δ and ε
 * with exactly one of them zero, and solves the bound for that one. When k schedulers are sampled
 * it uses a per-scheduler level δ' = 1-(1-δ)^(1/k). Evaluate and IsFinished then just count up to
 * NumberOfRuns, and the results use ε both to decide comparisons and to report the bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation {
    internal sealed class OkamotoEvaluator : ProbabilityEvaluator {
        private readonly double delta;
        private readonly double epsilon;

        public OkamotoEvaluator(int numberOfSchedulers, long numberOfRuns, double delta, double epsilon, NondeterminismResolution? ndRes, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator)
            : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator) {
            if (numberOfRuns < 0)
                throw new ArgumentOutOfRangeException("numberOfRuns");
            else if (delta < 0)
                throw new ArgumentOutOfRangeException("delta");
            else if (epsilon < 0)
                throw new ArgumentOutOfRangeException("epsilon");
            else if ((numberOfRuns == 0 ? 1 : 0) + (delta == 0 ? 1 : 0) + (epsilon == 0 ? 1 : 0) != 1)
                throw new ArgumentException();
            else if(!CanApplyOkamoto(numberOfRuns, epsilon))
                throw new ArgumentException();

            this.NumberOfRuns = numberOfRuns;
            // Values above 1 are capped at 1.
            this.delta = Math.Min(delta, 1);
            this.epsilon = Math.Min(epsilon, 1);

            if(numberOfSchedulers == 1) {
                if(NumberOfRuns == 0)
                    NumberOfRuns = CalculateNumberOfRuns(this.delta, this.epsilon);
                else if(this.delta == 0)
                    this.delta = 2 * Math.Exp(this.epsilon * this.epsilon * -2 * NumberOfRuns);
                else if(this.epsilon == 0)
                    this.epsilon = Math.Sqrt(Math.Log(2 / this.delta) / (2 * NumberOfRuns));
            } else {
                if(NumberOfRuns == 0) {
                    NumberOfRuns = CalculateNumberOfRuns(this.delta, this.epsilon, numberOfSchedulers);
                } else if(this.delta == 0) {
                    // Chance that at least one of the k per-scheduler bounds fails.
                    this.delta = 1 - Math.Pow(1 - 2 * Math.Exp(this.epsilon * this.epsilon * -2 * NumberOfRuns), numberOfSchedulers);
                } else if (this.epsilon == 0) {
                    // Same as the single-scheduler case, with δ replaced by the per-scheduler
                    // level 1-(1-δ)^(1/k).
                    this.epsilon = Math.Sqrt(Math.Log(-2 / (Math.Pow(1 - this.delta, 1 / (double)numberOfSchedulers) - 1)) / (2 * NumberOfRuns));
                }
            }
        }
        
        /// <summary>
        /// Runs needed; 1 is added before truncating, so the count is at least the real-valued
        /// solution.
        /// </summary>
        public static long CalculateNumberOfRuns(double delta, double epsilon, int numberOfSchedulers = 1) {
            if(numberOfSchedulers == 1) {
                return (long)(Math.Log(2 / delta) / (epsilon * epsilon * 2) + 1);
            } else {
                return (long)(Math.Log(2 / (1 - Math.Pow(1 - delta, 1 / (double)numberOfSchedulers))) / (epsilon * epsilon * 2) + 1);
            }
        }

        public static bool CanApplyOkamoto(long numberOfRuns, double epsilon) {
            // nε² ≥ ln2/2 is the same as 2e^(-2nε²) ≤ 1, so the derived δ is a proper probability.
            // It returns true when runs or ε is the value to be derived.
            return numberOfRuns == 0 || epsilon == 0 || numberOfRuns * (epsilon * epsilon) >= Math.Log(2) / 2;
        }

        protected override bool Evaluate(bool observation, bool moreObservationsReady) {
            // Fixed sample size; queued observations are not consumed past NumberOfRuns.
            return ObservationCount < NumberOfRuns;
        }

        public override AnalysisResult GetPropertyResult() {
            if (ObservationCount == 0)
                return null;

            double est = this.ProbabilityEstimate;

            if (isComparison) {
                // Undecided when the threshold is within ε of the estimate.
                bool? res = threshold >= est - epsilon && threshold <= est + epsilon ? null : EvaluateComparison(est);
                // Drops verdicts that a lower bound on the max. or an upper bound on the min.
                // cannot support, using the same operator rule as the confidence-interval
                // evaluator.
                if (res.HasValue && ndRes.HasValue) {
                    if ((ndRes.Value == NondeterminismResolution.Maximum && res.Value == (comparisonOperator == ComparisonOperator.Less || comparisonOperator == ComparisonOperator.LessEqual)) ||
                        (ndRes.Value == NondeterminismResolution.Minimum && res.Value != (comparisonOperator == ComparisonOperator.Less || comparisonOperator == ComparisonOperator.LessEqual)))

                        res = null;
                }
                return new AnalysisResult("Decision", res.HasValue ? res.Value : "undecided");
            } else
                return new AnalysisResult("Estimated " + (ndRes.HasValue ? (ndRes.Value == NondeterminismResolution.Maximum ? "max. " : "min. ") : String.Empty) + "probability", est);
        }
        
        public override IEnumerable<AnalysisResult> GetResults() {
            if(ObservationCount != 0) {
                // In comparison mode the property result is only a decision, so the estimate is
                // listed here as well.
                if (isComparison)
                    yield return new AnalysisResult("Estimated " + (ndRes.HasValue ? (ndRes.Value == NondeterminismResolution.Maximum ? "max. " : "min. ") : String.Empty) + "probability", ProbabilityEstimate);
            }
            foreach (var r in base.GetResults())
                yield return r;
        }

        public override IEnumerable<AnalysisDataSet> GetData() {
            foreach(AnalysisDataSet d in base.GetData())
                yield return d;

            if (ObservationCount != 0) {
                var list = new List<AnalysisResult>();
                if(ndRes.HasValue)
                    list.Add(new AnalysisResult("Scheduler sampling", "The result is a" + (ndRes.Value == NondeterminismResolution.Maximum ? " lower" : "n upper") + " bound for the true " + (ndRes.Value == NondeterminismResolution.Maximum ? "max." : "min.") + " probability."));
                // The ε/δ statement only holds once all planned runs have been made.
                if(IsFinished) {
                    list.Add(new AnalysisResult("Statement", "Okamoto bound: P(error > ε) < δ"));
                    list.Add(new AnalysisResult("ε", epsilon));
                    list.Add(new AnalysisResult("δ", delta));
                } else {
                    list.Add(new AnalysisResult("Statement", "Aborted: no error bounds"));
                }
                yield return new AnalysisDataSet("Error bounds", list);
            }
        }

        public override float Progress {
            get {
                // Capped at 1.
                return Math.Min(1, (float)ObservationCount / this.NumberOfRuns);
            }
        }

        public override bool IsFinished => ObservationCount >= NumberOfRuns;
    }
}
