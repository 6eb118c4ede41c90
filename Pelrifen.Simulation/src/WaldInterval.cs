using System;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Supports Wald-based confidence intervals for Bernoulli distributions.
    /// </summary>
    public static class WaldInterval
    {
        /// <summary>
        /// Returns a Wald-based confidence interval for a Bernoulli distribution.
        /// </summary>
        public static DoubleInterval GetInterval(long observations, long successes, double z)
        {
            // Converts to double first so the division of successes by observations is not integer
            // division.
            double obsCount = observations;
            double expectation = successes / obsCount;
            // With 0 or all successes the width is zero, giving a single-point interval.
            double error = z / Math.Sqrt(obsCount) * Math.Sqrt(expectation * ((observations - successes) / obsCount));
            return new(new DoubleLowerBound(expectation - error, true), new DoubleUpperBound(expectation + error, true));
        }
    }
}
