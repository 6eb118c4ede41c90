using System.Globalization;

namespace Pelrifen.ModelChecking.Symblicit
{
    /// <summary>
    /// Branch structure for symblicit exploration.
    /// </summary>
    internal struct LinkedBranch
    {
        /// <summary>
        /// Branch probability.
        /// </summary>
        public double Probability;

        /// <summary>
        /// Transition.
        /// </summary>
        public int TransitionIndex;

        /// <summary>
        /// Reached state.
        /// </summary>
        public int SuccessorStateIndex;

        /// <summary>
        /// Previous branch for the same transition, or <code>-1</code> if this is the first one.
        /// </summary>
        public int PreviousBranchIndex;

        /// <summary>
        /// Next branch for the same transition, or <code>-1</code> if this is the last one.
        /// </summary>
        public int NextBranchIndex;

        /// <summary>
        /// Previous branch pointing at the same state, or <code>-1</code> if this is the first one.
        /// </summary>
        public int PreviousIncomingBranchIndex;

        /// <summary>
        /// Next branch pointing at the same state, or <code>-1</code> if this is the last one.
        /// </summary>
        public int NextIncomingBranchIndex;



        /// <summary>
        /// Patch all state indices using the provided map.
        /// </summary>
        /// <param name="indexMap">Index map.</param>
        internal void PatchStateIndices(int[] indexMap)
        {
            // A successor of -1 is not a valid index in the map, and dead branches are left as
            // they are.
            if (!IsLive || SuccessorStateIndex == -1) return;
            SuccessorStateIndex = indexMap[SuccessorStateIndex];
        }

        /// <summary>
        /// Patch all transition indices using the provided map.
        /// </summary>
        /// <param name="indexMap">Index map.</param>
        internal void PatchTransitionIndices(int[] indexMap)
        {
            // Liveness is encoded in the transition index, so a dead branch keeps its -1 and is
            // still recognised as dead after patching.
            if (TransitionIndex != -1) TransitionIndex = indexMap[TransitionIndex];
        }

        /// <summary>
        /// Patch all branch indices using the provided map.
        /// </summary>
        /// <param name="indexMap">Index map.</param>
        internal void PatchBranchIndices(int[] indexMap)
        {
            // Dead branches may hold stale links into freed slots, so they are skipped.
            if (!IsLive) return;

            // Each of the four links is patched on its own, because -1 marks the end of either
            // list independently.
            if (PreviousBranchIndex != -1) PreviousBranchIndex = indexMap[PreviousBranchIndex];
            if (NextBranchIndex != -1) NextBranchIndex = indexMap[NextBranchIndex];
            if (PreviousIncomingBranchIndex != -1) PreviousIncomingBranchIndex = indexMap[PreviousIncomingBranchIndex];
            if (NextIncomingBranchIndex != -1) NextIncomingBranchIndex = indexMap[NextIncomingBranchIndex];
        }

        /// <summary>
        /// Mark this branch as dead.
        /// </summary>
        internal void Dispose()
        {
            // Only the transition index is cleared; IsLive depends on it alone.
            TransitionIndex = -1;
        }



        /// <summary>
        /// String representation.
        /// </summary>
        public override string ToString()
        {
            return IsLive
                ? (PreviousBranchIndex == -1 ? string.Empty : "[" + PreviousBranchIndex.ToString(CultureInfo.InvariantCulture) + "\u2009≪] ") +
                "-(" + TransitionIndex.ToString(CultureInfo.InvariantCulture) + ")" +
                "-o-(p=" + Probability.ToString(CultureInfo.InvariantCulture) + ")-> " +
                SuccessorStateIndex.ToString(CultureInfo.InvariantCulture) +
                (NextBranchIndex == -1 ? string.Empty : " [≫\u2009" + NextBranchIndex.ToString(CultureInfo.InvariantCulture) + "]")
                : "XXX";
        }

        /// <summary>
        /// Has the branch not been marked as dead?
        /// </summary>
        internal bool IsLive => TransitionIndex != -1;
    }
}
