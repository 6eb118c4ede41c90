/*
 * Base for evaluators that take simulation observations one at a time and decide when to stop.
 * Evaluate2 is the entry point: while more observations are needed, it counts the observation
 * through OnBeforeEvaluate and asks the subclass Evaluate whether to continue. Once Evaluate has
 * returned false, later observations are ignored and no longer counted. It also holds the
 * comparison settings and scheduler count shared by subclasses, and EvaluateComparison tests a
 * value against the threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation {
    internal abstract class PropertyEvaluator {
        protected readonly NondeterminismResolution? ndRes;
        protected readonly int numberOfSchedulers;
        protected readonly bool isComparison;
        /// <summary>
        /// Comparison bound converted from Rational to double.
        /// </summary>
        protected readonly double threshold;
        protected readonly ComparisonOperator comparisonOperator;
        
        /// <summary>
        /// Target run count, set by subclasses.
        /// </summary>
        public long NumberOfRuns { get; protected set; }
        private long observationCount;

        /// <summary>
        /// Becomes false for good once Evaluate returns false.
        /// </summary>
        private bool moreObservationsNeeded = true;

        protected PropertyEvaluator(NondeterminismResolution? ndRes, int numberOfSchedulers, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator) {
            // At least one scheduler is required; subclasses take roots and powers with this
            // count.
            if (numberOfSchedulers < 1)
                throw new ArgumentOutOfRangeException("numberOfSchedulers");
            this.ndRes = ndRes;
            this.numberOfSchedulers = numberOfSchedulers;
            this.isComparison = isComparison;
            this.threshold = (double)comparisonBound;
            this.comparisonOperator = comparisonOperator;
        }

        public abstract double CurrentEstimate { get; }

        public abstract AnalysisResult GetPropertyResult();
        
        public virtual IEnumerable<AnalysisResult> GetResults() {
            if (observationCount != 0)
                yield return new AnalysisResult(ndRes.HasValue ? "Runs used (best scheduler)" : "Runs used", observationCount);
        }
        public virtual IEnumerable<AnalysisDataSet> GetData() {
            return Enumerable.Empty<AnalysisDataSet>();
        }
        protected abstract bool Evaluate(double observation, bool moreObservationsReady);
        /// <summary>
        /// Returns whether more observations are wanted; moreObservationsReady tells the subclass
        /// that more are already queued.
        /// </summary>
        public bool Evaluate2(double observation, bool moreObservationsReady) {
            if (moreObservationsNeeded) {
                OnBeforeEvaluate(observation);
                moreObservationsNeeded = Evaluate(observation, moreObservationsReady);
            }
            return moreObservationsNeeded;
        }
        protected virtual void OnBeforeEvaluate(double observation) {
            this.observationCount++;
        }

        public abstract bool IsFinished { get; }
        /// <summary>
        /// Default progress: 0 while running, 1 once stopped.
        /// </summary>
        public virtual float Progress {
            get {
                if (!moreObservationsNeeded)
                    return 1f;
                return 0f;
            }
        }

        public long ObservationCount => observationCount;

        protected bool EvaluateComparison(double leftValue) {
            switch(comparisonOperator) {
            case ComparisonOperator.Equal:
                // Exact double equality.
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
                // Operators not listed throw.
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Subclasses that can settle a single scheduler's test override this.
        /// </summary>
        public virtual bool IsSchedulerTestFinished => false;
    }
}
