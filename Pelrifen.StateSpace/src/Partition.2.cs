/*
 * Stores one partition of an explored state space, either in growable in-memory arrays or, when a
 * folder and compression algorithm are given, as a compressed stream of tagged records in a matrix
 * file. Data is appended in a fixed order: rewards before the branch they belong to, branches
 * before the AddTransition call that closes them into a transition, and transitions and atomic
 * propositions before the AddState call that closes the state. In file mode, appending needs the
 * matrix writer that ResumeStreaming opens, and disposing its Disposer closes it again.
 * ResumeStreaming may first rewrite the matrix to resolve cross-partition target indices through
 * the successors' fixup files. StreamRead replays the data in build order, and Merge concatenates
 * all partitions into one StateSpace using prefix-sum offsets.
 */
using Pelrifen.Automata;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Serialization.Binary;
using Pelrifen.Serialization.Streams;
using Pelrifen.Serialization.Streams.Compression;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Pelrifen.StateSpace
{
	/// <summary>
	/// The storage mode is fixed by the constructor: matrixFile is null exactly in memory mode, and
	/// each Add and stream method branches on that test.
	/// </summary>
	public sealed class Partition : IDisposable
	{
		/// <summary>
		/// In memory mode the ref points into the stored array itself; in file mode it points to a
		/// local that is reused and overwritten for every record.
		/// </summary>
		public delegate void StateHandler(int stateIndex, ref PartitionState state);
		public delegate void AtomicPropositionHandler(int stateIndex, int atomicPropositionIndex, bool value);
		public delegate void TransitionHandler(int transitionIndex, ref PartitionTransition transition);
		public delegate void BranchHandler(int branchIndex, ref PartitionBranch branch);
		public delegate void RewardHandler(int branchIndex, int rewardIndex, double value);

		/// <summary>
		/// Minimum capacity for every growable array and bit set. Growth doubles from here, and
		/// Math.Max lifts an array trimmed to zero back to this size.
		/// </summary>
		private const int InitialSize = 8;

		private readonly PartitionedStateSpace stateSpace;
		private readonly int index;
		/// <summary>
		/// Partitions that this one has branches into; being a set, repeated AddSuccessor calls for
		/// one partition are stored once. ResumeStreaming uses it to pick whose fixups apply, and
		/// Merge copies it into the merged partition.
		/// </summary>
		private readonly HashSet<int> successorIndices = new HashSet<int>();
        private readonly ICompressionAlgorithm compression;

        // Memory mode

        private PartitionState[] states;
        /// <summary>
        /// One bit set per atomic proposition, indexed by state number and grown only when a value
        /// is written.
        /// </summary>
        private BitSet[] atomicPropositions;
        private PartitionTransition[] transitions;
        private PartitionBranch[] branches;
        /// <summary>
        /// Indexed as [reward][branch], one double per branch for each reward.
        /// </summary>
        private double[][] branchRewards;

        // File mode

        private readonly FileInfo matrixFile;

        private int queueCount;
        private readonly FileInfo queueFile;

        /// <summary>
        /// Number of ints written to the fixup file since it was last opened; LoadFixups reads
        /// exactly this many.
        /// </summary>
        private int fixupCount;
        private readonly FileInfo fixupFile;

        // Shared

        private int stateCount;
		private int atomicPropositionCount;
		/// <summary>
		/// firstTransitionIndex is the first transition added since the last state, or -1 if none;
		/// firstBranchIndex does the same for branches since the last transition. They mark where
		/// the run of the next state or transition begins.
		/// </summary>
		private int firstTransitionIndex = -1, transitionCount;
		private int firstBranchIndex = -1, branchCount;
		private int rewardCount;

		// File mode (transient)

		private BinaryWriter queueWriter;
		private Stream queueWriterStream;
		private BinaryReader queueReader;
		private Stream queueReaderStream;

		private BinaryWriter fixupsWriter;
		private Stream fixupsWriterStream;

		private BinaryWriter matrixWriter;
		private Stream matrixStream;

		/// <summary>
		/// Memory mode: the file fields and compression stay null, so the matrixFile == null test
		/// selects the array paths everywhere.
		/// </summary>
		public Partition(PartitionedStateSpace stateSpace, int index, int atomicPropositionCount, int rewardCount)
		{
            if (stateSpace is null)
                throw new ArgumentNullException(nameof(stateSpace));
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            if (atomicPropositionCount < 0)
                throw new ArgumentOutOfRangeException(nameof(atomicPropositionCount));
            if (rewardCount < 0)
                throw new ArgumentOutOfRangeException(nameof(rewardCount));

            this.stateSpace = stateSpace;
            this.index = index;

			states = new PartitionState[InitialSize];
			atomicPropositions = new BitSet[atomicPropositionCount];
			for (var ap = 0; ap < atomicPropositions.Length; ap++)
				atomicPropositions[ap] = new BitSet(InitialSize);
			transitions = new PartitionTransition[InitialSize];
			branches = new PartitionBranch[InitialSize];
			branchRewards = new double[rewardCount][];
			for (var r = 0; r < branchRewards.Length; r++)
				branchRewards[r] = new double[InitialSize];

			this.atomicPropositionCount = atomicPropositionCount;
			this.rewardCount = rewardCount;
		}

		/// <summary>
		/// File mode: no arrays are allocated, only the three per-partition file paths. Names use
		/// the 1-based number, so index 0 gives "Partition 1 (Matrix).bin".
		/// </summary>
		public Partition(PartitionedStateSpace stateSpace, int index, int atomicPropositionCount, int rewardCount, DirectoryInfo folder, ICompressionAlgorithm compression)
		{
            if (stateSpace is null)
                throw new ArgumentNullException(nameof(stateSpace));
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            if (atomicPropositionCount < 0)
                throw new ArgumentOutOfRangeException(nameof(atomicPropositionCount));
            if (rewardCount < 0)
                throw new ArgumentOutOfRangeException(nameof(rewardCount));
            if (folder is null)
                throw new ArgumentNullException(nameof(folder));
            if (compression is null)
                throw new ArgumentNullException(nameof(compression));

            this.stateSpace = stateSpace;
            this.index = index;
            this.compression = compression;

			matrixFile = new FileInfo(Path.Combine(folder.FullName, "Partition " + (index + 1).ToString(CultureInfo.InvariantCulture) + " (Matrix).bin"));
			queueFile = new FileInfo(Path.Combine(folder.FullName, "Partition " + (index + 1).ToString(CultureInfo.InvariantCulture) + " (Queue).bin"));
			fixupFile = new FileInfo(Path.Combine(folder.FullName, "Partition " + (index + 1).ToString(CultureInfo.InvariantCulture) + " (Indices).bin"));

			this.atomicPropositionCount = atomicPropositionCount;
            this.rewardCount = rewardCount;
        }

        internal int QueueCount { get { return queueCount; } }

        /// <summary>
        /// Opens the queue file for appending through the compression wrapper; the returned
        /// Disposer closes it. FileShare.None blocks any other open of the file while this writer
        /// is live.
        /// </summary>
        internal Disposer OpenQueueWrite()
		{
			queueWriter = new BinaryWriter(compression.WrapWriteStream(queueWriterStream = queueFile.Open(FileMode.Append, FileAccess.Write, FileShare.None)));

			// FileInfo caches attributes such as Length, so Refresh is needed for them to reflect
			// the opened file.
			queueFile.Refresh();

			return new Disposer(CloseQueueWrite);
		}

		private void CloseQueueWrite()
		{
			queueWriter.Dispose();
			queueWriter = null;
			queueWriterStream.Dispose();
			queueWriterStream = null;

			queueWriter = null;

			// Refreshes again so Length reflects the bytes written and flushed by the dispose
			// calls above.
			queueFile.Refresh();
		}

		internal Disposer OpenQueueRead()
		{
            // OpenOrCreate lets the open succeed even when no queue file was ever written.
            queueReader = new BinaryReader(compression.WrapReadStream(queueReaderStream = new FileStream(queueFile.FullName, FileMode.OpenOrCreate)));

            return new Disposer(CloseQueueRead);
		}

		private void CloseQueueRead()
		{
            queueReader.Dispose();
			queueReader = null;
			queueReaderStream.Dispose();
			queueReaderStream = null;

			// Reading consumes the queue: closing deletes the file and resets the count, so the
			// next OpenQueueWrite starts a fresh file.
			queueFile.Delete();

            queueCount = default;
        }

		internal Disposer OpenFixupsWrite()
		{
			// FileMode.Create below truncates any earlier fixup file, so the count restarts at
			// zero to match it.
			fixupCount = default;

            fixupsWriter = new BinaryWriter(compression.WrapWriteStream(fixupsWriterStream = fixupFile.Open(FileMode.Create, FileAccess.Write, FileShare.None)));

			return new Disposer(CloseFixupsWrite);
		}

		private void CloseFixupsWrite()
		{
			fixupsWriter.Dispose();
			fixupsWriter = null;
			fixupsWriterStream.Dispose();
			fixupsWriterStream = null;

			fixupFile.Refresh();
		}

		/// <summary>
		/// Entries are stored in call order, so the k-th call (from 0) sits at position k; a
		/// predecessor's ResumeStreaming reads it for a stored target index of -k-1.
		/// </summary>
		internal void WriteFixup(int newIndex)
		{
			fixupsWriter.Write(newIndex);

			fixupCount++;
		}

		/// <summary>
		/// The array length comes from fixupCount rather than the file, so the count and the file
		/// must come from the same write session.
		/// </summary>
		private int[] LoadFixups()
		{
			using (var stream = new FileStream(fixupFile.FullName, FileMode.Open))
			{
				using (var s = compression.WrapReadStream(stream))
				{
					using (var reader = new BinaryReader(s))
					{
						var fixups = new int[fixupCount];

						for (var i = 0; i < fixups.Length; i++)
							fixups[i] = reader.ReadInt32();

						return fixups;
					}
				}
			}
		}

		/// <summary>
		/// Cleanup that swallows each delete's exceptions; the null checks let memory-mode
		/// partitions, which have no files, pass through.
		/// </summary>
		internal void DeleteQueuesAndFixups()
		{
			if (queueFile != null)
			{
				try
				{
					queueFile.Delete();
				}
				catch
				{
				}
			}
			if (fixupFile != null)
			{
				try
				{
					fixupFile.Delete();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Prepares for more Add calls and returns a Disposer that runs EndStreaming. If no
		/// successor has pending fixups, the matrix file is just reopened for appending, and
		/// nothing is opened in memory mode.
		/// </summary>
		public Disposer ResumeStreaming()
		{
			if (successorIndices.All(si => stateSpace[si].fixupCount == 0))
			{
				if (matrixFile != null)
					matrixWriter = new BinaryWriter(compression.WrapWriteStream(matrixStream = matrixFile.Open(FileMode.Append, FileAccess.Write, FileShare.None)));
			}
			else
			{
				// Otherwise the whole matrix is copied record by record into a new file, rewriting
				// the target of every cross-partition branch through the target partition's fixup
				// table; later Add calls append to the same writer.
				var successorFixups = new Dictionary<int, int[]>();

				foreach (var successorIndex in successorIndices)
					successorFixups.Add(successorIndex, stateSpace[successorIndex].LoadFixups());

				// Renaming to .bak frees the original name for the rewritten file; the backup is
				// deleted once the copy completes.
				File.Move(matrixFile.FullName, matrixFile.FullName + ".bak");

				using (var stream = new FileStream(matrixFile.FullName + ".bak", FileMode.Open))
				{
					using (var s = compression.WrapReadStream(stream))
					{
						using (var matrixReader = new BinaryReader(s))
						{
							matrixWriter = new BinaryWriter(compression.WrapWriteStream(matrixStream = matrixFile.Open(FileMode.Create, FileAccess.Write, FileShare.None)));

							// The format has no length header, so the end-of-stream exception on
							// reading a tag is the only end-of-data signal.
							for (; ; )
							{
								byte tag;
								try
								{
									tag = matrixReader.ReadByte();
								}
								catch (EndOfStreamException)
								{
									break;
								}
								// Every tag is copied unchanged; only the payload of tags 0x02 and
								// 0x03 may be altered.
								matrixWriter.Write(tag);

								switch (tag)
								{
									case 0x00:
										// Passthrough target state index
										matrixWriter.Write(matrixReader.ReadInt32());
										break;
									case 0x01:
										// Passthrough probability and target state index
										matrixWriter.Write(matrixReader.ReadDouble());
										matrixWriter.Write(matrixReader.ReadInt32());
										break;
									case 0x04:
									case 0x05:
										// No payload
										break;
									case 0x06:
										// Passthrough exit rate
										matrixWriter.Write(matrixReader.ReadDouble());
										break;
									case 0x07:
										// Passthrough atomic proposition index plus value
										matrixWriter.Write(matrixReader.ReadInt32());
										matrixWriter.Write(matrixReader.ReadBoolean());
										break;
									case 0x08:
										// Passthrough reward index plus value
										matrixWriter.Write(matrixReader.ReadInt32());
										matrixWriter.Write(matrixReader.ReadDouble());
										break;

									case 0x02:
										// Fixup target state index
										FixupCrossBranch(matrixReader, successorFixups);
										break;
									case 0x03:
										// Passthrough probability, fixup target state index
										matrixWriter.Write(matrixReader.ReadDouble());
										FixupCrossBranch(matrixReader, successorFixups);
										break;

									// The remaining tags are compact forms: 0x20 to 0x7F for
									// rewards and 0x80 to 0xFF for propositions. Only 0x60 to 0x7F
									// carries a double, the others keep everything in the tag
									// byte. Tags 0x09 to 0x1F are undefined and throw.
									default:
										if (tag < 0x20)
											throw new InvalidOperationException();
										else if (tag >= 0x60 && tag < 0x80)
											matrixWriter.Write(matrixReader.ReadDouble());
										break;
								}
							}
						}
					}
				}

				File.Delete(matrixFile.FullName + ".bak");
			}

			return new Disposer(EndStreaming);
		}

		/// <summary>
		/// A non-negative target index is kept. A negative one encodes position -index-1 in the
		/// target partition's fixup table, so -3 becomes successorFixups[p][2]. A partition index
		/// not in successorIndices throws KeyNotFoundException.
		/// </summary>
		private void FixupCrossBranch(BinaryReader matrixReader, Dictionary<int, int[]> successorFixups)
		{
			var targetPartitionIndex = matrixReader.ReadInt32();

			matrixWriter.Write(targetPartitionIndex);

			var targetStateIndex = matrixReader.ReadInt32();

			matrixWriter.Write(targetStateIndex >= 0 ? targetStateIndex : successorFixups[targetPartitionIndex][-targetStateIndex - 1]);
		}

		/// <summary>
		/// File mode flushes and closes the matrix writer. Memory mode trims every array to its
		/// exact count, so states.Length in StreamFromMemory equals stateCount.
		/// </summary>
		private void EndStreaming()
		{
			if (matrixFile != null)
			{
				matrixWriter.Dispose();
				matrixWriter = null;
				matrixStream.Dispose();
				matrixStream = null;
				matrixFile.Refresh();
			}
			else
			{
				Array.Resize(ref states, stateCount);
				foreach (var bs in atomicPropositions)
					bs.Resize(stateCount);
				Array.Resize(ref transitions, transitionCount);
				Array.Resize(ref branches, branchCount);
				for (var r = 0; r < branchRewards.Length; r++)
					Array.Resize(ref branchRewards[r], branchCount);
			}
		}

		/// <summary>
		/// Closes the state being built, whose transitions are those added since the previous
		/// AddState. A NaN exit rate is written as the payload-free tag 0x05, any other value as
		/// 0x06 followed by the double.
		/// </summary>
		public void AddState(double exitRate)
		{
			if (matrixFile != null)
			{
				if (double.IsNaN(exitRate))
				{
					matrixWriter.Write((byte)0x05);
				}
				else
				{
					matrixWriter.Write((byte)0x06);
					matrixWriter.Write(exitRate);
				}
			}
			else
			{
				if (states.Length == stateCount)
					Array.Resize(ref states, Math.Max(InitialSize, checked(states.Length * 2)));

				ref var state = ref states[stateCount];

				// With no transitions since the last state, count is 0 and TransitionIndex stays
				// -1. Example: transitions 4 and 5 added, transitionCount 6, firstTransitionIndex
				// 4 gives count 2.
				state.TransitionCount = firstTransitionIndex == -1 ? 0 : transitionCount - firstTransitionIndex;
				states[stateCount].TransitionIndex = firstTransitionIndex;
				states[stateCount].ExitRate = exitRate;
			}

			// Reset so that the next state starts its own run of transitions.
			firstTransitionIndex = -1;
			stateCount++;
		}

		/// <summary>
		/// Sets a proposition for the state that the next AddState closes, at index stateCount.
		/// Indices below 0x40 fit in the tag's low six bits: index 5 true becomes 0xC5 and false
		/// 0x85. Larger indices use tag 0x07 followed by the int and the bool.
		/// </summary>
		public void AddAtomicProposition(int atomicPropositionIndex, bool value)
		{
			if (matrixFile != null)
			{
				if (atomicPropositionIndex < 0x40)
				{
					matrixWriter.Write((byte)((value ? 0xC0 : 0x80) + atomicPropositionIndex));
				}
				else
				{
					matrixWriter.Write((byte)0x07);
					matrixWriter.Write(atomicPropositionIndex);
					matrixWriter.Write(value);
				}
			}
			else
			{
				// Grows only when needed, to twice the current state count: at stateCount 8 with
				// Length 8 it becomes 16.
				if (atomicPropositions[atomicPropositionIndex].Length <= stateCount)
					atomicPropositions[atomicPropositionIndex].Resize(Math.Max(InitialSize, checked(stateCount * 2)));

				atomicPropositions[atomicPropositionIndex][stateCount] = value;
			}
		}

		/// <summary>
		/// Closes the transition being built from the branches added since the previous
		/// AddTransition, and records where the current state's run of transitions begins.
		/// </summary>
		public void AddTransition()
		{
			if (matrixFile != null)
			{
				matrixWriter.Write((byte)0x04);
			}
			else
			{
				if (transitions.Length == transitionCount)
					Array.Resize(ref transitions, Math.Max(InitialSize, checked(transitions.Length * 2)));

				ref var transition = ref transitions[transitionCount];

				// Example: branches 10 to 12 added, branchCount 13, firstBranchIndex 10 gives
				// BranchCount 3.
				transition.BranchCount = branchCount - firstBranchIndex;
				transitions[transitionCount].BranchIndex = firstBranchIndex;
			}

			if (firstTransitionIndex == -1)
				firstTransitionIndex = transitionCount;
			firstBranchIndex = -1;
			transitionCount++;
		}

		/// <summary>
		/// Appends a branch to the transition being built. Targets inside this partition omit the
		/// partition index, and a probability of exactly 1 omits the double. Cross-partition
		/// targets may be negative placeholders that ResumeStreaming resolves through the fixup
		/// file.
		/// </summary>
		public void AddBranch(double probability, int targetStatePartition, int targetStateIndex)
		{
			if (matrixFile != null)
			{
				if (targetStatePartition == index)
				{
					if (probability == 1)
						matrixWriter.Write((byte)0x00);
					else
					{
						matrixWriter.Write((byte)0x01);
						matrixWriter.Write(probability);
					}
				}
				else
				{
					if (probability == 1)
						matrixWriter.Write((byte)0x02);
					else
					{
						matrixWriter.Write((byte)0x03);
						matrixWriter.Write(probability);
					}
					matrixWriter.Write(targetStatePartition);
				}
				matrixWriter.Write(targetStateIndex);
			}
			else
			{
				if (branches.Length == branchCount)
					Array.Resize(ref branches, Math.Max(InitialSize, checked(branches.Length * 2)));

				ref var branch = ref branches[branchCount];

				branch.Probability = probability;
				branch.TargetStatePartition = targetStatePartition;
				branch.TargetStateIndex = targetStateIndex;
			}

			if (firstBranchIndex == -1)
				firstBranchIndex = branchCount;
			branchCount++;
		}

		/// <summary>
		/// Sets a reward on the branch that the next AddBranch adds, at index branchCount, so
		/// rewards must come before their branch. For indices below 0x20, value 0 becomes
		/// 0x20+index, value 1 becomes 0x40+index, and any other value 0x60+index plus the double:
		/// index 3 with 2.5 writes 0x63 then 2.5.
		/// </summary>
		public void AddBranchReward(int rewardIndex, double value)
		{
			if (matrixFile != null)
			{
				if (rewardIndex < 0x20)
				{
					if (value == 0)
						matrixWriter.Write((byte)(0x20 + rewardIndex));
					else if (value == 1)
						matrixWriter.Write((byte)(0x40 + rewardIndex));
					else
					{
						matrixWriter.Write((byte)(0x60 + rewardIndex));
						matrixWriter.Write(value);
					}
				}
				else
				{
					matrixWriter.Write((byte)0x08);
					matrixWriter.Write(rewardIndex);
					matrixWriter.Write(value);
				}
			}
			else
			{
				// Grows to twice branchCount, with a minimum of 8, once the array is full.
				if (branchRewards[rewardIndex].Length <= branchCount)
					Array.Resize(ref branchRewards[rewardIndex], Math.Max(InitialSize, checked(branchCount * 2)));

				branchRewards[rewardIndex][branchCount] = value;
			}
		}

		/// <summary>
		/// Replays stored data to the handlers. Memory mode emits each branch's nonzero rewards
		/// then the branch, each transition after its branches, and each state after its
		/// transitions and true propositions; file mode emits records in the order they were added.
		/// False propositions and zero rewards are never reported.
		/// </summary>
		public void StreamRead(
			StateHandler processState, AtomicPropositionHandler processAtomicProposition, TransitionHandler processTransition, BranchHandler processBranch, RewardHandler processReward
			)
		{
			if (matrixFile == null)
				StreamFromMemory(processState, processAtomicProposition, processTransition, processBranch, processReward);
			else
				StreamFromFile(processState, processAtomicProposition, processTransition, processBranch, processReward);
		}

		private void StreamFromMemory(StateHandler processState, AtomicPropositionHandler processAtomicProposition, TransitionHandler processTransition, BranchHandler processBranch, RewardHandler processReward)
		{
			// A state with no transitions has TransitionIndex -1 and count 0, so its transition
			// loop runs zero times.
			for (int s = 0; s < states.Length; s++)
			{
				for (int t = states[s].TransitionIndex; t < states[s].TransitionIndex + states[s].TransitionCount; t++)
				{
					for (int b = transitions[t].BranchIndex; b < transitions[t].BranchIndex + transitions[t].BranchCount; b++)
					{
						// Rewards are reported before their branch, the same order AddBranchReward
						// and AddBranch were called in.
						for (int r = 0; r < branchRewards.Length; r++)
						{
							if (branchRewards[r][b] != 0)
								processReward(b, r, branchRewards[r][b]);
						}
						processBranch(b, ref branches[b]);
					}
					processTransition(t, ref transitions[t]);
				}
				for (int ap = 0; ap < atomicPropositions.Length; ap++)
				{
					if (atomicPropositions[ap][s])
						processAtomicProposition(s, ap, true);
				}
				processState(s, ref states[s]);
			}
		}

		private void StreamFromFile(StateHandler processState, AtomicPropositionHandler processAtomicProposition, TransitionHandler processTransition, BranchHandler processBranch, RewardHandler processReward)
		{
			// The file stores no indices, so they are rebuilt by counting records; the
			// firstTransitionIndex and firstBranchIndex fields are reused to track runs the same
			// way AddState and AddTransition do.
			int stateIndex = 0, transitionIndex = 0, branchIndex = 0;

			using (var stream = new FileStream(matrixFile.FullName, FileMode.Open))
			{
				using (var s = compression.WrapReadStream(stream))
				{
					using (var reader = new BinaryReader(s))
					{
						PartitionState state = default;
						PartitionTransition transition = default;
						PartitionBranch branch = default;

						for (;;)
						{
							byte tag;
							try
							{
								tag = reader.ReadByte();
							}
							catch (EndOfStreamException)
							{
								return;
							}

							int ap;
							double prob;
							// The top three bits of the tag select its class: 0 for fixed-form
							// records, 1 to 3 for compact rewards, 4 to 7 for compact
							// propositions.
							switch (tag >> 5)
							{
								case 0:
									switch (tag)
									{
										case 0x00:
										case 0x01:
											// Odd tags carry an explicit probability; even tags
											// mean probability 1.
											branch.Probability = (tag & 1) == 0 ? 1 : reader.ReadDouble();
											branch.TargetStatePartition = index;
											branch.TargetStateIndex = reader.ReadInt32();
											processBranch(branchIndex, ref branch);
											if (firstBranchIndex == -1)
												firstBranchIndex = branchIndex;
											branchIndex++;
											break;
										case 0x02:
										case 0x03:
											branch.Probability = (tag & 1) == 0 ? 1 : reader.ReadDouble();
											branch.TargetStatePartition = reader.ReadInt32();
											branch.TargetStateIndex = reader.ReadInt32();
											processBranch(branchIndex, ref branch);
											if (firstBranchIndex == -1)
												firstBranchIndex = branchIndex;
											branchIndex++;
											break;
										case 0x04:
											// Mirrors AddTransition: the transition spans the
											// branches read since the last 0x04 record.
											transition.BranchCount = branchIndex - firstBranchIndex;
											transition.BranchIndex = firstBranchIndex;
											processTransition(transitionIndex, ref transition);
											if (firstTransitionIndex == -1)
												firstTransitionIndex = transitionIndex;
											firstBranchIndex = -1;
											transitionIndex++;
											break;
										case 0x05:
										case 0x06:
											state.TransitionCount = firstTransitionIndex == -1 ? 0 : transitionIndex - firstTransitionIndex;
											state.TransitionIndex = firstTransitionIndex;
											// Tag 0x05 restores the NaN exit rate that AddState
											// wrote without a payload.
											state.ExitRate = tag == 0x05 ? double.NaN : reader.ReadDouble();
											processState(stateIndex, ref state);
											firstTransitionIndex = -1;
											stateIndex++;
											break;
										case 0x07:
											ap = reader.ReadInt32();
											if (reader.ReadBoolean())
												processAtomicProposition(stateIndex, ap, true);
											break;
										case 0x08:
											// Here ap holds the reward index; rewards attach to
											// branchIndex, the branch not yet read.
											ap = reader.ReadInt32();
											prob = reader.ReadDouble();
											if (prob != 0)
												processReward(branchIndex, ap, prob);
											break;
										default:
											throw new InvalidOperationException();
									}
									break;
								case 1:
									// Zero reward
									break;
								case 2:
									// Reward value 1, with the reward index in the low five bits.
									processReward(branchIndex, tag - 0x40, 1);
									break;
								case 3:
									prob = reader.ReadDouble();
									if (prob != 0)
										processReward(branchIndex, tag - 0x60, prob);
									break;
								case 4:
								case 5:
									// False atomic proposition
									break;
								case 6:
								case 7:
									// Tags 0xC0 to 0xFF are true propositions whose index is tag -
									// 0xC0.
									processAtomicProposition(stateIndex, tag - 0xC0, true);
									break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Concatenates partitions in array order into one StateSpace. Each partition's states,
		/// transitions and branches are placed after the totals of the earlier ones, and every
		/// stored index is shifted by the matching offset. Each partition is disposed right after
		/// it is read.
		/// </summary>
		public static unsafe StateSpace Merge(Partition[] partitions, OperationState operationState, string experimentStatusString)
		{
			var partitionStatusString = "Merging state space" + experimentStatusString;

			if (operationState != null)
				operationState.Status = partitionStatusString + "...";

			// A file-mode partition's folder also holds the merged arrays; null means every merged
			// array is allocated in memory.
			var partitionDirectory = partitions[0].matrixFile?.Directory;

			Memory newStatesMemory = null;
			Memory[] newAtomicPropositionsMemory = null;
			Memory newTransitionsMemory = null;
			Memory newBranchesMemory = null;
			Memory[] newRewardsMemories = null;

			try
			{
				// Acyclic only if the partition graph is flagged acyclic and every partition's
				// successors have larger indices, so edges point only forward in partition order.
				var partitionIsAcyclic = partitions[0].stateSpace.PartitionGraphIsAcyclic && Enumerable.Range(0, partitions[0].stateSpace.PartitionCount).All(i => partitions[0].stateSpace[i].SuccessorIndices.All(si => si > i));

				var stateOffsets = new long[partitions.Length];
				var transitionOffsets = new long[partitions.Length];
				var branchOffsets = new long[partitions.Length];

				var atomicPropositionCount = partitions[0].atomicPropositionCount;

				long stateCount = 0, transitionCount = 0, branchCount = 0;
				// Prefix sums: partitions with 3, 5 and 2 states get offsets 0, 3 and 8 and a
				// total of 10; transitions and branches are handled the same way.
				for (int i = 0; i < partitions.Length; ++i)
				{
					stateOffsets[i] = stateCount;
					stateCount += partitions[i].stateCount;
					transitionOffsets[i] = transitionCount;
					transitionCount += partitions[i].transitionCount;
					branchOffsets[i] = branchCount;
					branchCount += partitions[i].branchCount;
				}

				var newPartitions = new StateSpace.Partition[stateOffsets.Length];

				// Each merged partition gets its global state offset and count, the last one
				// taking its end from the grand total: in the example, partition 1 spans 5 states
				// from offset 3.
				for (int i = 0; i < newPartitions.Length; i++)
					newPartitions[i] = new StateSpace.Partition(i, stateOffsets[i], ((i == newPartitions.Length - 1) ? stateCount : stateOffsets[i + 1]) - stateOffsets[i], partitions[i].SuccessorIndices.ToArray(), null);

				newAtomicPropositionsMemory = new Memory[atomicPropositionCount];
				newRewardsMemories = new Memory[partitions[0].rewardCount];

				if (partitionDirectory == null)
				{
					newStatesMemory = new Memory(stateCount * sizeof(State), false);
					for (int i = 0; i < newAtomicPropositionsMemory.Length; i++)
						newAtomicPropositionsMemory[i] = new Memory(UnsafeBitSet.SizeOf(stateCount), true);
					newTransitionsMemory = new Memory(transitionCount * sizeof(Transition), false);
					newBranchesMemory = new Memory(branchCount * sizeof(Branch), false);
					for (int i = 0; i < newRewardsMemories.Length; i++)
						newRewardsMemories[i] = new Memory(branchCount * 8, true);
				}
				else
				{
					// FileMode.CreateNew makes the merge throw if these files already exist in the
					// folder.
					newStatesMemory = new Memory(stateCount * sizeof(State), Path.Combine(partitionDirectory.FullName, "States.bin"), FileMode.CreateNew, false, true);
					for (int i = 0; i < newAtomicPropositionsMemory.Length; i++)
						newAtomicPropositionsMemory[i] = new Memory(UnsafeBitSet.SizeOf(stateCount), Path.Combine(partitionDirectory.FullName, "AP " + i.ToString(CultureInfo.InvariantCulture) + ".bin"), FileMode.CreateNew, true, true);
					newTransitionsMemory = new Memory(transitionCount * sizeof(Transition), Path.Combine(partitionDirectory.FullName, "Transitions.bin"), FileMode.CreateNew, false, true);
					newBranchesMemory = new Memory(branchCount * sizeof(Branch), Path.Combine(partitionDirectory.FullName, "Branches.bin"), FileMode.CreateNew, false, true);
					for (int i = 0; i < newRewardsMemories.Length; i++)
						newRewardsMemories[i] = new Memory(branchCount * 8, Path.Combine(partitionDirectory.FullName, "Reward " + i.ToString(CultureInfo.InvariantCulture) + ".bin"), FileMode.CreateNew, true, true);
				}

				{
					// stateCnt stays -1 until the first partition starts, which the status text
					// uses to omit the count; it is reset to 0 for each partition.
					long stateCnt = -1;
					int pi = 0;

					using (newStatesMemory.Get(out var newStates))
					{
						using (newAtomicPropositionsMemory.Get(out var newAtomicPropositions))
						{
							using (newTransitionsMemory.Get(out var newTransitions))
							{
								using (newBranchesMemory.Get(out var newBranches))
								{
									using (newRewardsMemories.Get(out var newRewardPtrs))
									{
										using (operationState?.SetStatusCallback(() => partitionStatusString + (stateCnt == -1 ? string.Empty : " (" + (partitions.Length == 1 ? string.Empty : "partition " + (pi + 1).ToString(CultureInfo.InvariantCulture) + "/" + partitions.Length.ToString(CultureInfo.InvariantCulture) + ", ") + Status.ShortenNumber(stateCnt) + " states merged)") + "...") ?? default)
										{
											using (operationState?.SetProgressCallback(() => stateCnt / (float)stateCount) ?? default)
											{
												var newUnsafeAtomicPropositions = new UnsafeBitSet[newAtomicPropositions.Length];
												for (int i = 0; i < newUnsafeAtomicPropositions.Length; i++)
													newUnsafeAtomicPropositions[i] = new UnsafeBitSet(newAtomicPropositions[i], stateCount);

												while (pi < partitions.Length)
												{
													operationState?.CancellationToken.ThrowIfCancellationRequested();

													// Disposing each partition once it is read deletes
													// its matrix file in file mode before the next
													// partition is streamed.
													using (var p = partitions[pi])
													{
														stateCnt = 0;

														// Branch targets become global by adding the target
														// partition's state offset: target index 1 in
														// partition 2 of the example becomes 9. Rewards are
														// stored as doubles at 8 bytes per branch.
														p.StreamRead((int j, ref PartitionState oldState) => { ((State*)newStates)[stateOffsets[pi] + j] = new State(oldState.TransitionCount, oldState.TransitionIndex + transitionOffsets[pi], oldState.ExitRate); ++stateCnt; }, (j, a, value) => newUnsafeAtomicPropositions[a][stateOffsets[pi] + j] = value, (int j, ref PartitionTransition oldTransition) => ((Transition*)newTransitions)[transitionOffsets[pi] + j] = new Transition(oldTransition.BranchCount, oldTransition.BranchIndex + branchOffsets[pi]), (int j, ref PartitionBranch oldBranch) => ((Branch*)newBranches)[branchOffsets[pi] + j] = new Branch(oldBranch.Probability, oldBranch.TargetStateIndex + stateOffsets[oldBranch.TargetStatePartition]), (j, r, value) => *(double*)(newRewardPtrs[r] + (branchOffsets[pi] + j) * 8) = value);
													}
													// Nulling the slot keeps the catch block from
													// disposing this partition a second time.
													partitions[pi] = null;
													++pi;
												}
											}
										}
									}
								}
							}
						}
					}
				}

				if (operationState != null)
				{
					operationState.Status = partitionStatusString + " (done)...";
					operationState.Progress = 1;
				}

				var newSpace = new StateSpace(partitionDirectory, stateCount, atomicPropositionCount, transitionCount, branchCount, newRewardsMemories.Length, newStatesMemory, newAtomicPropositionsMemory, newTransitionsMemory, newBranchesMemory, newRewardsMemories, newPartitions, partitionIsAcyclic);

				return newSpace;
			}
			catch
			{
				// On any failure the unread partitions and every allocated buffer are disposed
				// before rethrowing; the finally block marks the operation completed on both
				// paths.
				foreach (var part in partitions)
					part?.Dispose();

				newStatesMemory?.Dispose();
				if (newAtomicPropositionsMemory != null)
				{
					foreach (var newAtomicPropositionMemory in newAtomicPropositionsMemory)
						newAtomicPropositionMemory?.Dispose();
				}
				newTransitionsMemory?.Dispose();
				newBranchesMemory?.Dispose();
				if (newRewardsMemories != null)
				{
					foreach (var newRewardsMemory in newRewardsMemories)
						newRewardsMemory?.Dispose();
				}

				throw;
			}
			finally
			{
				operationState?.MarkCompleted();
			}
		}

		public PartitionedStateSpace StateSpace { get { return stateSpace; } }
		public int Index { get { return index; } }
		public IEnumerable<int> SuccessorIndices { get { return successorIndices; } }
		public int AtomicPropositionCount { get { return atomicPropositionCount; } }
		public int StateCount { get { return stateCount; } }
		public int TransitionCount { get { return transitionCount; } }
		public int BranchCount { get { return branchCount; } }
		/// <summary>
		/// Estimated in-memory footprint: struct sizes times counts plus 8 bytes per reward per
		/// branch, so 2 rewards and 100 branches add 1600 bytes.
		/// </summary>
		public unsafe long Size { get { return (long)sizeof(PartitionState) * stateCount + (long)sizeof(PartitionTransition) * transitionCount + (long)sizeof(PartitionBranch) * branchCount + 8L * rewardCount * branchCount; } }
		/// <summary>
		/// Compressed matrix length as of the last Refresh; 0 in memory mode.
		/// </summary>
		public long SizeOnDisk { get { return matrixFile == null ? 0 : matrixFile.Length; } }

		internal void AddSuccessor(int successorIndex)
		{
			successorIndices.Add(successorIndex);
		}

		/// <summary>
		/// Deletes the matrix file and ignores any exception; queue and fixup files are removed by
		/// DeleteQueuesAndFixups.
		/// </summary>
		public void Dispose()
		{
			try
			{
				matrixFile.Delete();
			}
			catch
			{
			}
		}
	}
}
