using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Compiled;

namespace Pelrifen.StateSpace
{
    /// <summary>
    /// A mutable set of states.
    /// </summary>
    public abstract class StateSet<T> : IDisposable, IFormattable where T : struct, IState<T>
    {
        /// <summary>
        /// Reserves the next state in the set and returns a mutable reference to it.
        ///
        /// If the state does not exist after being assigned, <see cref="AddNext"/> has to be called to
        /// add the next state to the set; otherwise, the next call to <see cref="ReserveNext"/>
        /// will over-write it.
        /// </summary>
        public abstract ref T ReserveNext();

        /// <summary>
        /// Adds the next state in the set after it was set via <see cref="ReserveNext"/>.
        ///
        /// If the state is found in the set, <see cref="ReserveNext"/> can be called again immediately.
        /// Otherwise, the <c>out</c> index specifies the slot that will be occupied by the next state.
        /// </summary>
        /// <param name="index">The returned index is the index of the state if the method returns true.</param>
        /// <returns>Whether the state has been added (<c>false</c> means it is already in the set).</returns>
        public abstract bool AddNext(out int index);

        /// <summary>
        /// Looks up a state in the set; returns <c>-1</c> if not found.
        /// </summary>
        public abstract int Lookup(ref T state);

        /// <summary>
        /// Accesses a state in the set via its index.
        /// </summary>
        public abstract ref T this[int index] { get; }

        /// <summary>
        /// Gets the number of states in the set.
        /// </summary>
        public abstract int Count { get; }

        /// <summary>
        /// Loads the state set into main memory, which improves performance in many cases.
        /// <br/>
        /// NOTE: <c>ReserveNext</c>/<c>AddNext</c> will throw an exception as long as
        /// the <see cref="Disposer.Dispose"/> method has not been called.
        /// </summary>
        /// <returns>A disposer that restores the default on disposal.</returns>
        public abstract Disposer LoadIntoMemory();

        public abstract void Dispose();

        public abstract string ToString(string format, IFormatProvider formatProvider);

        /// <summary>
        /// Uses the default format and provider.
        /// </summary>
        public override string ToString() => ToString(null, null);
    }

    /// <summary>
    /// A contigious set of state sets.
    /// </summary>
    public sealed class StateSetSet<T> : StateSet<T> where T : struct, IState<T>
    {
        private readonly StateSet<T>[] stateSets;
        private readonly long[] stateSetOffsets;

        /// <summary>
        /// Offsets are fixed here from the current counts. Counts [10, 5, 7] give offsets [0, 10,
        /// 15]. They stay valid only if no set except the last one grows afterwards.
        /// </summary>
        public StateSetSet(StateSet<T>[] stateSets)
        {
            if (stateSets == null)
            {
                throw new ArgumentNullException(nameof(stateSets));
            }
            if (stateSets.Length == 0)
            {
                throw new ArgumentException(null, nameof(stateSets));
            }

            this.stateSets = stateSets;
            stateSetOffsets = new long[this.stateSets.Length];
            var offset = 0L;
            for (var i = 0; i < stateSetOffsets.Length; i++)
            {
                stateSetOffsets[i] = offset;
                offset += this.stateSets[i].Count;
            }
        }

        /// <summary>
        /// New states always go into the last set.
        /// </summary>
        public override ref T ReserveNext() => ref stateSets[^1].ReserveNext();

        public override bool AddNext(out int index)
        {
            var result = LongAddNext(out var longIndex);
            // checked makes the cast throw when the global index exceeds int.MaxValue; use
            // LongAddNext to avoid this.
            checked
            {
                index = (int)longIndex;
            }
            return result;
        }

        public bool LongAddNext(out long index)
        {
            // A state already in an earlier set keeps its index there.
            ref var reserved = ref stateSets[^1].ReserveNext();
            for (var j = 0; j < stateSets.Length - 1; j++)
            {
                var earlierIndex = stateSets[j].Lookup(ref reserved);
                if (earlierIndex != -1)
                {
                    index = earlierIndex + stateSetOffsets[j];
                    return false;
                }
            }

            var result = stateSets[^1].AddNext(out var i);
            index = i + stateSetOffsets[stateSets.Length - 1];
            return result;
        }

        public override int Lookup(ref T state)
        {
            checked
            {
                return (int)LongLookup(ref state);
            }
        }

        public long LongLookup(ref T state)
        {
            // Sets are searched from last to first, so the first match found wins.
            for (var i = stateSets.Length - 1; i >= 0; i--)
            {
                var position = stateSets[i].Lookup(ref state);
                if (position != -1)
                {
                    return position + stateSetOffsets[i];
                }
            }

            return -1;
        }

