/*
 * Stores an explicit state space as three growable arrays of states, transitions and branches,
 * linked by int indices. Each state heads a doubly linked list of outgoing transitions and a list
 * of incoming branches, and each transition heads a list of branches. Each branch sits in both its
 * transition's list and its successor's incoming list. States are deduplicated through an
 * open-addressing hash table over state slots. Disposal only marks slots dead; when an array fills
 * up, dead slots are compacted away, every stored index is remapped and the array doubles if it is
 * still at least half full. Adding a state takes three steps: ReserveState, writing the state in
 * place, then AddState.
 */
using Pelrifen.Exploration;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Pelrifen.ModelChecking.Symblicit
{
    internal sealed class LinkedStateSpace<T, TStateData> where T : struct, IState<T>
    {
        /// <summary>
        /// Only the range from 0 to stateCount is in use, and it may hold disposed slots until the
        /// next compaction.
        /// </summary>
        private LinkedState<T, TStateData>[]
            states;
        /// <summary>
        /// stateCount counts used slots, dead or live, and is also the next free slot;
        /// liveStateCount excludes disposed states.
        /// </summary>
        private int
            stateCount, liveStateCount;
        /// <summary>
        /// The highest values the two counts have reached, as reported by the Peak properties.
        /// </summary>
        private int
            peakStateCount, peakLiveStateCount;

        /// <summary>
        /// Transition and branch storage use the same counting as states: counts cover used slots,
        /// and live counts exclude disposed ones.
        /// </summary>
        private LinkedTransition[]
            transitions;
        private int
            transitionCount, liveTransitionCount;
        private int
            peakTransitionCount, peakLiveTransitionCount;

        private LinkedBranch[]
            branches;
        private int
            branchCount, liveBranchCount;
        private int
            peakBranchCount, peakLiveBranchCount;

        /// <summary>
        /// Open-addressing table of state indices with linear probing, where -1 marks an empty
        /// bucket. Disposed states keep their bucket entry until CollectAndExpandStates rebuilds
        /// the table.
        /// </summary>
        private int[] stateBuckets;
        /// <summary>
        /// The bucket count is a power of two, so masking the hash with Length - 1 picks the
        /// bucket.
        /// </summary>
        private int stateHashMask;

        /// <summary>
        /// Slots where callers can keep indices that must survive compaction, which rewrites them
        /// through the old-to-new map and leaves -1 as unset. Indices held anywhere else go stale
        /// once an Add call compacts the array.
        /// </summary>
        private readonly int[] userStateIndices, userTransitionIndices, userBranchIndices;

        public LinkedStateSpace(int userStateIndexCount = 0, int userTransitionIndexCount = 0, int userBranchIndexCount = 0, int initialSize = 16)
        {
            if (userStateIndexCount < 0)
                throw new ArgumentOutOfRangeException(nameof(userStateIndexCount));
            if (initialSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(initialSize));

            states = new LinkedState<T, TStateData>[initialSize];
            transitions = new LinkedTransition[initialSize];
            branches = new LinkedBranch[initialSize];

            // Rounding initialSize + 1 up to a power of two gives more buckets than state slots,
            // so probing always reaches an empty bucket. For initialSize 16 that is 32 buckets and
            // a mask of 31.
            stateBuckets = new int[BitOperations.RoundUpToPowerOf2((uint)initialSize + 1)];
            // Filling every byte with 0xFF sets each int bucket to -1, the empty marker.
            Unsafe.InitBlock(ref Unsafe.As<int, byte>(ref stateBuckets[0]), 0xFF, (uint)(stateBuckets.Length * sizeof(int)));
            stateHashMask = stateBuckets.Length - 1;

            // User slots start unset (-1), so compaction leaves them alone.
            userStateIndices = new int[userStateIndexCount];
            Array.Fill(userStateIndices, -1);
            userTransitionIndices = new int[userTransitionIndexCount];
            Array.Fill(userTransitionIndices, -1);
            userBranchIndices = new int[userBranchIndexCount];
            Array.Fill(userBranchIndices, -1);
        }

        /// <summary>
        /// Returns a reference to the next free slot so the caller can build the state in place
        /// before calling AddState; the slot is not counted yet. Growing here may compact the
        /// states and renumber existing state indices.
        /// </summary>
        public ref T ReserveState()
        {
            if (stateCount == states.Length)
                CollectAndExpandStates();

            // Fresh -1 heads mark both lists as empty and also make the slot live.
            states[stateCount].FirstTransitionIndex = -1;
            states[stateCount].FirstIncomingBranchIndex = -1;
            return ref states[stateCount].ExplicitState;
        }

        /// <summary>
        /// Looks up the state written into the reserved slot. If it is new, returns true with the
        /// reserved index; if an equal live state exists, returns false with that index, and the
        /// reserved slot stays free for the next ReserveState.
        /// </summary>
        public bool AddState(out int stateIndex) // not thread-safe!
        {
            int
                temporaryStateIndex = stateCount;
            stateIndex = GetOrAddState(temporaryStateIndex);
            return stateIndex == temporaryStateIndex;
        }

        private int GetOrAddState(int temporaryStateIndex) // not thread-safe!
        {
            ref var
                newState = ref states[temporaryStateIndex].ExplicitState;
            int
                bucket = newState.GetHashCode() & stateHashMask;
            // Walks from the home bucket to the first empty bucket. Entries of disposed states are
            // skipped as non-matching but not reused, so probe chains stay unbroken.
            for (int
                     i = stateBuckets[bucket]; i != -1; i = stateBuckets[bucket])
            {
                if (states[i].IsLive && newState.Equals(ref states[i].ExplicitState))
                {
                    // Found existing state.
                    return i;
                }
                bucket = (bucket + 1) & stateHashMask;
            }
            // No such state.  Use temporary index as new state index.
            stateBuckets[bucket] = temporaryStateIndex;
            ++stateCount;
            ++liveStateCount;
            if (stateCount > peakStateCount)
                peakStateCount = stateCount;
            if (liveStateCount > peakLiveStateCount)
                peakLiveStateCount = liveStateCount;
            return temporaryStateIndex;
        }

        /// <summary>
        /// Reinserts a state that is known to be unique during a rebuild, so it only probes for an
        /// empty bucket and never compares states.
        /// </summary>
        private void AddNewState(int stateIndex) // not thread-safe!
        {
            int
                bucket = states[stateIndex].ExplicitState.GetHashCode() & stateHashMask;
            while (stateBuckets[bucket] != -1)
            {
                bucket = (bucket + 1) & stateHashMask;
            }
            stateBuckets[bucket] = stateIndex;
            ++stateCount;
            ++liveStateCount;
            if (stateCount > peakStateCount)
                peakStateCount = stateCount;
            if (liveStateCount > peakLiveStateCount)
                peakLiveStateCount = liveStateCount;
        }

        /// <summary>
        /// Only marks the slot dead and lowers the live count; the slot keeps its index and bucket
        /// entry until compaction. Its transitions and incoming branches are left untouched.
        /// </summary>
        public void DisposeState(int stateIndex)  // not thread-safe!
        {
            states[stateIndex].Dispose();
            --liveStateCount;
        }

        /// <summary>
        /// The returned reference lets a caller store a state index that compaction will remap.
        /// </summary>
        public ref int GetUserStateIndex(int i)
        {
            return ref userStateIndices[i];
        }

        /// <summary>
        /// Runs when the state array is full. With 16 slots and 6 live states (6 &lt;= 8), the live
        /// states are compacted to slots 0-5 and the size stays the same. With 10 live states there
        /// is no compaction, and since 16 &gt;= 8 the array doubles to 32 with 64 buckets.
        /// </summary>
        private void CollectAndExpandStates()
        {
            // Compacts only when at least half the used slots are dead. Moving live states down in
            // order builds stateMap, which gives each old index its new index, or -1 for a dead
            // state.
            if (liveStateCount <= stateCount / 2)
            {
                int
                    newStateCount = 0;
                int[]
                    stateMap = new int[stateCount];
                for (int
                        oldIndex = 0; oldIndex < stateCount; ++oldIndex)
                {
                    if (states[oldIndex].IsLive)
                    {
                        if (oldIndex != newStateCount)
                        {
                            states[newStateCount] = states[oldIndex];
                            states[oldIndex] = default; // enforce gc
                        }
                        stateMap[oldIndex] = newStateCount++;
                    }
                    else
                    {
                        stateMap[oldIndex] = -1;
                    }
                }
                stateCount = newStateCount;
                // Every structure holding state indices is rewritten through stateMap:
                // transitions, branches and the user slots.
                for (int
                        i = 0; i < transitionCount; ++i)
                {
                    transitions[i].PatchStateIndices(stateMap);
                }
                for (int
                        i = 0; i < branchCount; ++i)
                {
                    branches[i].PatchStateIndices(stateMap);
                }
                for (int
                        i = 0; i < userStateIndices.Length; ++i)
                {
                    int
                        oldStateIndex = userStateIndices[i];
                    if (oldStateIndex != -1)
                    {
                        userStateIndices[i] = stateMap[oldStateIndex];
                    }
                }
            }
            // If the array is still at least half full, it doubles; the checked multiply throws
            // OverflowException instead of wrapping. A new, larger bucket array is allocated to
            // match.
            if (stateCount >= states.Length / 2)
            {
                Array.Resize(ref states, checked(states.Length * 2));
                stateBuckets = new int[BitOperations.RoundUpToPowerOf2((uint)states.Length + 1)];
                stateHashMask = stateBuckets.Length - 1;
            }
            // The hash table is rebuilt in both cases, because compaction moves states and a new
            // bucket array starts empty. stateCount is reset and counted again slot by slot,
            // ending back at copyCount.
            int
                copyCount = stateCount;
            stateCount = 0;
            liveStateCount = 0;
            Unsafe.InitBlock(ref Unsafe.As<int, byte>(ref stateBuckets[0]), 0xFF, (uint)(stateBuckets.Length * sizeof(int)));
            for (int
                 oldIndex = copyCount - 1; oldIndex >= 0; --oldIndex)
            {
                if (states[oldIndex].IsLive)
                {
                    AddNewState(oldIndex);
                }
                else
                {
                    // Dead slots occur here only when no compaction ran; they get no bucket but
                    // still count as used.
                    ++stateCount;
                }
            }
        }

        public int GetFirstTransition(int stateIndex) // not thread-safe!
        {
            return states[stateIndex].FirstTransitionIndex;
        }

        public int GetFirstIncomingBranch(int stateIndex) // not thread-safe!
        {
            return states[stateIndex].FirstIncomingBranchIndex;
        }

        /// <summary>
        /// Iterates over live states: pass -1 to get the first. Disposed slots are skipped, and
        /// past the last used slot it returns false and sets the index to -1.
        /// </summary>
        public bool GetNextLiveState(ref int stateIndex) // not thread-safe!
        {
            do
            {
                ++stateIndex;
                if (stateIndex >= stateCount)
                {
                    stateIndex = -1;
                    return false;
                }
            }
            while (!states[stateIndex].IsLive);
            return true;
        }

        /// <summary>
        /// The raw array includes dead slots and spare capacity. StateCount is the live count, not
        /// the used range, so walk it with GetNextLiveState.
        /// </summary>
        public LinkedState<T, TStateData>[] States { get { return states; } }

        public int StateCount { get { return liveStateCount; } }

        /// <summary>
        /// Peak live count, while PeakStoredStateCount is the peak of used slots, dead ones
        /// included.
        /// </summary>
        public int PeakStateCount { get { return peakLiveStateCount; } }

        public int PeakStoredStateCount { get { return peakStateCount; } }

        /// <summary>
        /// Puts a new transition at the head of the state's doubly linked transition list and
        /// returns its index. Growing the array first may compact transitions, so earlier
        /// transition indices not kept in user slots can be stale afterwards.
        /// </summary>
        public int AddTransition(int stateIndex)  // not thread-safe!
        {
            if (transitionCount == transitions.Length)
                CollectAndExpandTransitions();

            ref var
                newTransition = ref transitions[transitionCount];
            newTransition.StateIndex = stateIndex;
            newTransition.FirstBranchIndex = -1;
            newTransition.PreviousTransitionIndex = -1;
            // The old head becomes the successor and gets its back link pointed at the new slot.
            newTransition.NextTransitionIndex = states[stateIndex].FirstTransitionIndex;
            if (newTransition.NextTransitionIndex != -1)
            {
                transitions[newTransition.NextTransitionIndex].PreviousTransitionIndex = transitionCount;
            }
            states[stateIndex].FirstTransitionIndex = transitionCount;
            ++transitionCount;
            ++liveTransitionCount;
            if (transitionCount > peakTransitionCount)
                peakTransitionCount = transitionCount;
            if (liveTransitionCount > peakLiveTransitionCount)
                peakLiveTransitionCount = liveTransitionCount;
            return transitionCount - 1;
        }

        /// <summary>
        /// Unlinks the transition from its state's list, moving the head when it was first; its
        /// branch list is left as it is. transitionCount shrinks only when this was the last used
        /// slot, so that slot is reused at once; other dead slots wait for compaction.
        /// </summary>
        public void DisposeTransition(int transitionIndex)  // not thread-safe!
        {
            LinkedTransition
                    oldTransition = transitions[transitionIndex];
            if (oldTransition.PreviousTransitionIndex == -1)
            {
                states[oldTransition.StateIndex].FirstTransitionIndex = oldTransition.NextTransitionIndex;
            }
            else
            {
                transitions[oldTransition.PreviousTransitionIndex].NextTransitionIndex = oldTransition.NextTransitionIndex;
            }
            if (oldTransition.NextTransitionIndex != -1)
            {
                transitions[oldTransition.NextTransitionIndex].PreviousTransitionIndex = oldTransition.PreviousTransitionIndex;
            }
            transitions[transitionIndex].Dispose();
            --liveTransitionCount;
            if (transitionIndex == transitionCount - 1)
                --transitionCount;
        }

        public ref int GetUserTransitionIndex(int i)
        {
            return ref userTransitionIndices[i];
        }

        /// <summary>
        /// Uses the same compaction scheme as states but has no hash table. The map is applied to
        /// state heads, the transitions' own links, the branches' transition indices and the user
        /// slots.
        /// </summary>
        private void CollectAndExpandTransitions()
        {
            if (liveTransitionCount <= transitionCount / 2)
            {
                int
                    newTransitionCount = 0;
                int[]
                    transitionMap = new int[transitionCount];
                for (int
                        oldIndex = 0; oldIndex < transitionCount; ++oldIndex)
                {
                    if (transitions[oldIndex].IsLive)
                    {
                        if (oldIndex != newTransitionCount)
                        {
                            transitions[newTransitionCount] = transitions[oldIndex];
                        }
                        transitionMap[oldIndex] = newTransitionCount++;
                    }
                    else
                    {
                        transitionMap[oldIndex] = -1;
                    }
                }
                transitionCount = newTransitionCount;
                for (int
                        i = 0; i < stateCount; ++i)
                {
                    states[i].PatchTransitionIndices(transitionMap);
                }
                for (int
                        i = 0; i < transitionCount; ++i)
                {
                    transitions[i].PatchTransitionIndices(transitionMap);
                }
                for (int
                        i = 0; i < branchCount; ++i)
                {
                    branches[i].PatchTransitionIndices(transitionMap);
                }
                for (int
                        i = 0; i < userTransitionIndices.Length; ++i)
                {
                    int
                        oldTransitionIndex = userTransitionIndices[i];
                    if (oldTransitionIndex != -1)
                    {
                        userTransitionIndices[i] = transitionMap[oldTransitionIndex];
                    }
                }
            }
            // Doubling happens when no compaction ran, or when compaction still left the array at
            // least half full.
            if (transitionCount >= transitions.Length / 2)
            {
                Array.Resize(ref transitions, checked(transitions.Length * 2));
            }
        }

        public int GetNextTransition(int transitionIndex)  // not thread-safe!
        {
            return transitions[transitionIndex].NextTransitionIndex;
        }

        public int GetFirstBranch(int transitionIndex)  // not thread-safe!
        {
            return transitions[transitionIndex].FirstBranchIndex;
        }

        public LinkedTransition[] Transitions { get { return transitions; } }

        public int TransitionCount { get { return liveTransitionCount; } }

        public int PeakTransitionCount { get { return peakLiveTransitionCount; } }

        public int PeakStoredTransitionCount { get { return peakTransitionCount; } }

        /// <summary>
        /// Each branch joins two doubly linked lists at their heads: its transition's branch list
        /// and its successor state's incoming list. Returns the new index; as with transitions,
        /// growing may first compact and renumber the branches.
        /// </summary>
        public int AddBranch(int transitionIndex, double probability, int successorStateIndex)  // not thread-safe!
        {
            if (branchCount == branches.Length)
                CollectAndExpandBranches();

            ref var
                newBranch = ref branches[branchCount];
            newBranch.Probability = probability;
            newBranch.TransitionIndex = transitionIndex;
            newBranch.SuccessorStateIndex = successorStateIndex;
            newBranch.PreviousBranchIndex = -1;
            newBranch.NextBranchIndex = transitions[transitionIndex].FirstBranchIndex;
            if (newBranch.NextBranchIndex != -1)
            {
                branches[newBranch.NextBranchIndex].PreviousBranchIndex = branchCount;
            }
            transitions[transitionIndex].FirstBranchIndex = branchCount;
            // The incoming-list links are separate from the branch-list links, so each pair is set
            // on its own.
            newBranch.PreviousIncomingBranchIndex = -1;
            newBranch.NextIncomingBranchIndex = states[successorStateIndex].FirstIncomingBranchIndex;
            if (newBranch.NextIncomingBranchIndex != -1)
            {
                branches[newBranch.NextIncomingBranchIndex].PreviousIncomingBranchIndex = branchCount;
            }
            states[successorStateIndex].FirstIncomingBranchIndex = branchCount;
            ++branchCount;
            ++liveBranchCount;
            if (branchCount > peakBranchCount)
                peakBranchCount = branchCount;
            if (liveBranchCount > peakLiveBranchCount)
                peakLiveBranchCount = liveBranchCount;
            return branchCount - 1;
        }

        /// <summary>
        /// Unlinks the branch from both lists, updating the transition's or successor's head when
        /// it was first, then marks it dead; the count shrinks only for the last used slot.
        /// </summary>
        public void DisposeBranch(int branchIndex) // not thread-safe!
        {
            ref var
                oldBranch = ref branches[branchIndex];
            if (oldBranch.PreviousBranchIndex == -1)
            {
                transitions[oldBranch.TransitionIndex].FirstBranchIndex = oldBranch.NextBranchIndex;
            }
            else
            {
                branches[oldBranch.PreviousBranchIndex].NextBranchIndex = oldBranch.NextBranchIndex;
            }
            if (oldBranch.NextBranchIndex != -1)
            {
                branches[oldBranch.NextBranchIndex].PreviousBranchIndex = oldBranch.PreviousBranchIndex;
            }
            if (oldBranch.PreviousIncomingBranchIndex == -1)
            {
                states[oldBranch.SuccessorStateIndex].FirstIncomingBranchIndex = oldBranch.NextIncomingBranchIndex;
            }
            else
            {
                branches[oldBranch.PreviousIncomingBranchIndex].NextIncomingBranchIndex = oldBranch.NextIncomingBranchIndex;
            }
            if (oldBranch.NextIncomingBranchIndex != -1)
            {
                branches[oldBranch.NextIncomingBranchIndex].PreviousIncomingBranchIndex = oldBranch.PreviousIncomingBranchIndex;
            }
            branches[branchIndex].Dispose();
            --liveBranchCount;
            if (branchIndex == branchCount - 1)
                --branchCount;
        }

        public ref int GetUserBranchIndex(int i)
        {
            return ref userBranchIndices[i];
        }

        /// <summary>
        /// Uses the same compaction scheme again. Branch indices appear in state incoming heads,
        /// transition branch heads, branch links and user slots, and all of them are remapped here.
        /// </summary>
        private void CollectAndExpandBranches()
        {
            if (liveBranchCount <= branchCount / 2)
            {
                int
                    newBranchCount = 0;
                int[]
                    branchMap = new int[branchCount];
                for (int
                        oldIndex = 0; oldIndex < branchCount; ++oldIndex)
                {
                    if (branches[oldIndex].IsLive)
                    {
                        if (oldIndex != newBranchCount)
                        {
                            branches[newBranchCount] = branches[oldIndex];
                        }
                        branchMap[oldIndex] = newBranchCount++;
                    }
                    else
                    {
                        branchMap[oldIndex] = -1;
                    }
                }
                branchCount = newBranchCount;
                for (int
                        i = 0; i < stateCount; ++i)
                {
                    states[i].PatchBranchIndices(branchMap);
                }
                for (int
                        i = 0; i < transitionCount; ++i)
                {
                    transitions[i].PatchBranchIndices(branchMap);
                }
                for (int
                        i = 0; i < branchCount; ++i)
                {
                    branches[i].PatchBranchIndices(branchMap);
                }
                for (int
                        i = 0; i < userBranchIndices.Length; ++i)
                {
                    int
                        oldBranchIndex = userBranchIndices[i];
                    if (oldBranchIndex != -1)
                    {
                        userBranchIndices[i] = branchMap[oldBranchIndex];
                    }
                }
            }
            if (branchCount >= branches.Length / 2)
            {
                Array.Resize(ref branches, checked(branches.Length * 2));
            }
        }

        public int GetNextBranch(int branchIndex) // not thread-safe!
        {
            return branches[branchIndex].NextBranchIndex;
        }

        public int GetNextIncomingBranch(int branchIndex) // not thread-safe!
        {
            return branches[branchIndex].NextIncomingBranchIndex;
        }

        public LinkedBranch[] Branches { get { return branches; } }

        public int BranchCount { get { return liveBranchCount; } }

        public int PeakBranchCount { get { return peakLiveBranchCount; } }

        public int PeakStoredBranchCount { get { return peakBranchCount; } }

        /// <summary>
        /// An estimate based on array capacities, not used counts, times element sizes, plus the
        /// bucket and user-slot arrays.
        /// </summary>
        public long MemoryUsage
        {
            get
            {
                return System.Runtime.CompilerServices.Unsafe.SizeOf<LinkedStateSpace<T, TStateData>>()
                + (long)states.Length * System.Runtime.CompilerServices.Unsafe.SizeOf<LinkedState<T, TStateData>>()
                + (long)transitions.Length * System.Runtime.CompilerServices.Unsafe.SizeOf<LinkedTransition>()
                + (long)branches.Length * System.Runtime.CompilerServices.Unsafe.SizeOf<LinkedBranch>()
                + stateBuckets.Length * sizeof(int)
                + userStateIndices.Length * sizeof(int)
                + userTransitionIndices.Length * sizeof(int)
                + userBranchIndices.Length * sizeof(int);
            }
        }
    }
}
