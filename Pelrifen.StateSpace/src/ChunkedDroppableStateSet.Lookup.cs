using System;
using System.Globalization;
using System.IO;
using Pelrifen.Exploration;

namespace Pelrifen.StateSpace
{
    public sealed partial class ChunkedDroppableStateSet<T>
    {
        /// <summary>
        /// Adds the state reserved by <see cref="ReserveNext"/> unless an equal state is stored. A
        /// new state is also appended to the current chunk file when the set has storage.
        /// </summary>
        public override bool AddNext(out int index)
        {
            ref var state = ref states[GetChunkIndex(stateCount)][GetStateIndex(stateCount)];
            // Masking keeps the hash non-negative for GetBucket.
            var hashCode = state.GetHashCode() & int.MaxValue;
            var altHashCode = state.GetAlternativeHashCode();
            index = Lookup(ref state, hashCode, altHashCode, out var bucketIndex);
            if (index != -1)
            {
                return false;
            }

            // While loading, the states come from the chunk files and are not written again.
            if (currentWriter != null && !isLoadingIntoMemory)
            {
                state.Serialize(currentWriter);
            }

            ref var entry = ref entries[GetChunkIndex(stateCount)][GetStateIndex(stateCount)];
            entry.HashCode = hashCode;
            entry.AltHashCode = altHashCode;
            entry.Next = buckets[bucketIndex];
            buckets[bucketIndex] = stateCount;
            index = stateCount++;

            if (stateCount >= buckets.Length * MaxLoadFactor && bucketCount < BucketCounts.Length - 1)
            {
                ExpandBuckets();
            }

            return true;
        }

        /// <summary>
        /// Looks up a state in the set; returns <c>-1</c> if not found. The set must be in memory.
        /// </summary>
        public override int Lookup(ref T state)
        {
            return Lookup(ref state, state.GetHashCode() & int.MaxValue, state.GetAlternativeHashCode(), out _);
        }

        /// <summary>
        /// For a set with storage whose hash table was freed, reads all chunk files back and
        /// rebuilds the hash table; the returned disposer frees it again (after the current chunk
        /// file is flushed). Sets without storage are always in memory and get an empty disposer.
        /// </summary>
        public override Disposer LoadIntoMemory()
        {
            if (storageConfig == null || buckets != null)
            {
                return new Disposer(FreeMemory);
            }

            // Chunks read through the indexer since the memory was freed have no entries, so
            // every chunk is rebuilt from its file.
            for (var i = 0; i < states.Length; i++)
            {
                states[i] = null;
                entries[i] = null;
            }

            var count = stateCount;
            stateCount = 0;
            bucketCount = 0;
            buckets = new int[BucketCounts[bucketCount]];
            Initblk.Initialize(buckets, unchecked((byte)-1));

            isLoadingIntoMemory = true;
            try
            {
                for (var chunkIndex = 0; stateCount < count; ++chunkIndex)
                {
                    using var input = chunkFiles[chunkIndex].Open(FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var reader = new BinaryReader(storageConfig.Compression.WrapReadStream(input));
                    var end = Math.Min(count, (chunkIndex + 1) * StateArrayLength);
                    while (stateCount < end)
                    {
                        ReserveNext().Deserialize(reader);
                        AddNext(out _);
                    }
                }
            }
            finally
            {
                isLoadingIntoMemory = false;
            }

            // New states of a partly filled chunk go to its file. A compressed stream cannot be
            // continued by appending, so the file is written anew with the chunk's states and
            // stays open. A full chunk gets its file from ReserveNext when the next chunk starts.
            if (GetStateIndex(stateCount) != 0)
            {
                var chunkIndex = GetChunkIndex(stateCount);
                currentWriter = new BinaryWriter(storageConfig.Compression.WrapWriteStream(
                    currentWriterStream = chunkFiles[chunkIndex].Open(FileMode.Create, FileAccess.Write, FileShare.None)));
                for (var i = 0; i < GetStateIndex(stateCount); ++i)
                {
                    states[chunkIndex][i].Serialize(currentWriter);
                }
            }

            return new Disposer(FreeMemory);
        }

        /// <summary>
        /// Brings a chunk whose states were dropped or freed back into memory: from its weak
        /// reference if the array is still alive, else from its file. lastPosition is the global
        /// position of the last state to read, or <c>InvalidPosition</c> for every stored state
        /// of the chunk.
        /// </summary>
        private T[] ReloadChunk(int chunkIndex, int lastPosition)
        {
            if (weakStates[chunkIndex].TryGetTarget(out var chunk))
            {
                weakStates[chunkIndex].SetTarget(null);
                return states[chunkIndex] = chunk;
            }

            // Chunks are dropped or freed only once their file is complete.
            var end = lastPosition == InvalidPosition
                ? Math.Min(stateCount, (chunkIndex + 1) * StateArrayLength)
                : lastPosition + 1;
            chunk = new T[StateArrayLength];
            using (var input = chunkFiles[chunkIndex].Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new BinaryReader(storageConfig.Compression.WrapReadStream(input)))
            {
                for (var i = 0; i < end - chunkIndex * StateArrayLength; ++i)
                {
                    chunk[i].Deserialize(reader);
                }
            }

            return states[chunkIndex] = chunk;
        }
    }
}
