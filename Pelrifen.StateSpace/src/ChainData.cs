using System.Globalization;

namespace Pelrifen.StateSpace
{
    /// <summary>
    /// We do not use a separate object per branch to save memory. This type contains the target state's
    /// partition information as well as its rewards.
    /// </summary>
    internal struct ChainData
    {
        /// <summary>
        /// The partition index of the target state.
        ///
        /// Only valid for the first branch in a chain.
        /// </summary>
        public int TargetPartitionIndex;

        /// <summary>
        /// The state index of the target state.
        ///
        /// Note that additional partitions can appear in successive branches.
        /// </summary>
        public int TargetStateIndex;

        /// <summary>
        /// The rewards of the target state.
        ///
        /// Only valid for the first branch in a chain.
        ///
        /// Invariant: All chains always have at least one reward structure.
        /// </summary>
        public double[] Rewards;

        /// <summary>
        /// The rewards array is stored by reference, not copied. By the invariant it holds at least
        /// one reward structure.
        /// </summary>
        public ChainData(int targetPartitionIndex, int targetStateIndex, double[] rewards)
        {
            TargetPartitionIndex = targetPartitionIndex;
            TargetStateIndex = targetStateIndex;
            Rewards = rewards;
        }

        /// <summary>
        /// Formats as partition.state, for example "2.15" for state 15 in partition 2.
        /// </summary>
        public override string ToString() => TargetPartitionIndex.ToString(CultureInfo.InvariantCulture) + "." + TargetStateIndex.ToString(CultureInfo.InvariantCulture);
    }
}
