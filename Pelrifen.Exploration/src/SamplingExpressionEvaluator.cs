/*
 * Draws one random value from a MathNet.Numerics distribution using the caller's Random instance,
 * returning int for discrete and double for continuous distributions. Each method forwards its
 * parameters to the library's static Sample method. When the library rejects them with an
 * ArgumentException, the method throws a SamplingException instead. Where several parameters could
 * be invalid, the catch block tests them in a fixed order and reports the first that fails. The
 * last message has no test and covers the remaining case.
 */
using System;
using MathNet.Numerics.Distributions;

namespace Pelrifen.Exploration;

public static class SamplingExpressionEvaluator
{
    // Discrete distributions

    public static int EvaluateDiscreteUniform(Random rng, int lower, int upper)
    {
        // Samples an integer between lower and upper, both inclusive in MathNet's discrete uniform
        // distribution; lower equal to upper is accepted.
        try { return DiscreteUniform.Sample(rng, lower, upper); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the discrete uniform distribution: The lower bound is greater than the upper bound."); }
    }

    public static int EvaluateBernoulli(Random rng, double p)
    {
        // Returns 1 for success and 0 for failure; p outside [0, 1] is the rejected case.
        try { return Bernoulli.Sample(rng, p); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the Bernoulli distribution: The probability of success is not in [0, 1]."); }
    }

    /// <summary>
    /// Counts successes in n trials. The catch tests p first, so p = 1.5 with n = -3 reports the
    /// probability and not the negative trial count.
    /// </summary>
    public static int EvaluateBinomial(Random rng, double p, int n)
    {
        try { return Binomial.Sample(rng, p, n); }
        catch(ArgumentException)
        {
            if(p < 0 || p > 1)
                throw new SamplingException("Error sampling from the binomial distribution: The probability of success is not in [0, 1].");

            throw new SamplingException("Error sampling from the binomial distribution: The number of trials is negative.");
        }
    }

    public static int EvaluateNegativeBinomial(Random rng, double p, double r)
    {
        // This method takes p before r, while the library call takes r before p. The swap happens
        // here, so callers pass the success probability first.
        try { return NegativeBinomial.Sample(rng, r, p); }
        catch(ArgumentException)
        {
            if(p < 0 || p > 1)
                throw new SamplingException("Error sampling from the negative binomial distribution: The probability of success is not in [0, 1].");

            throw new SamplingException("Error sampling from the negative binomial distribution: The number of failures until the experiment is stopped is negative.");
        }
    }

    public static int EvaluatePoisson(Random rng, double lambda)
    {
        // Rejects a rate that is not positive, as the message says.
        try { return Poisson.Sample(rng, lambda); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the Poisson distribution: The rate is zero or negative."); }
    }

    public static int EvaluateGeometric(Random rng, double p)
    {
        try { return Geometric.Sample(rng, p); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the geometric distribution: The probability parameter is not in [0, 1]."); }
    }

    public static int EvaluateHypergeometric(Random rng, int N, int K, int n)
    {
        // Draws the number of successes among n draws without replacement from a population of N
        // that holds K successes. Checks run N, then K, then n: N = 10, K = 3, n = 12 passes the
        // first two checks and reports the number of draws.
        try { return Hypergeometric.Sample(rng, N, K, n); }
        catch(ArgumentException)
        {
            if(N < 0)
                throw new SamplingException("Error sampling from the hypergeometric distribution: The size of the population is negative.");

            if(K < 0 || K > N)
                throw new SamplingException("Error sampling from the hypergeometric distribution: The number of successes is negative or larger than the size of the population.");

            throw new SamplingException("Error sampling from the hypergeometric distribution: The number of draws is negative or larger than the size of the population.");
        }
    }

    public static int EvaluateConwayMaxwellPoisson(Random rng, double λ, double ν)
    {
        // λ is the rate and ν the rate of decay. Only a non-positive λ gets its own message; any
        // other rejection is reported as a negative decay.
        try { return ConwayMaxwellPoisson.Sample(rng, λ, ν); }
        catch(ArgumentException)
        {
            if(λ <= 0)
                throw new SamplingException("Error sampling from the Conway-Maxwell-Poisson distribution: The rate is zero or negative.");

            throw new SamplingException("Error sampling from the Conway-Maxwell-Poisson distribution: The rate of decay is negative.");
        }
    }

    public static int EvaluateZipf(Random rng, double s, int N)
    {
        // s is the exponent and N the number of ranked elements; a non-positive s is reported
        // before N.
        try { return Zipf.Sample(rng, s, N); }
        catch(ArgumentException)
        {
            if(s <= 0)
                throw new SamplingException("Error sampling from the Zipf distribution: The exponent s is zero or negative.");

            throw new SamplingException("Error sampling from the Zipf distribution: The number of elements is zero or negative.");
        }
    }

    // Continuous distributions

    public static double EvaluateUniform(Random rng, double lower, double upper)
    {
        // Continuous counterpart of EvaluateDiscreteUniform on the interval from lower to upper.
        try { return ContinuousUniform.Sample(rng, lower, upper); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the uniform distribution: The lower bound is greater than the upper bound."); }
    }

    public static double EvaluateNormal(Random rng, double mean, double stddev)
    {
        try { return Normal.Sample(rng, mean, stddev); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the normal distribution: The standard deviation is zero or negative."); }
    }

    public static double EvaluateFoldedNormal(Random rng, double mean, double stddev)
    {
        // Returns the absolute value of a normal draw, so a sample of -1.3 becomes 1.3. Parameter
        // rejection comes from the normal distribution.
        try { return Math.Abs(Normal.Sample(rng, mean, stddev)); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the folded normal distribution: The standard deviation is zero or negative."); }
    }

    public static double EvaluateLogNormal(Random rng, double mu, double sigma)
    {
        // mu and sigma describe the underlying normal distribution, whose exponential is returned.
        try { return LogNormal.Sample(rng, mu, sigma); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the log-normal distribution: The shape is zero or negative."); }
    }

    public static double EvaluateBeta(Random rng, double a, double b)
    {
        // Checks a before b; a rejection with a non-negative a is attributed to b.
        try { return Beta.Sample(rng, a, b); }
        catch(ArgumentException)
        {
            if(a < 0)
                throw new SamplingException("Error sampling from the beta distribution: The α shape parameter is negative.");

            throw new SamplingException("Error sampling from the beta distribution: The β shape parameter is negative.");
        }
    }

    public static double EvaluateCauchy(Random rng, double location, double scale)
    {
        try { return Cauchy.Sample(rng, location, scale); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the Cauchy distribution: The scale is zero or negative."); }
    }

    public static double EvaluateChi(Random rng, int freedom)
    {
        // Qualified in full so that the name binds to the MathNet Chi type.
        try { return MathNet.Numerics.Distributions.Chi.Sample(rng, freedom); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the chi distribution: The degrees of freedom parameter is zero or negative."); }
    }

    public static double EvaluateChiSquared(Random rng, int freedom)
    {
        // The integer degrees of freedom widen to double for the library call.
        try { return ChiSquared.Sample(rng, freedom); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the chi-squared distribution: The degrees of freedom parameter is zero or negative."); }
    }

    public static double EvaluateErlang(Random rng, int shape, double rate)
    {
        // Takes an integer shape and a rate; a negative shape is reported before the rate.
        try { return Erlang.Sample(rng, shape, rate); }
        catch(ArgumentException)
        {
            if(shape < 0)
                throw new SamplingException("Error sampling from the Erlang distribution: The shape parameter is negative.");

            throw new SamplingException("Error sampling from the Erlang distribution: The rate is negative.");
        }
    }

    public static double EvaluateExponential(Random rng, double rate)
    {
        try { return Exponential.Sample(rng, rate); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the exponential distribution: The rate is negative."); }
    }

    public static double EvaluateFisherSnedecor(Random rng, double d1, double d2)
    {
        // d1 is checked before d2; any other rejection is attributed to d2.
        try { return FisherSnedecor.Sample(rng, d1, d2); }
        catch(ArgumentException)
        {
            if(d1 <= 0)
                throw new SamplingException("Error sampling from the Fisher-Snedecor distribution: The first degrees of freedom parameter is zero or negative.");

            throw new SamplingException("Error sampling from the Fisher-Snedecor distribution: The second degrees of freedom parameter is zero or negative.");
        }
    }

    public static double EvaluateGamma(Random rng, double shape, double rate)
    {
        // Parameterised by shape and rate, not by scale; the shape is checked first.
        try { return Gamma.Sample(rng, shape, rate); }
        catch(ArgumentException)
        {
            if(shape < 0)
                throw new SamplingException("Error sampling from the gamma distribution: The shape is negative.");

            throw new SamplingException("Error sampling from the gamma distribution: The rate is negative.");
        }
    }

    public static double EvaluateInverseGamma(Random rng, double shape, double scale)
    {
        // Unlike EvaluateGamma, takes a scale. The shape is checked first, and both checks treat
        // zero as invalid.
        try { return InverseGamma.Sample(rng, shape, scale); }
        catch(ArgumentException)
        {
            if(shape <= 0)
                throw new SamplingException("Error sampling from the gamma distribution: The shape is zero or negative.");

            throw new SamplingException("Error sampling from the gamma distribution: The scale is zero or negative.");
        }
    }

    public static double EvaluateLaplace(Random rng, double location, double scale)
    {
        try { return Laplace.Sample(rng, location, scale); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the Laplace distribution: The scale is zero or negative."); }
    }

    public static double EvaluatePareto(Random rng, double scale, double shape)
    {
        // The library call takes scale before shape, as this method does; the scale is checked
        // first.
        try { return Pareto.Sample(rng, scale, shape); }
        catch(ArgumentException)
        {
            if(scale <= 0)
                throw new SamplingException("Error sampling from the Pareto distribution: The scale is zero or negative.");

            throw new SamplingException("Error sampling from the Pareto distribution: The shape is zero or negative.");
        }
    }

    public static double EvaluateRayleigh(Random rng, double scale)
    {
        try { return Rayleigh.Sample(rng, scale); }
        catch(ArgumentException) { throw new SamplingException("Error sampling from the Rayleigh distribution: The scale is zero or negative."); }
    }

    public static double EvaluateStable(Random rng, double alpha, double beta, double scale, double location)
    {
        // Argument order is stability, skewness, scale, location. The checks cover alpha in ]0, 2]
        // and beta in [-1, 1] before the scale is blamed; alpha = 2.5 with beta = 3 reports only
        // the stability.
        try { return Stable.Sample(rng, alpha, beta, scale, location); }
        catch(ArgumentException)
        {
            if(alpha > 2 || alpha <= 0)
                throw new SamplingException("Error sampling from the stable distribution: The stability is not in ]0, 2].");

            if(beta > 1 || beta < -1)
                throw new SamplingException("Error sampling from the stable distribution: The skewness is not in [-1, 1].");

            throw new SamplingException("Error sampling from the stable distribution: The scale is zero or negative.");
        }
    }

    public static double EvaluateStudentT(Random rng, double location, double scale, double freedom)
    {
        // The location-scale form of Student-T; the scale is checked before the degrees of
        // freedom.
        try { return StudentT.Sample(rng, location, scale, freedom); }
        catch(ArgumentException)
        {
            if(scale <= 0)
                throw new SamplingException("Error sampling from the Student-T distribution: The scale is zero or negative.");

            throw new SamplingException("Error sampling from the Student-T distribution: The degrees of freedom parameter is zero or negative.");
        }
    }

    public static double EvaluateWeibull(Random rng, double shape, double scale)
    {
        // The shape is checked before the scale.
        try { return Weibull.Sample(rng, shape, scale); }
        catch(ArgumentException)
        {
            if(shape <= 0)
                throw new SamplingException("Error sampling from the Weibull distribution: The shape is zero or negative.");

            throw new SamplingException("Error sampling from the Weibull distribution: The scale is zero or negative.");
        }
    }

    public static double EvaluateTriangular(Random rng, double lower, double upper, double mode)
    {
        // Requires lower <= mode <= upper. The catch tests upper < mode first, so lower = 0, upper
        // = 1, mode = 2 reports the upper bound. Any other rejection is attributed to the mode
        // lying below the lower bound.
        try { return Triangular.Sample(rng, lower, upper, mode); }
        catch(ArgumentException)
        {
            if(upper < mode)
                throw new SamplingException("Error sampling from the triangular distribution: The upper bound is less than the mode.");

            throw new SamplingException("Error sampling from the triangular distribution: The mode is less than the lower bound.");
        }
    }
}
