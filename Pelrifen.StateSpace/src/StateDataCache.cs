/*
 * Stores value-type states in a dense array and gives each distinct state a stable-until-removal
 * integer index, with per-index data attached. It is a chained hash set: each bucket holds the
 * index of its first entry or -1, and entries link to the next one through `Next`. Callers first
 * write a state into the slot returned by `ReserveNext`, then call `AddNext`, which either finds
 * an equal state or commits the slot. `RemoveAt` and `Trim` keep the array free of holes by moving
 * the last entry into the freed slot, so the index of that moved state changes.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Pelrifen.StateSpace
{
    /// <summary>
    /// Represents a cache for mapping states to associated state data.
    /// </summary>
    public sealed class StateDataCache<T, TData> where T : struct, Exploration.IState<T>
    {
        #region Constructors and fields

        /// <summary>
        /// With 1031 buckets, adding the 774th state makes the count reach at least 773.25, which
        /// triggers expansion.
        /// </summary>
        private const float MaxLoadFactor = 0.75f;

        /// <summary>
        /// Zero means no bound, because `Trim` then returns at once.
        /// </summary>
        private readonly int maxSize;
        private readonly IRefEqualityComparer<T> stateEquality;
        private readonly Random rng = new Random();

        private int stateCount;
        /// <summary>
        /// Slots 0 to stateCount-1 hold committed states; the slot at stateCount is scratch space
        /// for the next reservation.
        /// </summary>
        private Entry[] entries;
        private int[] buckets;
        /// <summary>
        /// This is a position in `BucketCounts`, not the bucket array's length.
        /// </summary>
        private int bucketCount;

        /// <summary>
        /// Initializes an instance of the <see cref="StateDataCache{T, TData}"/> class.
        /// </summary>
        public StateDataCache(int maxSize = 0, IRefEqualityComparer<T> stateEquality = null)
        {
            if (maxSize < 0)
                throw new ArgumentOutOfRangeException(nameof(maxSize));

            this.maxSize = maxSize;
            this.stateEquality = stateEquality ?? DefaultStateEqualityComparer<T>.Instance;

            this.entries = new Entry[64];

            this.bucketCount = 0;
            this.buckets = new int[BucketCounts[this.bucketCount]];
            for (var i = 0; i < this.buckets.Length; ++i)
                this.buckets[i] = -1;
        }

        #endregion

        /// <summary>
        /// Reserves the next state in the cache.
        /// </summary>
        public ref T ReserveNext()
        {
            // Doubling ensures that the scratch slot at stateCount exists.
            if (this.entries.Length <= this.stateCount)
                Array.Resize(ref this.entries, this.entries.Length * 2);

            // The slot is not counted until `AddNext` succeeds, so calling this again without
            // adding returns the same slot.
            return ref this.entries[this.stateCount].State;
        }
        
        /// <summary>
        /// Adds the state that has been reserveed by calling <see cref="ReserveNext"/> to the cache.
        /// </summary>
        public bool AddNext(out int index)
        {
            // Masking the sign bit keeps the modulo in `GetBucketIndex` non-negative.
            var hashCode = this.stateEquality.GetHashCode(ref this.entries[this.stateCount].State) & 0x7FFFFFFF;
            index = this.Lookup(ref this.entries[this.stateCount].State, hashCode, out var bucket);

            // For a duplicate, index is the existing entry's index; the reserved slot stays
            // uncounted and is reused by the next reservation.
            if (index != -1)
                return false;

            index = this.stateCount++;
            this.entries[index].HashCode = hashCode;
            // The new entry is pushed onto the front of its bucket's chain.
            this.entries[index].Next = this.buckets[bucket];
            this.entries[index].Data = default;

            this.buckets[bucket] = index;

            if (this.stateCount >= this.buckets.Length * MaxLoadFactor)
                this.ExpandBuckets();

            return true;
        }

        /// <summary>
        /// Removes states from the cache until <see cref="Count"/> is half <see cref="maxSize"/>.
        /// </summary>
        public void Trim()
        {
            if (this.maxSize == 0 || this.stateCount <= this.maxSize)
                return;
            
            // With maxSize 1000 and 1001 states, this removes random states until 500 remain; each
            // removal may renumber the last state.
            while (this.stateCount > this.maxSize / 2)
                this.RemoveAt(this.rng.Next(this.stateCount));
        }

        /// <summary>
        /// Removes the state with index <paramref name="index"/> from the cache.
        /// </summary>
        public void RemoveAt(int index)
        {
            // find predecessor
            var bucket = this.GetBucketIndex(this.entries[index].HashCode);
            // To unlink the entry, either the bucket head or the predecessor's `Next` must be
            // redirected past it.
            var current = this.buckets[bucket];
            
            if (current == index)
            {
                this.buckets[bucket] = this.entries[index].Next;
            }
            else
            {
                // This walk relies on index being a committed entry in this chain.
                while (this.entries[current].Next != index)
                    current = this.entries[current].Next;

                this.entries[current].Next = this.entries[this.entries[current].Next].Next;
            }

            --this.stateCount;
            
            // if state is not the last state, overwrite it with the last state
            // this guarantees that states are stored in a continuous memory containing no holes
            // the index of the current bucket (which identifies the state) is updated correspondingly

            if (this.stateCount != 0 && this.stateCount != index)
            {
                // The whole entry is copied, `Next` included, so its chain successor stays the
                // same.
                this.entries[index] = this.entries[this.stateCount];
                
                bucket = this.GetBucketIndex(this.entries[index].HashCode);
                current = this.buckets[bucket];
                
                if (current == this.stateCount)
                {
                    this.buckets[bucket] = index;
                }
                else
                {
                    while (this.entries[current].Next != this.stateCount)
                        current = this.entries[current].Next;

                    this.entries[current].Next = index;
                }
            }
        }
        
        /// <summary>
        /// Computes the internal index of a state.
        /// </summary>
        public int Lookup(ref T state)
        {
            // Returns -1 when no equal state is stored.
            return this.Lookup(ref state, this.stateEquality.GetHashCode(ref state) & 0x7FFFFFFF, out _);
        }

        #region Accessors

        public int Count => this.stateCount;

        /// <summary>
        /// The ref points into the current array and goes stale if `ReserveNext` later resizes it.
        /// </summary>
        public ref T this[int index] => ref this.entries[index].State;

        public TData GetData(int index)
        {
            return this.entries[index].Data;
        }

        public void SetData(int index, TData data)
        {
            this.entries[index].Data = data;
        }

        #endregion

        /// <summary>
        /// Clears all states and associated data.
        /// </summary>
        public void Clear()
        {
            if (this.stateCount == 0)
                return;

            // Resetting the entries drops any references held in state or data values.
            for (var i = 0; i < this.stateCount; ++i)
                this.entries[i] = new Entry();

            // The bucket array keeps its grown size; only the heads are reset.
            for (var i = 0; i < this.buckets.Length; ++i)
                this.buckets[i] = -1;

            this.stateCount = 0;
        }

        #region Internals

        /// <summary>
        /// Represents an entry containing a state and associated data.
        /// </summary>
        private struct Entry
        {
            public int HashCode;
            public int Next;
            public T State;
            public TData Data;

            public override string ToString()
            {
                return $"{this.Data} @ {this.HashCode.ToString(CultureInfo.InvariantCulture)}:{this.State} / -> {this.Next}";
            }
        }

        /// <summary>
        /// Bucket sizes roughly double at each step; `bucketCount` selects the current one.
        /// </summary>
        private static readonly int[] BucketCounts =
        {
            1031, 2063, 4127, 8263,
            16529, 33071, 66161, 132329,
            264659, 529327, 1058657, 2117317,
            4234651, 8469319, 16938667, 33877339,
            67754681, 135509447, 271018903, 542037823,
            1084075667, 2147483629
        };

        private void ExpandBuckets()
        {
            // Every committed entry is relinked from scratch, because bucket positions depend on
            // the array length.
            this.buckets = new int[BucketCounts[++this.bucketCount]];
            
            for (var i = 0; i < this.buckets.Length; ++i)
                this.buckets[i] = -1;

            for (var i = 0; i < this.stateCount; ++i)
            {
                var bucket = this.GetBucketIndex(this.entries[i].HashCode);
                this.entries[i].Next = this.buckets[bucket];
                this.buckets[bucket] = i;
            }
        }

        private int Lookup(ref T state, int hashCode, out int bucket)
        {
            bucket = this.GetBucketIndex(hashCode);
            var i = this.buckets[bucket];

            while (i != -1)
            {
                ref var entry = ref this.entries[i];

                // Comparing the stored hash codes first avoids calling the comparer on most
                // non-matching entries.
                if (hashCode == entry.HashCode && this.stateEquality.Equals(ref entry.State, ref state))
                    break;

                i = entry.Next;
            }

            return i;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetBucketIndex(int hashCode)
        {
            // hashCode is already non-negative, so the result lies in the range 0 to length-1.
            return hashCode % this.buckets.Length;
        }

        #endregion
    }
}
