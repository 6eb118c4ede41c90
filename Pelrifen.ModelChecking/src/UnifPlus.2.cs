/*
 * Stores and reads the UnifPlus analysis settings on a PropertyAnalysisTask under the fixed key
 * "UnifPlus". The settings validate their ranges once and are then read-only. The helpers run the
 * shared bound calculation in inner or outer mode. In outer mode they fold the per-step results
 * with Poisson weights at rate unifLambda times the configured bound. They also format the
 * progress text that reports each iteration and stage.
 */
using MathNet.Numerics.Distributions;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;
using System.Globalization;
using System.Threading;

namespace Pelrifen.ModelChecking
{
    static partial class UnifPlus
    {
        /// <summary>
        /// Builds a validated configuration, registers it on the task under "UnifPlus" and returns
        /// it, so the caller and GetUnifPlus see the same object.
        /// </summary>
        public static UnifPlusConfiguration AddUnifPlus(this PropertyAnalysisTask task, double boundValue, double halfWidth, bool isRelativeWidth, double errorKappa, bool returnPartialResults, bool reportCancellation = true)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            UnifPlusConfiguration config = new UnifPlusConfiguration(boundValue, halfWidth, isRelativeWidth, errorKappa, returnPartialResults, reportCancellation);

            task.AddConfiguration("UnifPlus", config);
            return config;
        }

        /// <summary>
        /// Reads back what AddUnifPlus stored, with a cast to the settings type.
        /// </summary>
        public static UnifPlusConfiguration GetUnifPlus(this PropertyAnalysisTask task)
        {
            return (UnifPlusConfiguration)task.GetConfiguration("UnifPlus");
        }

        public sealed class UnifPlusConfiguration
        {
            readonly double boundValue;
            readonly double halfWidth;
            readonly bool isRelativeWidth;
            readonly double errorKappa;
            readonly bool returnPartialResults;
            readonly bool reportCancellation;

            public UnifPlusConfiguration(double boundValue, double halfWidth, bool isRelativeWidth, double errorKappa, bool returnPartialResults, bool reportCancellation)
            {
                // Accepted ranges: boundValue ≥ 0, halfWidth > 0, and errorKappa strictly between
                // 0 and 1. Otherwise the constructor throws before storing anything.
                if (boundValue < 0.0)
                {
                    throw new ArgumentOutOfRangeException("boundValue");
                }
                if (halfWidth <= 0.0)
                {
                    throw new ArgumentOutOfRangeException("halfWidth");
                }
                if (errorKappa <= 0.0 || errorKappa >= 1.0)
                {
                    throw new ArgumentOutOfRangeException("errorKappa");
                }

                this.boundValue = boundValue;
                this.halfWidth = halfWidth;
                this.isRelativeWidth = isRelativeWidth;
                this.errorKappa = errorKappa;
                this.returnPartialResults = returnPartialResults;
                this.reportCancellation = reportCancellation;
            }

            public double BoundValue
            {
                get
                {
                    return boundValue;
                }
            }

            public double HalfWidth
            {
                get
                {
                    return halfWidth;
                }
            }

            public bool IsRelativeWidth
            {
                get
                {
                    return isRelativeWidth;
                }
            }

            public double ErrorKappa
            {
                get
                {
                    return errorKappa;
                }
            }

            public bool ReturnPartialResults
            {
                get
                {
                    return returnPartialResults;
                }
            }

            public bool ReportCancellation
            {
                get
                {
                    return reportCancellation;
                }
            }
        }

        /// <summary>
        /// Runs the bound calculation in inner mode (true) and keeps only element 0 of its result.
        /// n and nStep are passed by ref, so progress counters flow back to the caller.
        /// </summary>
        static double CalculateInnerBound(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, double unifLambda, double halfWidth, ref int n, ref int nStep, LocationErrorHandler leh, CancellationToken ct)
        {
            return CalculateBound(task, stateSpace, unifLambda, halfWidth, true, ref n, ref nStep, leh, ct)[0];
        }

        static double CalculateOuterBound(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, double unifLambda, double halfWidth, ref int n, ref int nStep, LocationErrorHandler leh, CancellationToken ct)
        {
            double[] bounds = CalculateBound(task, stateSpace, unifLambda, halfWidth, false, ref n, ref nStep, leh, ct);
            // Sets n to -1 so that EstimatedProgress shows this stage as "done".
            n = -1;

            UnifPlusConfiguration config = task.GetUnifPlus();
            double b = 0.0;

            for (int i = 0; i < bounds.Length; i++)
            {
                // Pairs Poisson weight i with bounds counted from the end. Example: for 3 entries,
                // b = P(0)·bounds[2] + P(1)·bounds[1] + P(2)·bounds[0], with rate unifLambda ×
                // BoundValue.
                b += Poisson.PMF(unifLambda * config.BoundValue, i) * bounds[bounds.Length - i - 1];
            }

            return b;
        }

        /// <summary>
        /// Example: iteration 3, rate 2.5, error 0.1, stage "outer", n 10, nStep 4 give "unif+
        /// iteration 3, rate 2.5, width 0.05, outer (4/10)". An infinite error drops the width, a
        /// null stage drops everything after it, n 0 drops the parentheses, n -1 shows "done" and
        /// nStep 0 shows "starting".
        /// </summary>
        static string EstimatedProgress(string statusFormat, int iteration, double unifLambda, double error, string stage, int n, int nStep)
        {
            return string.Format(statusFormat, "unif+ iteration " + iteration.ToString(CultureInfo.InvariantCulture) + ", rate " + unifLambda.ToString("G4", CultureInfo.InvariantCulture) + (double.IsPositiveInfinity(error) ? string.Empty : ", width " + (error * 0.5).ToString("G2", CultureInfo.InvariantCulture)) + (stage == null ? string.Empty : (", " + stage + (n == 0 ? string.Empty : " (" + (n == -1 ? "done" : nStep == 0 ? "starting" : (nStep.ToString(CultureInfo.InvariantCulture) + "/" + n.ToString(CultureInfo.InvariantCulture))) + ")"))));
        }
    }
}
