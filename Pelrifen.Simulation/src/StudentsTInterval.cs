using MathNet.Numerics.Distributions;
using Pelrifen.Expressions;
using System;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Supports Student's t-distribution-based confidence intervals around a sample mean.
    /// </summary>
    public static class StudentsTInterval
    {
        /// <summary>
        /// Returns a Student's t-distribution-based confidence interval around a sample mean.
        /// </summary>
        public static DoubleInterval GetInterval(long observations, double mean, double variance, double[] quantiles)
        {
            // With one observation or fewer, or an infinite mean or variance, the interval is
            // unbounded and open on both sides.
            if (observations <= 1 || double.IsInfinity(mean) || double.IsInfinity(variance))
                return new(new DoubleLowerBound(double.NegativeInfinity, false), new DoubleUpperBound(double.PositiveInfinity, false));

            // quantiles[k] holds the quantile for k degrees of freedom and quantiles[0] the
            // near-limit one used once the table runs out; for n = 5, quantiles[4] is scaled by
            // sqrt(variance / 5).
            double halfWidth = (observations - 1 < quantiles.Length ? quantiles[observations - 1] : quantiles[0]) * Math.Sqrt(variance/observations);

            return new(new DoubleLowerBound(mean - halfWidth, true), new DoubleUpperBound(mean + halfWidth, true));
        }
    }
}
