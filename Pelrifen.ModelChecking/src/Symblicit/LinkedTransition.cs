using System.Globalization;

namespace Pelrifen.ModelChecking.Symblicit
{
    /// <summary>
    /// Structure for state transitions in symblicit exploration.
    /// </summary>
    internal struct LinkedTransition
    {
        /// <summary>
        /// Source state.
        /// </summary>
        public int StateIndex;

        /// <summary>
        /// First branch (including effect).
        /// </summary>
        public int FirstBranchIndex;

        /// <summary>
        /// Previous transition leading to the same state, or <code>-1</code> if this is the first one.
        /// </summary>
        public int PreviousTransitionIndex;

        /// <summary>
        /// Next transition leading to the same state, or <code>-1</code> if this is the last one.
        /// </summary>
        public int NextTransitionIndex;



        /// <summary>
        /// Patch all state indices using the provided map.
        /// </summary>
        /// <param name="indexMap">Index map.</param>
        internal void PatchStateIndices(int[] indexMap)
        {
            // A dead transition keeps -1 as its source, so it is skipped rather than used as an
            // index into the map.
            if (StateIndex != -1) StateIndex = indexMap[StateIndex];
        }

        /// <summary>
        /// Patch all transition indices using the provided map.
        /// </summary>
        /// <param name="indexMap">Index map.</param>
        internal void PatchTransitionIndices(int[] indexMap)
        {
            // Dead transitions are left unpatched, so their stale links need not be valid indices
            // in the map.
            if (!IsLive) return;

            if (PreviousTransitionIndex != -1) PreviousTransitionIndex = indexMap[PreviousTransitionIndex];
            if (NextTransitionIndex != -1) NextTransitionIndex = indexMap[NextTransitionIndex];
        }

        /// <summary>
        /// Patch all branch indices using the provided map.
        /// </summary>
        /// <param name="indexMap">Index map.</param>
        internal void PatchBranchIndices(int[] indexMap)
        {
            // A transition with no branches keeps -1 as its first branch, which is not a valid
            // index in the map.
            if (!IsLive || FirstBranchIndex == -1) return;
            FirstBranchIndex = indexMap[FirstBranchIndex];
        }

        /// <summary>
        /// Mark this transition as dead.
        /// </summary>
        internal void Dispose()
        {
            // Liveness is encoded only in the source state, so clearing it is enough to mark the
            // slot dead; the other fields are left as they were.
            StateIndex = -1;
        }



        /// <summary>
        /// String representation.
        /// </summary>
        public override string ToString()
        {
            // Dead entries print as a fixed marker, so freed slots are easy to tell apart in
            // dumps.
            return IsLive
                ? (PreviousTransitionIndex == -1 ? string.Empty : "[" + PreviousTransitionIndex.ToString(CultureInfo.InvariantCulture) + "\u2009≪] ") +
                StateIndex.ToString(CultureInfo.InvariantCulture) + " --o-" +
                "(" + FirstBranchIndex.ToString(CultureInfo.InvariantCulture) + "...)" +
                (NextTransitionIndex == -1 ? string.Empty : " [≫\u2009" + NextTransitionIndex.ToString(CultureInfo.InvariantCulture) + "]")
                : "XXX";
        }

        /// <summary>
        /// Has the transition not been marked as dead?
        /// </summary>
        internal bool IsLive => StateIndex != -1;
    }
}
