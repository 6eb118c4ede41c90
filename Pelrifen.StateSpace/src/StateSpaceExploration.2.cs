/*
 * Explores a network's reachable state space partition by partition, recording each state's
 * probabilistic branches, rewards and cross-partition successors in a PartitionedStateSpace.
 * ExploreStateSpace maps each state to a partition index through a getter that registers
 * partitions and their state queues on first sight. It enqueues the initial state, then sweeps the
 * partitions with ExploreStateSpacePartition until a sweep reports no unexplored states or
 * cancellation is requested. GenerateBranches expands one synchronised transition and hands each
 * successor to HandleSuccessorState, which places it in the current queue or in another
 * partition's storage. StatusCallback formats progress from the shared StatusCallbackData under a
 * lock.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace Pelrifen.StateSpace
{
    public static partial class StateSpaceExploration<T> where T : struct, IState<T>
    {
        /// <summary>
        /// One shared generator is handed to GetInitialState and Jump. It is built with a message
        /// stating that sampling from probability distributions is not possible during exploration.
        /// </summary>
        private static readonly Random rng = new ElectricRandom("Cannot sample from probability distributions during state space exploration.");

        /// <summary>
        /// Maps a state to an arbitrary partition key object; ExploreStateSpace turns these keys
        /// into reserved partition indexes through a StatePartitionIndexGetter.
        /// </summary>
        public delegate object StatePartitionGetter(ref T state);
        public delegate int StatePartitionIndexGetter(ref T state);


        /// <summary>
        /// Returns the explored space together with the per-partition state sets keyed by partition
        /// index, or null if cancelled. When getStatePartition is null, every state goes to
        /// partition 0. OverflowException and IndexOutOfRangeException are rethrown as
        /// ExplorationException, and operationState is marked completed on every exit path,
        /// including exceptions.
        /// </summary>
        public static Tuple<PartitionedStateSpace, Dictionary<int, StateSet<T>>> ExploreStateSpace(Network<T> network, StatePartitionGetter getStatePartition, int[] atomicPropositionExpressions, int[] branchRewardExpressions, int[] rateRewardExpressions, Func<bool[], bool> isTerminalState, StateSpaceExploration.Configuration configuration, StateSpaceExploration.Diagnostics diagnostics, string experimentString, OperationState operationState, LocationErrorHandler leh)
        {
            try
            {
                operationState.Status = "State-space exploration" + experimentString + "...";
                bool cancelled = false;
                var statusData = new StatusCallbackData { experimentString = experimentString };
                // Takes a memory baseline after a forced collection; peak and status memory
                // figures are reported relative to it.
                if (configuration.CollectDiagnostics)
                    statusData.initialMemory = GC.GetTotalMemory(true);
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                var stateSpace = new PartitionedStateSpace(configuration.StorageLocation, configuration.StorageMode, configuration.Compression);

                // Used for keeping track of all queues.
                var partitionStates = new Dictionary<int, StateSet<T>>();
                // Gets one false entry appended each time a partition is registered, alongside its
                // entry in partitionStates.
                var partitionDone = new List<bool>();

                StatePartitionIndexGetter getPartition;
                if (getStatePartition != null)
                {
                    // Keys come from getStatePartition and depend on their Equals and GetHashCode.
                    // The first state seen with a new key reserves a partition index and creates
                    // that partition's state set.
                    Dictionary<object, int> partitionDict = new Dictionary<object, int>();
                    getPartition = (ref T state) =>
                    {
                        var statePartition = getStatePartition(ref state);

                        int partitionIndex;
                        if (!partitionDict.TryGetValue(statePartition, out partitionIndex))
                        {
                            partitionIndex = stateSpace.ReservePartitionIndex();
                            partitionDict.Add(statePartition, partitionIndex);

                            if (configuration.StorageMode == StorageMode.Memory)
                            {
                                partitionStates.Add(partitionIndex, new ChunkedDroppableStateSet<T>(null, false));
                            }
                            else
                            {
                                // The printed partition number is the index plus one, so index 0
                                // uses the prefix "Partition 1 (Chunk ".
                                var storageConfig = new StorageConfiguration(stateSpace.StorageFolder, "Partition " + (partitionIndex + 1).ToString(CultureInfo.InvariantCulture) + " (Chunk ", ").bin", configuration.Compression);
                                partitionStates.Add(partitionIndex, new ChunkedDroppableStateSet<T>(storageConfig, false));
                            }

                            partitionDone.Add(false);
                        }

                        return partitionIndex;
                    };
                }
                else
                {
                    // Without a partition getter, one partition is reserved and every state maps
                    // to index 0. Its set is disk-backed only in StorageMode.Disk, and then it
                    // gets true as its second argument.
                    int partitionIndex = stateSpace.ReservePartitionIndex();
                    if (configuration.StorageMode != StorageMode.Disk)
                    {
                        partitionStates.Add(0, new ChunkedDroppableStateSet<T>(null, false));
                    }
                    else
                    {
                        var storageConfig = new StorageConfiguration(stateSpace.StorageFolder, "Partition 1 (Chunk ", ").bin", configuration.Compression);
                        partitionStates.Add(0, new ChunkedDroppableStateSet<T>(storageConfig, true));
                    }

                    partitionDone.Add(false);
                    getPartition = (ref T state) => 0;
                }

                #region Enqueue initial state

                // The initial state goes through getPartition first, so its partition and state
                // set exist before it is written.
                network.GetInitialState(rng, out var initialState);
                int initialPartitionIndex = getPartition(ref initialState);
                // The reward count covers branch rewards followed by rate rewards, the same index
                // layout GenerateBranches uses.
                stateSpace.GetOrCreatePartition(initialPartitionIndex, atomicPropositionExpressions.Length, branchRewardExpressions.Length + rateRewardExpressions.Length);

                StateSet<T> initialStateSet = partitionStates[initialPartitionIndex];
                // ReserveNext returns a slot that is filled in place, and AddNext commits it; the
                // set is loaded into memory only for the duration of this write.
                using (initialStateSet.LoadIntoMemory())
                {
                    initialStateSet.ReserveNext() = initialState;
                    initialStateSet.AddNext(out _);
                }

                #endregion

                // Each pass sweeps all partitions, and the loop ends after a sweep in which no
                // partition reported unexplored states, or on cancellation. The for condition
                // rereads PartitionCount, so any growth during a sweep is reached in that same
                // sweep.
                while (true)
                {
                    bool unexploredStates = false;

                    for (int i = 0; i < stateSpace.PartitionCount; i++)
                    {
                        if (ExploreStateSpacePartition(network, stateSpace, i, getPartition, atomicPropositionExpressions, branchRewardExpressions, rateRewardExpressions, isTerminalState, partitionStates, partitionDone, configuration, diagnostics, statusData, operationState, leh))
                            unexploredStates = true;

                        if (operationState.CancellationToken.IsCancellationRequested)
                        {
                            unexploredStates = false;
                            cancelled = true;
                            break;
                        }
                    }

                    // Counts sweeps that left work behind. A run that finishes within its first
                    // sweep keeps 0 and is reported as 1 iteration.
                    if (unexploredStates)
                        statusData.partitionIteration++;

                    if (!unexploredStates || cancelled)
                        break;
                }

                operationState.Status = "State-space exploration" + experimentString + " (cleanup)...";

                // Close all states.
                for (int i = 0; i < stateSpace.PartitionCount; i++)
                {
                    // Runs for every partition even after cancellation, before the space is
                    // disposed below.
                    stateSpace[i].DeleteQueuesAndFixups();
                }

                stopwatch.Stop();

                if (diagnostics != null)
                {
                    diagnostics.Time = stopwatch.Elapsed;
                    // Gives states per second. With zero elapsed milliseconds this double division
                    // yields infinity, or NaN when no states were stored.
                    diagnostics.Rate = stateSpace.StateCount / (stopwatch.ElapsedMilliseconds / 1000.0);
                    diagnostics.PartitionIterations = Math.Max(1, statusData.partitionIteration);

                    if (configuration.CollectDiagnostics)
                    {
                        // Peak growth over the baseline is clamped to zero, and FinalMemory sums
                        // the sizes of the non-null partitions. A value of -1 in both fields below
                        // marks that memory was not collected.
                        diagnostics.PeakMemory = Math.Max(statusData.peakMemory - statusData.initialMemory, 0);
                        diagnostics.FinalMemory = 0;
                        for (int i = 0; i < stateSpace.PartitionCount; i++)
                        {
                            if (stateSpace[i] != null)
                            {
                                diagnostics.FinalMemory += stateSpace[i].Size;
                            }
                        }
                    }
                    else
                    {
                        diagnostics.PeakMemory = -1;
                        diagnostics.FinalMemory = -1;
                    }
                }

                // A cancelled run still fills in diagnostics but returns null and disposes the
                // partly built space.
                if (cancelled)
                {
                    stateSpace.Dispose();
                    return null;
                }

                operationState.Progress = 1.0f;
                return Tuple.Create(stateSpace, partitionStates);
            }
            catch (OverflowException)
            {
                throw new ExplorationException("Value out of range (overflow).");
            }
            catch (IndexOutOfRangeException)
            {
                throw new ExplorationException("Index was outside the bounds of the array.");
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }


        /// <summary>
        /// The phase StatusCallback shows for the partition in progress; None switches the text to
        /// completed-partition and total figures.
        /// </summary>
        private enum PartitionExplorationStatus
        {
            None,
            Loading,
            Exploring,
            Reducing,
            Closing,
        }

        /// <summary>
        /// Progress figures shared between exploration and StatusCallback, which reads and updates
        /// them under lock(data). lastExplorationRate stays -1 until a first rate is measured.
        /// </summary>
        private sealed class StatusCallbackData
        {
            public string experimentString;

            public int partitionIteration;
            public PartitionExplorationStatus partitionStatus;
            public long partitionUnexploredCount;
            public long partitionStoredStateCount;
            public long partitionReducedStateCount;

            public long totalExploredStateCount;
            public long totalStoredStateCount;

            public double lastExplorationRate = -1;
            public long lastTotalExploredStateCount;
            public DateTime lastCallbackTime;

            public long initialMemory;
            public long currentMemory;
            public long peakMemory;
        }

        /// <summary>
        /// Takes effect only while exploring: storing 600 of 1000 known states gives 600 stored and
        /// 400 waiting.
        /// </summary>
        private static void UpdatePartitionProgress(StatusCallbackData statusData, int storedStateCount, int totalStateCount)
        {
            if (statusData.partitionStatus == PartitionExplorationStatus.Exploring)
            {
                statusData.partitionStoredStateCount = storedStateCount;
                statusData.partitionUnexploredCount = totalStateCount - storedStateCount;
            }
        }

        /// <summary>
        /// Writes each proposition's value into the matching slot, so the values array must be at
        /// least as long as the expression array.
        /// </summary>
        private static void GetAtomicPropositions(Network<T> network, int[] atomicPropositionExpressions, ref T state, bool[] atomicPropositionValues)
        {
            for (int i = 0; i < atomicPropositionExpressions.Length; i++)
            {
                atomicPropositionValues[i] = network.GetBooleanExpressionValue(ref state, atomicPropositionExpressions[i]);
            }
        }

        /// <summary>
        /// Returns true at the first proposition whose current value differs from the recorded one,
        /// and false when all match or there are none.
        /// </summary>
        private static bool HasDifferentAtomicPropositions(Network<T> network, int[] atomicPropositionExpressions, ref T state, bool[] atomicPropositionValues)
        {
            for (int i = 0; i < atomicPropositionExpressions.Length; i++)
            {
                if (atomicPropositionValues[i] != network.GetBooleanExpressionValue(ref state, atomicPropositionExpressions[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every target combination becomes a branch whose probability is the product of the
        /// participating components' branch probabilities times probabilityWeight. The branch sum
        /// must equal probabilityWeight. A relative deviation below 1e-6 draws a single warning per
        /// state space; anything larger throws ExplorationException.
        /// </summary>
        private static void GenerateBranches(Network<T> network, PartitionedStateSpace stateSpace, int partitionIndex, StateSet<T> stateSet, int rewardCount, int[] branchRewardExpressions, double[] branchRewardValues, double[] rateRewardValues, Synchronisation sync, ref T currentState, StatePartitionIndexGetter getPartition, Dictionary<int, StateSet<T>> partitionStates, Dictionary<int, Disposer> partitionsWithOpenQueues, StateSpaceExploration.Configuration configuration, LocationErrorHandler leh, double probabilityWeight = 1)
        {
            double sum = 0;

            // 1. Branch probabilities / immediate instantaneous rewards.
            var combinations = network.GetTargetCombinations(ref currentState, sync);
            foreach (var targets in combinations)
            {
                double probability = 1;
                // A negative branch index marks a component that takes no part, so it adds no
                // factor; probabilities 0.5 and 0.4 for two participants give 0.2.
                for (int i = 0; i < targets.Length; i++)
                {
                    int branchIndex = targets[i];

                    if (branchIndex >= 0)
                    {
                        var distribution = network.Components[i].GetProbability(ref currentState, sync.Transitions[i], branchIndex);
                        probability *= distribution;
                    }
                }

                probability *= probabilityWeight;

                // Zero-probability combinations produce no successor, branch or reward, and add
                // nothing to the sum.
                if (probability != 0)
                {
                    sum += probability;

                    // Jump writes the successor straight into a reserved slot of the current set.
                    // It is committed there only if HandleSuccessorState finds that it stays in
                    // this partition.
                    ref T nextState = ref stateSet.ReserveNext();

                    // At this point, we need to find the target state in its partition's queue.
                    network.Jump(ref currentState, sync, targets, rng, branchRewardExpressions, branchRewardValues, out nextState);
                    HandleSuccessorState(network, stateSpace, partitionIndex, stateSet, rewardCount, getPartition, partitionStates, partitionsWithOpenQueues, ref nextState, out int targetPartitionIndex, out int targetIndex);

                    Partition partition = stateSpace[partitionIndex];

                    // Only nonzero rewards are recorded. Rate rewards come after the branch
                    // rewards, so with 2 branch rewards, rate reward 0 is stored at index 2.
                    for (int i = 0; i < branchRewardValues.Length; i++)
                        if (branchRewardValues[i] != 0)
                            partition.AddBranchReward(i, branchRewardValues[i]);

                    if (rateRewardValues != null)
                    {
                        for (int i = 0; i < rateRewardValues.Length; i++)
                            if (rateRewardValues[i] != 0)
                                partition.AddBranchReward(branchRewardValues.Length + i, rateRewardValues[i]);
                    }

                    partition.AddBranch(probability, targetPartitionIndex, targetIndex);

                    // Targets in other partitions are recorded as successors of this partition.
                    if (partitionIndex != targetPartitionIndex)
                        partition.AddSuccessor(targetPartitionIndex);
                }
            }

            // With weight 1, a sum of 0.9999999 differs by 1e-7 and only warns, while 0.99 throws.
            // A weight of 0 leaves no tolerance at all.
            if (sum != probabilityWeight)
            {
                if (Math.Abs(sum - probabilityWeight) < (probabilityWeight * 1e-6))
                {
                    // HasProbabilitySumNotOne gates the warning, so only the first tolerated
                    // mismatch is reported; the flag is set for every one.
                    if (!stateSpace.HasProbabilitySumNotOne)
                    {
                        if (configuration.CollectDiagnostics)
                        {
                            // A null edge label is shown as τ.
                            var synchronisationLabel = network.EdgeLabels[sync.Label] ?? "τ";
                            leh(string.Empty, $"The probabilities for a transition labelled \"{synchronisationLabel}\" with {combinations.Length.ToString(CultureInfo.InvariantCulture)} branches in state {currentState.ToString()} do not sum up to the expected value of {probabilityWeight.ToString(CultureInfo.InvariantCulture)} (actual sum: {sum.ToString("G17", CultureInfo.InvariantCulture)}). Results will likely be affected by floating-point errors.", Severity.Warning);
                        }
                        else
                        {
                            leh(string.Empty, $"The probabilities for a transition do not sum up to 1. Results will likely be affected by floating-point errors.", Severity.Warning);
                        }
                    }

                    stateSpace.HasProbabilitySumNotOne = true;
                }
                else
                {
                    if (configuration.CollectDiagnostics)
                    {
                        var synchronisationLabel = network.EdgeLabels[sync.Label] ?? "τ";
                        throw new ExplorationException($"The probabilities for a transition labelled \"{synchronisationLabel}\" with {combinations.Length.ToString(CultureInfo.InvariantCulture)} branches in state {currentState.ToString()} do not sum up to the expected value of {probabilityWeight.ToString(CultureInfo.InvariantCulture)} (actual sum: {sum.ToString(CultureInfo.InvariantCulture)}).");
                    }
                    else
                    {
                        throw new ExplorationException($"The probabilities for a transition do not sum up to the expected value of {probabilityWeight.ToString(CultureInfo.InvariantCulture)} (actual sum: {sum.ToString("G17", CultureInfo.InvariantCulture)}).");
                    }
                }
            }
        }

        /// <summary>
        /// Places a successor and reports its partition and its index within it. A same-partition
        /// successor is committed from the slot already reserved in stateSet; any other is copied
        /// into the target partition, which is created on demand.
        /// </summary>
        private static void HandleSuccessorState(Network<T> network, PartitionedStateSpace stateSpace, int partitionIndex, StateSet<T> stateSet, int rewardCount, StatePartitionIndexGetter getPartition, Dictionary<int, StateSet<T>> partitionStates, Dictionary<int, Disposer> partitionsWithOpenQueues, ref T nextState, out int targetPartitionIndex, out int targetStateIndex)
        {
            targetPartitionIndex = getPartition(ref nextState);

            if (targetPartitionIndex == partitionIndex)
            {
                // We stay in our current partition, so we can simply reserve a slot in our current queue.
                stateSet.AddNext(out targetStateIndex);
                return;
            }

            // We are jumping to a different partition. For this, we need to obtain the other partition's queue.
            var partition = stateSpace.GetOrCreatePartition(targetPartitionIndex, atomicPropositionCount: 64, rewardCount: rewardCount);

            // In memory mode, the target partition's state set receives a copy. Otherwise the
            // state goes onto the partition's write queue, which is opened once per partition,
            // with its disposer kept in partitionsWithOpenQueues.
            if (stateSpace.StorageMode == StorageMode.Memory)
            {
                StateSet<T> otherStateSet = partitionStates[targetPartitionIndex];
                otherStateSet.ReserveNext() = nextState;
                otherStateSet.AddNext(out targetStateIndex);
            }
            else
            {
                if (!partitionsWithOpenQueues.ContainsKey(targetPartitionIndex))
                {
                    partitionsWithOpenQueues.Add(targetPartitionIndex, partition.OpenQueueWrite());
                }

                targetStateIndex = partition.EnqueueState(ref nextState);
            }
        }

        /// <summary>
        /// Builds the progress line. For partition index 1 in the first sweep while expanding, it
        /// reads "State-space exploration (expanding partition 2: &lt;stored&gt; states stored,
        /// &lt;waiting&gt; waiting; total: &lt;total&gt; states stored, &lt;rate&gt;/s, &lt;MB&gt;
        /// MB)...". For partition 0 in the first sweep with status None, only "(&lt;total&gt;
        /// states stored)" appears.
        /// </summary>
        private static string StatusCallback(int partitionIndex, StatusCallbackData data)
        {
            string s = "State-space exploration" + data.experimentString;

            lock (data)
            {
                DateTime now = DateTime.Now;
                double secondsSinceLastCallback = (now - data.lastCallbackTime).TotalSeconds;
                if (secondsSinceLastCallback >= 0.25)
                {
                    // Update the state count per second, but only once every 0.25 seconds (i.e., excluding partition switches or other cases where the callback is triggers out of order).
                    long totalStateCount = data.totalExploredStateCount + data.partitionStoredStateCount + data.partitionReducedStateCount;
                    // With nothing counted yet, neither the rate nor lastCallbackTime changes, so
                    // the next call measures from the same earlier time.
                    if (totalStateCount != 0)
                    {
                        long deltaStateCount = totalStateCount - data.lastTotalExploredStateCount;
                        data.lastTotalExploredStateCount = totalStateCount;
                        data.lastCallbackTime = now;

                        double explorationRate = deltaStateCount / secondsSinceLastCallback;

                        if (data.lastExplorationRate < 0)
                        {
                            data.lastExplorationRate = explorationRate;
                        }
                        else
                        {
                            // Smoothing weight grows with the gap: a previous 1000/s and a new
                            // 2000/s over 0.5 s give weight 0.1 and 1100/s. Gaps of 5 s or more
                            // replace the rate outright.
                            double weight = Math.Min(secondsSinceLastCallback * 0.2, 1);
                            data.lastExplorationRate = (1 - weight) * data.lastExplorationRate + weight * explorationRate;
                        }
                    }
                }

                // False only for partition index 0 in the first sweep.
                bool showCompletedPartition = (partitionIndex != 0 || data.partitionIteration != 0);

                switch (data.partitionStatus)
                {
                    case PartitionExplorationStatus.Loading: s += " (loading"; break;
                    case PartitionExplorationStatus.Exploring: s += " (expanding"; break;
                    case PartitionExplorationStatus.Reducing: s += " (reducing"; break;
                    case PartitionExplorationStatus.Closing: s += " (closing"; break;
                    default: s += " ("; break;
                }

                if (showCompletedPartition)
                {
                    if (data.partitionStatus != PartitionExplorationStatus.None)
                    {
                        s += " ";
                    }
                    else
                    {
                        s += "done with ";
                    }

                    s += "partition " + (partitionIndex + 1).ToString(CultureInfo.InvariantCulture);

                    if (data.partitionIteration != 0)
                    {
                        s += ", iteration " + (data.partitionIteration + 1).ToString(CultureInfo.InvariantCulture);
                    }
                }

                if (showCompletedPartition || data.partitionStatus != PartitionExplorationStatus.None)
                {
                    s += (data.partitionStatus == PartitionExplorationStatus.None) ? "; " : ": ";
                }

                if (data.partitionStatus != PartitionExplorationStatus.None)
                {
                    s += Status.ShortenNumber(data.partitionStoredStateCount) + " states stored";

                    if (data.partitionUnexploredCount != 0)
                    {
                        s += ", " + Status.ShortenNumber(data.partitionUnexploredCount) + " waiting";
                    }
                }

                if (showCompletedPartition || data.partitionStatus == PartitionExplorationStatus.None)
                {
                    if (showCompletedPartition && data.partitionStatus != PartitionExplorationStatus.None)
                    {
                        s += "; ";
                    }

                    if (showCompletedPartition)
                    {
                        s += "total: ";
                    }

                    s += Status.ShortenNumber(data.totalStoredStateCount) + " states stored";
                }

                if (data.partitionStatus == PartitionExplorationStatus.Exploring && data.lastExplorationRate >= 0)
                {
                    // The smoothed rate is capped at int.MaxValue before conversion.
                    s += ", " + Status.ShortenImpreciseNumber((long)Math.Min(data.lastExplorationRate, int.MaxValue)) + "/s";
                }

                if (data.currentMemory - data.initialMemory > 0)
                {
                    // Growth over the baseline in MiB, rounded up, so 1.5 MiB shows as 2 MB.
                    s += ", " + (Math.Ceiling((double)(data.currentMemory - data.initialMemory) / (double)(1024 * 1024))).ToString("F0", CultureInfo.InvariantCulture) + " MB";
                }

                s += ")";
            }

            return s + "...";
        }
    }
}
