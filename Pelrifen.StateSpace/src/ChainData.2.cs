/*
 * Holds one target as a partition index, a state index within that partition and a rewards array,
 * and prints the pair as "partition.state" using invariant culture.
 */
using Pelrifen.Exploration;

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Pelrifen.StateSpace {
    internal struct ChainData {
        public int TargetPartitionIndex;
        public int TargetStateIndex;
        /// <summary>
        /// Arrays are reference types, so every copy of this struct shares the same rewards array.
        /// </summary>
        public double[] Rewards;

        public ChainData (int targetPartitionIndex, int targetStateIndex, double[] rewards) => (TargetPartitionIndex, TargetStateIndex, Rewards) = (targetPartitionIndex, targetStateIndex, rewards);

        public override string ToString () => TargetPartitionIndex.ToString(CultureInfo.InvariantCulture) + "." + TargetStateIndex.ToString(CultureInfo.InvariantCulture);
    }
}
