using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Schedulers;

namespace Pelrifen.StateSpace {
	public static partial class StateSpaceExploration<T> where T: struct, IState<T> {
		/// <summary>
		/// One visit of a partition during a sweep: takes in the states queued for it by other
		/// partitions, then expands its stored states breadth-first until none is left. State k
		/// of the partition's state set is the k-th state added to the partition. Returns whether
		/// there was anything to do. A partition that queued states into other partitions stays
		/// not done, so that its next visit (after those partitions read their queues) fixes the
		/// placeholder indices in its matrix.
		/// </summary>
		private static bool ExploreStateSpacePartition(
			Network<T> network,
			PartitionedStateSpace stateSpace,
			int partitionIndex,
			StatePartitionIndexGetter getPartition,
			int[] atomicPropositionExpressions,
			int[] branchRewardExpressions,
			int[] rateRewardExpressions,
			Func<bool[], bool> isTerminalState,
			Scheduler<T> scheduler,
			Dictionary<int, StateSet<T>> partitionStates,
			List<bool> partitionDone,
			StateSpaceExploration.Configuration configuration,
			StateSpaceExploration.Diagnostics diagnostics,
			StatusCallbackData statusData,
			OperationState operationState,
			LocationErrorHandler leh
		) {
			Partition partition = stateSpace[partitionIndex];
			if (partition == null) {
				return false;
			}
			StateSet<T> stateSet = partitionStates[partitionIndex];
			if (partitionDone[partitionIndex] && partition.QueueCount == 0 && stateSet.Count <= partition.StateCount) {
				return false;
			}

			int rewardCount = branchRewardExpressions.Length + rateRewardExpressions.Length;
			bool[] atomicPropositionValues = new bool[atomicPropositionExpressions.Length];
			double[] branchRewardValues = new double[branchRewardExpressions.Length];
			double[] rateRewardValues = new double[rateRewardExpressions.Length];
			var interactive = new List<Synchronisation>();
			var markovian = new List<Synchronisation>();
			var rates = new List<double>();
			var partitionsWithOpenQueues = new Dictionary<int, Disposer>();

			using (operationState.SetStatusCallback(() => StatusCallback(partitionIndex, statusData))) {
				statusData.partitionStatus = PartitionExplorationStatus.Loading;
				statusData.partitionReducedStateCount = 0;
				statusData.totalExploredStateCount = stateSpace.StateCount - partition.StateCount;
				using (stateSet.LoadIntoMemory())
				using (partition.ResumeStreaming()) {
					// States queued by other partitions: each gets its index in this partition,
					// written in queue order as the fixup for the placeholder it was given.
					if (partition.QueueCount > 0) {
						int queueCount = partition.QueueCount;
						using (partition.OpenFixupsWrite())
						using (partition.OpenQueueRead()) {
							for (int i = 0; i < queueCount; ++i) {
								partition.DequeueState(out stateSet.ReserveNext());
								stateSet.AddNext(out int index);
								partition.WriteFixup(index);
							}
						}
					}

					statusData.partitionStatus = PartitionExplorationStatus.Exploring;
					try {
						while (partition.StateCount < stateSet.Count) {
							if (operationState.CancellationToken.IsCancellationRequested) {
								break;
							}

							int currentIndex = (int) partition.StateCount;
							ref T currentState = ref stateSet[currentIndex];

							GetAtomicPropositions(network, atomicPropositionExpressions, ref currentState, atomicPropositionValues);
							bool terminal = isTerminalState != null && isTerminalState(atomicPropositionValues);

							// Collect the enabled transitions: rate NaN means interactive.
							interactive.Clear();
							markovian.Clear();
							rates.Clear();
							double exitRate = 0.0;
							if (!terminal) {
								foreach (Synchronisation sync in network.GetTransitions(ref currentState, true)) {
									double rate = network.GetRate(ref currentState, sync);
									if (double.IsNaN(rate)) {
										interactive.Add(sync);
									} else {
										if (!stateSpace.HasExitRates) {
											throw new ExplorationException("Encountered a Markovian transition in a model without continuous time.", null);
										}
										if (rate <= 0.0 || double.IsInfinity(rate)) {
											throw new ExplorationException(FormattableString.Invariant($"The rate of a Markovian transition is not positive and finite ({rate})."), null);
										}
										markovian.Add(sync);
										rates.Add(rate);
										exitRate += rate;
									}
								}
							}

							// Maximal progress: interactive transitions take no time, so Markovian
							// ones cannot fire next to them.
							if (interactive.Count > 0) {
								markovian.Clear();
							}

							if (interactive.Count > 1 && scheduler != null) {
								Synchronisation chosen = interactive[scheduler.Schedule(ref currentState, CollectionsMarshal.AsSpan(interactive), out bool _)];
								interactive.Clear();
								interactive.Add(chosen);
							}

							// Rate rewards accrue over time: one unit per step in discrete time,
							// the expected sojourn time 1 / exit rate in Markovian states, and none
							// in interactive steps of continuous-time models.
							double[] stepRateRewardValues = null;
							if (rateRewardValues.Length != 0 && (!stateSpace.HasExitRates || markovian.Count > 0)) {
								for (int i = 0; i < rateRewardValues.Length; ++i) {
									rateRewardValues[i] = network.GetRealExpressionValue(ref currentState, rateRewardExpressions[i]);
									if (markovian.Count > 0) {
										rateRewardValues[i] /= exitRate;
									}
								}
								stepRateRewardValues = rateRewardValues;
							}

							if (interactive.Count > 0) {
								// DTMC semantics resolves nondeterminism uniformly into one transition.
								bool uniform = configuration.UseDtmcSemantics && interactive.Count > 1;
								foreach (Synchronisation sync in interactive) {
									if (stateSpace.UseRationalValues) {
										GenerateRationalBranches(network, stateSpace, partitionIndex, stateSet, rewardCount, branchRewardExpressions, branchRewardValues, stepRateRewardValues, sync, ref currentState, getPartition, partitionStates, partitionsWithOpenQueues, configuration, leh, uniform ? new Rational(1, interactive.Count) : (Rational) 1);
									} else {
										GenerateBranches(network, stateSpace, partitionIndex, stateSet, rewardCount, branchRewardExpressions, branchRewardValues, stepRateRewardValues, sync, ref currentState, getPartition, partitionStates, partitionsWithOpenQueues, configuration, leh, uniform ? 1.0 / interactive.Count : 1.0);
									}
									if (!uniform) {
										partition.AddTransition();
									}
								}
								if (uniform) {
									partition.AddTransition();
								}
								exitRate = double.NaN;
							} else if (markovian.Count > 0) {
								// All Markovian transitions form one transition, each weighted by its
								// share of the exit rate.
								for (int i = 0; i < markovian.Count; ++i) {
									if (stateSpace.UseRationalValues) {
										GenerateRationalBranches(network, stateSpace, partitionIndex, stateSet, rewardCount, branchRewardExpressions, branchRewardValues, stepRateRewardValues, markovian[i], ref currentState, getPartition, partitionStates, partitionsWithOpenQueues, configuration, leh, (Rational) rates[i] / (Rational) exitRate);
									} else {
										GenerateBranches(network, stateSpace, partitionIndex, stateSet, rewardCount, branchRewardExpressions, branchRewardValues, stepRateRewardValues, markovian[i], ref currentState, getPartition, partitionStates, partitionsWithOpenQueues, configuration, leh, rates[i] / exitRate);
									}
								}
								partition.AddTransition();
							} else {
								// Terminal states and fixed deadlocks become absorbing.
								exitRate = double.NaN;
								if (terminal || configuration.FixDeadlocks) {
									if (stateSpace.UseRationalValues) {
										partition.AddRationalBranch(1, partitionIndex, currentIndex);
									} else {
										partition.AddBranch(1.0, partitionIndex, currentIndex);
									}
									partition.AddTransition();
								} else if (!configuration.IgnoreDeadlocks) {
									throw new ExplorationException(FormattableString.Invariant($"Deadlock in state {currentState}."), null);
								}
							}

							for (int i = 0; i < atomicPropositionValues.Length; ++i) {
								if (atomicPropositionValues[i]) {
									partition.AddAtomicProposition(i, true);
								}
							}
							partition.AddState(exitRate);

							UpdatePartitionProgress(statusData, partition.StateCount, stateSet.Count);
							if (configuration.CollectDiagnostics && (partition.StateCount & 0xFFFF) == 0) {
								statusData.currentMemory = GC.GetTotalMemory(false);
								statusData.peakMemory = Math.Max(statusData.peakMemory, statusData.currentMemory);
							}
						}
					} finally {
						// The queues stay open for later writers; each is closed when its
						// partition reads it.
						statusData.partitionStatus = PartitionExplorationStatus.Closing;
					}
				}

				partitionDone[partitionIndex] = partitionsWithOpenQueues.Count == 0;
				statusData.totalStoredStateCount = stateSpace.StateCount;
				statusData.totalExploredStateCount = stateSpace.StateCount;
				statusData.partitionStoredStateCount = 0;
				statusData.partitionUnexploredCount = 0;
				if (configuration.CollectDiagnostics) {
					statusData.currentMemory = GC.GetTotalMemory(false);
					statusData.peakMemory = Math.Max(statusData.peakMemory, statusData.currentMemory);
				}
				statusData.partitionStatus = PartitionExplorationStatus.None;
			}
			return true;
		}
	}
}
