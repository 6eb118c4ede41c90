using Pelrifen.Exploration;

using System.IO;
using System.Runtime.CompilerServices;

namespace Pelrifen.StateSpace
{
    /// <summary>
    ///   Represents a transition to multiple probabilistic branches.
    /// </summary>
    public struct PartitionTransition : IBinarySerializable
    {
        /// <summary>
        ///   Initializes a new instance of the <see cref="PartitionTransition" /> struct.
        /// </summary>
        /// <param name="branchCount">The number of probabilistic branches.</param>
        /// <param name="branchIndex">The index of the first probabilistic branch.</param>
        public PartitionTransition (int branchCount, int branchIndex) => (BranchCount, BranchIndex) = (branchCount, branchIndex);

        /// <summary>
        ///   The number of probabilistic branches.
        /// </summary>
        public int BranchCount;

        /// <summary>
        ///   The index of the first branch.
        /// </summary>
        public int BranchIndex;

        /// <summary>
        ///   Serializes the object into a binary stream.
        /// </summary>
        /// <param name="writer">The output stream.</param>
        public void Serialize (BinaryWriter writer)
        {
            // The read order in Deserialize must match this write order; each record is 8 bytes.
            writer.Write(BranchCount);
            writer.Write(BranchIndex);
        }

        /// <summary>
        ///   Deserializes the object from a binary stream.
        /// </summary>
        /// <param name="reader">The input stream.</param>
        public void Deserialize (BinaryReader reader)
        {
            BranchCount = reader.ReadInt32();
            BranchIndex = reader.ReadInt32();
        }
    }
}
