/*
 * Builds one partition of a state space, either in arrays that grow by doubling or as a compressed
 * byte-coded instruction stream in a file, and merges all partitions into one StateSpace. Writing
 * is bottom-up between ResumeStreaming and disposal of its Disposer: each branch follows its
 * rewards and AddTransition closes the group; the state's atomic propositions then follow, and
 * AddState closes the state. Cross-partition branches may name a target by a negative queue
 * placeholder. The queue and fixup files of the target partition supply the real index, and
 * ResumeStreaming rewrites the matrix file with it before more data is appended. StreamRead
 * replays a partition in that same order through six callbacks, and Merge uses it to copy each
 * partition into unified arrays, shifting local indices by per-partition offsets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.StateSpace
{
    /// <summary>
    /// A partition that is part of a partitioned state space.
    /// </summary>
    public sealed class Partition : IDisposable
    {
        /// <summary>
        /// Starting capacity of every in-memory array, and the floor used when doubling an array
        /// that EndStreaming trimmed to length 0, where doubling alone would stay at 0.
        /// </summary>
        private const int InitialSize = 8;

        /// <summary>
        /// Consulted for HasExitRates and UseRationalValues, and indexed by partition number to
        /// reach sibling partitions' fixup counts and fixups.
        /// </summary>
        private readonly PartitionedStateSpace stateSpace;
        private readonly int index;
        private readonly ICompressionAlgorithm compression;
        /// <summary>
        /// Indices of partitions targeted by this partition's cross branches, filled only through
        /// AddSuccessor. ResumeStreaming loads their fixups and Merge copies them into the
        /// partition descriptors.
        /// </summary>
        private readonly HashSet<int> successorIndices = new HashSet<int>();
        /// <summary>
        /// All three are null when the in-memory constructor is used; matrixFile == null is the
        /// test every method uses to choose between the array path and the file path.
        /// </summary>
        private readonly FileInfo matrixFile, queueFile, fixupFile;
        /// <summary>
        /// queueCount both counts entries enqueued since the queue was last read and generates
        /// placeholder numbers; fixupCount is how many ints LoadFixups reads back.
        /// </summary>
        private int queueCount, fixupCount;
        /// <summary>
        /// Running totals become local indices. The two "first" fields hold -1 until the first
        /// transition of the current state, or the first branch of the current transition, has been
        /// added, and are reset to -1 when that state or transition is closed.
        /// </summary>
        private long stateCount, firstTransitionIndex = -1, transitionCount, firstBranchIndex = -1, branchCount;
        private readonly int atomicPropositionCount, rewardCount;
        /// <summary>
        /// Each writer exists only while its phase is open; matrixWriter is opened by
        /// ResumeStreaming and closed by EndStreaming.
        /// </summary>
        private BinaryWriter queueWriter, fixupsWriter, matrixWriter;
        private Stream queueWriterStream, queueReaderStream, fixupsWriterStream, matrixStream;
        private BinaryReader queueReader;
        /// <summary>
        /// In-memory storage, allocated only by the first constructor and left null by the
        /// file-backed one. Arrays are over-allocated by doubling and trimmed to exact counts in
        /// EndStreaming.
        /// </summary>
        private State[] states;
        private double[] exitRates;
        private readonly BitSet[] atomicPropositions;
        private Transition[] transitions;
        private Branch[] branches;
        /// <summary>
        /// Only one of the two probability arrays is allocated, chosen by UseRationalValues;
        /// AddBranch and AddRationalBranch each throw when called in the other mode.
        /// </summary>
        private double[] doubleProbabilities;
        private Rational[] rationalProbabilities;
        /// <summary>
        /// One array per reward index, indexed by branch; an entry left at 0 means no reward and is
        /// never reported by StreamFromMemory.
        /// </summary>
        private readonly double[][] branchRewards;

        /// <summary>
        /// Initializes a new instance of the <see cref="Partition" /> class.
        /// </summary>
        /// <param name="stateSpace">The state space to which the partition belongs.</param>
        /// <param name="index">The index of the partition within the state space.</param>
        /// <param name="atomicPropositionCount">The number of atomic propositions.</param>
        /// <param name="rewardCount">The number of branch rewards.</param>
        public Partition(PartitionedStateSpace stateSpace, int index, int atomicPropositionCount, int rewardCount)
        {
            if (stateSpace == null)
                throw new ArgumentNullException(nameof(stateSpace));
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            if (atomicPropositionCount < 0)
                throw new ArgumentOutOfRangeException(nameof(atomicPropositionCount));
            if (rewardCount < 0)
                throw new ArgumentOutOfRangeException(nameof(rewardCount));

            this.stateSpace = stateSpace;
            this.index = index;

            // No folder is given, so every Add method writes into these arrays; exit rates get an
            // array only when the state space has them, and AddState checks for null.
            states = new State[InitialSize];
            if (stateSpace.HasExitRates)
                exitRates = new double[InitialSize];

            // One bit set per atomic proposition, indexed by local state index.
            atomicPropositions = new BitSet[atomicPropositionCount];
            for (var i = 0; i < atomicPropositions.Length; ++i)
                atomicPropositions[i] = new BitSet(InitialSize);

            // transitions holds each transition's first branch index, so the branch range of a
            // transition ends where the next one starts.
            transitions = new Transition[InitialSize];
            branches = new Branch[InitialSize];
            if (stateSpace.UseRationalValues)
                rationalProbabilities = new Rational[InitialSize];
            else
                doubleProbabilities = new double[InitialSize];

            // Reward arrays are created per reward index and grown independently by
            // AddBranchReward.
            branchRewards = new double[rewardCount][];
            for (var i = 0; i < branchRewards.Length; ++i)
                branchRewards[i] = new double[InitialSize];

            this.atomicPropositionCount = atomicPropositionCount;
            this.rewardCount = rewardCount;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Partition" /> class.
        /// </summary>
        /// <param name="stateSpace">The state space to which the partition belongs.</param>
        /// <param name="index">The index of the partition.</param>
        /// <param name="atomicPropositionCount">The number of atomic propositions.</param>
        /// <param name="rewardCount">The number of branch rewards.</param>
        /// <param name="folder">The folder where the partition file should be stored.</param>
        /// <param name="compression">The compression algorithm to use.</param>
        public Partition(PartitionedStateSpace stateSpace, int index, int atomicPropositionCount, int rewardCount, DirectoryInfo folder, ICompressionAlgorithm compression)
        {
            if (stateSpace == null)
                throw new ArgumentNullException(nameof(stateSpace));
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            if (atomicPropositionCount < 0)
                throw new ArgumentOutOfRangeException(nameof(atomicPropositionCount));
            if (rewardCount < 0)
                throw new ArgumentOutOfRangeException(nameof(rewardCount));
            // Unlike the in-memory constructor, no arrays are allocated here; every Add method
            // writes records to matrixWriter instead.
            if (folder == null)
                throw new ArgumentNullException(nameof(folder));
            if (compression == null)
                throw new ArgumentNullException(nameof(compression));

            this.stateSpace = stateSpace;
            this.index = index;
            this.compression = compression;

            // Names use a one-based number, so partition 0 uses "Partition 1 (Matrix).bin"; the
            // three files share the folder and differ only in their suffix.
            matrixFile = new FileInfo(Path.Combine(folder.FullName, "Partition " + (index + 1).ToString(CultureInfo.InvariantCulture) + " (Matrix).bin"));
            queueFile = new FileInfo(Path.Combine(folder.FullName, "Partition " + (index + 1).ToString(CultureInfo.InvariantCulture) + " (Queue).bin"));
            fixupFile = new FileInfo(Path.Combine(folder.FullName, "Partition " + (index + 1).ToString(CultureInfo.InvariantCulture) + " (Indices).bin"));

            this.atomicPropositionCount = atomicPropositionCount;
            this.rewardCount = rewardCount;
        }

        /// <summary>
        /// Number of states enqueued since the last CloseQueueRead.
        /// </summary>
        internal int QueueCount => queueCount;

        internal Disposer OpenQueueWrite()
        {
            // A compressed stream cannot be continued by appending a second one, so the queue
            // stays open for all writers until OpenQueueRead closes it.
            if (queueWriter != null)
                return new Disposer();

            // Append keeps any bytes already in the file instead of truncating them; Refresh
            // reloads the FileInfo's cached existence and length, which opening may have changed.
            queueWriter = new BinaryWriter(compression.WrapWriteStream(queueWriterStream = queueFile.Open(FileMode.Append, FileAccess.Write, FileShare.None)));
            queueFile.Refresh();

            // Only the call that actually opened the writer receives a disposer bound to
            // CloseQueueWrite; calls made while it is open receive a Disposer built with no
            // arguments.
            return new Disposer(CloseQueueWrite);
        }

        private void CloseQueueWrite()
        {
            // The writer is disposed before the file stream so its buffered output is written out
            // while the file is still open; Refresh keeps the cached FileInfo in step with the
            // final file.
            queueWriter.Dispose();
            queueWriter = null;
            queueWriterStream.Dispose();
            queueWriterStream = null;
            queueWriter = null;
            queueFile.Refresh();
        }

        internal Disposer OpenQueueRead()
        {
            // Closing a still-open writer first pushes everything written so far into the file, so
            // the reader sees all enqueued states.
            if (queueWriter != null)
                CloseQueueWrite();

            // OpenOrCreate yields an empty stream when nothing was ever enqueued and the file does
            // not exist yet.
            queueReader = new BinaryReader(compression.WrapReadStream(queueReaderStream = new FileStream(queueFile.FullName, FileMode.OpenOrCreate)));

            return new Disposer(CloseQueueRead);
        }

        private void CloseQueueRead()
        {
            queueReader.Dispose();
            queueReader = null;
            queueReaderStream.Dispose();
            queueReaderStream = null;
            // Reading consumes the queue: the file is deleted and queueCount returns to 0, so the
            // next EnqueueState again hands out -1 first.
            queueFile.Delete();
            queueCount = 0;
        }

        internal Disposer OpenFixupsWrite()
        {
            // Create truncates any earlier fixup file and the count restarts, so each round's
            // fixups replace the previous round's rather than adding to them.
            fixupCount = 0;
            fixupsWriter = new BinaryWriter(compression.WrapWriteStream(fixupsWriterStream = fixupFile.Open(FileMode.Create, FileAccess.Write, FileShare.None)));

            return new Disposer(CloseFixupsWrite);
        }

        private void CloseFixupsWrite()
        {
            fixupsWriter.Dispose();
            fixupsWriter = null;
            fixupsWriterStream.Dispose();
            fixupsWriterStream = null;
            // Refresh makes the FileInfo reflect the file just closed.
            fixupFile.Refresh();
        }

        /// <summary>
        /// The k-th call (counting from 0) records the final index of queue entry k, which
        /// FixupCrossBranch later substitutes for placeholder -k-1; the order of calls therefore
        /// has to match the order of entries.
        /// </summary>
        internal void WriteFixup(int newIndex)
        {
            fixupsWriter.Write(newIndex);
            ++fixupCount;
        }

        /// <summary>
        /// Appends a state to the queue opened by <see cref="OpenQueueWrite"/>. The state's index
        /// is known only once the queue has been read, so a placeholder is returned: queue entry k
        /// gives -k-1, which <see cref="FixupCrossBranch"/> later replaces by fixup k.
        /// </summary>
        internal int EnqueueState<T>(ref T state) where T : struct, IState<T>
        {
            state.Serialize(queueWriter);
            // Pre-increment makes the first placeholder -1 rather than 0, so a placeholder can
            // never be confused with the valid local index 0; the second entry gives -2, and so
            // on.
            return -(++queueCount);
        }

        /// <summary>
        /// Reads the next state from the queue opened by <see cref="OpenQueueRead"/>, in the order
        /// in which the states were enqueued.
        /// </summary>
        internal void DequeueState<T>(out T state) where T : struct, IState<T>
        {
            // Assigning default satisfies definite assignment for the out parameter before
            // Deserialize is called on it.
            state = default;
            state.Deserialize(queueReader);
        }

        /// <summary>
        /// Called on a successor partition by ResumeStreaming; that partition's fixup writer must
        /// already be closed, because it holds the file with FileShare.None.
        /// </summary>
        private int[] LoadFixups()
        {
            using var input = new FileStream(fixupFile.FullName, FileMode.Open);
            using var decompressed = compression.WrapReadStream(input);
            using var reader = new BinaryReader(decompressed);

            // Reads exactly fixupCount ints in the order WriteFixup wrote them; e.g. after three
            // calls the array holds the indices for placeholders -1, -2 and -3 at positions 0, 1
            // and 2.
            var newIndices = new int[fixupCount];
            for (var i = 0; i < newIndices.Length; ++i)
                newIndices[i] = reader.ReadInt32();

            return newIndices;
        }

        internal void DeleteQueuesAndFixups()
        {
            // Best-effort cleanup: a failed delete is swallowed, and the null checks cover
            // in-memory partitions, which have no files.
            if (queueFile != null)
            {
                try
                {
                    queueFile.Delete();
                }
                catch { }
            }

            if (fixupFile != null)
            {
                try
                {
                    fixupFile.Delete();
                }
                catch { }
            }
        }

        /// <summary>
        /// Resumes the streaming of the state space.
        /// </summary>
        /// <returns>The disposer that performs cleanup after the state space has been completely streamed.</returns>
        public Disposer ResumeStreaming()
        {
            // Determine whether all cross-branch targets already have their actual state index.
            // A compressed matrix is always copied, since appending would start a second
            // compressed stream that reading does not continue into.
            if (successorIndices.All(si => stateSpace[si].fixupCount == 0)
                && (matrixFile == null || !matrixFile.Exists || compression == CompressionAlgorithm.Uncompressed))
            {
                // Yes: we do not care about state partition indices in branches.
                if (matrixFile != null)
                {
                    // Appending keeps the records already written; the stream stays open, and
                    // every Add call writes into it until EndStreaming closes it.
                    matrixStream = matrixFile.Open(FileMode.Append, FileAccess.Write, FileShare.None);
                    matrixWriter = new BinaryWriter(compression.WrapWriteStream(matrixStream));
                }
            }
            else
            {
                // No: part of the matrix already written to file uses a stale index for
                // one or more state partitions of cross-branch targets. Fix up these
                // indices by copying the file.
                var successorFixups = new Dictionary<int, int[]>();
                // Each successor's fixups are loaded whole and keyed by partition index, which is
                // what FixupCrossBranch looks up with the target partition read from the stream.
                foreach (var si in successorIndices)
                    successorFixups.Add(si, stateSpace[si].LoadFixups());

                // The old matrix is renamed and replayed record by record into a new file of the
                // same name; records are copied unchanged except for the target index of cross
                // branches.
                File.Move(matrixFile.FullName, matrixFile.FullName + ".bak");
                using var backupFile = new FileStream(matrixFile.FullName + ".bak", FileMode.Open);
                using var backupDecompressed = compression.WrapReadStream(backupFile);
                using var backup = new BinaryReader(backupDecompressed);

                matrixStream = matrixFile.Open(FileMode.Create, FileAccess.Write, FileShare.None);
                matrixWriter = new BinaryWriter(compression.WrapWriteStream(matrixStream));

                // The loop ends only when reading the next type byte hits the end of the stream; a
                // record cut off inside its payload throws from the payload read instead.
                while (true)
                {
                    byte type;
                    try
                    {
                        type = backup.ReadByte();
                    }
                    catch (EndOfStreamException) { break; }

                    // The type byte is copied first; each case then copies exactly the payload
                    // that the Add methods write after that code, so the reader stays aligned with
                    // record boundaries.
                    matrixWriter.Write(type);

                    switch (type)
                    {
                        // Same-partition branch with probability 1: only the target index follows.
                        case 0:
                            matrixWriter.Write(backup.ReadInt32());
                            break;

                        // Same-partition branch with an explicit probability, read as a Rational
                        // or a double by the same flag the writer used, then the target index.
                        case 1:
                            if (stateSpace.UseRationalValues)
                                Rational.Deserialize(backup).Serialize(matrixWriter);
                            else
                                matrixWriter.Write(backup.ReadDouble());

                            matrixWriter.Write(backup.ReadInt32());
                            break;

                        // Cross branch with probability 1: partition and target index follow, and
                        // the index may need replacing.
                        case 2:
                            FixupCrossBranch(backup, successorFixups);
                            break;

                        // Cross branch with an explicit probability, followed by partition and
                        // target index.
                        case 3:
                            if (stateSpace.UseRationalValues)
                                Rational.Deserialize(backup).Serialize(matrixWriter);
                            else
                                matrixWriter.Write(backup.ReadDouble());

                            FixupCrossBranch(backup, successorFixups);
                            break;

                        // Transition end carries no payload.
                        case 4:
                            break;

                        // State end without an exit rate carries no payload.
                        case 5:
                            break;

                        // State end with an exit rate: one double follows.
                        case 6:
                            matrixWriter.Write(backup.ReadDouble());
                            break;

                        // Atomic proposition with index 64 or higher: int index and bool value
                        // follow.
                        case 7:
                            matrixWriter.Write(backup.ReadInt32());
                            matrixWriter.Write(backup.ReadBoolean());
                            break;

                        // Reward with index 32 or higher: int index and double value follow.
                        case 8:
                            matrixWriter.Write(backup.ReadInt32());
                            matrixWriter.Write(backup.ReadDouble());
                            break;

                        // Codes 9 to 31 are not written by any Add method and are rejected. Of the
                        // remaining codes, only 96 to 127 (reward with an explicit value) carry a
                        // double; 32 to 95 (reward 0 or 1) and 128 to 255 (packed atomic
                        // propositions) are the byte alone.
                        default:
                            if (type < 32)
                                throw new InvalidOperationException();

                            if (type >= 96 && type < 128)
                                matrixWriter.Write(backup.ReadDouble());

                            break;
                    }
                }

                // Disposed explicitly so the backup file is closed before it is deleted; the using
                // declarations dispose them again at the end of the block, which streams allow.
                backup.Dispose();
                backupDecompressed.Dispose();
                backupFile.Dispose();
                File.Delete(matrixFile.FullName + ".bak");
            }

            // The matrix writer, when there is one, stays open after this returns; disposing the
            // returned Disposer runs EndStreaming.
            return new Disposer(EndStreaming);
        }

        /// <summary>
        /// Reads the target partition, then the target index, and writes both to the new matrix. A
        /// negative index is a queue placeholder: -3, for instance, becomes
        /// successorFixups[partition][2].
        /// </summary>
        private void FixupCrossBranch(BinaryReader matrixReader, Dictionary<int, int[]> successorFixups)
        {
            var ti = matrixReader.ReadInt32();
            matrixWriter.Write(ti);
            var si = matrixReader.ReadInt32();
            matrixWriter.Write(si >= 0 ? si : successorFixups[ti][-si - 1]);
        }

        /// <summary>
        /// Runs when the Disposer from ResumeStreaming is disposed and finishes the current
        /// streaming round.
        /// </summary>
        private void EndStreaming()
        {
            // If this partition has no backing file, all partial state space describes have been
            // written into memory in this partition's native state space description.
            // Reduce memory usage by resizing all arrays to fit their contents.
            if (matrixFile == null)
            {
                // Resize returns copies cut to the exact counts, so StreamFromMemory can iterate
                // over array lengths.
                states = states.Resize(stateCount);
                if (stateSpace.HasExitRates)
                    exitRates = exitRates.Resize(stateCount);
                foreach (var ap in atomicPropositions)
                    ap.Resize(stateCount);
                // One slot beyond the last transition holds branchCount, so every transition's
                // branch range ends at transitions[ti + 1]; e.g. 3 transitions over 7 branches
                // give a 4-element array ending in 7. A resumed AddTransition writes at index
                // transitionCount and so overwrites this slot.
                transitions = transitions.Resize(transitionCount + 1);
                transitions[transitions.Length - 1] = (Transition)branchCount;
                branches = branches.Resize(branchCount);
                if (stateSpace.UseRationalValues)
                    rationalProbabilities = rationalProbabilities.Resize(branchCount);
                else
                    doubleProbabilities = doubleProbabilities.Resize(branchCount);
                for (var i = 0; i < branchRewards.Length; ++i)
                    branchRewards[i] = branchRewards[i].Resize(branchCount);
            }
            else
            {
                // Closing the writer flushes the last records; Refresh updates the cached length
                // that SizeOnDisk reports.
                matrixWriter.Dispose();
                matrixWriter = null;
                matrixStream.Dispose();
                matrixStream = null;
                matrixFile.Refresh();
            }
        }

        /// <summary>
        /// Adds a state to this partition.
        /// </summary>
        public void AddState(double exitRate = double.NaN)
        {
            if (matrixFile == null)
            {
                // Grows by doubling; Math.Max covers an array trimmed to length 0, and exitRates
                // is resized to the same length to keep indices aligned with states.
                if (states.Length == stateCount)
                {
                    var newLength = Math.Max(InitialSize, checked(states.Length * 2));
                    Array.Resize(ref states, newLength);
                    if (exitRates != null)
                        Array.Resize(ref exitRates, newLength);
                }

                // The state closes the transitions added since the previous state. Example: with
                // transitionCount 5 before two AddTransition calls, firstTransitionIndex is 5 and
                // transitionCount 7, giving count 2 starting at 5. A state without transitions
                // gets count 0 and index -1.
                states[stateCount] = new State(firstTransitionIndex == -1 ? 0 : (int)(transitionCount - firstTransitionIndex),
                    firstTransitionIndex);
                if (exitRates != null)
                    exitRates[stateCount] = exitRate;
            }
            else
            {
                // NaN means no exit rate and costs one byte (code 5); any other value is written
                // as code 6 followed by the double.
                if (double.IsNaN(exitRate))
                {
                    matrixWriter.Write((byte)5);
                }
                else
                {
                    matrixWriter.Write((byte)6);
                    matrixWriter.Write(exitRate);
                }
            }

            // Reset so the next AddTransition marks the start of the next state's transitions.
            firstTransitionIndex = -1;
            ++stateCount;
        }

        /// <summary>
        /// Adds an atomic proposition to the current state.
        /// </summary>
        /// <param name="atomicPropositionIndex">The index of the atomic proposition.</param>
        /// <param name="value">Flags whether the atomic proposition is true in the state.</param>
        public void AddAtomicProposition(int atomicPropositionIndex, bool value)
        {
            if (matrixFile == null)
            {
                // Written at stateCount, the index the next AddState will take, so propositions
                // come before the state they belong to; the bit set grows to max(8, 2 ×
                // stateCount).
                if (atomicPropositions[atomicPropositionIndex].Length <= stateCount)
                    atomicPropositions[atomicPropositionIndex].Resize(Math.Max(InitialSize, checked(stateCount * 2)));

                atomicPropositions[atomicPropositionIndex][stateCount] = value;
            }
            else
            {
                // Indices up to 63 fit in one byte: 128 + index for false, 192 + index for true,
                // so index 5 true gives 197, and StreamFromFile recovers 5 as 197 - 192. Larger
                // indices use code 7 with an int and a bool.
                if (atomicPropositionIndex >= 64)
                {
                    matrixWriter.Write((byte)7);
                    matrixWriter.Write(atomicPropositionIndex);
                    matrixWriter.Write(value);
                }
                else
                {
                    matrixWriter.Write((byte)((value ? 192 : 128) + atomicPropositionIndex));
                }
            }
        }

        /// <summary>
        /// Adds a transition to the current state.
        /// </summary>
        public void AddTransition()
        {
            if (matrixFile == null)
            {
                // No Math.Max is needed: the array starts at 8, and after EndStreaming it keeps at
                // least the sentinel slot, so its length is never 0 here.
                if (transitions.Length == transitionCount)
                    Array.Resize(ref transitions, checked(transitions.Length * 2));

                // Stores the first of the branches added since the previous transition, or -1 if
                // none were added.
                transitions[transitionCount] = (Transition)firstBranchIndex;
            }
            else
            {
                matrixWriter.Write((byte)4);
            }

            // The first transition after a state sets the state's starting index; later ones leave
            // it.
            if (firstTransitionIndex == -1)
                firstTransitionIndex = transitionCount;
            // Reset so the next AddBranch marks the start of the next transition's branches.
            firstBranchIndex = -1;
            ++transitionCount;
        }

        /// <summary>
        /// Adds a (non-rational) branch to the current transition.
        /// </summary>
        /// <param name="probability">The probability value.</param>
        /// <param name="targetStatePartition">The index of the target state's partition.</param>
        /// <param name="targetStateIndexInPartition">The index of the target state within the partition.</param>
        public void AddBranch(double probability, int targetStatePartition, int targetStateIndexInPartition)
        {
            if (stateSpace.UseRationalValues)
                throw new InvalidOperationException();

            if (matrixFile == null)
            {
                // The probability array grows together with branches so both share the branch
                // index.
                if (branches.Length == branchCount)
                {
                    var newLength = Math.Max(InitialSize, checked(branches.Length * 2));
                    Array.Resize(ref branches, newLength);
                    Array.Resize(ref doubleProbabilities, newLength);
                }

                branches[branchCount] = new Branch(targetStatePartition, targetStateIndexInPartition);
                doubleProbabilities[branchCount] = probability;
            }
            else
            {
                // Cross-partition branches (codes 2, 3) also carry the target partition;
                // same-partition branches (codes 0, 1) omit it, and StreamFromFile supplies this
                // partition's index. An even code means probability exactly 1 with no value
                // stored.
                if (targetStatePartition != index)
                {
                    if (probability == 1)
                    {
                        matrixWriter.Write((byte)2);
                    }
                    else
                    {
                        matrixWriter.Write((byte)3);
                        matrixWriter.Write(probability);
                    }

                    matrixWriter.Write(targetStatePartition);
                }
                else
                {
                    if (probability == 1)
                    {
                        matrixWriter.Write((byte)0);
                    }
                    else
                    {
                        matrixWriter.Write((byte)1);
                        matrixWriter.Write(probability);
                    }
                }

                // Written last for every kind, so FixupCrossBranch finds it right after the
                // partition. For a cross branch it may be a negative placeholder from
                // EnqueueState, which ResumeStreaming later replaces with the real index.
                matrixWriter.Write(targetStateIndexInPartition);
            }

            // The first branch after a transition is recorded so that AddTransition can store it.
            if (firstBranchIndex == -1)
                firstBranchIndex = branchCount;
            ++branchCount;
        }

        /// <summary>
        /// Adds a (rational) branch to the current transition.
        /// </summary>
        /// <param name="probability">The probability value.</param>
        /// <param name="targetStatePartition">The index of the target state's partition.</param>
        /// <param name="targetStateIndex">The index of the target state.</param>
        public void AddRationalBranch(Rational probability, int targetStatePartition, int targetStateIndex)
        {
            if (!stateSpace.UseRationalValues)
                throw new InvalidOperationException();

            if (matrixFile == null)
            {
                if (branches.Length == branchCount)
                {
                    var newLength = Math.Max(InitialSize, checked(branches.Length * 2));
                    Array.Resize(ref branches, newLength);
                    Array.Resize(ref rationalProbabilities, newLength);
                }

                branches[branchCount] = new Branch(targetStatePartition, targetStateIndex);
                rationalProbabilities[branchCount] = probability;
            }
            else
            {
                // Same byte layout as AddBranch, with the probability serialized as a Rational;
                // any reader must know UseRationalValues to read it back, as ResumeStreaming and
                // StreamFromFile do.
                if (targetStatePartition != index)
                {
                    if (probability == 1)
                    {
                        matrixWriter.Write((byte)2);
                    }
                    else
                    {
                        matrixWriter.Write((byte)3);
                        probability.Serialize(matrixWriter);
                    }

                    matrixWriter.Write(targetStatePartition);
                }
                else
                {
                    if (probability == 1)
                    {
                        matrixWriter.Write((byte)0);
                    }
                    else
                    {
                        matrixWriter.Write((byte)1);
                        probability.Serialize(matrixWriter);
                    }
                }

                matrixWriter.Write(targetStateIndex);
            }

            // Branch counting is shared with AddBranch, so indices continue across both methods.
            if (firstBranchIndex == -1)
                firstBranchIndex = branchCount;
            ++branchCount;
        }

        /// <summary>
        /// Adds a (non-zero) reward to the current branch.
        /// </summary>
        /// <param name="rewardIndex">The index of the reward.</param>
        /// <param name="value">The value of the reward.</param>
        public void AddBranchReward(int rewardIndex, double value)
        {
            if (matrixFile == null)
            {
                // Written at branchCount, the index of the branch about to be added, so rewards
                // precede their branch; each array grows on its own, and EndStreaming brings all
                // of them to length branchCount.
                if (branchRewards[rewardIndex].Length <= branchCount)
                    branchRewards[rewardIndex] = branchRewards[rewardIndex].Resize(Math.Max(InitialSize, checked(branchCount * 2)));

                branchRewards[rewardIndex][branchCount] = value;
            }
            else
            {
                // Indices up to 31 fit in one byte: 32 + i for value 0, 64 + i for value 1, 96 + i
                // followed by the double otherwise. Reward 3 with 2.5 gives byte 99 and a double,
                // reward 3 with 1 gives byte 67 alone; larger indices use code 8.
                if (rewardIndex >= 32)
                {
                    matrixWriter.Write((byte)8);
                    matrixWriter.Write(rewardIndex);
                    matrixWriter.Write(value);
                }
                else if (value == 0)
                {
                    matrixWriter.Write((byte)(32 + rewardIndex));
                }
                else if (value == 1)
                {
                    matrixWriter.Write((byte)(64 + rewardIndex));
                }
                else
                {
                    matrixWriter.Write((byte)(96 + rewardIndex));
                    matrixWriter.Write(value);
                }
            }
        }

        /// <summary>
        /// Streams the state space the be built.
        /// </summary>
        /// <param name="processState">The function to call when encountering a state.</param>
        /// <param name="processAtomicProposition">The function to call when encountering an atomic proposition.</param>
        /// <param name="processTransition">The function to call when encountering a transition.</param>
        /// <param name="processDoubleBranch">The function to call when encountering a (non-rational) branch.</param>
        /// <param name="processRationalBranch">The function to call when encountering a rational branch.</param>
        /// <param name="processReward">The function to call when encountering a (non-zero) reward.</param>
        public void StreamRead(StateHandler processState, AtomicPropositionHandler processAtomicProposition,
            TransitionHandler processTransition, DoubleBranchHandler processDoubleBranch, RationalBranchHandler processRationalBranch,
            RewardHandler processReward)
        {
            // Both paths report local indices and call the callbacks in the order the Add methods
            // were called.
            if (matrixFile == null)
                StreamFromMemory(processState, processAtomicProposition, processTransition, processDoubleBranch, processRationalBranch, processReward);
            else
                StreamFromFile(processState, processAtomicProposition, processTransition, processDoubleBranch, processRationalBranch, processReward);
        }

        private void StreamFromMemory(StateHandler processState, AtomicPropositionHandler processAtomicProposition,
            TransitionHandler processTransition, DoubleBranchHandler processDoubleBranch, RationalBranchHandler processRationalBranch,
            RewardHandler processReward)
        {
            // Iterates to states.Length, which equals stateCount only after EndStreaming has
            // trimmed the arrays.
            for (var si = 0L; si < states.Length; ++si)
            {
                for (var ti = states[si].TransitionIndex; ti < states[si].TransitionIndex + states[si].TransitionCount; ++ti)
                {
                    // A transition's branches run from its own first branch up to the next
                    // transition's first branch, or the sentinel for the last one.
                    for (var bi = (long)transitions[ti]; bi < (long)transitions[ti + 1]; ++bi)
                    {
                        // Only non-zero rewards are reported, each before its branch, matching the
                        // order in the file.
                        for (var i = 0; i < branchRewards.Length; ++i)
                            if (branchRewards[i][bi] != 0)
                                processReward(bi, i, branchRewards[i][bi]);

                        if (stateSpace.UseRationalValues)
                            processRationalBranch(bi, branches[bi], rationalProbabilities[bi]);
                        else
                            processDoubleBranch(bi, branches[bi], doubleProbabilities[bi]);
                    }

                    processTransition(ti, transitions[ti]);
                }

                // Only true propositions are reported; a false one is simply absent from the
                // callbacks.
                for (var ci = 0; ci < atomicPropositions.Length; ++ci)
                    if (atomicPropositions[ci][si])
                        processAtomicProposition(si, ci, true);

                // exitRates is null when the state space has no exit rates, so NaN is passed,
                // matching code 5 on the file path.
                processState(si, states[si], exitRates?[si] ?? double.NaN);
            }
        }

        private void StreamFromFile(StateHandler processState, AtomicPropositionHandler processAtomicProposition,
            TransitionHandler processTransition, DoubleBranchHandler processDoubleBranch, RationalBranchHandler processRationalBranch,
            RewardHandler processReward)
        {
            // Indices are not stored in the file; they are recovered by counting records, each
            // branch, transition and state record taking the next bi, ti or si.
            var si = 0;
            var ti = 0;
            var bi = 0;

            // Process the entire instruction stream.
            using var input = new FileStream(matrixFile.FullName, FileMode.Open);
            using var decompressed = compression.WrapReadStream(input);
            using var matrixReader = new BinaryReader(decompressed);

            while (true)
            {
                byte type;
                try
                {
                    type = matrixReader.ReadByte();
                }
                catch (EndOfStreamException)
                {
                    break;
                }

                // The top three bits select the group: 0 holds codes 0 to 8; 1, 2 and 3 are
                // rewards with value 0, value 1 and an explicit value; 4 and 5 are false
                // propositions, 6 and 7 true ones.
                switch (type >> 5)
                {
                    case 0:
                        switch (type)
                        {
                            case 0:
                            case 1:
                            case 2:
                            case 3:
                                {
                                    if (stateSpace.UseRationalValues)
                                    {
                                        // Even codes (0, 2) mean probability 1 with no stored
                                        // value, and codes 0 and 1 take this partition's own
                                        // index; code 3, for example, reads a probability, then a
                                        // partition, then the target index.
                                        var probability = (type & 1) == 0 ? (Rational)1 : Rational.Deserialize(matrixReader);
                                        var targetPartition = type <= 1 ? index : matrixReader.ReadInt32();
                                        var targetStateIndex = matrixReader.ReadInt32();

                                        processRationalBranch(bi, new Branch(targetPartition, targetStateIndex), probability);
                                    }
                                    else
                                    {
                                        var probability = (type & 1) == 0 ? 1.0 : matrixReader.ReadDouble();
                                        var targetPartition = type <= 1 ? index : matrixReader.ReadInt32();
                                        var targetStateIndex = matrixReader.ReadInt32();

                                        processDoubleBranch(bi, new Branch(targetPartition, targetStateIndex), probability);
                                    }

                                    // Uses the same fields as the Add methods; each transition
                                    // record resets firstBranchIndex and each state record resets
                                    // firstTransitionIndex to -1.
                                    if (firstBranchIndex == -1)
                                        firstBranchIndex = bi;
                                    ++bi;
                                }
                                break;

                            case 4:
                                {
                                    // The transition carries the first branch index seen since the
                                    // previous transition, or -1.
                                    processTransition(ti, new Transition(firstBranchIndex));

                                    if (firstTransitionIndex == -1)
                                        firstTransitionIndex = ti;
                                    firstBranchIndex = -1;
                                    ++ti;
                                }
                                break;

                            case 5:
                            case 6:
                                {
                                    // Same count and start formula as AddState; code 6 reads the
                                    // exit rate that follows, code 5 means none.
                                    processState(si,
                                        new State(firstTransitionIndex == -1 ? 0 : (int)(ti - firstTransitionIndex),
                                        firstTransitionIndex), type == 5 ? double.NaN : matrixReader.ReadDouble());

                                    firstTransitionIndex = -1;
                                    ++si;
                                }
                                break;

                            case 7:
                                {
                                    // This local shadows the partition's index field; it is the
                                    // proposition index, and only a true value is reported.
                                    var index = matrixReader.ReadInt32();
                                    var value = matrixReader.ReadBoolean();
                                    if (value)
                                        processAtomicProposition(si, index, true);
                                }
                                break;

                            case 8:
                                {
                                    // Escape record for reward indices of 32 and above; a zero
                                    // value is not reported.
                                    var index = matrixReader.ReadInt32();
                                    var value = matrixReader.ReadDouble();
                                    if (value != 0)
                                        processReward(bi, index, value);
                                }
                                break;

                            default:
                                if (type >= 32 && type < 32 + rewardCount)
                                    break;

                                if (type >= 64 && type < 64 + rewardCount)
                                    processReward(bi, type - 64, 1);

                                else if (type >= 96 && type < 96 + rewardCount)
                                {
                                    var value = matrixReader.ReadDouble();
                                    if (value != 0)
                                        processReward(bi, type - 96, value);
                                }
                                else
                                    throw new InvalidOperationException();

                                break;
                        }

                        break;

                    // Codes 32 to 63 encode value 0, which is not reported.
                    case 1:
                        // Do nothing; reward = 0.
                        break;

                    case 2:
                        // The reward index is the low five bits, e.g. byte 67 is reward 3 with
                        // value 1.
                        processReward(bi, type - 64, 1);
                        break;

                    // Explicit value follows; for byte 99 it belongs to reward 3.
                    case 3:
                        {
                            var value = matrixReader.ReadDouble();
                            if (value != 0)
                                processReward(bi, type - 96, value);
                        }
                        break;

                    // Codes 128 to 159: false propositions are not reported.
                    case 4:
                        // Do nothing.
                        break;

                    // Codes 160 to 191: likewise false propositions.
                    case 5:
                        // Do nothing.
                        break;

                    case 6:
                    case 7:
                        // Codes 192 to 255: proposition index is the byte minus 192, e.g. 197
                        // gives 5.
                        processAtomicProposition(si, type - 192, true);
                        break;
                }
            }
        }

        /// <summary>
        /// Merges the current state space partitions into a full state space.
        /// </summary>
        /// <param name="partitions">The partitions to merge.</param>
        /// <param name="operationState">The current operation state.</param>
        /// <param name="experimentStatusString">The experimentStatusString to show in the operation state.</param>
        public static unsafe StateSpace Merge(Partition[] partitions, OperationState operationState, string experimentStatusString)
        {
            // The status text is kept in a variable because the status callback appends progress
            // details to it while merging.
            var partitionStatusString = $"Merging state space{experimentStatusString}";
            if (operationState != null)
                operationState.Status = partitionStatusString + "...";

            // The first partition's matrix folder decides where the merged arrays live; in-memory
            // partitions give null and the arrays are allocated in memory.
            var folder = partitions[0].matrixFile?.Directory;
            var hasExitRates = partitions[0].stateSpace.HasExitRates;
            var useRationalValues = partitions[0].stateSpace.UseRationalValues;

            Memory<State> stateMem = null;
            Memory<double> exitRateMem = null;
            Memory<byte>[] apMem = null;
            Memory<Transition> transitionMem = null;
            Memory<Branch> branchMem = null;
            Memory<Rational> rationalProbabilityMem = null;
            Memory<double> doubleProbabilityMem = null;
            Memory<double>[] rewardMem = null;

            try
            {
                // Acyclic is reported only if the partition graph is acyclic and every successor
                // index is greater than its partition's own, i.e. partitions are already in
                // topological order.
                var acyclic = partitions[0].stateSpace.PartitionGraphIsAcyclic &&
                    Enumerable.Range(0, partitions[0].stateSpace.PartitionCount).All(i => partitions[0].stateSpace[i].SuccessorIndices.All(si => si > i));

                #region Allocate unified state space arrays of proper sizes.
                // Prefix sums turn local indices into global ones: partitions with 3, 5 and 2
                // states get state offsets 0, 3 and 8 and a total of 10; transitions and branches
                // are handled the same way.
                var stateOffsets = new long[partitions.Length];
                var transitionOffsets = new long[partitions.Length];
                var branchOffsets = new long[partitions.Length];

                var atomicPropositionCount = partitions[0].atomicPropositionCount;
                var stateCount = 0L;
                var transitionCount = 0L;
                var branchCount = 0L;
                for (var i = 0; i < partitions.Length; ++i)
                {
                    stateOffsets[i] = stateCount;
                    stateCount += partitions[i].stateCount;

                    transitionOffsets[i] = transitionCount;
                    transitionCount += partitions[i].transitionCount;

                    branchOffsets[i] = branchCount;
                    branchCount += partitions[i].branchCount;
                }

                StateSpace.Partition[] stateSpacePartitions;
                {
                    // Each descriptor gets its offset and size; the last size comes from the
                    // total, e.g. 10 - 8 = 2 for the example above.
                    stateSpacePartitions = new StateSpace.Partition[stateOffsets.Length];
                    for (var i = 0; i < stateSpacePartitions.Length; ++i)
                        stateSpacePartitions[i] = new StateSpace.Partition(i, stateOffsets[i],
                            (i == (stateSpacePartitions.Length - 1) ? stateCount : stateOffsets[i + 1]) - stateOffsets[i],
                            partitions[i].SuccessorIndices.ToArray(), null);
                }

                #region Allocate state arrays.
                // One memory block per atomic proposition and per reward index, sized like the
                // arrays they replace.
                apMem = new Memory<byte>[atomicPropositionCount];
                rewardMem = new Memory<double>[partitions[0].rewardCount];
                if (folder == null)
                {
                    stateMem = new Memory<State>(stateCount, false);

                    if (hasExitRates)
                        exitRateMem = new Memory<double>(stateCount, false);

                    for (var i = 0; i < apMem.Length; ++i)
                        apMem[i] = new Memory<byte>(UnsafeBitSet.SizeOf(stateCount), true);

                    // One extra transition slot for the end sentinel written after all partitions
                    // are merged.
                    transitionMem = new Memory<Transition>(transitionCount + 1, false);

                    branchMem = new Memory<Branch>(branchCount, false);

                    if (useRationalValues)
                        rationalProbabilityMem = new Memory<Rational>(branchCount, false);
                    else
                        doubleProbabilityMem = new Memory<double>(branchCount, false);

                    for (var i = 0; i < rewardMem.Length; ++i)
                        rewardMem[i] = new Memory<double>(branchCount, true);
                }
                else
                {
                    // With a folder, each merged array gets its own file; CreateNew means an
                    // existing file of the same name makes this fail.
                    stateMem = new Memory<State>(stateCount, Path.Combine(folder.FullName, "States.bin"), FileMode.CreateNew, false, true);

                    if (hasExitRates)
                        exitRateMem = new Memory<double>(stateCount, Path.Combine(folder.FullName, "Exit rates.bin"), FileMode.CreateNew, false, true);

                    for (var i = 0; i < apMem.Length; ++i)
                        apMem[i] = new Memory<byte>(UnsafeBitSet.SizeOf(stateCount), Path.Combine(folder.FullName,
                            "AP " + i.ToString(CultureInfo.InvariantCulture) + ".bin"), FileMode.CreateNew, true, true);

                    transitionMem = new Memory<Transition>(transitionCount + 1, Path.Combine(folder.FullName, "Transitions.bin"),
                        FileMode.CreateNew, false, true);

                    branchMem = new Memory<Branch>(branchCount, Path.Combine(folder.FullName, "Branches.bin"), FileMode.CreateNew, false, true);

                    if (useRationalValues)
                        rationalProbabilityMem = new Memory<Rational>(branchCount, Path.Combine(folder.FullName, "Probabilities.bin"),
                            FileMode.CreateNew, false, true);
                    else
                        doubleProbabilityMem = new Memory<double>(branchCount, Path.Combine(folder.FullName, "Probabilities.bin"),
                            FileMode.CreateNew, false, true);

                    for (var i = 0; i < rewardMem.Length; ++i)
                        rewardMem[i] = new Memory<double>(branchCount, Path.Combine(folder.FullName, "Reward " +
                            i.ToString(CultureInfo.InvariantCulture) + ".bin"), FileMode.CreateNew, true, true);
                }
                #endregion

                // -1 means no partition has started yet, and the status callback then omits the
                // count.
                var stateCnt = -1L;
                var pi = 0;
                // Declared here with null because a null-conditional GetPointer call would leave
                // an out variable not definitely assigned; each stays null when its optional
                // memory was not allocated.
                double* newExitRates = null;
                Rational* newRationalProbabilities = null;
                double* newDoubleProbabilities = null;

                #region Merge partitions.
                using (stateMem.GetPointer(out var newStates))
                using (exitRateMem?.GetPointer(out newExitRates))
                using (apMem.GetPointer(out var newAtomicPropositions))
                using (transitionMem.GetPointer(out var newTransitions))
                using (branchMem.GetPointer(out var newBranches))
                using (rationalProbabilityMem?.GetPointer(out newRationalProbabilities))
                using (doubleProbabilityMem?.GetPointer(out newDoubleProbabilities))
                using (rewardMem.GetPointer(out var newRewards))
                using (operationState?.SetStatusCallback(() => partitionStatusString + (stateCnt == -1L ? string.Empty : $" ({(partitions.Length == 1 ? string.Empty : "partition " + (pi + 1).ToString(CultureInfo.InvariantCulture) + "/" + partitions.Length.ToString(CultureInfo.InvariantCulture) + ", ")}{stateCnt.ShortenNumber()} states merged)") + "..."))
                using (operationState?.SetProgressCallback(() => (float)stateCnt / stateCount))
                {
                    // Wraps each raw proposition pointer as a bit set covering all merged states.
                    var newAtomicPropositionsWrapper = new UnsafeBitSet[newAtomicPropositions.Length];
                    for (var i = 0; i < newAtomicPropositionsWrapper.Length; ++i)
                        newAtomicPropositionsWrapper[i] = new UnsafeBitSet(newAtomicPropositions[i], stateCount);

                    while (pi < partitions.Length)
                    {
                        operationState?.CancellationToken.ThrowIfCancellationRequested();

                        // The using disposes each partition once it has been streamed, deleting
                        // its matrix file. The callbacks read pi, which does not change during the
                        // synchronous StreamRead.
                        using (var partition = partitions[pi])
                        {
                            // Counts states merged in the current partition, for the status text.
                            stateCnt = 0;
                            partition.StreamRead(
                                (stateIndex, state, exitRate) =>
                                {
                                    // The state and its first transition move by this partition's
                                    // state and transition offsets.
                                    newStates[stateOffsets[pi] + stateIndex] = new State(state.TransitionCount,
                                        state.TransitionIndex + transitionOffsets[pi]);

                                    if (newExitRates != null)
                                        newExitRates[stateOffsets[pi] + stateIndex] = exitRate;

                                    ++stateCnt;
                                },
                                (stateIndex, atomicPropositionIndex, value) => newAtomicPropositionsWrapper[atomicPropositionIndex][stateOffsets[pi] + stateIndex] = value,
                                (transitionIndex, transition) => newTransitions[transitionOffsets[pi] + transitionIndex] =
                                    new Transition(transition.BranchIndex + branchOffsets[pi]),
                                (branchIndex, branch, probability) =>
                                {
                                    // Targets may lie in another partition, so that partition's
                                    // offset is used: local index 2 in a partition at offset 3
                                    // becomes global state 5.
                                    newBranches[branchOffsets[pi] + branchIndex] = new Branch(
                                        branch.TargetStateIndexInPartition + stateOffsets[branch.TargetStatePartition]);
                                    // StreamRead calls the double or rational callback according
                                    // to UseRationalValues, the flag that chose which probability
                                    // memory exists, so only the allocated pointer is written.
                                    newDoubleProbabilities[branchOffsets[pi] + branchIndex] = probability;
                                },
                                (branchIndex, branch, probability) =>
                                {
                                    // Same target translation as the double case.
                                    newBranches[(branchOffsets[pi] + branchIndex)] = new Branch(
                                        branch.TargetStateIndexInPartition + stateOffsets[branch.TargetStatePartition]);
                                    newRationalProbabilities[branchOffsets[pi] + branchIndex] = probability;
                                },
                                (branchIndex, rewardIndex, value) => newRewards[rewardIndex][branchOffsets[pi] + branchIndex] = value);
                        }

                        // Nulling the slot also keeps the catch block from disposing a partition
                        // that has already been disposed.
                        partitions[pi] = null; // Allow partition to be disposed of.
                        ++pi;
                    }

                    // One sentinel that marks the end of state space.
                    newTransitions[transitionCount] = (Transition)branchCount;
                }
                #endregion
                #endregion

                // Reached only when every partition has been merged and the sentinel written.
                if (operationState != null)
                    operationState.Status = partitionStatusString + " (done)...";
                if (operationState != null)
                    operationState.Progress = 1;

                // Hands the merged memories and partition descriptors to the new StateSpace; they
                // are disposed here only on failure.
                return new StateSpace(folder, stateCount, atomicPropositionCount, transitionCount, branchCount, rewardMem.Length,
                    stateMem, exitRateMem, apMem, transitionMem, branchMem, rationalProbabilityMem, doubleProbabilityMem, rewardMem,
                    stateSpacePartitions, useRationalValues, acyclic);
            }
            catch
            {
                // On failure, each partition not yet merged (still non-null) is disposed, deleting
                // its matrix file, together with every memory allocated so far; the exception is
                // then rethrown.
                foreach (var partition in partitions)
                    partition?.Dispose();
                stateMem?.Dispose();
                exitRateMem?.Dispose();
                if (apMem != null)
                    foreach (var mem in apMem)
                        mem?.Dispose();
                transitionMem?.Dispose();
                branchMem?.Dispose();
                rationalProbabilityMem?.Dispose();
                doubleProbabilityMem?.Dispose();
                if (rewardMem != null)
                    foreach (var mem in rewardMem)
                        mem?.Dispose();

                throw;
            }
            finally
            {
                // Runs on success and on failure alike.
                operationState?.MarkCompleted();
            }
        }

        #region Public properties
        /// <summary>
        /// Gets the state space to which this partition belongs.
        /// </summary>
        public PartitionedStateSpace StateSpace => stateSpace;

        /// <summary>
        /// Gets the index of this partition.
        /// </summary>
        public int Index => index;

        /// <summary>
        /// Gets the state partitions of all transitions' target states.
        /// </summary>
        public IEnumerable<int> SuccessorIndices => successorIndices;

        /// <summary>
        /// Gets the number of atomic propositions used in the state space.
        /// </summary>
        public int AtomicPropositionCount => atomicPropositionCount;

        /// <summary>
        /// Gets the number of states contained in this partition.
        /// </summary>
        public long StateCount => stateCount;

        /// <summary>
        /// Gets the number of transitions contained in this partition.
        /// </summary>
        public long TransitionCount => transitionCount;

        /// <summary>
        /// Gets the number of branches contained in this partition.
        /// </summary>
        public long BranchCount => branchCount;

        /// <summary>
        /// Gets the total size (in bytes) of the state space that can be built with this partition.
        /// Does not include fix-ups or temporary data.
        /// </summary>
        public unsafe long Size => stateCount * sizeof(State) + (stateSpace.HasExitRates ? 8 * stateCount : 0) +
            (atomicPropositions?.Sum(ap => ap.Size) ?? 0) + sizeof(Transition) * (transitionCount + 1) + sizeof(Branch) * branchCount +
            (stateSpace.UseRationalValues ? sizeof(Rational) : 8) * branchCount + 8 * rewardCount * branchCount;

        /// <summary>
        /// Gets the size (in bytes) this partition takes on disk.
        /// </summary>
        public long SizeOnDisk => matrixFile == null ? 0 : matrixFile.Length;

        #endregion

        /// <summary>
        /// Adds a successor partition (that has a non-zero number of cross-branches).
        /// </summary>
        /// <param name="successorIndex">The index of the successor partition.</param>
        internal void AddSuccessor(int successorIndex)
        {
            // The set ignores duplicates, so repeated calls for the same successor leave one
            // entry.
            successorIndices.Add(successorIndex);
        }

        public void Dispose()
        {
            try
            {
                // Deletes the matrix file, ignoring failures; in-memory partitions have nothing to
                // delete.
                matrixFile?.Delete();
            }
            catch { }
        }

        /// <summary>
        /// Handlers receive local indices within the partition; Merge adds the offsets. Only true
        /// propositions and non-zero rewards are passed to them.
        /// </summary>
        public delegate void StateHandler(long stateIndex, State state, double exitRate);
        public delegate void AtomicPropositionHandler(long stateIndex, int atomicPropositionIndex, bool value);
        public delegate void TransitionHandler(long transitionIndex, Transition transition);
        public delegate void DoubleBranchHandler(long branchIndex, Branch branch, double probability);
        public delegate void RationalBranchHandler(long branchIndex, Branch branch, Rational probability);
        public delegate void RewardHandler(long branchIndex, int rewardIndex, double value);
    }
}
