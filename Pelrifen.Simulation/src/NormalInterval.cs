/*
 * Builds a normal-approximation interval, mean ± z·sqrt(variance/n); for example, n = 100,
 * variance 4 and z = 1.96 give ± 0.392.
 */
using MathNet.Numerics.Distributions;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation;

public static class NormalInterval
{
    public static DoubleInterval GetInterval(long observations, double mean, double variance, double z)
    {
        // With at most one observation or an infinite input, returns an unbounded open interval.
        if (observations <= 1 || double.IsInfinity(mean) || double.IsInfinity(variance))
            return new DoubleInterval(new DoubleLowerBound(double.NegativeInfinity, false), new DoubleUpperBound(double.PositiveInfinity, false));
        var w = z * Math.Sqrt(variance / observations);
        return new DoubleInterval(new DoubleLowerBound(mean - w, true), new DoubleUpperBound(mean + w, true));
    }
}
