using Pelrifen.Exploration;

using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Pelrifen.StateSpace
{
    /// <summary>
    ///   Represents the target state of a probabilistic transition.
    /// </summary>
    public struct PartitionBranch : IBinarySerializable, IEquatable<PartitionBranch>, IComparable<PartitionBranch>
    {
        /// <summary>
        ///   The probability of the branch.
        /// </summary>
        public double Probability;

        /// <summary>
        ///   The index of the partition containing the target state.
        /// </summary>
        public int TargetStatePartition;

        /// <summary>
        ///   The index of the target state.
        /// </summary>
        public int TargetStateIndex;

        /// <summary>
        ///   Initializes a new instance of the <see cref="PartitionBranch" /> struct.
        /// </summary>
        /// <param name="probability">The probability of the branch.</param>
        /// <param name="targetStatePartition">The index of the partition containing the target state.</param>
        /// <param name="targetStateIndex">The index of the target state.</param>
        public PartitionBranch (double probability, int targetStatePartition, int targetStateIndex)
        {
            // The three fields together give a global target address: the partition index and the
            // state index within that partition.
            Probability = probability;
            TargetStatePartition = targetStatePartition;
            TargetStateIndex = targetStateIndex;
        }

        /// <summary>
        ///   Serializes the object into a binary stream.
        /// </summary>
        /// <param name="writer">The output stream.</param>
        public void Serialize (BinaryWriter writer)
        {
            // Each record is 16 bytes: an 8-byte double followed by two 4-byte ints, and
            // Deserialize reads them in the same order.
            writer.Write(Probability);
            writer.Write(TargetStatePartition);
            writer.Write(TargetStateIndex);
        }

        /// <summary>
        ///   Deserializes the object from a binary stream.
        /// </summary>
        /// <param name="reader">The input stream.</param>
        public void Deserialize (BinaryReader reader)
        {
            Probability = reader.ReadDouble();
            TargetStatePartition = reader.ReadInt32();
            TargetStateIndex = reader.ReadInt32();
        }

        /// <summary>
        ///   Indicates whether the object is equal to another object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        public override bool Equals (object? obj) => obj is PartitionBranch && Equals((PartitionBranch)obj);

        /// <summary>
        ///   Indicates whether the object is equal to another object.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals (PartitionBranch other) =>
            other.Probability == Probability &&
            other.TargetStatePartition == TargetStatePartition &&
            other.TargetStateIndex == TargetStateIndex;

        /// <summary>
        ///   Gets the hash code.
        /// </summary>
        public override int GetHashCode () => (Probability.GetHashCode() * 37 + TargetStatePartition) * 37 + TargetStateIndex;

        /// <summary>
        ///   Compares the current object to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        public int CompareTo (PartitionBranch other) {
            // Sorting is in descending order of partition, then of state index, then of
            // probability. For example, a branch to 2:5 sorts before one to 1:9.
            if (TargetStatePartition != other.TargetStatePartition)
                return TargetStatePartition > other.TargetStatePartition ? -1 : 1;

            if (TargetStateIndex != other.TargetStateIndex)
                return TargetStateIndex > other.TargetStateIndex ? -1 : 1;

            if (Probability > other.Probability)
                return -1;

            if (Probability < other.Probability)
                return 1;

            return 0;
        }

        /// <summary>
        ///   Returns the string representation of the object.
        /// </summary>
        public override string ToString () =>
            (TargetStatePartition == 0 ? String.Empty : TargetStatePartition.ToString(CultureInfo.InvariantCulture) + ":") +
            TargetStateIndex.ToString(CultureInfo.InvariantCulture) + " ↦ " + Probability.ToString(CultureInfo.InvariantCulture);
    }
}