        public override ref T this[int index] => ref Get(index);

        /// <summary>
        /// This walks the current counts rather than the stored offsets. Index 12 with counts [10,
        /// 5] resolves to position 2 of the second set.
        /// </summary>
        public ref T Get(long index)
        {
            for (var i = 0; i < stateSets.Length; i++)
            {
                if (index < stateSets[i].Count)
                {
                    return ref stateSets[i][(int)index];
                }

                index -= stateSets[i].Count;
            }

            throw new IndexOutOfRangeException();
        }

        public override int Count => stateSets.Sum(ss => ss.Count);

        /// <summary>
        /// Each count is widened before summing, so totals above int.MaxValue are kept.
        /// </summary>
        public long LongCount => stateSets.Sum(ss => (long)ss.Count);

        public override Disposer LoadIntoMemory()
        {
            var disposers = new Disposer[stateSets.Length];
            for (var i = 0; i < stateSets.Length; i++)
            {
                disposers[i] = stateSets[i].LoadIntoMemory();
            }
            return new Disposer(() =>
            {
                foreach (var d in disposers)
                {
                    d.Dispose();
                }
            });
        }

        public override void Dispose()
        {
            foreach (var ss in stateSets)
            {
                ss.Dispose();
            }
        }

        public override string ToString(string format, IFormatProvider formatProvider)
        {
            if (stateSets.Length == 0)
            {
                return "∅";
            }

            return stateSets[0].ToString(format, formatProvider);
        }
    }

    /// <summary>
    /// A state set supporting an extremely large set of states.
    /// Supports dropping states from main memory for faster read access.
    /// </summary>
    [DebuggerDisplay("{ToString()}")]
    public sealed partial class ChunkedDroppableStateSet<T> : StateSet<T> where T : struct, IState<T>
    {
        /// <summary>
        /// A position packs an 11-bit chunk index above a 20-bit index within the chunk. Using 31
        /// bits keeps positions non-negative.
        /// </summary>
        private const int ChunkIndexBits = 11;
        private const int StateIndexBits = 31 - ChunkIndexBits;
        private const int ChunkIndexPattern = 0b0111_1111_1111_0000_0000_0000_0000_0000;
        private const int StateIndexPattern = 0b0000_0000_0000_1111_1111_1111_1111_1111;

        private const int ChunkArrayLength = 1 << ChunkIndexBits; // 2048
        private const int StateArrayLength = 1 << StateIndexBits; // 1048576

        /// <summary>
        /// 2048 chunks × 1048576 slots = 2^31, one more than int.MaxValue. The limit therefore
        /// leaves the last slot unused. The same value is also the largest bucket count.
        /// </summary>
        private const int MaxStateCount = int.MaxValue;

        private const int InvalidPosition = -1;

        private const float MaxLoadFactor = 0.75f;

        private static readonly int[] BucketCounts = new[] { 87359, 174749, 349519, 699053, 1398107, 2796221, 5592449, 11184941, 22369889, 44739787, 89479583, 178959197, 357918401, 715836809, 1431673643, MaxStateCount };

        private int stateCount;

        /// <summary>
        /// For each chunk, the stateCount at its last access. This counts added states, not time.
        /// </summary>
        private readonly int[] lastStateAccess;
        private readonly T[][] states;
        private readonly WeakReference<T[]>[] weakStates;
        private readonly Entry[][] entries;
        private int[] buckets;
        private int bucketCount;
        private readonly StorageConfiguration storageConfig;
        private readonly bool dropChunks;
        private readonly FileInfo[] chunkFiles;
        private BinaryWriter currentWriter;
        private Stream currentWriterStream;
        private bool isLoadingIntoMemory;

        /// <summary>
        /// Buckets are allocated here only without storageConfig. weakStates and chunkFiles exist
        /// only with storageConfig, so code using them must depend on it.
        /// </summary>
        public ChunkedDroppableStateSet(StorageConfiguration storageConfig = null, bool dropChunks = false)
        {
            lastStateAccess = new int[ChunkArrayLength];
            states = new T[ChunkArrayLength][];
            entries = new Entry[ChunkArrayLength][];

            bucketCount = 0;

            this.storageConfig = storageConfig;
            this.dropChunks = dropChunks;

            if (storageConfig == null)
            {
                buckets = new int[BucketCounts[bucketCount]];
                // A fill byte of 0xFF makes every int -1, the empty-chain marker.
                Initblk.Initialize(buckets, unchecked((byte)-1));
            }
            else
            {
                weakStates = new WeakReference<T[]>[ChunkArrayLength];
                for (var i = 0; i < weakStates.Length; i++)
                {
                    weakStates[i] = new WeakReference<T[]>(null);
                }

                chunkFiles = new FileInfo[states.Length];
            }
        }

