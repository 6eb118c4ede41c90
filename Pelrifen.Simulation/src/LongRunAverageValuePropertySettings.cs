/*
 * Holds the two durations of a long-run average property and reads and writes them as two doubles.
 */
using System.IO;

namespace Pelrifen.Simulation
{
    internal sealed class LongRunAverageValuePropertySettings
    {
        public double TransientDuration { get; set; }

        public double EvaluationDuration { get; set; }

        public LongRunAverageValuePropertySettings()
        {
        }

        /// <summary>
        /// Reads in the order Serialize writes: the transient duration, then the evaluation
        /// duration.
        /// </summary>
        public LongRunAverageValuePropertySettings(BinaryReader reader)
        {
            this.TransientDuration = reader.ReadDouble();
            this.EvaluationDuration = reader.ReadDouble();
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(this.TransientDuration);
            writer.Write(this.EvaluationDuration);
        }
    }
}
