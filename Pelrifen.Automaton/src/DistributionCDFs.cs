using System;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Cumulative distribution function of the exponential distribution, as used by the
    /// distribution unrolling.
    /// </summary>
    internal static class ExponentialCDF
    {
        public static double getCDF(double lambda, double x) => x <= 0 ? 0 : 1 - Math.Exp(-lambda * x);
    }

    /// <summary>
    /// Cumulative distribution function of the continuous uniform distribution on [lower, upper],
    /// as used by the distribution unrolling.
    /// </summary>
    internal static class UniformCDF
    {
        public static double getCDF(double lower, double upper, double x) => x <= lower ? 0 : x >= upper ? 1 : (x - lower) / (upper - lower);
    }
}
