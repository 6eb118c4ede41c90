/*
 * Hoeffding half-width ε = (b − a)·sqrt(ln(2/α)/(2n)) with α = 1 − confidence, and its inverse for
 * computing run counts.
 */
namespace Pelrifen.Simulation;

public static class HoeffdingsInequality
{
    public static double CalculateEpsilon(long numberOfRuns, double confidence, double a, double b)
    {
        var risk = 1 - confidence;
        return (b - a) * Math.Sqrt(Math.Log(2 / risk) / (2 * numberOfRuns));
    }

    public static long CalculateNumberOfRuns(double confidence, double epsilon, double a, double b)
    {
        var risk = 1 - confidence;
        // Scales ε to the unit range; the resulting count is then truncated and 1 is added.
        epsilon /= b - a;
        return (long)(Math.Log(2 / risk) / ((epsilon * epsilon) * 2) + 1);
    }
}
