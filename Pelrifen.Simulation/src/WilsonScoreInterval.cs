/*
 * Computes the continuity-corrected Wilson score interval for a Bernoulli proportion from the
 * observation count, success count, z and z squared. With no successes the lower bound is exactly
 * 0, and when every observation succeeded the upper bound is exactly 1. Otherwise each bound is
 * clamped to [0, 1].
 */
using System;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Supports Wilson Score-based confidence intervals for Bernoulli distributions.
    /// </summary>
    public static class WilsonScoreInterval
    {
        /// <summary>
        /// Returns a Wilson Score-based confidence interval for a Bernoulli distribution.
        /// </summary>
        public static DoubleInterval GetInterval(long observations, long successes, double z, double zSquared)
        {
            double obsCount = observations;
            double expectation = successes / obsCount;
            // This differs from the upper-bound formula only in the signs of the z term and the
            // (4p − 2) term, where p is the sample proportion.
            double lowerBound = successes == 0 ? 0.0 : Math.Max(0.0,
                (2.0 * obsCount * expectation + zSquared - (z * Math.Sqrt(zSquared - 1.0 / obsCount + 4.0 * obsCount * expectation * (1.0 - expectation) + (4.0 * expectation - 2.0)) + 1.0)) /
                (2.0 * (obsCount + zSquared)));
            double upperBound = successes == observations ? 1.0 : Math.Min(1.0,
                (2.0 * obsCount * expectation + zSquared + (z * Math.Sqrt(zSquared - 1.0 / obsCount + 4.0 * obsCount * expectation * (1.0 - expectation) - (4.0 * expectation - 2.0)) + 1.0)) /
                (2.0 * (obsCount + zSquared)));
            return new(new DoubleLowerBound(lowerBound, true), new DoubleUpperBound(upperBound, true));
        }
    }
}