        /// <summary>
        /// Acts only while a chunk file is being written. Afterwards buckets and all chunk arrays
        /// are null, so states must come back from the chunk files. The writer is disposed before
        /// the stream so buffered data is flushed first.
        /// </summary>
        private void FreeMemory()
        {
            if (currentWriter != null)
            {
                // ensure all chunks are written; we also want to be able to delete them
                currentWriter.Dispose();
                currentWriter = null;
                currentWriterStream.Dispose();
                currentWriterStream = null;

                // unroot the buckets
                buckets = null;

                // set all state and entry arrays to null
                for (var i = 0; i < states.Length; i++)
                {
                    states[i] = null;
                    entries[i] = null;
                }

                // sync file info
                chunkFiles[GetChunkIndex(stateCount)]?.Refresh();
            }
        }

        /// <summary>
        /// Chunk files are created in order, so the first chunk without a file ends the scan. A
        /// chunk is dropped when it was last read more than 1048576 added states ago. At stateCount
        /// 3145728, a chunk last read at 2000000 is dropped because 2000000 &lt; 2097152. Its
        /// entries stay in memory, so hash chains still resolve.
        /// </summary>
        private void DropChunks()
        {
            for (var i = 0; i < lastStateAccess.Length; i++)
            {
                if (chunkFiles[i] == null)
                {
                    break;
                }

                if (lastStateAccess[i] < stateCount - StateArrayLength && states[i] != null)
                {
                    weakStates[i].SetTarget(states[i]);
                    states[i] = null; // clear reference, but keep entries
                }
            }
        }

        /// <summary>
        /// Reserves the next state in the set and returns a mutable reference to it.
        ///
        /// If the state does not exist after being assigned, <see cref="AddNext"/> has to be called to
        /// add the next state to the set; otherwise, the next call to <see cref="ReserveNext"/>
        /// will over-write it.
        /// </summary>
        public override ref T ReserveNext()
        {
            // Stopping here keeps the next position from exceeding the 31-bit packing.
            if (stateCount == MaxStateCount)
            {
                throw new ExplorationException("Cannot store more than " + MaxStateCount.ToString(CultureInfo.InvariantCulture) + " states in one partition.");
            }

            // A chunk is allocated when the first position inside it is reserved.
            if (states[GetChunkIndex(stateCount)] == null)
            {
                // initialise arrays
                states[GetChunkIndex(stateCount)] = new T[StateArrayLength];
                entries[GetChunkIndex(stateCount)] = new Entry[StateArrayLength];
                // Recording the access now keeps DropChunks from dropping a fresh chunk at once.
                lastStateAccess[GetChunkIndex(stateCount)] = stateCount; // prevent may be dropped chunk

                // While the set is loading into memory, no chunk files are written.
                if (storageConfig != null && !isLoadingIntoMemory)
                {
                    // dispose of previous writer
                    if (currentWriter != null)
                    {
                        currentWriter.Close();
                        currentWriter.Dispose();
                        // FileInfo caches its length; Refresh reads it again after the previous
                        // chunk has been written.
                        chunkFiles[GetChunkIndex(stateCount) - 1].Refresh();
                    }

                    // create new writer
                    chunkFiles[GetChunkIndex(stateCount)] = storageConfig.GetFile(GetChunkIndex(stateCount).ToString(CultureInfo.InvariantCulture));
                    // Each chunk has its own file, named by its chunk index. The raw stream is
                    // kept separately so FreeMemory can dispose it after the writer.
                    currentWriter = new BinaryWriter(storageConfig.Compression.WrapWriteStream(
                        (currentWriterStream = chunkFiles[GetChunkIndex(stateCount)].Open(FileMode.Append, FileAccess.Write, FileShare.None))));

                    // Dropping happens only when a new chunk starts, and only with storage
                    // configured.
                    if (dropChunks)
                    {
                        DropChunks();
                    }
                }
            }

            return ref states[GetChunkIndex(stateCount)][GetStateIndex(stateCount)];
        }

        /// <summary>
        /// The stored state count.
        /// </summary>
        public override int Count => stateCount;

