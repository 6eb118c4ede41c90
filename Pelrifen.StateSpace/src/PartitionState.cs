using Pelrifen.Exploration;

using System.IO;
using System.Runtime.CompilerServices;

namespace Pelrifen.StateSpace
{
    /// <summary>
    ///   Represents a state with references to other partitions.
    /// </summary>
    public struct PartitionState : IBinarySerializable
    {
        /// <summary>
        ///   The number of transitions.
        /// </summary>
        public int TransitionCount;

        /// <summary>
        ///   The index of the first transition.
        /// </summary>
        public int TransitionIndex;

        /// <summary>
        ///   The cumulated rate of all outgoing transitions.
        /// </summary>
        public double ExitRate;

        /// <summary>
        ///   Serializes the object into a binary stream.
        /// </summary>
        /// <param name="writer">The output stream.</param>
        public void Serialize (BinaryWriter writer)
        {
            // The field order here must match Deserialize, since the stream carries no field tags;
            // the record is 4 + 4 + 8 = 16 bytes.
            writer.Write(TransitionCount);
            writer.Write(TransitionIndex);
            writer.Write(ExitRate);
        }

        /// <summary>
        ///   Deserializes the object from a binary stream.
        /// </summary>
        /// <param name="reader">The input stream.</param>
        public void Deserialize (BinaryReader reader)
        {
            // The read order must mirror Serialize exactly.
            TransitionCount = reader.ReadInt32();
            TransitionIndex = reader.ReadInt32();
            ExitRate = reader.ReadDouble();
        }
    }
}
