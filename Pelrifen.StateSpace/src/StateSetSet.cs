using Pelrifen.Exploration;

using System;
using System.Linq;

namespace Pelrifen.StateSpace {
    /// <summary>
    ///   Represents a set of state sets.
    /// </summary>
    public sealed class StateSetSet<T> : StateSet<T> where T : struct, IState<T> {
        /// <summary>
        ///   The partitions that make up the partitioned state space.
        /// </summary>
        private readonly StateSet<T>[] stateSets;

        /// <summary>
        ///   The offsets of the state sets.
        /// </summary>
        private readonly long[] stateSetOffsets;

        /// <summary>
        ///   Initializes a new instance of the <see cref="StateSetSet{T}" /> class.
        /// </summary>
        /// <param name="stateSets">The state sets that make up the partitioned state space.</param>
        public StateSetSet (StateSet<T>[] stateSets) {
            if (stateSets is null)
                throw new ArgumentNullException(nameof(stateSets));

            if (stateSets.Length == 0)
                throw new ArgumentException();

            // Offsets are fixed from the counts at construction time. Only the last set grows
            // afterwards, so the earlier offsets stay valid.
            this.stateSets = stateSets;
            stateSetOffsets = new long[this.stateSets.Length];

            var offset = 0L;
            for (var i = 0; i < stateSetOffsets.Length; ++i) {
                stateSetOffsets[i] = offset;
                offset += this.stateSets[i].Count;
            }
        }

        /// <summary>
        ///   Gets a reference to an unsued state object that may be initialized externally.
        /// </summary>
        public override ref T ReserveNext () => ref stateSets[^1].ReserveNext();

        /// <summary>
        ///   Adds the reserved state object to the set if it hasn't been added before.
        /// </summary>
        /// <param name="index">The index of the state.</param>
        /// <returns>Returns <c>true</c> if the state has been added, otherwise <c>false</c>.</returns>
        public override bool AddNext (out int index)
        {
            var addResult = LongAddNext(out var longIndex);
            // Global indices can go beyond the int range; in that case this conversion throws
            // OverflowException, and LongAddNext should be used instead.
            index = checked((int)longIndex);
            return addResult;
        }

        /// <summary>
        ///   Adds the reserved state object to the set if it hasn't been added before.
        /// </summary>
        /// <param name="index">The index of the state.</param>
        /// <returns>Returns <c>true</c> if the state has been added, otherwise <c>false</c>.</returns>
        public bool LongAddNext (out long index)
        {
            ref var reserved = ref stateSets[^1].ReserveNext();
            for (var i = 0; i < stateSets.Length - 1; ++i) {
                var earlierIndex = stateSets[i].Lookup(ref reserved);
                if (earlierIndex != -1) {
                    index = earlierIndex + stateSetOffsets[i];
                    return false;
                }
            }

            var addResult = stateSets[^1].AddNext(out var localIndex);
            index = localIndex + stateSetOffsets[^1];
            return addResult;
        }

        /// <summary>
        ///   Looks up the index of the state.
        /// </summary>
        /// <param name="state">The state whose index should looked up.</param>
        /// <returns>Returns the index of the state if the state exists in the set, otherwise <c>-1</c>.</returns>
        public override int Lookup (ref T state) => checked((int)LongLookup(ref state));

        /// <summary>
        ///   Looks up the index of the state.
        /// </summary>
        /// <param name="state">The state whose index should looked up.</param>
        /// <returns>Returns the index of the state if the state exists in the set, otherwise <c>-1</c>.</returns>
        public long LongLookup (ref T state)
        {
            // The sets are searched from last to first, and the first hit wins.
            for (var i = stateSets.Length - 1; i >= 0; --i) {
                var localIndex = stateSets[i].Lookup(ref state);
                if (localIndex != -1)
                    return localIndex + stateSetOffsets[i];
            }

            return -1;
        }

        /// <summary>
        ///   Gets the state at the specified index.
        /// </summary>
        /// <param name="index">The index of the state.</param>
        public override ref T this[int index] => ref Get(index);

        /// <summary>
        ///   Gets the state at the specified index.
        /// </summary>
        /// <param name="index">The index of the state.</param>
        public ref T Get (long index)
        {
            // The index is walked through the current counts, not through the stored offsets. For
            // example, with counts [5,3], index 6 maps to set 1, slot 1.
            for (var i = 0; i < stateSets.Length; ++i) {
                if (index < stateSets[i].Count)
                    return ref stateSets[i][checked((int)index)];

                index -= stateSets[i].Count;
            }

            throw new IndexOutOfRangeException();
        }

        /// <summary>
        ///   The number of states stored in the state set.
        /// </summary>
        public override int Count => stateSets.Sum(ss => ss.Count);

        /// <summary>
        ///   The number of states stored in the state set.
        /// </summary>
        public long LongCount => stateSets.Sum(ss => (long)ss.Count);

        /// <summary>
        ///   Loads any states that may have been dropped back into memory.
        /// </summary>
        public override Disposer LoadIntoMemory ()
        {
            Disposer[] disposers = new Disposer[stateSets.Length];
            for (var i = 0; i < stateSets.Length; ++i)
                disposers[i] = stateSets[i].LoadIntoMemory();

            // Disposing the returned object disposes the disposer of every set, in order.
            return new Disposer(() => {
                foreach (var disposer in disposers)
                    disposer.Dispose();
            });
        }

        /// <summary>
        ///   Releases temporary files.
        /// </summary>
        public override void Dispose ()
        {
            foreach (var stateSet in stateSets)
                stateSet.Dispose();
        }
    }
}
