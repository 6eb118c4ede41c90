using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelrifen.StateSpace {
    /// <summary>
    ///   Represents a compositionally represented state space.
    /// </summary>
    public sealed class PartitionedStateSpace : IDisposable {
        /// <summary>
        ///   <c>true</c> if any state of the state space has branch set that do not sum to exactly <c>1.0</c>.
        /// </summary>
        public bool HasProbabilitySumNotOne;

        /// <summary>
        ///   The folder for temporary storage.
        /// </summary>
        private readonly DirectoryInfo storageFolder;

        /// <summary>
        ///   The storage mode.
        /// </summary>
        private readonly StorageMode storageMode;

        /// <summary>
        ///   The compression algorithm.
        /// </summary>
        private readonly ICompressionAlgorithm compression;

        /// <summary>
        ///   Initializes a new instance of the <see cref="PartitionedStateSpace" /> class.
        /// </summary>
        public PartitionedStateSpace (DirectoryInfo storageFolder, StorageMode storageMode, ICompressionAlgorithm? compression = null) {
            // Any mode other than in-memory needs a folder, because partitions spill their data to
            // files beneath it.
            if (storageMode != StorageMode.InMemory && storageFolder is null && storageFolder is null)
                throw new ArgumentNullException(nameof(storageFolder));

            // Each instance gets its own uniquely named subfolder, so Dispose can delete it
            // recursively without touching files that belong to other instances.
            this.storageFolder = storageMode == StorageMode.InMemory
                               ? null!
                               : Directory.CreateDirectory(Path.Combine(storageFolder.FullName, Guid.NewGuid().ToString("N")));

            this.storageMode = storageMode;
            this.compression = compression ?? CompressionAlgorithm.Uncompressed;
        }

        /// <summary>
        ///   Merges all partitions into one state space.
        /// </summary>
        /// <param name="operationState">The operation state.</param>
        /// <param name="experimentStatusString">The experiment status string.</param>
        /// <returns>A merged state space.</returns>
        public StateSpace MergePartitions (OperationState? operationState = null, string? experimentStatusString = null) {
            // Merging consumes the partitions; afterwards the list is empty, so PartitionCount
            // drops to zero and the indexer no longer finds them.
            var result = Partition.Merge(partitions.ToArray(), operationState, experimentStatusString);
            partitions.Clear();
            return result;
        }

        /// <summary>
        ///   Reserves the next partition index.
        /// </summary>
        public int ReservePartitionIndex () {
            // The slot holds null until GetOrCreatePartition fills it, which lets partition
            // indices be handed out before the partitions themselves exist.
            var index = partitions.Count;
            partitions.Add(null!);
            return index;
        }

        /// <summary>
        ///   The list of partitions.
        /// </summary>
        private readonly List<Partition> partitions = new List<Partition>();

        /// <summary>
        ///   Gets the partition at the <paramref name="partitionIndex" />.
        /// </summary>
        /// <param name="partitionIndex">The partition index.</param>
        public Partition this[int partitionIndex] => partitions[partitionIndex];

        /// <summary>
        ///   Gets or creates the partition with the <paramref name="partitionIndex" /> index.
        /// </summary>
        /// <param name="partitionIndex">The partition index.</param>
        /// <param name="atomicPropositionCount">The number of atomic propositions.</param>
        /// <param name="rewardCount">The number of rewards per transition.</param>
        public Partition GetOrCreatePartition (int partitionIndex, int atomicPropositionCount, int rewardCount) {
            // Any later call for the same index returns the existing partition, and its atomic
            // proposition and reward counts are ignored.
            if (partitions[partitionIndex] is not null)
                return partitions[partitionIndex];

            return storageMode == StorageMode.InMemory
                 ? (partitions[partitionIndex] = new Partition(this, partitionIndex, atomicPropositionCount, rewardCount))
                 : (partitions[partitionIndex] = new Partition(this, partitionIndex, atomicPropositionCount, rewardCount, storageFolder, compression));
        }

        /// <summary>
        ///   Deletes all temporary files.
        /// </summary>
        public void Dispose () {
            // Slots that were reserved but never created still hold null, so they are skipped
            // here.
            foreach (var partition in partitions)
                partition?.Dispose();

            if (storageMode != StorageMode.InMemory) {
                try {
                    // Failures while deleting the temporary folder are swallowed, so Dispose never
                    // throws because of a file that is locked or already removed.
                    storageFolder.Delete(recursive: true);
                } catch { }
            }
        }

        /// <summary>
        ///   Gets the number of partitions.
        /// </summary>
        public int PartitionCount => partitions.Count;

        /// <summary>
        ///   Gets the total number of states.
        /// </summary>
        public long StateCount => partitions.Sum(p => p is null ? 0 : p.StateCount);

        /// <summary>
        ///   Gets the total number of transitions.
        /// </summary>
        public long TransitionCount => partitions.Sum(p => p is null ? 0 : p.TransitionCount);

        /// <summary>
        ///   Gets the total number of branches.
        /// </summary>
        public long BranchCount => partitions.Sum(p => p is null ? 0 : p.BranchCount);

        /// <summary>
        ///   Gets the storage folder.
        /// </summary>
        public DirectoryInfo StorageFolder => storageFolder;

        /// <summary>
        ///   Gets the storage mode.
        /// </summary>
        public StorageMode StorageMode => storageMode;
        /// <summary>
        ///   The maximum out-degree of the partition graph.
        /// </summary>
        private int partitionGraphMaxOutDegree = -1;

        /// <summary>
        ///   <c>true</c> if the partition graph does not contain any cycles, otherwise <c>false</c>.
        /// </summary>
        private bool partitionGraphIsAcyclic;

        /// <summary>
        ///   Gets the maximum out-degree of the partition graph.
        /// </summary>
        public int PartitionGraphMaxOutDegree {
            get {
                // A value of -1 means the graph has not been analysed yet; the acyclicity flag is
                // filled in by the same pass.
                if (partitionGraphMaxOutDegree == -1)
                    AnalysePartitionGraph();

                return partitionGraphMaxOutDegree;
            }
        }

        /// <summary>
        ///   Indicates whether the partition graph is acyclic.
        /// </summary>
        public bool PartitionGraphIsAcyclic {
            get {
                if (partitionGraphMaxOutDegree == -1)
                    AnalysePartitionGraph();

                return partitionGraphIsAcyclic;
            }
        }

        /// <summary>
        ///   Computes the maximum out-degree of the partition graph.
        /// </summary>
        private void AnalysePartitionGraph () {
            // The traversal starts from partition 0 and only reaches partitions that are reachable
            // from it; every partition it reaches must already have been created.
            var visited = new HashSet<int>();
            var visitQueue = new OrderedSet<int>();
            visitQueue.AddLast(0);

            partitionGraphMaxOutDegree = 0;
            partitionGraphIsAcyclic = true;

            // Use iterative pre-order DFS
            while (visitQueue.Count != 0) {
                // Last is peeked rather than removed, so an index stays on the stack while its
                // successors are being explored, and it is popped only when it is met again after
                // they have all been visited.
                var i = visitQueue.Last;
                if (visited.Add(i)) {
                    partitionGraphMaxOutDegree = Math.Max(partitionGraphMaxOutDegree, partitions[i].SuccessorIndices.Count());

                    foreach (var successorIndex in partitions[i].SuccessorIndices) {
                        // A successor that has been visited and is still on the stack lies on the
                        // current path, so following that edge would close a cycle.
                        if (visited.Contains(successorIndex) && visitQueue.Contains(successorIndex))
                            partitionGraphIsAcyclic = false;

                        if (!visited.Contains(successorIndex))
                            visitQueue.AddLast(successorIndex);
                    }
                }
                else {
                    visitQueue.RemoveLast();
                }
            }
        }
    }
}
