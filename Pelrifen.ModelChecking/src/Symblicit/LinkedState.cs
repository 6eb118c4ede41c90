/*
 * A node of the linked state space that holds the explicit state, the target and avoid flags and
 * attached data. It also holds the heads of its outgoing-transition list and its incoming-branch
 * list, as indices into the owning arrays. A head of -1 means an empty list, and -2 in
 * FirstTransitionIndex marks a disposed slot.
 */
using Pelrifen.Exploration;
using System.Globalization;

namespace Pelrifen.ModelChecking.Symblicit
{
    internal struct LinkedState<T, TStateData> where T : struct, IState<T>
    {
        /// <summary>
        /// Index of the first outgoing transition, -1 when there is none, or -2 once disposed;
        /// IsLive reads this value.
        /// </summary>
        public int FirstTransitionIndex;
        public int FirstIncomingBranchIndex;
        public bool IsTarget;
        public bool IsAvoid;
        public T ExplicitState;
        public TStateData Data;

        public void Initialize(bool isTarget, bool isAvoid, TStateData data)
        {
            IsTarget = isTarget;
            IsAvoid = isAvoid;
            Data = data;
        }

        internal void PatchTransitionIndices(int[] indexMap)
        {
            // Negative heads (-1 for empty, -2 for disposed) are kept as they are, since they are
            // not positions in the map.
            if (FirstTransitionIndex >= 0)
                FirstTransitionIndex = indexMap[FirstTransitionIndex];
        }

        internal void PatchBranchIndices(int[] indexMap)
        {
            if (FirstIncomingBranchIndex >= 0)
                FirstIncomingBranchIndex = indexMap[FirstIncomingBranchIndex];
        }

        internal void Dispose()
        {
            // Setting -2 makes IsLive false, so lookups, iteration and compaction skip the slot.
            FirstTransitionIndex = -2;
            ExplicitState = default;
            Data = default;
        }

        public override string ToString()
        {
            if (IsLive)
            {
                return (FirstIncomingBranchIndex == -1 ? string.Empty : ("-(" + FirstIncomingBranchIndex.ToString(CultureInfo.InvariantCulture) + "...)-> "))
                    + "O"
                    + (FirstTransitionIndex == -1 ? string.Empty : (" -(" + FirstTransitionIndex.ToString(CultureInfo.InvariantCulture) + ")...-o"));
            }
            else
            {
                return "XXX";
            }
        }

        internal bool IsLive { get { return FirstTransitionIndex != -2; } }
    }
}
