/*
 * Estimates a Bernoulli success probability with a Wald interval: the sample proportion plus or
 * minus z times its estimated standard error. Any nonzero observation counts as a success, and the
 * estimate is successes divided by observations.
 */
using MathNet.Numerics.Distributions;
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Simulation
{
    internal sealed class WaldIntervalEvaluator : ConfidenceIntervalEvaluator
    {
        private readonly double z;
        private long successCount;

        private WaldIntervalEvaluator(StatisticsConfiguration config) : base(config, 30, false)
        {
            // Two-sided standard normal quantile; e.g. the 0.975 quantile for confidence 0.95.
            z = Normal.InvCDF(0.0, 1.0, 0.5 + 0.5 * confidence);
        }

        public override bool Evaluate(double observation, bool moreObservationsReady)
        {
            Evaluate(observation);

            if (observation != 0.0)
                ++successCount;

            return !IsFinished;
        }

        public override double CurrentEstimate => (double)successCount / ObservationCount;

        protected override DoubleInterval CurrentConfidenceInterval => WaldInterval.GetInterval(ObservationCount, successCount, z);

        public override StatisticalEvaluationMethod Method => StatisticalEvaluationMethod.WaldInterval;

        public override bool IsSound => false;

        protected override string Caveats {
            get {
                string baseCaveats = base.Caveats;
                return "CLT and large number of samples assumption" + (baseCaveats == null ? string.Empty : "; " + baseCaveats);
            }
        }

        public sealed class Info : PropertyEvaluatorInfo
        {
            public override PropertyEvaluator Instantiate(StatisticsConfiguration config)
            {
                // Accepts only Bernoulli support with a fixed run count and no target half-width;
                // otherwise it declines with null.
                if (!DistributionSupport.Bernoulli.Equals(config.DistributionSupport))
                    return null;
                if (config.HalfWidth != null || config.RunCount == null)
                    return null;
                return new WaldIntervalEvaluator(config);
            }
        }
    }
}
