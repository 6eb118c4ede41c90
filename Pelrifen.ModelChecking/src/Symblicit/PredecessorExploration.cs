using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking.Symblicit
{
    /// <summary>
    /// Explores the predecessors of states.
    /// </summary>
    internal static partial class PredecessorExploration
    {
        /// <summary>
        /// Random number generator.
        /// </summary>
        private static readonly System.Random rng = new ElectricRandom("Cannot sample from probability distributions during state space exploration.");



        /// <summary>
        /// Collection of statistics about the exploration.
        /// </summary>
        public sealed class Diagnostics
        {
            /// <summary>
            /// Time spent.
            /// </summary>
            public TimeSpan Time;

            /// <summary>
            /// Number of analyzed states per second.
            /// </summary>
            public double Rate;

            /// <summary>
            /// Peak memory usage.
            /// </summary>
            public long PeakMemory;

            /// <summary>
            /// Total number of states.
            /// </summary>
            public long StateCount = -1;
        }

        /// <summary>
        /// Configuration.
        /// </summary>
        public sealed class Configuration
        {
            /// <summary>
            /// Collect diagnostics?
            /// </summary>
            public bool CollectDiagnostics;

            /// <summary>
            /// Fix deadlocks?
            /// </summary>
            public bool FixDeadlocks;

            /// <summary>
            /// Index of the target expression.
            /// </summary>
            public int TargetExpressionIndex;

            /// <summary>
            /// Expression that is evaluated to abort the analysis when true.
            /// </summary>
            public int AvoidExpressionIndex;
        }



        /// <summary>
        /// Structure accessible by the status callback.
        /// </summary>
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Will never be accessed from user code.")]
        private sealed class StatusCallbackData
        {
            /// <summary>
            /// String describing the experimenting level.
            /// </summary>
            public string experimentString;

            /// <summary>
            /// Number of states done.
            /// </summary>
            public long doneStateCount;

            /// <summary>
            /// Number of states open.
            /// </summary>
            public long openStateCount;

            /// <summary>
            /// Number of states done the last time the callback was called.
            /// </summary>
            public long lastDoneStateCount;

            /// <summary>
            /// Last time the callback was called.
            /// </summary>
            public DateTime lastCallbackTime;

            /// <summary>
            /// Memory usage at the begin of the analysis.
            /// </summary>
            public long initialMemory;

            /// <summary>
            /// Memory usage during the analysis.
            /// </summary>
            public long currentMemory;

            /// <summary>
            /// Peak memory usage.
            /// </summary>
            public long peakMemory;

            /// <summary>
            /// Estimated current state exploration rate.
            /// </summary>
            public double lastExplorationRate = -1;
        }
        /// <summary>
        /// Status callback.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static string StatusCallback(StatusCallbackData data)
        {
            // The message is assembled under the lock, so the counters it reads all come from the
            // same moment.
            string statusMessage = "Counting predecessors" + data.experimentString + " (";
            lock (data)
            {
                DateTime now = DateTime.Now;
                double elapsedTimeInSeconds = (now - data.lastCallbackTime).TotalSeconds;
                // Calls less than 0.25 s apart reuse the last rate, so a very short interval
                // cannot produce a noisy speed.
                if (elapsedTimeInSeconds >= 0.25)
                {
                    long doneStateCount = data.doneStateCount;
                    // Until some state is done there is no measurement, so the rate stays at -1
                    // and is not shown.
                    if (doneStateCount != 0)
                    {
                        // New measurement
                        long numberOfStatesInLastTimeSlice = doneStateCount - data.lastDoneStateCount;
                        data.lastDoneStateCount = doneStateCount;
                        data.lastCallbackTime = now;

                        // New exploration rate: Wheighted average of the last exploration rate and the most recent speed, based on the time between the two measurements
                        double currentSpeed = numberOfStatesInLastTimeSlice / elapsedTimeInSeconds;
                        // The first measurement sets the rate outright, because -1 means no rate
                        // has been measured yet.
                        if (data.lastExplorationRate < 0) data.lastExplorationRate = currentSpeed;
                        else
                        {
                            // Linear interpolation with the last rate, introducing a lag of 5 seconds
                            double alpha = Math.Min(elapsedTimeInSeconds * .2, 1);
                            // With alpha = dt/5, capped at 1, a 1 s interval weights the new speed
                            // by 0.2; an interval of 5 s or more replaces the rate entirely.
                            data.lastExplorationRate = (1 - alpha) * data.lastExplorationRate + alpha * currentSpeed;
                        }
                    }
                }
                statusMessage += Status.ShortenNumber(data.doneStateCount) + " states done";
                // Rate and memory are shown only while states are waiting, so the final message
                // stays short.
                if (data.openStateCount != 0)
                {
                    statusMessage += ", " + Status.ShortenNumber(data.openStateCount) + " waiting";
                    if (data.lastExplorationRate >= 0)
                        statusMessage += ", " + Status.ShortenImpreciseNumber((long)Math.Min(data.lastExplorationRate, int.MaxValue)) + "/s";
                    // Memory is reported as growth since the start, rounded up to whole MB, and
                    // only when it is positive.
                    if (data.currentMemory - data.initialMemory > 0)
                        statusMessage += ", " + Math.Ceiling((data.currentMemory - data.initialMemory) / (double)(1024 * 1024)).ToString("F0", CultureInfo.InvariantCulture) + "\u2009MB";
                }
                statusMessage += ")";
            }
            return statusMessage + "...";
        }
    }
}
