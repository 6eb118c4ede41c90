/*
 * Holds a probabilistic state space as parallel arrays, read through pointers from Get methods and
 * grown through a single expansion Accessor. States give a transition count and first transition
 * index, and transitions give a first branch index. One transition slot past the last lets
 * GetBranchCount subtract neighbouring entries. Branches give a target state and, at the same
 * index, a probability and one value per reward. Atomic propositions are bitsets over states. All
 * arrays live in memory or in files under the folder. Extra arrays are kept by string key, and
 * each key is recorded in the innermost open scope so that closing the scope drops it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Pelrifen.StateSpace
{
    public sealed class StateSpace : IDisposable
    {
        /// <summary>
        /// Smallest capacity used for in-memory arrays and the base for doubling when an array is
        /// grown from zero or near-zero size.
        /// </summary>
        private const int MinAllocation = 4;

        /// <summary>
        /// Null means every array is allocated in memory; otherwise each array gets its own file in
        /// this folder.
        /// </summary>
        private readonly DirectoryInfo folder;
        /// <summary>
        /// Chooses which of rationalProbabilities and doubleProbabilities is allocated; the other
        /// stays null.
        /// </summary>
        private readonly bool useRationalValues;
        /// <summary>
        /// Extra arrays by key, stored as the non-generic Memory; typed access casts back to
        /// Memory&lt;T&gt;, so T must match the element type the data was allocated or
        /// reinterpreted with.
        /// </summary>
        private readonly Dictionary<string, Memory> data = new Dictionary<string, Memory>();
        /// <summary>
        /// Starts with one base scope that CloseDataScope refuses to pop, so Peek always has a set
        /// to record new keys in.
        /// </summary>
        private readonly Stack<HashSet<string>> scopes = new Stack<HashSet<string>>(new[] { new HashSet<string>() });

        /// <summary>
        /// Counts are the used lengths; the arrays' Count can be larger while expanding, and
        /// TrimExcess shrinks capacity back to these.
        /// </summary>
        private long stateCount;
        private int atomicPropositionCount;
        private long transitionCount;
        private long branchCount;
        private readonly int rewardCount;

        /// <summary>
        /// Allocated to the same capacity as exitRates and, in bits, as each proposition bitset,
        /// and grown together with them in AddState.
        /// </summary>
        private readonly Memory<State> states;
        private readonly Memory<double> exitRates;
        /// <summary>
        /// Not readonly, because AddAtomicProposition replaces it with a longer copy.
        /// </summary>
        private Memory<byte>[] atomicPropositions;
        /// <summary>
        /// Names given by AddAtomicProposition; propositions without a name are known by their
        /// data key "AP-i" only.
        /// </summary>
        private readonly Dictionary<string, int> atomicPropositionIndices = new Dictionary<string, int>();
        /// <summary>
        /// Holds transitionCount + 1 entries so that the entry after the last transition exists for
        /// GetBranchCount.
        /// </summary>
        private readonly Memory<Transition> transitions;
        /// <summary>
        /// Branches, the probability array in use and every reward array share one capacity and are
        /// grown together in AddBranch.
        /// </summary>
        private readonly Memory<Branch> branches;
        private readonly Memory<Rational> rationalProbabilities;
        private readonly Memory<double> doubleProbabilities;
        private readonly Memory<double>[] rewards;

        /// <summary>
        /// Null means no partitioning is known; the Partitions property then builds a single
        /// partition covering all states.
        /// </summary>
        private Partition[] partitions;
        private bool partitionsAreForwardAcyclic;
        /// <summary>
        /// The one open expansion accessor, or null; while set, AddAtomicProposition, StartExpand
        /// and Partitions throw.
        /// </summary>
        private Accessor appendAccessor;
        /// <summary>
        /// Remembered from StartExpand and passed to every ResizeOpen call while that accessor is
        /// open.
        /// </summary>
        private bool zeroNewMemory;

        /// <summary>
        /// A contiguous run of states starting at StateOffset, together with the indices of
        /// partitions it leads to; the constructor checks only that the numbers are non-negative.
        /// </summary>
        public sealed class Partition
        {
            public int Index { get; }
            public long StateOffset { get; }
            public long StateCount { get; }
            public int[] SuccessorIndices { get; }

            /// <summary>
            /// Settable internally so that a StateSpace constructor or the Partitions getter can
            /// point partitions back at their owner.
            /// </summary>
            public StateSpace StateSpace { get; internal set; }

            public Partition(int index, long stateOffset, long stateCount, int[] successorIndices, StateSpace stateSpace = null)
            {
                if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
                if (stateOffset < 0) throw new ArgumentOutOfRangeException(nameof(stateOffset));
                if (stateCount < 0) throw new ArgumentOutOfRangeException(nameof(stateCount));

                Index = index;
                StateOffset = stateOffset;
                StateCount = stateCount;
                SuccessorIndices = successorIndices;

                StateSpace = stateSpace;
            }
        }
        
        /// <summary>
        /// Creates a new state space from the specified components.
        ///
        /// Ownership is assumed for all given memory that is not <see cref="Memory{T}.IsEmpty"/>: The state space's resources shall be deallocated when the state space is disposed.
        /// Certain restrictions must be upheld by the caller for the resulting state space to be deemed canonical:
        /// - All in-memory arrays must neither be resized nor copied by the caller.
        /// - All file-based arrays must not be the result of <see cref="Memory{T}.AccessFile(string, OpenFileMode, long?, int?)"/>; and they must be open and owned
        /// by no other client. The state space will use solely <see cref="Memory{T}.Allocate(long, string, OpenFileMode, bool, bool)"/> to access the files; any other access
        /// to the files may introduce undefined behavior.
        /// </summary>
        /// <param name="folder"> The folder where the state space is stored.</param>
        /// <param name="stateCount"> The number of states. </param>
        /// <param name="atomicPropositionCount"> The number of atomic propositions. </param>
        /// <param name="transitionCount"> The number of transitions. </param>
        /// <param name="branchCount"> The number of branches. </param>
        /// <param name="rewardCount"> The number of rewards. </param>
        public StateSpace(DirectoryInfo folder,
                          long stateCount, int atomicPropositionCount, long transitionCount, long branchCount, int rewardCount,
                          Memory<State> states, Memory<double> exitRates, Memory<byte>[] atomicPropositions, Memory<Transition> transitions, Memory<Branch> branches,
                          Memory<Rational> rationalProbabilities, Memory<double> doubleProbabilities, Memory<double>[] rewards,
                          Partition[] partitions = null, bool useRationalValues = false, bool partitionsAreForwardAcyclic = false)
        {
            // Both arrays must be sized exactly to their counts, since Dispose and the accessors
            // loop over the arrays' own lengths.
            if (atomicPropositionCount != atomicPropositions.Length) throw new ArgumentException("The length of the atomicPropositions array must equal atomicPropositionCount.");
            if (rewardCount != rewards.Length) throw new ArgumentException("The length of the rewards array must equal rewardCount.");

            this.folder = folder;
            this.useRationalValues = useRationalValues;

            this.stateCount = stateCount;
            this.transitionCount = transitionCount;
            this.branchCount = branchCount;
            this.rewardCount = rewardCount;
            this.atomicPropositionCount = atomicPropositionCount;

            this.states = states;
            this.exitRates = exitRates;
            this.atomicPropositions = atomicPropositions;
            this.transitions = transitions;
            this.branches = branches;
            this.rationalProbabilities = rationalProbabilities;
            this.doubleProbabilities = doubleProbabilities;
            this.rewards = rewards;

            this.partitions = partitions;
            // Without partitions the flag is forced to true, matching the single partition the
            // Partitions getter builds.
            this.partitionsAreForwardAcyclic = partitions == null || partitionsAreForwardAcyclic;

            if (partitions != null)
            {
                // Each supplied partition is rebound to this instance, replacing any owner it had
                // before.
                foreach (var partition in partitions)
                {
                    partition.StateSpace = this;
                }
            }
        }
                           
        /// <summary>
        /// Allocates every array empty-of-content at the given counts. Exit rates are allocated
        /// only when hasExitRates is set, and exactly one probability array is chosen by
        /// useRationalValues.
        /// </summary>
        public StateSpace(DirectoryInfo folder, string suffix, long stateCount, bool hasExitRates, int atomicPropositionCount, long transitionCount, long branchCount, int rewardCount = 0, bool useRationalValues = false)
        {
            this.folder = folder;
            this.useRationalValues = useRationalValues;

            this.stateCount = stateCount;
            this.atomicPropositionCount = atomicPropositionCount;
            this.transitionCount = transitionCount;
            this.branchCount = branchCount;
            this.rewardCount = rewardCount;

            this.partitions = null;
            this.partitionsAreForwardAcyclic = true;

            this.rewards = new Memory<double>[this.rewardCount];

            this.atomicPropositions = new Memory<byte>[this.atomicPropositionCount];

            if (this.folder is null)
            {
                // In memory each array gets at least MinAllocation elements. For example,
                // stateCount 0 gives 4 states and a bitset of UnsafeBitSet.SizeOf(4) bytes.
                this.states = new Memory<State>(Math.Max(this.stateCount, MinAllocation));
                if (hasExitRates) this.exitRates = new Memory<double>(Math.Max(this.stateCount, MinAllocation));
                for (var i = 0; i < this.atomicPropositions.Length; i++)
                {
                    // Propositions and rewards are zeroed so that unset states read false and
                    // unset branches read a reward of 0; the other arrays are left as allocated.
                    this.atomicPropositions[i] = new Memory<byte>(UnsafeBitSet.SizeOf(Math.Max(this.stateCount, MinAllocation)), zeroMemory: true);
                }
                // The +1 leaves room for the sentinel transition: 0 transitions still give Max(1,
                // 4) = 4 slots.
                this.transitions = new Memory<Transition>(Math.Max(this.transitionCount + 1, MinAllocation));
                this.branches = new Memory<Branch>(Math.Max(this.branchCount, MinAllocation));
                if (useRationalValues) this.rationalProbabilities = new Memory<Rational>(Math.Max(this.branchCount, MinAllocation));
                else this.doubleProbabilities = new Memory<double>(Math.Max(this.branchCount, MinAllocation));
                for (var i = 0; i < this.rewards.Length; i++)
                {
                    this.rewards[i] = new Memory<double>(Math.Max(this.branchCount, MinAllocation), zeroMemory: true);
                }
            }
            else
            {
                // Suffix "x" gives names such as "States (x).bin"; a null suffix gives
                // "States.bin".
                var file_suffix = suffix is null ? string.Empty : $" ({suffix})";

                // File arrays use the exact counts, without the in-memory minimum, and request
                // FileMode.CreateNew, so a leftover file of the same name is not reused.
                this.states = new Memory<State>(this.stateCount, Path.Combine(this.folder.FullName, $"States{file_suffix}.bin"), FileMode.CreateNew);
                if (hasExitRates) this.exitRates = new Memory<double>(this.stateCount, Path.Combine(this.folder.FullName, $"Exit rates{file_suffix}.bin"), FileMode.CreateNew);
                for (var i = 0; i < this.atomicPropositions.Length; i++)
                {
                    this.atomicPropositions[i] = new Memory<byte>(UnsafeBitSet.SizeOf(this.stateCount), Path.Combine(this.folder.FullName, $"AP {i.ToString(CultureInfo.InvariantCulture)}{file_suffix}.bin"), FileMode.CreateNew, zeroMemory: true);
                }
                this.transitions = new Memory<Transition>(this.transitionCount + 1, Path.Combine(this.folder.FullName, $"Transitions{file_suffix}.bin"), FileMode.CreateNew);
                this.branches = new Memory<Branch>(this.branchCount, Path.Combine(this.folder.FullName, $"Branches{file_suffix}.bin"), FileMode.CreateNew);
                if (useRationalValues) this.rationalProbabilities = new Memory<Rational>(this.branchCount, Path.Combine(this.folder.FullName, $"Probabilities{file_suffix}.bin"), FileMode.CreateNew);
                else this.doubleProbabilities = new Memory<double>(this.branchCount, Path.Combine(this.folder.FullName, $"Probabilities{file_suffix}.bin"), FileMode.CreateNew);
                for (var i = 0; i < this.rewards.Length; i++)
                {
                    this.rewards[i] = new Memory<double>(this.branchCount, Path.Combine(this.folder.FullName, $"Reward {i.ToString(CultureInfo.InvariantCulture)}{file_suffix}.bin"), FileMode.CreateNew, zeroMemory: true);
                }
            }
        }

        /// <summary>
        /// Like the constructor above with no atomic propositions; add them by key with
        /// AddAtomicProposition.
        /// </summary>
        public StateSpace(DirectoryInfo folder, string suffix, long stateCount, bool hasExitRates, long transitionCount, long branchCount, int rewardCount, bool useRationalValues) : this(folder, suffix, stateCount, hasExitRates, 0, transitionCount, branchCount, rewardCount, useRationalValues) {}

        /// <summary>
        /// An in-memory space with no states, transitions or branches and double probabilities,
        /// meant to be filled through StartExpand.
        /// </summary>
        public StateSpace(int atomicPropositionCount, int rewardCount = 0) : this(null, null, 0, false, atomicPropositionCount, 0, 0, rewardCount) {}

        // We assume full ownership of all given memory so that the state space is canonical.
        public void Dispose()
        {
            // The null-conditional calls cover arrays that are allocated only for some
            // configurations: exit rates, and whichever probability array is not in use.
            this.states.Dispose();
            this.exitRates?.Dispose();
            for (var i = 0; i < this.atomicPropositions.Length; i++)
            {
                this.atomicPropositions[i].Dispose();
            }
            this.transitions.Dispose();
            this.branches.Dispose();
            this.rationalProbabilities?.Dispose();
            this.doubleProbabilities?.Dispose();
            for (var i = 0; i < this.rewards.Length; i++)
            {
                this.rewards[i].Dispose();
            }

            // Keyed data is disposed too, whatever scope it was recorded in; the dictionary itself
            // is left as it is.
            foreach (var memory in this.data.Values)
            {
                memory.Dispose();
            }
        }

        /// <summary>
        /// Clears the whole bitset, including bits past stateCount that belong to reserved
        /// capacity.
        /// </summary>
        public void ZeroAtomicProposition(int atomicPropositionIndex)
        {
            this.atomicPropositions[atomicPropositionIndex].Clear();
        }

        /// <summary>
        /// Each pointer getter returns a Disposer that must be disposed to end use of the pointer.
        /// </summary>
        public unsafe Disposer GetStates(out State* ptr)
        {
            return this.states.GetPointer(out ptr);
        }

        public unsafe Disposer GetExitRates(out double* ptr)
        {
            // A space without exit rates yields a null pointer and a default Disposer instead of
            // throwing.
            if (this.exitRates is null)
            {
                ptr = null;
                return default;
            }
            return this.exitRates.GetPointer(out ptr);
        }

        public unsafe Disposer GetAtomicProposition(int atomicPropositionIndex, out UnsafeBitSet ap)
        {
            var disposer = this.atomicPropositions[atomicPropositionIndex].GetPointer(out var ptr);
            // The bitset is sized to stateCount rather than to the array's capacity.
            ap = new UnsafeBitSet(ptr, this.stateCount);
            return disposer;
        }

        /// <summary>
        /// Adds an atomic proposition named key, with one bit per state (and per state of the
        /// reserved capacity), stored beside the others. The name works wherever a bitmap key does.
        /// </summary>
        public void AddAtomicProposition(string key, bool zeroMemory = false)
        {
            // An open accessor holds pointers for a fixed set of propositions.
            if (this.appendAccessor is not null) throw new InvalidOperationException();

            // The bitset covers the capacity of the state array, as growth keeps them in step.
            var size = UnsafeBitSet.SizeOf(this.states.Count);
            // The size is computed from capacity, so the new bitset stays in step with the others
            // during growth.
            Memory<byte> memory;
            if (this.folder is null)
            {
                memory = new Memory<byte>(size, zeroMemory);
            }
            else
            {
                // The file is named "AP " plus the key. If "AP k.bin" exists, "AP k (0).bin", then
                // "AP k (1).bin" and so on are tried until a free name is found.
                var escaped_key = "AP " + RemoveInvalidPathChars(key);
                var path = escaped_key + ".bin";
                var i = 0;
                while (File.Exists(Path.Combine(this.folder.FullName, path)))
                {
                    path = escaped_key + " (" + i.ToString(CultureInfo.InvariantCulture) + ").bin"; ++i;
                }
                memory = new Memory<byte>(size, Path.Combine(this.folder.FullName, path), FileMode.CreateNew, zeroMemory);
            }

            // The array is copied one element larger, and the new proposition takes the next
            // index, equal to the old count.
            Array.Resize(ref this.atomicPropositions, this.atomicPropositionCount + 1);
            this.atomicPropositions[this.atomicPropositionCount] = memory;
            // Dictionary.Add throws on a name used before, which happens before the count is
            // raised.
            this.atomicPropositionIndices.Add(key, this.atomicPropositionCount);
            ++this.atomicPropositionCount;
        }

        /// <summary>
        /// The key of every atomic proposition in index order: its name, or "AP-i" if it has none.
        /// </summary>
        public string[] GetAtomicPropositionKeys()
        {
            // Default keys "AP-i" are filled first and then overwritten by names, so a proposition
            // added as "x" at index 2 shows "x" and the rest show "AP-i".
            var keys = new string[this.atomicPropositionCount];
            for (var i = 0; i < keys.Length; i++)
            {
                keys[i] = GetAtomicPropositionDataKey(i);
            }
            foreach (var entry in this.atomicPropositionIndices)
            {
                keys[entry.Value] = entry.Key;
            }
            return keys;
        }

        /// <summary>
        /// -1 if key names no atomic proposition. Names come first, then keys "AP-i".
        /// </summary>
        private int GetAtomicPropositionIndex(string key)
        {
            // Names are looked up first, so a proposition named "AP-1" at index 4 is found as 4,
            // not 1.
            if (this.atomicPropositionIndices.TryGetValue(key, out var index)) return index;
            // NumberStyles.None accepts digits only. With 5 propositions, "AP-3" gives 3, while
            // "AP-7", "AP- 3" and "AP-+3" give -1.
            if (key.StartsWith(AtomicPropositionDataKeyPrefix)
           && (int.TryParse(key[(AtomicPropositionDataKeyPrefix.Length)..], NumberStyles.None, CultureInfo.InvariantCulture, out index)
               && index < this.atomicPropositionCount))
            {
                return index;
            }
            return -1;
        }

        public Disposer GetAtomicProposition(string key, out UnsafeBitSet ap)
        {
            var index = this.GetAtomicPropositionIndex(key);
            // Unlike GetBitmap, which falls back to keyed data, this overload accepts only
            // proposition keys.
            if (index < 0) throw new KeyNotFoundException(key);
            return this.GetAtomicProposition(index, out ap);
        }

        public Disposer GetAtomicPropositions(string[] keys, out UnsafeBitSet[] aps)
        {
            // One Disposer per key is kept, and the combined Disposer disposes them in key order.
            var disposers = new Disposer[keys.Length];
            aps = new UnsafeBitSet[keys.Length];
            for (var i = 0; i < keys.Length; i++)
            {
                disposers[i] = this.GetAtomicProposition(keys[i], out aps[i]);
            }
            return new Disposer(() => { foreach (var disposer in disposers) disposer.Dispose(); });
        }

        /// <summary>
        /// The value in state index of the atomic proposition or bitmap named key.
        /// </summary>
        public bool GetAtomicPropositionValue(string key, long index)
        {
            // Goes through GetBitmap, so a key of keyed data sized for states works as well as a
            // proposition key.
            using (this.GetBitmap(key, out var bitmap))
            {
                return bitmap[index];
            }
        }

        /// <summary>
        /// Acquires every proposition in index order, each sized to stateCount.
        /// </summary>
        public unsafe Disposer GetAtomicPropositions(out UnsafeBitSet[] aps)
        {
            var disposers = new Disposer[this.atomicPropositionCount];
            aps = new UnsafeBitSet[this.atomicPropositionCount];
            for (var i = 0; i < aps.Length; i++)
            {
                disposers[i] = this.atomicPropositions[i].GetPointer(out var ptr);
                aps[i] = new UnsafeBitSet(ptr, this.stateCount);
            }
            return new Disposer(() => { foreach (var disposer in disposers) disposer.Dispose(); });
        }

        public unsafe Disposer GetTransitions(out Transition* ptr)
        {
            return this.transitions.GetPointer(out ptr);
        }

        public unsafe Disposer GetBranches(out Branch* ptr)
        {
            return this.branches.GetPointer(out ptr);
        }

        /// <summary>
        /// Exactly one out pointer is set, according to UseRationalValues, and the other is null.
        /// </summary>
        public unsafe Disposer GetProbabilities(out Rational* rationalPtr, out double* doublePtr)
        {
            if (this.useRationalValues)
            {
                doublePtr = null;
                return this.rationalProbabilities.GetPointer(out rationalPtr);
            }
            else
            {
                rationalPtr = null;
                return this.doubleProbabilities.GetPointer(out doublePtr);
            }
        }

        public unsafe Disposer GetRationalProbabilities(out Rational* ptr)
        {
            // The typed getters throw when asked for the representation that was not allocated.
            if (!this.useRationalValues) throw new InvalidOperationException();
            return this.rationalProbabilities.GetPointer(out ptr);
        }

        public unsafe Disposer GetDoubleProbabilities(out double* ptr)
        {
            if (this.useRationalValues) throw new InvalidOperationException();
            return this.doubleProbabilities.GetPointer(out ptr);
        }

        public unsafe Disposer GetRewardValues(int rewardIndex, out double* ptr)
        {
            return this.rewards[rewardIndex].GetPointer(out ptr);
        }

        /// <summary>
        /// Rewards are per branch; the array of pointers has RewardCount entries in reward index
        /// order.
        /// </summary>
        public unsafe Disposer GetRewardValues(out double*[] ptrs)
        {
            var disposers = new Disposer[this.rewardCount];
            ptrs = new double*[this.rewardCount];
            for (var i = 0; i < ptrs.Length; i++)
            {
                disposers[i] = this.rewards[i].GetPointer(out ptrs[i]);
            }
            return new Disposer(() => { foreach (var disposer in disposers) disposer.Dispose(); });
        }

        /// <summary>
        /// With zeroNewMemory set, memory gained while growing reads as zero (false propositions,
        /// zero rewards).
        /// </summary>
        public Accessor StartExpand(bool trimExcess = true, bool zeroNewMemory = false)
        {
            // Only one accessor may be open at a time, because the Add methods write their new
            // pointers into appendAccessor.
            if (this.appendAccessor is not null) throw new InvalidOperationException();
            this.zeroNewMemory = zeroNewMemory;
            
            // We cannot trust the partitions to stay valid when expanding.
            this.partitions = null;

            // The Disposer given to the accessor runs EndExpand after the accessor has released
            // its pointers, so trimming happens with no pointer held.
            return this.appendAccessor = new Accessor(this, new Disposer(() => this.EndExpand(trimExcess)));
        }

        private void EndExpand(bool trimExcess)
        {
            // Cleared first, which reopens StartExpand, AddAtomicProposition and Partitions.
            this.appendAccessor = null;

            if (trimExcess) this.TrimExcess();
        }

        private void TrimExcess()
        {
            // States, exit rates and bitsets share a capacity, so a single comparison decides
            // whether all of them shrink. For example, 5 states in capacity 8 resize states to 5
            // and each bitset to UnsafeBitSet.SizeOf(5) bytes.
            if (this.stateCount < this.states.Count)
            {
                this.states.Resize(this.stateCount);
                if (this.HasExitRates)
                {
                    this.exitRates.Resize(this.stateCount);
                }
                if (this.atomicPropositions.Length != 0)
                {
                    var bitSetLength = UnsafeBitSet.SizeOf(this.stateCount);
                    for (var i = 0; i < this.atomicPropositions.Length; i++)
                    {
                        this.atomicPropositions[i].Resize(bitSetLength);
                    }
                }
            }
            // The sentinel after the last transition is kept, since GetBranchCount reads it.
            if (this.transitionCount + 1 < this.transitions.Count)
            {
                // For example, 6 transitions in capacity 16 shrink to 7 entries.
                this.transitions.Resize(this.transitionCount + 1);
            }
            if (this.branchCount < this.branches.Count)
            {
                // The probability and reward arrays follow the branch array because they are
                // indexed by branch.
                this.branches.Resize(this.branchCount);
                this.rationalProbabilities?.Resize(this.branchCount);
                this.doubleProbabilities?.Resize(this.branchCount);
                for (var i = 0; i < this.rewards.Length; i++)
                {
                    this.rewards[i].Resize(this.branchCount);
                }
            }
        }

        private unsafe long AddState()
        {
            // Capacity doubles when full: stateCount 4 with capacity 4 gives 8, and a file array
            // that starts with 0 states jumps to Max(0, 4) * 2 = 8.
            if (this.stateCount == this.states.Count)
            {
                var newCapacity = Math.Max(this.stateCount, MinAllocation) * 2;
                // ResizeOpen returns a pointer that replaces the accessor's field, so writes after
                // growth go through the memory returned by the resize.
                this.appendAccessor.States = this.states.ResizeOpen(newCapacity, zeroNewMemory: this.zeroNewMemory);

                if (this.HasExitRates)
                    this.appendAccessor.ExitRates = this.exitRates.ResizeOpen(newCapacity, zeroNewMemory: this.zeroNewMemory);

                for (var i = 0; i < this.atomicPropositions.Length; i++)
                {
                    // Each bitset is rebuilt with length newCapacity, and the setter stores it
                    // into the existing StrongBox so that holders of a box see the new bitset.
                    this.appendAccessor.AtomicPropositions[i] = new UnsafeBitSet(this.atomicPropositions[i].ResizeOpen(UnsafeBitSet.SizeOf(newCapacity), zeroNewMemory: this.zeroNewMemory), newCapacity);
                }
            }

            // Returns the index of the new state, the old count. The slot's content is whatever
            // the growth left there unless the caller writes it.
            return this.stateCount++;
        }

        private unsafe long AddTransition()
        {
            if (this.transitionCount == this.transitions.Count)
            {
                // For example, transitionCount 8 with 8 slots grows to 16.
                var newCapacity = Math.Max(this.transitionCount, MinAllocation) * 2;
                this.appendAccessor.Transitions = this.transitions.ResizeOpen(newCapacity, zeroNewMemory: this.zeroNewMemory);
            }
            return this.transitionCount++;
        }

        private unsafe long AddBranch()
        {
            if (this.branchCount == this.branches.Count)
            {
                // Growth of branches also grows the probability array in use and every reward
                // array to the same capacity, keeping them indexable by branch.
                var newCapacity = Math.Max(this.branchCount, MinAllocation) * 2;
                this.appendAccessor.Branches = this.branches.ResizeOpen(newCapacity, zeroNewMemory: this.zeroNewMemory);
                if (this.useRationalValues) this.appendAccessor.RationalProbabilities = this.rationalProbabilities.ResizeOpen(newCapacity, zeroNewMemory: this.zeroNewMemory);
                else this.appendAccessor.DoubleProbabilities = this.doubleProbabilities.ResizeOpen(newCapacity, zeroNewMemory: this.zeroNewMemory);
                for (var i = 0; i < this.rewards.Length; i++)
                {
                    this.appendAccessor.RewardValues[i] = this.rewards[i].ResizeOpen(newCapacity, zeroNewMemory: this.zeroNewMemory);
                }
            }
            return this.branchCount++;
        }

        /// <summary>
        /// The bitsets of an accessor, by index or by key. A key gives the box that always holds
        /// the current bitset, which growth replaces.
        /// </summary>
        public sealed class AtomicPropositionBitSets
        {
            private readonly StateSpace stateSpace;
            /// <summary>
            /// Boxes rather than bitsets, so a reference taken by key before growth still reaches
            /// the bitset installed afterwards.
            /// </summary>
            private readonly StrongBox<UnsafeBitSet>[] bitSets;

            internal AtomicPropositionBitSets(StateSpace stateSpace)
            {
                this.stateSpace = stateSpace;
                // Sized when the accessor is created. AddAtomicProposition is refused while an
                // accessor is open, so the count cannot change under it.
                this.bitSets = new StrongBox<UnsafeBitSet>[stateSpace.atomicPropositions.Length];
                for (var i = 0; i < this.bitSets.Length; i++)
                {
                    this.bitSets[i] = new StrongBox<UnsafeBitSet>();
                }
            }

            public UnsafeBitSet this[int index]
            {
                get => this.bitSets[index].Value;
                set => this.bitSets[index].Value = value;
            }

            /// <summary>
            /// An unknown key makes GetAtomicPropositionIndex return -1, which the array access
            /// rejects with an exception.
            /// </summary>
            public StrongBox<UnsafeBitSet> this[string key] => this.bitSets[this.stateSpace.GetAtomicPropositionIndex(key)];

            public int Length => this.bitSets.Length;
        }

        public sealed class Accessor : IDisposable
        {
            private readonly StateSpace stateSpace;
            private readonly Disposer extraDisposer;

            /// <summary>
            /// Public pointer fields, reassigned by the owning StateSpace whenever an Add call
            /// grows an array, so callers must read them again after each Add rather than cache
            /// them.
            /// </summary>
            public unsafe State* States;
            public unsafe double* ExitRates;
            public AtomicPropositionBitSets AtomicPropositions;
            public unsafe Transition* Transitions;
            public unsafe Branch* Branches;
            public unsafe double* DoubleProbabilities;
            public unsafe Rational* RationalProbabilities;
            public unsafe double*[] RewardValues;

            public unsafe Accessor(StateSpace stateSpace, Disposer extraDisposer = default)
            {
                if (stateSpace is null) throw new ArgumentNullException(nameof(stateSpace));

                this.stateSpace = stateSpace;
                
                // Each pointer is acquired here and released in Dispose; the Memory objects stay
                // held for the accessor's whole lifetime.
                this.States = stateSpace.states.AcquirePointer();
                if (stateSpace.HasExitRates)
                {
                    this.ExitRates = stateSpace.exitRates.AcquirePointer();
                }
                this.AtomicPropositions = new AtomicPropositionBitSets(stateSpace);
                for (var i = 0; i < stateSpace.atomicPropositions.Length; i++)
                {
                    // Bitsets start with length stateCount and take the new capacity as their
                    // length after the first growth.
                    this.AtomicPropositions[i] = new UnsafeBitSet(stateSpace.atomicPropositions[i].AcquirePointer(), this.stateSpace.stateCount);
                }
                this.Transitions = stateSpace.transitions.AcquirePointer();
                this.Branches = stateSpace.branches.AcquirePointer();
                if (stateSpace.useRationalValues) this.RationalProbabilities = stateSpace.rationalProbabilities.AcquirePointer();
                else this.DoubleProbabilities = stateSpace.doubleProbabilities.AcquirePointer();
                this.RewardValues = new double*[stateSpace.rewards.Length];
                for (var i = 0; i < stateSpace.rewards.Length; i++)
                {
                    this.RewardValues[i] = stateSpace.rewards[i].AcquirePointer();
                }

                this.extraDisposer = extraDisposer;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public unsafe long GetBranchCount(long transitionIndex)
            {
                // Reads the sentinel for the last transition. For example, Transitions[3] = 10 and
                // Transitions[4] = 13 give 3 branches for transition 3.
                return (long) this.Transitions[transitionIndex + 1] - (long) this.Transitions[transitionIndex];
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public long AddState()
            {
                // Only reserves the index; the caller fills the state, exit rate and propositions
                // through the pointer fields.
                return this.stateSpace.AddState();
            }

            public unsafe long AddState(int transitionCount, long transitionIndex, double exitRate = double.NaN)
            {
                // States is read after AddState, so the write lands in the grown array if growth
                // happened.
                var index = this.stateSpace.AddState();
                this.States[index] = new State(transitionCount, transitionIndex);
                // A space without exit rates ignores exitRate; with exit rates, NaN is stored when
                // none is given.
                if (this.ExitRates != null)
                {
                    this.ExitRates[index] = exitRate;
                }
                return index;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public long AddTransition()
            {
                return this.stateSpace.AddTransition();
            }

            public unsafe long AddTransition(long branchIndex)
            {
                var index = this.stateSpace.AddTransition();
                // The transition records only where its branches begin; its branch count comes
                // from the next transition's entry.
                this.Transitions[index] = new Transition(branchIndex);
                return index;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public long AddBranch()
            {
                return this.stateSpace.AddBranch();
            }

            public unsafe long AddBranch(double probability, long targetStateIndex)
            {
                var index = this.stateSpace.AddBranch();
                this.Branches[index] = new Branch(targetStateIndex);
                // This overload writes DoubleProbabilities and suits spaces that store doubles;
                // the Rational overload writes RationalProbabilities.
                this.DoubleProbabilities[index] = probability;
                return index;
            }

            public unsafe long AddBranch(Rational probability, long targetStateIndex)
            {
                var index = this.stateSpace.AddBranch();
                this.Branches[index] = new Branch(targetStateIndex);
                this.RationalProbabilities[index] = probability;
                return index;
            }

            public unsafe void Dispose()
            {
                // Pointers are released in the reverse of the order the constructor acquired them.
                foreach (var rewardMemory in this.stateSpace.rewards)
                {
                    rewardMemory.ReleasePointer();
                }
                if (this.stateSpace.useRationalValues) this.stateSpace.rationalProbabilities.ReleasePointer();
                else this.stateSpace.doubleProbabilities.ReleasePointer();
                this.stateSpace.branches.ReleasePointer();
                this.stateSpace.transitions.ReleasePointer();
                foreach (var atomicPropositionMemory in this.stateSpace.atomicPropositions)
                {
                    atomicPropositionMemory.ReleasePointer();
                }
                if (this.stateSpace.HasExitRates)
                {
                    this.stateSpace.exitRates.ReleasePointer();
                }
                this.stateSpace.states.ReleasePointer();

                // Fields are nulled so that later use of a disposed accessor does not go through
                // released pointers.
                this.RewardValues = null;
                this.RationalProbabilities = null;
                this.DoubleProbabilities = null;
                this.Branches = null;
                this.Transitions = null;
                this.AtomicPropositions = null;
                this.ExitRates = null;
                this.States = null;

                // Runs last; for an accessor from StartExpand this is EndExpand, which may trim
                // the arrays.
                this.extraDisposer.Dispose();
            }
        }

        public DirectoryInfo Folder
        {
            get
            {
                return this.folder;
            }
        }

        public bool UseRationalValues
        {
            get
            {
                return this.useRationalValues;
            }
        }

        public long StateCount
        {
            get
            {
                return this.stateCount;
            }
        }

        public bool HasExitRates
        {
            get
            {
                // Exit rates exist only if their array was allocated, either by a constructor flag
                // or by the caller passing one.
                return this.exitRates is not null;
            }
        }
        
        public int AtomicPropositionCount
        {
            get
            {
                return this.atomicPropositionCount;
            }
        }
        
        public long TransitionCount
        {
            get
            {
                return this.transitionCount;
            }
        }

        public long BranchCount
        {
            get
            {
                return this.branchCount;
            }
        }
        
        public int RewardCount
        {
            get
            {
                return this.rewardCount;
            }
        }

        public Partition[] Partitions // not null
        {
            get
            {
                // Refused while expanding, because StartExpand discards the partitions and the
                // counts are still changing.
                if (this.appendAccessor is not null) throw new InvalidOperationException();
                if (this.partitions is null)
                {
                    // Built lazily: one partition from offset 0 over StateCount states with no
                    // successors, which is forward acyclic by construction.
                    this.partitions = new Partition[1];
                    this.partitions[0] = new Partition(0, 0, this.stateCount, Array.Empty<int>(), this);
                    this.partitionsAreForwardAcyclic = true;
                }
                return this.partitions;
            }
        }

        public bool PartitionsAreForwardAcyclic
        {
            get
            {
                return this.partitionsAreForwardAcyclic;
            }
        }

        private const string AtomicPropositionDataKeyPrefix = "AP-";

        // Only for use within Opal.NET, which ensures that all AP keys are properly named.
        public static string GetAtomicPropositionDataKey(int atomicPropositionIndex)
        {
            // A negative index yields null; index 3 yields "AP-3".
            if (atomicPropositionIndex < 0) return null;
            return AtomicPropositionDataKeyPrefix + atomicPropositionIndex.ToString(CultureInfo.InvariantCulture);
        }

        public Disposer OpenDataScope()
        {
            // Keys allocated after this call are recorded in the new set until the returned
            // Disposer closes the scope.
            this.scopes.Push(new HashSet<string>());
            return new Disposer(this.CloseDataScope);
        }
        
        private void CloseDataScope()
        {
            // The base scope from the field initializer cannot be closed.
            if (this.scopes.Count <= 1) throw new InvalidOperationException();
            // The set is copied first because DropData removes each key from it during the loop.
            foreach (var key in this.scopes.Peek().ToList())
            {
                this.DropData(key);
            }
            this.scopes.Pop();
        }

        public string AllocateBitmap(string key = null, long length = -1, bool zeroMemory = true)
        {
            if (key == null) key = Guid.NewGuid().ToString();
            // A length of -1 sizes the bitmap to StateCount; zeroing is on by default here, unlike
            // AllocateData.
            this.AllocateData<byte>(key, UnsafeBitSet.SizeOf(length == -1 ? this.stateCount : length), zeroMemory);
            return key;
        }

        public unsafe string AllocateData<T>(long count, bool zeroMemory = false)
            where T : unmanaged
        {
            // A fresh GUID gives a key that cannot clash with existing data or the "AP-i" pattern.
            var key = Guid.NewGuid().ToString();
            this.DoAllocateData<T>(key, count, zeroMemory);
            return key;
        }

        public void AllocateData<T>(string key, long count, bool zeroMemory = false)
            where T : unmanaged
        {
            // Keys that GetAtomicPropositionIndex would read as an existing proposition index are
            // refused, since GetBitmap would resolve them to the proposition and not to the data.
            if (key.StartsWith(AtomicPropositionDataKeyPrefix)
           && (int.TryParse(key[(AtomicPropositionDataKeyPrefix.Length)..], NumberStyles.None, CultureInfo.InvariantCulture, out var index)
               && index < this.atomicPropositionCount))
            {
                throw new ArgumentException(null, nameof(key));
            }

            this.DoAllocateData<T>(key, count, zeroMemory);
        }

        private unsafe Memory<T> DoAllocateData<T>(string key, long count, bool zeroMemory = false)
            where T : unmanaged
        {
            Memory<T> memory;
            if (this.folder is null)
            {
                // Dictionary.Add throws on a duplicate key before anything is recorded in the
                // current scope.
                this.data.Add(key, memory = new Memory<T>(count, zeroMemory));
            }
            else
            {
                // File names follow the same scheme as AddAtomicProposition without the "AP "
                // prefix, so two keys that become equal after escaping still get distinct files.
                var escaped_key = RemoveInvalidPathChars(key);
                var path = escaped_key + ".bin";
                var i = 0;
                while (File.Exists(Path.Combine(this.folder.FullName, path)))
                {
                    path = escaped_key + " (" + i.ToString(CultureInfo.InvariantCulture) + ").bin"; ++i;
                }
                var full_path = Path.Combine(this.folder.FullName, path);
                this.data.Add(key, memory = new Memory<T>(count, full_path, FileMode.CreateNew, zeroMemory));
            }
            // Recorded only in the innermost scope, so the data lives until that scope closes or
            // it is dropped.
            this.scopes.Peek().Add(key);
            return memory;
        }

        /// <summary>
        /// Allocates data (not zeroed unless indicated otherwise) that will be deallocated when the returned disposer is disposed.
        /// </summary>
        public unsafe Disposer GetTemporaryData<T>(long count, out T* ptr, bool zeroMemory = false)
            where T : unmanaged
        {
            var key = Guid.NewGuid().ToString();
            var memory = this.DoAllocateData<T>(key, count, zeroMemory);
            // The pointer stays acquired until the Disposer, which releases it before dropping the
            // data.
            ptr = memory.AcquirePointer();
            return new Disposer(() => { memory.ReleasePointer(); this.DropData(key); });
        }

        /// <summary>
        /// Allocates data (not zeroed unless indicated otherwise) that will be deallocated when the returned disposer is disposed, and which can be resized.
        /// </summary>
        public unsafe Disposer GetTemporaryData<T>(long count, out T* ptr, out MemoryResizer<T> resize, bool zeroMemory = false)
            where T : unmanaged
        {
            var key = Guid.NewGuid().ToString();
            var memory = this.DoAllocateData<T>(key, count, zeroMemory);
            ptr = memory.AcquirePointer();
            // The resizer is ResizeOpen on the same memory and returns the pointer to use after a
            // resize.
            resize = memory.ResizeOpen;
            return new Disposer(() => { memory.ReleasePointer(); this.DropData(key); });
        }

        public Disposer GetBitmap(string key, out UnsafeBitSet bitmap)
        {
            return this.GetBitmap(key, this.stateCount, out bitmap);
        }

        public unsafe Disposer GetBitmap(string key, long count, out UnsafeBitSet bitmap)
        {
            if (key is null)
            {
                // A null key gives a null bitmap and a default Disposer, so callers may pass an
                // optional key straight through.
                bitmap = null;
                return default;
            }
            var index = this.GetAtomicPropositionIndex(key);
            if (index >= 0)
            {
                // Proposition bitsets always have length StateCount; count applies only to keyed
                // data.
                return this.GetAtomicProposition(index, out bitmap);
            }
            else
            {
                var disposer = this.GetData<byte>(key, out byte* ptr);
                bitmap = new UnsafeBitSet(ptr, count);
                return disposer;
            }
        }

        public unsafe bool GetBitmapValue(string key, long index)
        {
            // Reads keyed data only; for proposition keys, GetAtomicPropositionValue resolves
            // through GetBitmap.
            using var disposer = this.GetData<byte>(key, out var ptr);
            return UnsafeBitSet.GetValue(ptr, index);
        }

        [Obsolete("This must only be called for data that was actually allocated for elements of type byte.")]
        public unsafe Disposer GetData(string key, out byte* ptr)
        {
            return this.GetData<byte>(key, out ptr);
        }

        public unsafe Disposer GetData<T>(string key, out T* ptr)
            where T : unmanaged
        {
            // The cast requires the stored Memory to be a Memory<T> for the same T.
            return ((Memory<T>) this.data[key]).GetPointer(out ptr);
        }

        public void ReinterpretData<TTo>(string key)
            where TTo : unmanaged
        {
            // Replaces the stored object, so later typed access to this key must use TTo.
            this.data[key] = this.data[key].Reinterpret<TTo>();
        }

        public void ResizeData(string key, long count, bool zeroMemory = false)
        {
            // For data with no pointer held; ResizeOpenData is the variant that returns the
            // pointer to use afterwards.
            this.data[key].Resize(count, zeroMemory);
        }

        public unsafe T* ResizeOpenData<T>(string key, long count, bool zeroMemory = false)
            where T : unmanaged
        {
            return ((Memory<T>) this.data[key]).ResizeOpen(count, zeroMemory);
        }

        public void ZeroData(string key)
        {
            this.data[key].Clear();
        }

        public void DropData(string key)
        {
            // The key is removed from every scope that records it, including outer scopes.
            foreach (var scope in this.scopes) scope.Remove(key);
            // The memory is disposed before the key is removed.
            this.data[key].Dispose();
            this.data.Remove(key);
        }

        public void MoveData(string oldKey, string newKey)
        {
            // The memory object is kept as it is, and a file backing it keeps its old name.
            this.data.Add(newKey, this.data[oldKey]);
            this.data.Remove(oldKey);
            foreach (var scope in this.scopes) scope.Remove(oldKey);
            // The new key belongs to the innermost scope, wherever the old key was recorded.
            this.scopes.Peek().Add(newKey);
        }

        public void SwapData(string key1, string key2)
        {
            // Only the memory objects trade places; each key keeps its scope, so the memory
            // dropped with a scope changes.
            var memory1 = this.data[key1];
            var memory2 = this.data[key2];
            this.data[key1] = memory2;
            this.data[key2] = memory1;
        }

        public void CloneBitmap(string oldKey, string newKey)
        {
            var oldMemory = (Memory<byte>) this.data[oldKey];
            // The copy is allocated without zeroing and recorded in the current scope before the
            // content is copied over.
            var newMemory = this.DoAllocateData<byte>(newKey, oldMemory.Count);
            oldMemory.CopyTo(newMemory);
        }

        public void CloneData<T>(string oldKey, string newKey)
            where T : unmanaged
        {
            var oldMemory = (Memory<T>) this.data[oldKey];
            var newMemory = this.DoAllocateData<T>(newKey, oldMemory.Count);
            oldMemory.CopyTo(newMemory);
        }

        public void ClearData()
        {
            // The key list is copied because DropData removes entries from the dictionary; the
            // scopes are left as empty sets.
            foreach (var key in this.data.Keys.ToList())
            {
                this.DropData(key);
            }
        }

        private static string RemoveInvalidPathChars(string key)
        {
            // Each character that Path.GetInvalidPathChars reports is replaced with '-'.
            foreach (var c in Path.GetInvalidPathChars())
            {
                key = key.Replace(c, '-');
            }
            return key;
        }
    }
}
