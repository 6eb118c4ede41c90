/*
 * Keeps running sums for the sample mean and the second to fourth central moments in one pass,
 * updated per value by AddObservation. The properties turn them into variance, skewness and
 * kurtosis, and GetResult packs them into a data set.
 */
using System;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation {
    // Single-pass sample mean and variance calculation.
    internal sealed class SampleDistribution {
        private long n;
        /// <summary>
        /// m1 is the mean; m2 to m4 are sums of powers of deviations from it.
        /// </summary>
        private double m1, m2, m3, m4;

        public SampleDistribution() { }
        
        public void AddObservation(double x) {
            double delta, delta_n, delta_n2, term1;

            // n1 is the count before this value.
            long n1 = n++;
            // A +∞ value pins the mean at +∞; later values are still counted but no longer change
            // any moment.
            if (Double.IsPositiveInfinity(x))
                m1 = Double.PositiveInfinity;

            if (Double.IsPositiveInfinity(m1))
                return;

            delta = x - m1;
            delta_n = delta / n;
            delta_n2 = delta_n * delta_n;
            term1 = delta * delta_n * n1;

            m1 += delta_n;
            // m4 and m3 are updated before m2 because their formulas need the previous m2 and m3.
            m4 += term1 * delta_n2 * (n * n - 3 * n + 3) + 6 * delta_n2 * m2 - 4 * delta_n * m3;
            m3 += term1 * delta_n * (n - 2) - 3 * delta_n * m2;
            m2 += term1;
        }

        public AnalysisDataSet GetResult() {
            if (n == 0)
                return null;

            var set = new AnalysisDataSet("Sample data");
            set.AddResult(new AnalysisResult("Mean", Mean));
            double variance = Variance;
            // Higher moments divide by m2, so they are shown only for a defined, nonzero variance;
            // a single sample gives 0/0 = NaN.
            if (!Double.IsNaN(variance) && variance != 0) {
                set.AddResult(new AnalysisResult("Variance", variance));
                set.AddResult(new AnalysisResult("Skewness", Skewness));
                set.AddResult(new AnalysisResult("Kurtosis", Kurtosis));
            }
            return set;
        }

        public long Samples => n;

        public double Mean => m1;

        /// <summary>
        /// Sample variance, dividing by n-1.
        /// </summary>
        public double Variance => Double.IsPositiveInfinity(m1) ? Double.NaN : m2 / (n - 1);

        public double Skewness => Double.IsPositiveInfinity(m1) ? Double.NaN : Math.Sqrt(n) * m3 / Math.Pow(m2, (double)3 / 2);

        /// <summary>
        /// Plain moment ratio, not reduced by 3.
        /// </summary>
        public double Kurtosis => Double.IsPositiveInfinity(m1) ? Double.NaN : n * m4 / (m2 * m2);
    }
}
