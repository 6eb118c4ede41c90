/*
 * Holds the tuning values of a long-run average value property and stores them as a fixed sequence
 * of binary fields. The reading constructor and Serialize use the same order (int, double, int,
 * double, double, bool), so changing one requires changing the other.
 */
using System.IO;

namespace Pelrifen.Simulation
{
    internal sealed class LongRunAverageValuePropertySettings
    {
        public int TransientPhaseSteps { get; set; }

        public double TransientPhaseTime { get; set; }

        public int PhaseSteps { get; set; }

        public double PhaseTime { get; set; }

        public double Epsilon { get; set; }

        public bool IsRelativeEpsilon { get; set; }

        public LongRunAverageValuePropertySettings()
        {
        }

        /// <summary>
        /// A stream that ends early makes BinaryReader throw EndOfStreamException.
        /// </summary>
        public LongRunAverageValuePropertySettings(BinaryReader reader)
        {
            TransientPhaseSteps = reader.ReadInt32();
            TransientPhaseTime = reader.ReadDouble();
            PhaseSteps = reader.ReadInt32();
            PhaseTime = reader.ReadDouble();
            Epsilon = reader.ReadDouble();
            IsRelativeEpsilon = reader.ReadBoolean();
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(TransientPhaseSteps);
            writer.Write(TransientPhaseTime);
            writer.Write(PhaseSteps);
            writer.Write(PhaseTime);
            writer.Write(Epsilon);
            writer.Write(IsRelativeEpsilon);
        }
    }
}
