/*
 * Estimates a Bernoulli success probability with the Wilson score interval, counting any nonzero
 * observation as a success. Unlike the other interval evaluators here, it also accepts a target
 * half-width instead of a run count.
 */
using MathNet.Numerics.Distributions;
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Simulation
{
    internal sealed partial class WilsonScoreIntervalEvaluator : ConfidenceIntervalEvaluator
    {
        private readonly double z;
        private readonly double zSquared;
        private long successCount;

        public override bool Evaluate(double observation, bool moreObservationsReady)
        {
            Evaluate(observation);

            if (observation != 0.0)
                ++successCount;

            return !IsFinished;
        }

        public override double CurrentEstimate => (double)successCount / ObservationCount;

        protected override DoubleInterval CurrentConfidenceInterval => WilsonScoreInterval.GetInterval(ObservationCount, successCount, z, zSquared);

        public override StatisticalEvaluationMethod Method => StatisticalEvaluationMethod.WilsonScore;

        /// <summary>
        /// Reported as sound only when a fixed run count was configured.
        /// </summary>
        public override bool IsSound => runCount != null;

        public sealed class Info : PropertyEvaluatorInfo
        {
            public override PropertyEvaluator Instantiate(StatisticsConfiguration config)
            {
                if (!DistributionSupport.Bernoulli.Equals(config.DistributionSupport))
                    return null;
                // Without a run count, this evaluator is used only when the error type is Width.
                if (config.RunCount == null && config.ErrorType != StatisticsErrorType.Width)
                    return null;
                return new WilsonScoreIntervalEvaluator(config);
            }
        }
    }
}
