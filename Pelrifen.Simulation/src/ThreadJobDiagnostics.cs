using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace Pelrifen.Simulation {
    /// <summary>
    /// Collected diagnostics for model simulation on a worker thread for a single job.
    /// </summary>
    internal sealed class ThreadJobDiagnostics {
        /// <summary>Default constructor when the diagnostics are empty.</summary>
        public ThreadJobDiagnostics() {
            // A job id of -1 marks merged or empty diagnostics; Merge accepts only this form as
            // the receiver.
            this.job = -1;
            this.runType = null;
            this.runsGenerated = 0;
            this.runTime = 0;
            this.waitTime = 0;
            // NaN marks an unknown average, which Merge ignores instead of weighting.
            this.averageRunLength = double.NaN;
        }
        /// <summary>Creates new diagnostics.</summary>
        /// <param name="job">Job id.</param>
        /// <param name="runType">Type of run.</param>
        /// <param name="runsGenerated">Number of runs generated.</param>
        /// <param name="runTime">Amount of time taken to generate runs (excluding waiting for the further results to be processed but including waiting for batches of results to be processed).</param>
        /// <param name="waitTime">Amount of time taken to generate runs for processing (only waiting for batches of results to be processed).</param>
        /// <param name="averageRunLength">Average length of the runs.</param>
        public ThreadJobDiagnostics(int job, string runType, int runsGenerated, long runTime, long waitTime, double averageRunLength) {
            this.job = job;
            this.runType = runType;
            this.runsGenerated = runsGenerated;
            this.runTime = runTime;
            this.waitTime = waitTime;
            this.averageRunLength = averageRunLength;
        }

        /// <summary>Serialises these diagnostics.</summary>
        /// <param name="writer">Writer to serialise to.</param>
        public void Serialize(BinaryWriter writer) {
            // Fields are written in the same order the reading constructor reads them; runType
            // must be non-null, because BinaryWriter.Write(string) rejects null.
            writer.Write(job);
            writer.Write(runType);
            writer.Write(runsGenerated);
            writer.Write(runTime);
            writer.Write(waitTime);
            writer.Write(averageRunLength);
        }

        /// <summary>Deserialises diagnostics.</summary>
        /// <param name="reader">Reader to deserialises from.</param>
        public ThreadJobDiagnostics(BinaryReader reader) {
            this.job = reader.ReadInt32();
            this.runType = reader.ReadString();
            this.runsGenerated = reader.ReadInt32();
            this.runTime = reader.ReadInt64();
            this.waitTime = reader.ReadInt64();
            this.averageRunLength = reader.ReadDouble();
        }

        /// <summary>Merges diagnostics from different threads for which <see cref="Job"/> has been set to its default value.</summary>
        /// <param name="other">Diagnostics for the same job from a different thread to merge with these ones.</param>
        public ThreadJobDiagnostics Merge(ThreadJobDiagnostics other) {
            if(this.job != -1)
                throw new InvalidOperationException();

            // A null run type on the receiver matches any type, so an empty accumulator can take
            // the first thread's type.
            if(this.runType != null && this.runType != other.runType)
                throw new ArgumentException();

            int total = this.runsGenerated + other.runsGenerated;
            // Run lengths are averaged with the run counts as weights, e.g. 10 runs of 4 and 30
            // runs of 8 give 7; a NaN side is ignored.
            double avg = double.IsNaN(this.averageRunLength) ? other.averageRunLength : (double.IsNaN(other.averageRunLength) ? this.averageRunLength : (this.runsGenerated * this.averageRunLength) / total + (other.runsGenerated * other.averageRunLength) / total);
            // An overflow in the time sums throws, but the integer run count is added above,
            // outside this checked block.
            checked {
                return new ThreadJobDiagnostics(-1, other.runType, total, this.runTime + other.runTime, this.waitTime + other.waitTime, avg);
            }
        }

        /// <summary>Job id.</summary>
        public int Job => job;
        /// <summary>Type of run.</summary>
        public string RunType => runType;
        /// <summary>Number of runs generated.</summary>
        public int RunsGenerated => runsGenerated;
        /// <summary>Amount of time taken to generate runs (excluding waiting for the further results to be processed but including waiting for batches of results to be processed).</summary>
        public long RunTime => runTime;
        /// <summary>Amount of time taken to generate runs for processing (only waiting for batches of results to be processed).</summary>
        public long WaitTime => waitTime;
        /// <summary>Average length of the runs.</summary>
        public double AverageRunLength => averageRunLength;

        /// <summary>Job id.</summary>
        private readonly int job;
        /// <summary>Type of run.</summary>
        private readonly string runType;
        /// <summary>Number of runs generated.</summary>
        private readonly int runsGenerated;
        /// <summary>Amount of time taken to generate runs (excluding waiting for the further results to be processed but including waiting for batches of results to be processed).</summary>
        private readonly long runTime;
        /// <summary>Amount of time taken to generate runs for processing (only waiting for batches of results to be processed).</summary>
        private readonly long waitTime;
        /// <summary>Average length of the runs.</summary>
        private readonly double averageRunLength;
    }
}
