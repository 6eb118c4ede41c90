/*
 * Two-sided DKW bound: ε = sqrt(ln(2/α)/(2n)) with α = 1 − confidence; for example, n = 1000 at
 * 0.95 gives about 0.047.
 */
namespace Pelrifen.Simulation;

public static class DKWInequality
{
    public static double CalculateEpsilon(long numberOfRuns, double confidence)
    {
        var risk = 1 - confidence;
        return Math.Sqrt(Math.Log(2 / risk) / (2 * numberOfRuns));
    }

    public static long CalculateNumberOfRuns(double confidence, double epsilon)
    {
        var risk = 1 - confidence;
        // Inverts that formula, truncating the result and adding 1.
        return (long)(Math.Log(2 / risk) / ((epsilon * epsilon) * 2) + 1);
    }
}
