using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using Pelrifen.Exploration;
using Pelrifen.Serialization;

namespace Pelrifen.StateSpace
{
    /// <summary>
    /// A mutable state set with stable backing memory and fast lookups.
    /// </summary>
    public sealed class SmallStateSet<T> : IBinarySerializable where T : struct, IState<T>
    {
        private const float MaxLoadFactor = 0.75f;
        /// <summary>
        /// Bucket sizes roughly double at each step. The last one is just below int.MaxValue.
        /// </summary>
        private static readonly int[] BucketCounts = new[] { 1031, 2063, 4127, 8263, 16529, 33071, 66161, 132329, 264659, 529327, 1058657, 2117317, 4234651, 8469319, 16938667, 33877339, 67754681, 135509447, 271018903, 542037823, 1084075667, 2147483629 };

        private readonly IRefEqualityComparer<T> stateEquality;
        private int stateCount;
        private Entry[] entries;
        private int[] buckets;
        private int bucketCount;

        public SmallStateSet(IRefEqualityComparer<T> stateEquality = null)
        {
            this.stateEquality = stateEquality ?? DefaultStateEqualityComparer<T>.Instance;
            // Entries grow independently of buckets: the array starts at 64 and doubles when full.
            entries = new Entry[64];
            bucketCount = 0;
            buckets = new int[BucketCounts[bucketCount]];
            for (var i = 0; i < buckets.Length; i++)
            {
                buckets[i] = -1;
            }
        }

        /// <summary>
        /// Reserves the next state in the set and returns a mutable reference to it.
        ///
        /// The reference becomes invalid as soon as <see cref="AddNext"/> or <see cref="Lookup"/>
        /// (without ref parameter) is called.
        /// </summary>
        public ref T ReserveNext()
        {
            // Resize moves the array, so any ref returned by an earlier call stops pointing into
            // the set.
            if (entries.Length <= stateCount)
            {
                Array.Resize(ref entries, entries.Length * 2);
            }

            ref var entry = ref entries[stateCount];
            return ref entry.State;
        }

        /// <summary>
        /// Adds the next state in the set after it was set via <see cref="ReserveNext"/>.
        /// <br/>
        /// If the state is found in the set, <see cref="ReserveNext"/> can be called again immediately.<br/>
        /// Otherwise, the <c>out</c> index specifies the slot that will be occupied by the next state,
        /// which is the last returned index for <see cref="Lookup"/>; thus,
        /// <see cref="ReserveNext"/> will return the same unitialised reference on the next call.
        /// </summary>
        /// <param name="index">The returned index is the index of the state in the set if the method returns false.</param>
        /// <returns>Whether the state has been added (<c>false</c> means it is already in the set).</returns>
        public bool AddNext(out int index)
        {
            ref var entry = ref entries[stateCount];
            // Masking clears the sign bit, so the modulo in GetBucketIndex never gives a negative
            // bucket. For example, -5 & int.MaxValue = 2147483643.
            var hashCode = stateEquality.GetHashCode(ref entry.State) & int.MaxValue;
            // The bucket is returned even on a miss, so the insert below needs no second hash.
            index = Lookup(ref entry.State, hashCode, out var bucketIndex);
            if (index != -1)
            {
                // already exists
                return false;
            }

            // insert new entry
            index = stateCount++;
            entry.HashCode = hashCode;
            // The new entry is prepended to its bucket chain.
            entry.Next = buckets[bucketIndex];
            buckets[bucketIndex] = index;
            // Starting with 1031 buckets, the set expands when it reaches 774 states (1031 × 0.75
            // = 773.25).
            if (stateCount >= buckets.Length * MaxLoadFactor)
            {
                ExpandBuckets();
            }

            return true;
        }

        /// <summary>
        /// Looks up a state in the set; returns <c>-1</c> if not found.
        ///
        /// Unlike <see cref="ReserveNext"/>, the state can be supplied by ref parameter.
        /// </summary>
        public int Lookup(ref T state)
        {
            return Lookup(ref state, stateEquality.GetHashCode(ref state) & int.MaxValue, out _);
        }

        /// <summary>
        /// The number of states in the set.
        /// </summary>
        public int Count => stateCount;

        /// <summary>
        /// Accesses a state in the set by its index.
        /// </summary>
        public ref T this[int index] => ref entries[index].State;

        public void Clear()
        {
            if (stateCount == 0)
            {
                return;
            }

            // Clear resets only the used entries. Array sizes and the current bucket step are
            // kept.
            for (var i = 0; i < stateCount; i++)
            {
                entries[i] = new Entry();
            }

            for (var i = 0; i < buckets.Length; i++)
            {
                buckets[i] = -1;
            }

            stateCount = 0;
        }

        private void ExpandBuckets()
        {
            buckets = new int[BucketCounts[++bucketCount]];
            for (var i = 0; i < buckets.Length; i++)
            {
                buckets[i] = -1;
            }

            // Cached hash codes are reused, so no state is hashed again while rehashing.
            for (var i = 0; i < stateCount; i++)
            {
                // it is sufficient to copy the references and recompute their positions
                // we could save a little more time by also copying the hash codes
                var bucketIndex = GetBucketIndex(entries[i].HashCode);
                entries[i].Next = buckets[bucketIndex];
                buckets[bucketIndex] = i;
            }
        }

        /// <summary>
        /// Returns the position of the given state in the hash-partitioned set.
        /// The <paramref name="bucket"/> is set to the appropriate bucket in any case.
        ///
        /// Returns <c>-1</c> if the state is not found.
        /// </summary>
        private int Lookup(ref T state, int hashCode, out int bucket)
        {
            bucket = GetBucketIndex(hashCode);
            // A negative next index ends the chain; the buckets start filled with -1.
            for (var i = buckets[bucket]; i >= 0; i = entries[i].Next)
            {
                ref var entry = ref entries[i];
                // The cheap cached hash is compared first, so the full state comparison runs only
                // on a hash match.
                if (hashCode == entry.HashCode && stateEquality.Equals(ref entry.State, ref state))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <returns>a fast hashcode modulo bucket count</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetBucketIndex(int hashCode)
        {
            return hashCode % buckets.Length;
        }

        public IRefEqualityComparer<T> StateEquality => stateEquality;

        /// <summary>
        /// Writes the state count followed by the states in index order. The comparer is not
        /// written; the reader supplies it.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(stateCount);
            for (var i = 0; i < stateCount; i++)
            {
                entries[i].State.Serialize(writer);
            }
        }

        /// <summary>
        /// Replaces the contents by the states written by <see cref="Serialize"/>; each state
        /// keeps its index, and the hash table is rebuilt with this set's comparer.
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            Clear();
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                ReserveNext().Deserialize(reader);
                AddNext(out _);
            }
        }

        private struct Entry
        {
            public int HashCode;
            public int Next;
            public T State;

            public override string ToString()
            {
                return HashCode.ToString(CultureInfo.InvariantCulture) + ":" + State.ToString() + " / -> " + Next.ToString();
            }
        }
    }
}
