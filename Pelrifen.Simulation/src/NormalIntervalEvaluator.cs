/*
 * Estimates a mean with a normal-approximation confidence interval around the sample mean, for
 * configurations with a fixed run count and no target half-width.
 */
using MathNet.Numerics.Distributions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    internal sealed class NormalIntervalEvaluator : ConfidenceIntervalEvaluator
    {
        private readonly double z;

        private NormalIntervalEvaluator(StatisticsConfiguration config) : base(config, 30, true)
        {
            // Two-sided quantile of the standard normal; e.g. confidence 0.95 asks for the 0.975
            // quantile, about 1.96.
            z = Normal.InvCDF(0.0, 1.0, 0.5 + 0.5 * confidence);
        }

        /// <summary>
        /// Returns true while the base evaluator is not finished, meaning more observations are
        /// wanted; moreObservationsReady is not used.
        /// </summary>
        public override bool Evaluate(double observation, bool moreObservationsReady)
        {
            Evaluate(observation);

            return !IsFinished;
        }

        public override double CurrentEstimate => sampleDistribution.Mean;

        protected override DoubleInterval CurrentConfidenceInterval =>
            NormalInterval.GetInterval(ObservationCount, sampleDistribution.Mean, sampleDistribution.Variance, z);

        public override StatisticalEvaluationMethod Method => StatisticalEvaluationMethod.NormalInterval;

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
                // Declines with null when a half-width is set or no run count is given.
                if (config.HalfWidth != null || config.RunCount == null)
                    return null;
                return new NormalIntervalEvaluator(config);
            }
        }
    }
}
