using Pelrifen.Exploration;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Pelrifen.StateSpace
{
    /// <summary>
    ///   Stores a set of unique states in multiple chunk arrays, e.g., to store 10M states, 10
    ///   chunks of 1M states each are created, instead of a single big array of 10M states.
    /// </summary>
    public partial class ChunkedDroppableStateSet<T> : StateSet<T> where T : struct, IState<T>
    {
        /// <summary>
        ///   Represents an entry in the state set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Entry
        {
            /// <summary>
            ///   The first part of the hash code.
            /// </summary>
            public int HashCode;

            /// <summary>
            ///   The second part of the hash code.
            /// </summary>
            public int AltHashCode;

            /// <summary>
            ///   The next entry in the bucket.
            /// </summary>
            public int Next;

            /// <summary>
            ///   Returns the string representation of the object.
            /// </summary>
            public override string ToString () => HashCode.ToString(CultureInfo.InvariantCulture) + '/' + AltHashCode.ToString(CultureInfo.InvariantCulture) + '@' + Next.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///   The number of bits to express the chunk index.
        /// </summary>
        private const int ChunkIndexBits = 11; // 2,048 chunks

        /// <summary>
        ///   The number of bits to express the state index.
        /// </summary>
        private const int StateIndexBits = 20; // 1,048,576 states per chunk

        /// <summary>
        ///   The bit pattern to get the chunk index of an index.
        /// </summary>
        private const int ChunkIndexPattern = 0b0111_1111_1111_0000_0000_0000_0000_0000;

        /// <summary>
        ///   The bit pattern to get the state index of an index.
        /// </summary>
        private const int StateIndexPattern = 0b0000_0000_0000_1111_1111_1111_1111_1111;

        /// <summary>
        ///   The number of chunks.
        /// </summary>
        private const int ChunkArrayLength = 2_048;

        /// <summary>
        ///   The count of states per chunk.
        /// </summary>
        private const int StateArrayLength = 1_048_576;

        /// <summary>
        ///   The maximum number of states supported by the set.
        /// </summary>
        private const int MaxStateCount = Int32.MaxValue;

        /// <summary>
        ///   Represents an invalid position within the set of states.
        /// </summary>
        private const int InvalidPosition = -1;

        /// <summary>
        ///   The maximum load factor of the hash table.
        /// </summary>
        private const float MaxLoadFactor = 0.75f;

        /// <summary>
        ///   The sizes of the bucket hash table.
        /// </summary>
        private static readonly int[] BucketCounts = new int[] {
            87359, 174749, 349519, 699053, 1398107,
            2796221, 5592449, 11184941, 22369889, 44739787, 89479583,
            178959197, 357918401, 715836809, 1431673643, 2147483647 // Cannot go over 2,147,483,647 states in total!
        };

        /// <summary>
        ///   Indicates how many states are stored.
        /// </summary>
        private int stateCount;

        /// <summary>
        ///   Stores the last index at which a chunk has been accessed.
        /// </summary>
        private int[] lastStateAccess;

        /// <summary>
        ///   A sequence of state arrays. This implementation stores exactly
        ///   <see cref="StateArrayLength" /> states per chunk array.
        /// </summary>
        private readonly T[][] states;

        /// <summary>
        ///   A sequence of weak references to state arrays.
        /// </summary>
        private readonly WeakReference<T[]>[] weakStates;

        /// <summary>
        ///   A sequence of entries arrays. This implementation stores exactly
        ///   <see cref="StateArrayLength" /> entries per chunk array.
        /// </summary>
        private readonly Entry[][] entries;

        /// <summary>
        ///   The array of hash buckets.
        /// </summary>
        private int[]? buckets;

        /// <summary>
        ///   The current index to the next bucket size.
        /// </summary>
        private int bucketCount;

        /// <summary>
        ///   The storage configuration.
        /// </summary>
        private readonly StorageConfiguration? storageConfig;

        /// <summary>
        ///   Indicates whether to drop chunks when they are not needed anymore.
        /// </summary>
        private readonly bool dropChunks;

        /// <summary>
        ///   The files where the chunks are stored.
        /// </summary>
        private readonly FileInfo[]? chunkFiles;

        /// <summary>
        ///   The current file writer.
        /// </summary>
        private BinaryWriter? currentWriter;

        /// <summary>
        ///   The current file stream.
        /// </summary>
        private Stream? currentWriterStream;

        /// <summary>
        ///   Used to disable creation of files while loading the chunks back into memory.
        /// </summary>
        private bool isLoadingIntoMemory;

        /// <summary>
        ///   Initializes a new instance of the <see cref="ChunkedDroppableStateSet{T}" /> class.
        /// </summary>
        public ChunkedDroppableStateSet (StorageConfiguration? storageConfig = null, bool dropChunks = false)
        {
            // All chunk arrays are allocated up front with 2048 slots, while the chunks themselves
            // are created lazily in ReserveNext.
            lastStateAccess = new int[ChunkArrayLength];
            states = new T[ChunkArrayLength][];
            entries = new Entry[ChunkArrayLength][];
            bucketCount = 0;

            this.storageConfig = storageConfig;
            this.dropChunks = dropChunks;

            // With no storage configuration the set works purely in memory. With one, buckets
            // start out null and chunk files and weak references are used instead.
            if (storageConfig is null) {
                buckets = new int[BucketCounts[bucketCount]];
                Array.Fill(buckets, -1);
            }
            else {
                weakStates = new WeakReference<T[]>[ChunkArrayLength];
                for (var i = 0; i < weakStates.Length; ++i)
                    weakStates[i] = new WeakReference<T[]>(null!);

                chunkFiles = new FileInfo[states.Length];
            }
        }

        /// <summary>
        ///   Frees the hash table.
        /// </summary>
        private void FreeMemory()
        {
            if (currentWriter is not null) {
                // Before expanding the state set, close the current writer (thus, flushing the buffers).
                currentWriter.Dispose();
                currentWriter = null;

                currentWriterStream!.Dispose();
                currentWriterStream = null;

                // After this point, lookups that go through the buckets would fail until the hash
                // table is rebuilt.
                buckets = null; // Free the hash table so that more states can be stored in memory.

                for (var i = 0; i < states.Length; ++i) {
                    states[i] = null!;
                    entries[i] = null!;
                }

                chunkFiles![GetChunkIndex(stateCount)].Refresh();
            }
        }

        private void DropChunks()
        {
            for (var i = 0; i < lastStateAccess.Length; ++i) {
                if (chunkFiles![i] is null)
                    break;
                // A chunk is handed to a weak reference only if it has not been read during the
                // last chunk's worth of insertions. The GC may then reclaim it, and it is reloaded
                // on demand.
                if (lastStateAccess[i] < stateCount - StateArrayLength && states[i] is not null) {
                    weakStates![i].SetTarget(states[i]);
                    states[i] = null!;
                }
            }
        }

        /// <summary>
        ///   Gets a reference to an unsued state object that may be initialized externally.
        /// </summary>
        public override ref T ReserveNext ()
        {
            // Int32.MaxValue is the limit because positions are non-negative ints; 2048 chunks ×
            // 1,048,576 states span exactly that range of positions.
            if (stateCount == MaxStateCount)
                throw new ExplorationException("Cannot store more than " + MaxStateCount.ToString(CultureInfo.InvariantCulture) + " states in one partition.", null);

            // A new chunk is started whenever the position crosses a multiple of 1,048,576. For
            // example, position 1,048,576 opens chunk 1 at slot 0.
            if (states[GetChunkIndex(stateCount)] is null) {
                states[GetChunkIndex(stateCount)] = new T[StateArrayLength];
                entries[GetChunkIndex(stateCount)] = new Entry[StateArrayLength];
                lastStateAccess[GetChunkIndex(stateCount)] = stateCount;

                if (storageConfig is not null && !isLoadingIntoMemory) {
                    // We skip this kind of stuff entirely if we are simply loading the stuff back into
                    // memory after we've already reached the original amount of states.
                    if (currentWriter is not null) {
                        // Before expanding the state set, close the current writer (thus, flushing the buffers).
                        currentWriter.Close();
                        currentWriter.Dispose();

                        // The previous chunk's file is refreshed so its FileInfo reflects the
                        // final length written.
                        chunkFiles![GetChunkIndex(stateCount) - 1].Refresh();
                    }

                    chunkFiles![GetChunkIndex(stateCount)] = storageConfig.GetFile(GetChunkIndex(stateCount).ToString(CultureInfo.InvariantCulture));
                    currentWriter = new BinaryWriter(storageConfig.Compression.WrapWriteStream(currentWriterStream = chunkFiles![GetChunkIndex(stateCount)].Open(FileMode.Append, FileAccess.Write, FileShare.None)));

                    if (dropChunks)
                        DropChunks();
                }
            }

            return ref states[GetChunkIndex(stateCount)][GetStateIndex(stateCount)];
        }

        /// <summary>
        ///   The number of states stored in the state set.
        /// </summary>
        public override int Count => stateCount;

        /// <summary>
        ///   Reads the state at the specified position.
        /// </summary>
        /// <param name="position">The position of the state.</param>
        public override ref T this[int position] {
            get {
                // Recording the current count as the access time keeps this chunk from being
                // dropped for the next chunk's worth of insertions.
                lastStateAccess[GetChunkIndex(position)] = stateCount;
                return ref (states[GetChunkIndex(position)] ?? ReloadChunk(GetChunkIndex(position))!)[GetStateIndex(position)];
            }
        }

        /// <summary>
        ///   Resizes the hash buckets after the load factor has been exceeded.
        /// </summary>
        private void ExpandBuckets ()
        {
            // Every entry is relinked, which touches all chunks of entries; those must still be in
            // memory.
            var newSize = BucketCounts[++bucketCount];
            buckets = new int[newSize];
            Array.Fill(buckets, -1);

            for (var i = 0; i < stateCount; ++i) {
                var hashCode = entries[GetChunkIndex(i)][GetStateIndex(i)].HashCode;
                var bucket = GetBucket(hashCode);
                var next = buckets[bucket];
                buckets[bucket] = i;
                entries[GetChunkIndex(i)][GetStateIndex(i)].Next = next;
            }
        }

        /// <summary>
        ///   Looks up the state.
        /// </summary>
        /// <param name="state">The state whose index should looked up.</param>
        /// <param name="hashCode">The computed hash code of the state.</param>
        /// <param name="altHashCode">The further computed hash code of the state to avoid collisions.</param>
        /// <param name="bucketIndex">The index of the hash bucket.</param>
        /// <returns>Returns the index of the state if the state exists in the set, otherwise <c>-1</c>.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Must be optimized for performance.")]
        private int Lookup (ref T state, int hashCode, int altHashCode, out int bucketIndex)
        {
            bucketIndex = GetBucket(hashCode);

            // Entry positions are global, so each hop in the chain is split again into a chunk
            // index and a slot index.
            for (var entryIndex = buckets![bucketIndex]; entryIndex != -1; entryIndex = entries[GetChunkIndex(entryIndex)][GetStateIndex(entryIndex)].Next) {
                var entry = entries[GetChunkIndex(entryIndex)][GetStateIndex(entryIndex)];
                if (hashCode == entry.HashCode && altHashCode == entry.AltHashCode && this[entryIndex].Equals(ref state))
                    return entryIndex;
            }

            return -1;
        }

        /// <summary>
        ///   Gets the index of the hash bucket.
        /// </summary>
        /// <param name="hashCode">The hash code used to lookup the bucket.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetBucket (int hashCode) => hashCode % buckets!.Length;

        /// <summary>
        ///   Frees resources allocated by the set.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Doesn't matter if we can't free temporary files.")]
        public override void Dispose ()
        {
            if (currentWriter is not null)
                currentWriter.Dispose();

            if (chunkFiles is not null)
                foreach (var file in chunkFiles)
                {
                    if (file is not null)
                        try { file.Delete(); } catch { }
                }
        }

        /// <summary>
        ///   Gets the index of the state array for the given position in the state set.
        /// </summary>
        /// <param name="position">The sequential position of the state in the set across all chunked arrays.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetChunkIndex (int position) => (position & ChunkIndexPattern) >> StateIndexBits;

        /// <summary>
        ///   Gets the in-chunk index of the state.
        /// </summary>
        /// <param name="position">The sequential position of the state in the set across all chunked arrays.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetStateIndex (int position) => (position & StateIndexPattern);
    }
}