        /// <summary>
        /// Gets a state by its index.
        /// </summary>
        public override ref T this[int position]
        {
            get
            {
                // update hasn't-been-touched-for-how-long-counter (on every state access)
                lastStateAccess[GetChunkIndex(position)] = stateCount;
                // A chunk that was dropped or freed is reloaded before indexing.
                ref var entry = ref (states[GetChunkIndex(position)] ?? ReloadChunk(GetChunkIndex(position), InvalidPosition))[GetStateIndex(position)];
                Debug.Assert(!Unsafe.IsNullRef(ref entry));
                return ref entry;
            }
        }

        private void ExpandBuckets()
        {
            buckets = new int[BucketCounts[++bucketCount]];
            Initblk.Initialize(buckets, unchecked((byte)-1));

            // it is sufficient to copy the references and recompute their positions
            // we could save a little more time by also copying the hash codes
            for (var i = 0; i < stateCount; i++)
            {
                // Rehashing reads entries only, never states, so dropped chunks are not reloaded.
                ref var entry = ref entries[GetChunkIndex(i)][GetStateIndex(i)];
                var bucketIndex = GetBucket(entry.HashCode);
                var nextPosition = buckets[bucketIndex];
                buckets[bucketIndex] = i;
                entry.Next = nextPosition;
            }
        }

        /// <summary>
        /// Looks up the given state in the set. Returns <c>-1</c> if not found.
        /// </summary>
        private int Lookup(ref T state, int hashCode, int altHashCode, out int bucketIndex)
        {
            // Both stored hashes must match before the full state comparison. That comparison goes
            // through the indexer, so it may reload a chunk and it updates the access record.
            bucketIndex = GetBucket(hashCode);
            for (var i = buckets[bucketIndex]; i >= 0; i = entries[GetChunkIndex(i)][GetStateIndex(i)].Next)
            {
                ref var entry = ref entries[GetChunkIndex(i)][GetStateIndex(i)];
                if (hashCode == entry.HashCode && altHashCode == entry.AltHashCode && this[i].Equals(ref state))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// hashCode must be non-negative, or the bucket index becomes negative.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetBucket(int hashCode)
        {
            return hashCode % buckets.Length;
        }

        public override void Dispose()
        {
            if (currentWriter != null)
            {
                currentWriter.Dispose();
            }

            if (chunkFiles != null)
            {
                foreach (var chunkFile in chunkFiles)
                {
                    // Delete errors are ignored, so Dispose continues through the remaining chunk
                    // files.
                    if (chunkFile != null)
                    {
                        try
                        {
                            chunkFile.Delete();
                        }
                        catch
                        {
                            // ignore delete errors
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Position 3000000 lies in chunk 3000000 &gt;&gt; 20 = 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetChunkIndex(int position) => (position & ChunkIndexPattern) >> StateIndexBits;
        /// <summary>
        /// Position 3000000 has index 3000000 - 2097152 = 902848 within its chunk.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetStateIndex(int position) => position & StateIndexPattern;
        private struct Entry
        {
            /// <summary>
            /// only used for hashing states
            /// </summary>
            public int HashCode;

            public int AltHashCode;

            /// <summary>
            /// <c>-1</c> terminates
            /// </summary>
            public int Next;

            public override string ToString()
            {
                return (HashCode.ToString(CultureInfo.InvariantCulture) + "/" + AltHashCode.ToString(CultureInfo.InvariantCulture) + "@" + Next.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// format is the number of states to print, 16 by default. For example, "4" prints the
        /// first four states, followed by "..." if there are more. Reading states may reload
        /// chunks.
        /// </summary>
        public override string ToString(string format, IFormatProvider formatProvider)
        {
            if (stateCount == 0)
            {
                return "∅";
            }

            if (format == null || !int.TryParse(format, NumberStyles.None, CultureInfo.InvariantCulture, out int numberOfStatesToPrint))
            {
                numberOfStatesToPrint = 16;
            }

            if (formatProvider == null)
            {
                formatProvider = CultureInfo.InvariantCulture;
            }

            var builder = new StringBuilder().Append("{ ");
            var padAmount = numberOfStatesToPrint.ToString(CultureInfo.InvariantCulture).Length;
            for (var i = 0; i < numberOfStatesToPrint && i < stateCount; i++)
            {
                builder.Append(("[" + i.ToString(CultureInfo.InvariantCulture)).PadLeft(padAmount));
                builder.Append("]: ");
                RuntimeLibrary.FormatState(ref this[i], null, formatProvider, builder);

                if (i < stateCount - 1)
                {
                    builder.AppendLine(",");
                    builder.Append("  ");
                }
            }

            if (stateCount > numberOfStatesToPrint)
            {
                builder.Append("...");
            }

            builder.Append(" }");

            return builder.ToString();
        }
    }
}
