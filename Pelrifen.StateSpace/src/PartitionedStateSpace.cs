/*
 * Keeps an ordered list of partitions for one state space. Callers first reserve an index and
 * later create the partition for it on demand, either in memory or backed by files in a private
 * subfolder. Totals for states, transitions and branches add up the partitions that exist and skip
 * slots still empty. Merging hands all partitions over and empties the list, while Dispose
 * releases every partition and then deletes the subfolder. The graph of partitions and their
 * successor indices is analysed once, from partition 0, for its largest out-degree and whether it
 * has a cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.StateSpace
{
    /// <summary>
    /// Represents a partitioned state space with probabilistic or Markovian transitions.
    /// </summary>
    public sealed class PartitionedStateSpace : IDisposable
    {
        public bool HasExitRates { get; } // Markovian or probabilistic
        public bool UseRationalValues { get; }

        private readonly List<Partition> partitions = new List<Partition>();
        public bool HasProbabilitySumNotOne;
        private readonly DirectoryInfo storageFolder;
        private readonly StorageMode storageMode;
        private readonly ICompressionAlgorithm compression;
        /// <summary>
        /// -1 marks that AnalysePartitionGraph has not run yet; both graph properties check it, so
        /// one analysis fills both cached values.
        /// </summary>
        private int partitionGraphMaxOutDegree = -1;
        private bool partitionGraphIsAcyclic;

        public PartitionedStateSpace(bool hasExitRates, bool useRationalValues, DirectoryInfo storageFolder,
            StorageMode storageMode, ICompressionAlgorithm compression = null)
        {
            // Only the in-memory mode may go without a base folder, since every other mode writes
            // partition files below it.
            if (storageMode != StorageMode.Memory && storageFolder == null && storageFolder == null)
            {
                throw new ArgumentNullException(nameof(storageFolder));
            }

            HasExitRates = hasExitRates;
            UseRationalValues = useRationalValues;
            // Each instance gets its own subfolder named by a new GUID in hyphenless form, so
            // several state spaces can share one base folder and Dispose can delete the whole
            // subfolder without touching other files.
            this.storageFolder = storageMode == StorageMode.Memory ? null : Directory.CreateDirectory(Path.Combine(storageFolder.FullName, Guid.NewGuid().ToString("N")));
            this.storageMode = storageMode;
            this.compression = compression ?? CompressionAlgorithm.Uncompressed;
        }

        public StateSpace MergePartitions(OperationState operationState = null, string experimentStatusString = null)
        {
            var stateSpace = Partition.Merge(partitions.ToArray(), operationState, experimentStatusString);
            // After the merge the partitions belong to the returned state space; clearing the list
            // also drops the counts to zero and keeps Dispose from disposing them again.
            partitions.Clear();
            return stateSpace;
        }

        public int ReservePartitionIndex()
        {
            var index = partitions.Count;
            // A null placeholder holds the slot, so indices stay stable while partitions are
            // created later, possibly out of order, through GetOrCreatePartition.
            partitions.Add(null);
            return index;
        }

        public Partition this[int partitionIndex] => partitions[partitionIndex];

        /// <summary>
        /// Repeated calls with the same index return the partition created first, and the
        /// proposition and reward counts of later calls are ignored; the index must already be
        /// reserved, or the list indexer throws.
        /// </summary>
        public Partition GetOrCreatePartition(int partitionIndex, int atomicPropositionCount, int rewardCount)
        {
            if (partitions[partitionIndex] != null)
            {
                return partitions[partitionIndex];
            }

            return storageMode == StorageMode.Memory
                ? partitions[partitionIndex] = new Partition(this, partitionIndex, atomicPropositionCount, rewardCount)
                : (partitions[partitionIndex] = new Partition(this, partitionIndex, atomicPropositionCount, rewardCount, storageFolder, compression));
        }

        /// <inheritdoc />
        public void Dispose()
        {
            foreach (var partition in partitions)
            {
                partition?.Dispose();
            }

            if (storageMode != StorageMode.Memory)
            {
                try
                {
                    storageFolder.Delete(true);
                }
                catch
                {
                    // ignore delete errors
                }
            }
        }

        public int PartitionCount => partitions.Count;

        public long StateCount => partitions.Sum(p => (p == null) ? 0 : p.StateCount);

        public long TransitionCount => partitions.Sum(p => (p == null) ? 0 : p.TransitionCount);

        public long BranchCount => partitions.Sum(p => (p == null) ? 0 : p.BranchCount);

        public DirectoryInfo StorageFolder => storageFolder;

        public StorageMode StorageMode => storageMode;

        public int PartitionGraphMaxOutDegree
        {
            get
            {
                if (partitionGraphMaxOutDegree == -1)
                {
                    AnalysePartitionGraph();
                }

                return partitionGraphMaxOutDegree;
            }
        }

        public bool PartitionGraphIsAcyclic
        {
            get
            {
                if (partitionGraphMaxOutDegree == -1)
                {
                    AnalysePartitionGraph();
                }

                return partitionGraphIsAcyclic;
            }
        }

        private void AnalysePartitionGraph()
        {
            partitionGraphMaxOutDegree = 0;
            partitionGraphIsAcyclic = true;

            var @break = new HashSet<int>();
            var stack = new OrderedSet<int>();
            stack.AddLast(0);
            while (stack.Count > 0)
            {
                // A node is visited the first time it is last on the stack and removed the next
                // time, once every successor pushed above it has been handled; with edges 0→1→0,
                // visiting 1 finds 0 visited and still stacked, which clears the acyclic flag.
                var i = stack.Last;
                if (@break.Add(i)) // preorder visit
                {
                    partitionGraphMaxOutDegree = Math.Max(partitionGraphMaxOutDegree, partitions[i].SuccessorIndices.Count());
                    foreach (var x in partitions[i].SuccessorIndices)
                    {
                        // A visited successor still on the stack closes a cycle back to an ancestor.
                        if (stack.Contains(x) && @break.Contains(x))
                        {
                            partitionGraphIsAcyclic = false; // contains high-weight back edge!
                        }

                        if (!@break.Contains(x)) // tree edge?
                        {
                            stack.AddLast(x);
                        }
                    }
                }
                else
                {
                    // already visited -> remove from stack
                    stack.RemoveLast();
                }
            }
        }
    }
}
