/*
 * Estimates a mean with a Student's t confidence interval, for configurations with a fixed run
 * count and no target half-width. The quantile table depends only on the confidence level, so each
 * table is built once and shared through a static cache.
 */
using MathNet.Numerics.Distributions;
using Pelrifen.Modularity;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Simulation
{
    internal sealed class StudentsTIntervalEvaluator : ConfidenceIntervalEvaluator
    {
        private readonly double[] quantiles;

        /// <summary>
        /// Maps a confidence level to its quantile table; every access happens under a lock on the
        /// dictionary itself.
        /// </summary>
        private static readonly Dictionary<double, double[]> precomputedQuantiles = new();

        private StudentsTIntervalEvaluator(StatisticsConfiguration config) : base(config, 10, true)
        {
            lock (precomputedQuantiles)
            {
                if (precomputedQuantiles.TryGetValue(confidence, out double[] quantiles))
                {
                    this.quantiles = quantiles;
                    return;
                }

                // Slot 0 holds the quantile at 10000 degrees of freedom, used as the fallback for
                // large samples; slot k then holds the quantile for k degrees of freedom.
                List<double> computedQuantiles = new() { StudentT.InvCDF(0.0, 1.0, 10000, 0.5 + 0.5 * confidence) };
                double quantile = StudentT.InvCDF(0.0, 1.0, 1, 0.5 + 0.5 * confidence);

                // Adds quantiles for 1, 2 and more degrees of freedom until the next one lies
                // within 0.001 of slot 0 or 10000 is reached. StudentsTInterval reads slot n−1 for
                // n observations and uses slot 0 beyond the end of the table.
                for (int degreesOfFreedom = 1; 10000 > degreesOfFreedom && quantile - computedQuantiles[0] > 0.001; ++degreesOfFreedom)
                {
                    computedQuantiles.Add(quantile);
                    quantile = StudentT.InvCDF(0.0, 1.0, degreesOfFreedom + 1, 0.5 + 0.5 * confidence);
                }

                // The cached array is shared by every evaluator with this confidence and is only
                // read afterwards.
                precomputedQuantiles.Add(confidence, this.quantiles = computedQuantiles.ToArray());
            }
        }

        public override bool Evaluate(double observation, bool moreObservationsReady)
        {
            Evaluate(observation);

            return !IsFinished;
        }

        public override double CurrentEstimate => sampleDistribution.Mean;

        protected override DoubleInterval CurrentConfidenceInterval =>
            StudentsTInterval.GetInterval(ObservationCount, sampleDistribution.Mean, sampleDistribution.Variance, quantiles);

        public override StatisticalEvaluationMethod Method => StatisticalEvaluationMethod.StudentsTInterval;

        public override bool IsSound => false;

        protected override string Caveats {
            get {
                string baseCaveats = base.Caveats;
                return "CLT assumption" + (baseCaveats == null ? string.Empty : "; " + baseCaveats);
            }
        }

        public sealed class Info : PropertyEvaluatorInfo
        {
            public override PropertyEvaluator Instantiate(StatisticsConfiguration config)
            {
                if (config.HalfWidth != null || config.RunCount == null)
                    return null;
                return new StudentsTIntervalEvaluator(config);
            }
        }
    }
}
