using Pelrifen.Exploration;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Pelrifen.StateSpace {
    /// <summary>
    ///   Stores a set of unique states consuming as little memory as possible.
    /// </summary>
    public sealed partial class SmallStateSet<T> : IBinarySerializable where T : struct, IState<T> {
        /// <summary>
        ///   The maximum load factor of the hash table.
        /// </summary>
        private const float MaxLoadFactor = 0.75f;

        /// <summary>
        ///   The sizes of the bucket hash table.
        /// </summary>
        private static readonly int[] BucketCounts = new int[] {
            1031, 2063, 4127, 8263, 16529, 33071, 66161, 132329, 264659, 529327, 1058657, 2117317, 4234651, 8469319,
            16938667, 33877339, 67754681, 135509447, 271018903, 542037823, 1084075667, 2147483629,
        };

        /// <summary>
        ///   The comparer for state references.
        /// </summary>
        private readonly IRefEqualityComparer<T> stateEquality;

        /// <summary>
        ///   The number of states in the set.
        /// </summary>
        private int stateCount = 0;

        /// <summary>
        ///   The current index to the next bucket size.
        /// </summary>
        private int bucketCount;

        /// <summary>
        ///   The array of entries.
        /// </summary>
        private Entry[] entries;

        /// <summary>
        ///   The array of hash buckets.
        /// </summary>
        private int[] buckets;

        /// <summary>
        ///   Represents an entry in the state set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Entry {
            /// <summary>
            ///   The first part of the hash code.
            /// </summary>
            public int HashCode;

            /// <summary>
            ///   The next entry in the bucket.
            /// </summary>
            public int Next;

            /// <summary>
            ///   The state represented by the entry.
            /// </summary>
            public T State;

            /// <summary>
            ///   Returns the string representation of the object.
            /// </summary>
            public override string ToString () => HashCode.ToString(CultureInfo.InvariantCulture) + ":" + State.ToString() + " / -> " + Next.ToString();
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="SmallStateSet{T}" /> class.
        /// </summary>
        /// <param name="stateEquality">The equality used to compare states.</param>
        public SmallStateSet (IRefEqualityComparer<T>? stateEquality = null) {
            this.stateEquality = stateEquality ?? DefaultStateEqualityComparer<T>.Instance;

            entries = new Entry[64];
            bucketCount = 0;
            // The bucket count starts at 1031. The entry array grows separately, doubling from 64.
            buckets = new int[BucketCounts[bucketCount]];

            for (var i = 0; i < buckets.Length; ++i)
                buckets[i] = -1;
        }

        /// <summary>
        ///   Gets a reference to an unsued state object that may be initialized externally.
        /// </summary>
        public ref T ReserveNext () {
            // The returned ref points straight into the entries array, so it becomes stale once a
            // later ReserveNext resizes that array.
            if (entries.Length <= stateCount)
                Array.Resize(ref entries, entries.Length * 2);

            return ref entries[stateCount].State;
        }

        /// <summary>
        ///   Adds the reserved state object to the set if it hasn't been added before.
        /// </summary>
        /// <param name="index">The index of the state.</param>
        /// <returns>Returns <c>true</c> if the state has been added, otherwise <c>false</c>.</returns>
        public bool AddNext (out int index) {
            // The sign bit is masked off so the modulo in GetBucketIndex can never produce a
            // negative bucket index.
            var hashCode = stateEquality.GetHashCode(ref entries[stateCount].State) & Int32.MaxValue;

            var lookup = Lookup(ref entries[stateCount].State, hashCode, out var bucket);
            // For a duplicate, the reserved slot is left unclaimed and is overwritten by the next
            // ReserveNext.
            if (lookup != -1) {
                index = lookup;
                return false;
            }

            index = stateCount++;
            entries[index].HashCode = hashCode;
            entries[index].Next = buckets[bucket];
            buckets[bucket] = index;

            // Buckets are rehashed once the load reaches 75%. For example, with 1031 buckets this
            // happens when the 774th state is added (773.25 rounded up).
            if (stateCount >= buckets.Length * MaxLoadFactor)
                ExpandBuckets();

            return true;
        }

        /// <summary>
        ///   Looks up the index of the state.
        /// </summary>
        /// <param name="state">The state whose index should looked up.</param>
        /// <returns>Returns the index of the state if the state exists in the set, otherwise <c>-1</c>.</returns>
        public int Lookup (ref T state) => Lookup(ref state, stateEquality.GetHashCode(ref state) & Int32.MaxValue, out _);

        /// <summary>
        ///   The number of states stored in the state set.
        /// </summary>
        public int Count => stateCount;

        /// <summary>
        ///   Gets the state at the specified position.
        /// </summary>
        /// <param name="index">The position of the state.</param>
        public ref T this[int index] => ref entries[index].State;

        /// <summary>
        ///   Clears the state set.
        /// </summary>
        public void Clear () {
            if (stateCount == 0)
                return;

            // Entries are reset to default so the stored states can be collected; the arrays keep
            // their grown sizes.
            for (var i = 0; i < stateCount; ++i)
                entries[i] = default(Entry);

            for (var i = 0; i < buckets.Length; ++i)
                buckets[i] = -1;

            stateCount = 0;
        }

        /// <summary>
        ///   Resizes the hash buckets after the load factor has been exceeded.
        /// </summary>
        private void ExpandBuckets () {
            // The next size up comes from the prime table. The table ends at 2147483629, so moving
            // past that last size would throw.
            buckets = new int[BucketCounts[++bucketCount]];

            for (var i = 0; i < buckets.Length; ++i)
                buckets[i] = -1;

            // The chains are rebuilt from the hash codes stored in each entry, so no state needs
            // to be hashed again.
            for (var i = 0; i < stateCount; ++i) {
                var bucket = GetBucketIndex(entries[i].HashCode);
                entries[i].Next = buckets[bucket];
                buckets[bucket] = i;
            }
        }

        /// <summary>
        ///   Looks up the state.
        /// </summary>
        /// <param name="state">The state whose index should looked up.</param>
        /// <param name="bucket">The bucket index for the hash code that can be used to insert new states.</param>
        /// <param name="hashCode">The computed hash code of the state.</param>
        /// <returns>Returns the index of the state if the state exists in the set, otherwise <c>-1</c>.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Must be optimized for performance.")]
        private int Lookup (ref T state, int hashCode, out int bucket) {
            bucket = GetBucketIndex(hashCode);

            for (var i = buckets[bucket]; i != -1; i = entries[i].Next) {
                ref var entry = ref entries[i];
                if (hashCode == entry.HashCode && stateEquality.Equals(ref entry.State, ref state))
                    return i;
            }

            return -1;
        }

        /// <summary>
        ///   Gets the index of the hash bucket.
        /// </summary>
        /// <param name="hashCode">The hash code used to lookup the bucket.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetBucketIndex (int hashCode) => hashCode % buckets.Length;

        /// <summary>
        ///   Gets the state equality used for comparing states.
        /// </summary>
        public IRefEqualityComparer<T> StateEquality => stateEquality;
    }
}
