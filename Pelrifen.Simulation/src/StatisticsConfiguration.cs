/*
 * Holds the validated settings for a statistical evaluation: distribution support, error type,
 * scheduler count, run count or target half-width, and confidence level. The first constructor
 * checks every argument and sets up an estimation task. The second chains to it and turns the task
 * into a hypothesis test with a comparison operator and threshold. All properties are fixed after
 * construction except CollectDiagnostics.
 */
using Pelrifen.Expressions;
using System;

namespace Pelrifen.Simulation
{
    internal sealed class StatisticsConfiguration
    {
        public StatisticsTask Task { get; }

        public DistributionSupport DistributionSupport { get; }

        public string ValueType { get; }

        public StatisticsErrorType ErrorType { get; }

        public ComparisonOperator ComparisonOperator { get; }

        public Rational ComparisonThreshold { get; }

        public int SchedulerCount { get; }

        public NondeterminismResolution? NondeterminismResolution { get; }

        public long? RunCount { get; }

        public double? HalfWidth { get; }

        public double Confidence { get; }

        public bool CollectDiagnostics { get; set; }

        public StatisticsConfiguration(DistributionSupport distributionSupport, string valueType,
            StatisticsErrorType errorType, int schedulerCount, NondeterminismResolution? nondeterminismResolution,
            long? runCount, double? halfWidth, double confidence)
        {
            // The support must be non-null and the scheduler count positive. At least one of run
            // count and half-width must be given, each given one must be positive, and confidence
            // must lie strictly inside (0, 1). Run count and half-width may both be set.
            ArgumentNullException.ThrowIfNull(distributionSupport);

            if (schedulerCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(schedulerCount), $"{nameof(schedulerCount)} must be positive.");

            if (runCount == null && halfWidth == null)
                throw new ArgumentException($"{nameof(runCount)} and {nameof(halfWidth)} must not both be null.");

            if (runCount != null)
            {
                if (runCount.Value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(runCount), $"If specified, {nameof(runCount)} must be positive.");
            }

            if (halfWidth != null)
            {
                if (halfWidth.Value <= 0.0)
                    throw new ArgumentOutOfRangeException(nameof(halfWidth), $"If specified, {nameof(halfWidth)} must be positive.");
            }

            if (confidence <= 0.0 || confidence >= 1.0)
                throw new ArgumentOutOfRangeException(nameof(confidence), $"{nameof(confidence)} must be strictly between 0 and 1.");

            Task = StatisticsTask.Estimation;
            DistributionSupport = distributionSupport;
            // A null valueType falls back to "value".
            ValueType = valueType ?? "value";
            ErrorType = errorType;
            SchedulerCount = schedulerCount;
            NondeterminismResolution = nondeterminismResolution;
            RunCount = runCount;
            HalfWidth = halfWidth;
            Confidence = confidence;
        }

        public StatisticsConfiguration(DistributionSupport distributionSupport, string valueType, StatisticsErrorType errorType,
            ComparisonOperator comparisonOperator, Rational comparisonThreshold, int schedulerCount,
            NondeterminismResolution? nondeterminismResolution, long? runCount, double? halfWidth, double confidence) :
            this(distributionSupport, valueType, errorType, schedulerCount, nondeterminismResolution, runCount, halfWidth, confidence)
        {
            // Runs after the chained constructor and overrides the Estimation task set there; for
            // estimation, ComparisonOperator and ComparisonThreshold keep their default values.
            Task = StatisticsTask.HypothesisTest;
            ComparisonOperator = comparisonOperator;
            ComparisonThreshold = comparisonThreshold;
        }
    }
}
