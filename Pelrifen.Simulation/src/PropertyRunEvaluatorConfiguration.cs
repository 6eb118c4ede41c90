/*
 * Holds a long-run average simulation method and its integer parameter, both fixed at
 * construction, and round-trips them through binary streams so that the reader constructor can
 * rebuild what Serialize wrote.
 */
using System.IO;

namespace Pelrifen.Simulation
{
    internal sealed class PropertyRunEvaluatorConfiguration
    {
        public LongRunAverageSimulationMethod LongRunAverageSimulationMethod { get; }
        public int LongRunAverageSimulationMethodParameter { get; }

        public PropertyRunEvaluatorConfiguration(LongRunAverageSimulationMethod longRunAverageSimulationMethod, int longRunAverageSimulationMethodParameter)
        {
            LongRunAverageSimulationMethod = longRunAverageSimulationMethod;
            LongRunAverageSimulationMethodParameter = longRunAverageSimulationMethodParameter;
        }

        public PropertyRunEvaluatorConfiguration(BinaryReader reader)
        {
            // Fields are read in the order Serialize writes them: one byte, then a four-byte
            // Int32. Changing either side alone misaligns the stream.
            LongRunAverageSimulationMethod = (LongRunAverageSimulationMethod) reader.ReadByte();
            LongRunAverageSimulationMethodParameter = reader.ReadInt32();
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write((byte) LongRunAverageSimulationMethod);
            writer.Write(LongRunAverageSimulationMethodParameter);
        }
    }
}
