/*
 * Explores the reachable states of a network into a PartitionedStateSpace and splits them into
 * partitions by a key that the caller supplies. ExploreStateSpace puts the initial state into its
 * partition's state set, then sweeps all partitions with ExploreStateSpacePartition until no
 * partition reports work or cancellation is requested. GenerateBranches and
 * GenerateRationalBranches expand one synchronisation of a state: Jump produces each successor,
 * HandleSuccessorState routes it to the local set, another in-memory set or a disk queue, and the
 * successor is recorded with its rewards as a branch, after which the probability sum is checked.
 * StatusCallbackData carries progress counters that StatusCallback turns into text under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Schedulers;

namespace Pelrifen.StateSpace {
	public static partial class StateSpaceExploration<T> where T: struct, IState<T> {
		/// <summary>
		/// Passed wherever a Random is required, both for the initial state and for jumps; its
		/// message states that sampling is not possible during exploration.
		/// </summary>
		private static readonly Random rng = new ElectricRandom("Cannot sample from probability distributions during state space exploration.");

		public delegate object StatePartitionGetter(ref T state);
		/// <summary>
		/// Maps a state to an int partition index; ExploreStateSpace builds it from the object-key
		/// getter, so keys are compared by dictionary equality.
		/// </summary>
		public delegate int StatePartitionIndexGetter(ref T state);

		/// <summary>
		/// Phase of the partition being worked on, used only to choose the status wording; None is
		/// shown as "done with" the partition.
		/// </summary>
		private enum PartitionExplorationStatus {
			None,
			Loading,
			Exploring,
			Reducing,
			Closing,
		}

		private sealed class StatusCallbackData {
			public string experimentString;
			public int partitionIteration;
			public PartitionExplorationStatus partitionStatus;
			public long partitionUnexploredCount;
			public long partitionStoredStateCount;
			public long partitionReducedStateCount;
			public long totalExploredStateCount;
			public long totalStoredStateCount;
			/// <summary>
			/// Total from the previous rate update; the difference to the current total, divided by
			/// the elapsed seconds, gives the raw rate.
			/// </summary>
			public long lastTotalExploredStateCount;
			/// <summary>
			/// A negative value means no rate has been measured yet, so the first measurement is
			/// taken unsmoothed and no rate is printed before it.
			/// </summary>
			public double lastExplorationRate = -1;
			public DateTime lastCallbackTime;
			public long initialMemory;
			public long currentMemory;
			public long peakMemory;
		}

		/// <summary>
		/// Returns the finished state space together with each partition's state set, keyed by
		/// partition index, or null when cancelled. Overflow and index exceptions are rethrown as
		/// ExplorationException, and the operation is marked completed on every exit path.
		/// </summary>
		public static Tuple<PartitionedStateSpace, Dictionary<int, StateSet<T>>> ExploreStateSpace(
			Network<T> network,
			StatePartitionGetter getStatePartition,
			int[] atomicPropositionExpressions,
			int[] branchRewardExpressions,
			int[] rateRewardExpressions,
			Func<bool[], bool> isTerminalState,
			Scheduler<T> scheduler,
			StateSpaceExploration.Configuration configuration,
			StateSpaceExploration.Diagnostics diagnostics,
			string experimentString,
			OperationState operationState,
			LocationErrorHandler leh
		) {
			// prepare exploration
			Dictionary<int, StateSet<T>> partitionStates = new Dictionary<int, StateSet<T>>();
			try {
				operationState.Status = "State-space exploration" + experimentString + "...";

				bool terminating = false;

				// callback helper data
				StatusCallbackData statusData = new StatusCallbackData {
					experimentString = experimentString,
				};
				// Forces a collection so the baseline excludes garbage; the peak and status memory
				// figures are reported relative to this baseline.
				if (configuration.CollectDiagnostics) {
					statusData.initialMemory = GC.GetTotalMemory(true);
				}

				// start timer for stats
				var sw = Stopwatch.StartNew();

				// explore
				PartitionedStateSpace stateSpace = new(
					configuration.IsContinuousTimeMarkovModel,
					configuration.UseRationalValues,
					configuration.StorageLocation,
					configuration.StorageMode,
					configuration.Compression
				);
				var partitionDone = new List<bool>();

				StatePartitionIndexGetter getPartition;
				// Without a key getter every state lives in one partition, reserved up front. Any
				// mode other than Disk gets a set with no storage configuration, and on disk the
				// chunk files start with "Partition 1 (Chunk ".
				if (getStatePartition == null) {
					stateSpace.ReservePartitionIndex();
					if (configuration.StorageMode != StorageMode.Disk) {
						partitionStates.Add(0, new ChunkedDroppableStateSet<T>(null, false));
					} else {
						StorageConfiguration storageConfiguration = new(
							stateSpace.StorageFolder,
							"Partition 1 (Chunk ",
							").bin",
							configuration.Compression
						);
						partitionStates.Add(0, new ChunkedDroppableStateSet<T>(storageConfiguration, true));
					}
					partitionDone.Add(false);

					getPartition = (ref T state) => 0;
				} else {
					var partitionDict = new Dictionary<object, int>();

					// Partitions are created lazily, in the order their keys first appear. A new
					// key reserves an index, gets its own state set and appends one false entry to
					// partitionDone. The file prefix uses the 1-based number, so index 2 writes
					// "Partition 3 (Chunk ". Only Memory mode gets a set without storage
					// configuration here.
					getPartition = (ref T state) => {
						object key = getStatePartition(ref state);
						int partitionIndex;
						if (!partitionDict.TryGetValue(key, out partitionIndex)) {
							partitionIndex = stateSpace.ReservePartitionIndex();
							partitionDict.Add(key, partitionIndex);
							if (configuration.StorageMode == StorageMode.Memory) {
								partitionStates.Add(partitionIndex, new ChunkedDroppableStateSet<T>(null, false));
							} else {
								StorageConfiguration storageConfiguration = new(
									stateSpace.StorageFolder,
									"Partition " + (partitionIndex + 1).ToString(CultureInfo.InvariantCulture) + " (Chunk ",
									").bin",
									configuration.Compression
								);
								partitionStates.Add(partitionIndex, new ChunkedDroppableStateSet<T>(storageConfiguration, false));
							}
							partitionDone.Add(false);
						}
						return partitionIndex;
					};
				}

				T initialState;
				network.GetInitialState(rng, out initialState);
				int initialStatePartition = getPartition(ref initialState);
				// The initial partition is sized from the atomic proposition count and the
				// combined count of branch and rate rewards.
				stateSpace.GetOrCreatePartition(initialStatePartition, atomicPropositionExpressions.Length, branchRewardExpressions.Length + rateRewardExpressions.Length);
				{
					StateSet<T> stateSet = partitionStates[initialStatePartition];
					using Disposer loadDisposer = stateSet.LoadIntoMemory();
					stateSet.ReserveNext() = initialState;
					stateSet.AddNext(out int _);
				}

				// explore partitions until all are done
				bool running;
				// Each sweep visits partitions in index order and rereads PartitionCount, so
				// partitions created during a sweep are visited in the same sweep. If any
				// partition reports work, another sweep follows; cancellation is checked after
				// each partition and stops everything.
				do {
					running = false;
					for (int partitionIndex = 0; partitionIndex < stateSpace.PartitionCount; ++partitionIndex) {
						if (ExploreStateSpacePartition(
							network,
							stateSpace, partitionIndex,
							getPartition,
							atomicPropositionExpressions,
							branchRewardExpressions, rateRewardExpressions,
							isTerminalState, scheduler,
							partitionStates, partitionDone,
							configuration, diagnostics,
							statusData, operationState, leh
						)) {
							running = true;
						}
						if (operationState.CancellationToken.IsCancellationRequested) {
							running = false;
							terminating = true;
							break;
						}
					}
					if (running) {
						// Counts the sweeps that did work; StatusCallback shows this count
						// 1-based.
						++statusData.partitionIteration;
					}
				} while (running && !terminating);

				operationState.Status = "State-space exploration" + experimentString + " (cleanup)...";
				// Runs even after cancellation, before the state space is disposed.
				for (int i = 0; i < stateSpace.PartitionCount; ++i) {
					stateSpace[i].DeleteQueuesAndFixups();
				}

				// end timing and take statistics
				sw.Stop();

				// compute final diagnostics if required
				if (diagnostics != null) {
					diagnostics.Time = sw.Elapsed;
					diagnostics.Rate = stateSpace.StateCount / (sw.ElapsedMilliseconds / 1000.0);
					// Reported as at least 1, because a run in which no sweep reported work leaves
					// the counter at 0.
					diagnostics.PartitionIterations = Math.Max(1, statusData.partitionIteration);
					if (configuration.CollectDiagnostics) {
						// compute statistics from statusData
						diagnostics.PeakMemory = Math.Max(statusData.peakMemory - statusData.initialMemory, 0);
						diagnostics.FinalMemory = 0;
						for (int i = 0; i < stateSpace.PartitionCount; ++i) {
							// Null entries are skipped, so FinalMemory is the sum of Size over the
							// partitions that exist.
							if (stateSpace[i] != null) {
								diagnostics.FinalMemory += stateSpace[i].Size;
							}
						}
					} else {
						// A value of -1 marks the memory figures as not collected.
						diagnostics.PeakMemory = -1;
						diagnostics.FinalMemory = -1;
					}
				}

				// return results
				if (terminating) {
					// state-space is incomplete
					stateSpace.Dispose();
					// A cancelled run yields no partial result: the state space is disposed and
					// null is returned.
					return null;
				} else {
					operationState.Progress = 1.0f;
					return Tuple.Create<PartitionedStateSpace, Dictionary<int, StateSet<T>>>(stateSpace, partitionStates);
				}
			} catch (OverflowException) {
				// The inner exception is not kept; only the message reaches the caller.
				throw new ExplorationException("Value out of range (overflow).", null);
			} catch (IndexOutOfRangeException) {
				throw new ExplorationException("Index was outside the bounds of the array.", null);
			} finally {
				operationState.MarkCompleted();
			}
		}

		/// <summary>
		/// Updated only while a partition is exploring. For 1000 states in total with 600 stored,
		/// 400 are reported as waiting.
		/// </summary>
		private static void UpdatePartitionProgress(StatusCallbackData statusData, long storedStateCount, long totalStateCount) {
			if (statusData.partitionStatus == PartitionExplorationStatus.Exploring) {
				statusData.partitionStoredStateCount = storedStateCount;
				statusData.partitionUnexploredCount = totalStateCount - storedStateCount;
			}
		}

		/// <summary>
		/// Fills atomicPropositionValues index by index, so the array must be at least as long as
		/// the expression list.
		/// </summary>
		private static void GetAtomicPropositions(
			Network<T> network,
			int[] atomicPropositionExpressions,
			ref T state,
			bool[] atomicPropositionValues
		) {
			for (int i = 0; i < atomicPropositionExpressions.Length; ++i) {
				atomicPropositionValues[i] = network.GetBooleanExpressionValue(ref state, atomicPropositionExpressions[i]);
			}
		}

		/// <summary>
		/// Returns at the first proposition that differs, comparing in the same order that
		/// GetAtomicPropositions fills the array.
		/// </summary>
		private static bool HasDifferentAtomicPropositions(
			Network<T> network,
			int[] atomicPropositionExpressions,
			ref T state,
			bool[] atomicPropositionValues
		) {
			for (int i = 0; i < atomicPropositionExpressions.Length; ++i) {
				if (atomicPropositionValues[i] != network.GetBooleanExpressionValue(ref state, atomicPropositionExpressions[i])) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Expands one synchronisation of currentState using double probabilities, each scaled by
		/// probabilityWeight. A combination with probability 0 creates no successor and no branch.
		/// For the others, rewards are recorded in the current partition before AddBranch.
		/// </summary>
		private static void GenerateBranches(
			Network<T> network,
			PartitionedStateSpace stateSpace,
			int partitionIndex,
			StateSet<T> stateSet,
			int rewardCount,
			int[] branchRewardExpressions,
			double[] branchRewardValues,
			double[] rateRewardValues,
			Synchronisation sync,
			ref T currentState,
			StatePartitionIndexGetter getPartition,
			Dictionary<int, StateSet<T>> partitionStates,
			Dictionary<int, Disposer> partitionsWithOpenQueues,
			StateSpaceExploration.Configuration configuration,
			LocationErrorHandler leh,
			double probabilityWeight
		) {
			double probabilitySum = 0.0;
			int[][] targetCombinations = network.GetTargetCombinations(ref currentState, sync);
			foreach (int[] targets in targetCombinations) {
				double probability = network.GetProbability(ref currentState, sync, targets) * probabilityWeight;
				if (probability != 0.0) {
					probabilitySum += probability;

					// Jump writes the successor straight into a slot of the current partition's
					// set; HandleSuccessorState then either commits that slot or copies the state
					// elsewhere.
					ref T nextState = ref stateSet.ReserveNext();
					network.Jump(ref currentState, sync, targets, rng, branchRewardExpressions, branchRewardValues, out nextState);

					// see if target is local or remote, depending on partition
					int targetPartitionIndex, targetStateIndexInPartition;
					HandleSuccessorState(
						stateSpace,
						partitionIndex,
						stateSet,
						rewardCount,
						getPartition,
						partitionStates,
						partitionsWithOpenQueues,
						ref nextState,
						out targetPartitionIndex,
						out targetStateIndexInPartition
					);

					// create generated edge
					Partition destinationPartition = stateSpace[partitionIndex];
					// Branch rewards take indices 0..n-1 and rate rewards follow at n+i, so with 2
					// branch rewards, rate reward 0 is stored at index 2. Zero values are skipped,
					// and negative ones throw only when RejectNegativeRewards is set.
					for (int i = 0; i < branchRewardValues.Length; ++i) {
						if (branchRewardValues[i] != 0.0) {
							if (configuration.RejectNegativeRewards && branchRewardValues[i] < 0.0) {
								throw new ExplorationException("Encountered negative reward.", null);
							}
							destinationPartition.AddBranchReward(i, branchRewardValues[i]);
						}
					}
					// Rate rewards are optional; a null array skips them.
					if (rateRewardValues != null) {
						for (int i = 0; i < rateRewardValues.Length; ++i) {
							if (rateRewardValues[i] != 0.0) {
								if (configuration.RejectNegativeRewards && rateRewardValues[i] < 0.0) {
									throw new ExplorationException("Encountered negative reward.", null);
								}
								destinationPartition.AddBranchReward(i + branchRewardValues.Length, rateRewardValues[i]);
							}
						}
					}
					destinationPartition.AddBranch(probability, targetPartitionIndex, targetStateIndexInPartition);
					// A branch into another partition also registers that partition as a successor
					// of this one.
					if (partitionIndex != targetPartitionIndex) {
						destinationPartition.AddSuccessor(targetPartitionIndex);
					}
				}
			}
			// An exact match passes. A gap below a millionth of the weight only warns, at most
			// once per state space, and sets HasProbabilitySumNotOne. With weight 1.0, a sum of
			// 0.9999999 (gap 1e-7) warns, while 0.99 (gap 0.01) throws.
			if (probabilitySum != probabilityWeight) {
				if (Math.Abs(probabilitySum - probabilityWeight) < probabilityWeight*1e-6) {
					if (!stateSpace.HasProbabilitySumNotOne) {
						if (configuration.CollectDiagnostics) {
							// The detailed message is used only when diagnostics are collected; it
							// names the label (τ when the label is null), the branch count and the
							// state.
							leh.Invoke(String.Empty,
								FormattableString.Invariant($"The probabilities for a transition labelled \"{network.EdgeLabels[sync.Label] ?? "τ"}\" with {targetCombinations.Length} branches in state {currentState} do not sum up to the expected value of {probabilityWeight} (actual sum: {probabilitySum:G17}). Results will likely be affected by floating-point errors."),
								Severity.Warning
							);
						} else {
							leh.Invoke(String.Empty,
								"The probabilities for a transition do not sum up to 1. Results will likely be affected by floating-point errors.",
								Severity.Warning
							);
						}
					}
					stateSpace.HasProbabilitySumNotOne = true;
				} else {
					if (configuration.CollectDiagnostics) {
						throw new ExplorationException(FormattableString.Invariant($"The probabilities for a transition labelled \"{network.EdgeLabels[sync.Label] ?? "τ"}\" with {targetCombinations.Length} branches in state {currentState} do not sum up to the expected value of {probabilityWeight} (actual sum: {probabilitySum:G17})."), null);
					} else {
						throw new ExplorationException(FormattableString.Invariant($"The probabilities for a transition do not sum up to the expected value of {probabilityWeight} (actual sum: {probabilitySum:G17})."), null);
					}
				}
			}
		}

		/// <summary>
		/// Performs the same expansion as GenerateBranches, but with Rational probabilities and
		/// AddRationalBranch.
		/// </summary>
		private static void GenerateRationalBranches(
			Network<T> network,
			PartitionedStateSpace stateSpace,
			int partitionIndex,
			StateSet<T> stateSet,
			int rewardCount,
			int[] branchRewardExpressions,
			double[] branchRewardValues,
			double[] rateRewardValues,
			Synchronisation sync,
			ref T currentState,
			StatePartitionIndexGetter getPartition,
			Dictionary<int, StateSet<T>> partitionStates,
			Dictionary<int, Disposer> partitionsWithOpenQueues,
			StateSpaceExploration.Configuration configuration,
			LocationErrorHandler leh,
			Rational probabilityWeight
		) {
			Rational probabilitySum = 0;
			int[][] targetCombinations = network.GetTargetCombinations(ref currentState, sync);
			foreach (int[] targets in targetCombinations) {
				Rational probability = network.GetRationalProbability(ref currentState, sync, targets) * probabilityWeight;
				if (probability != 0) {
					probabilitySum += probability;

					ref T nextState = ref stateSet.ReserveNext();
					network.Jump(ref currentState, sync, targets, rng, branchRewardExpressions, branchRewardValues, out nextState);

					// see if target is local or remote, depending on partition
					int targetPartitionIndex, targetStateIndexInPartition;
					HandleSuccessorState(
						stateSpace,
						partitionIndex,
						stateSet,
						rewardCount,
						getPartition,
						partitionStates,
						partitionsWithOpenQueues,
						ref nextState,
						out targetPartitionIndex,
						out targetStateIndexInPartition
					);

					// create generated edge
					Partition destinationPartition = stateSpace[partitionIndex];
					for (int i = 0; i < branchRewardValues.Length; ++i) {
						if (branchRewardValues[i] != 0.0) {
							if (configuration.RejectNegativeRewards && branchRewardValues[i] < 0.0) {
								throw new ExplorationException("Encountered negative reward.", null);
							}
							destinationPartition.AddBranchReward(i, branchRewardValues[i]);
						}
					}
					if (rateRewardValues != null) {
						for (int i = 0; i < rateRewardValues.Length; ++i) {
							if (rateRewardValues[i] != 0.0) {
								if (configuration.RejectNegativeRewards && rateRewardValues[i] < 0.0) {
									throw new ExplorationException("Encountered negative reward.", null);
								}
								destinationPartition.AddBranchReward(i + branchRewardValues.Length, rateRewardValues[i]);
							}
						}
					}
					destinationPartition.AddRationalBranch(probability, targetPartitionIndex, targetStateIndexInPartition);
					if (partitionIndex != targetPartitionIndex) {
						destinationPartition.AddSuccessor(targetPartitionIndex);
					}
				}
			}
			if (probabilitySum != probabilityWeight) {
				// The tolerance applies only to an imprecise sum, so a precise Rational that
				// differs from the weight at all throws. Messages print the exact fraction when
				// the sum is precise and the G17 double otherwise.
				if (!probabilitySum.IsPrecise && Math.Abs(probabilitySum.Value - probabilityWeight.Value) < probabilityWeight.Value*1e-6) {
					if (!stateSpace.HasProbabilitySumNotOne) {
						if (configuration.CollectDiagnostics) {
							leh.Invoke(String.Empty,
								FormattableString.Invariant($"The probabilities for a transition labelled \"{network.EdgeLabels[sync.Label] ?? "τ"}\" with {targetCombinations.Length} branches in state {currentState} do not sum up to the expected value of {probabilityWeight} (actual sum: {(probabilitySum.IsPrecise?probabilitySum.ToString(CultureInfo.InvariantCulture, true, true):probabilitySum.Value.ToString("G17", CultureInfo.InvariantCulture))}). Results will likely be affected by floating-point errors."),
								Severity.Warning
							);
						} else {
							leh.Invoke(String.Empty,
								"The probabilities for a transition do not sum up to 1. Results will likely be affected by floating-point errors.",
								Severity.Warning
							);
						}
					}
					stateSpace.HasProbabilitySumNotOne = true;
				} else {
					if (configuration.CollectDiagnostics) {
						throw new ExplorationException(FormattableString.Invariant($"The probabilities for a transition labelled \"{network.EdgeLabels[sync.Label] ?? "τ"}\" with {targetCombinations.Length} branches in state {currentState} do not sum up to the expected value of {probabilityWeight} (actual sum: {(probabilitySum.IsPrecise ? probabilitySum.ToString(CultureInfo.InvariantCulture, true, true) : probabilitySum.Value.ToString("G17", CultureInfo.InvariantCulture))})."), null);
					} else {
						throw new ExplorationException(FormattableString.Invariant($"The probabilities for a transition do not sum up to the expected value of {probabilityWeight} (actual sum: {(probabilitySum.IsPrecise ? probabilitySum.ToString(CultureInfo.InvariantCulture, true, true) : probabilitySum.Value.ToString("G17", CultureInfo.InvariantCulture))})."), null);
					}
				}
			}
		}

		/// <summary>
		/// Places a successor and reports its partition and its index there. A local successor
		/// commits the reserved slot. A remote one in Memory mode is copied into the target's state
		/// set and committed there. Otherwise it is enqueued to the target partition, which
		/// GetOrCreatePartition has created if needed.
		/// </summary>
		private static void HandleSuccessorState(
			PartitionedStateSpace stateSpace,
			int partitionIndex,
			StateSet<T> stateSet,
			int rewardCount,
			StatePartitionIndexGetter getPartition,
			Dictionary<int, StateSet<T>> partitionStates,
			Dictionary<int, Disposer> partitionsWithOpenQueues,
			ref T nextState,
			out int targetPartitionIndex,
			out int targetStateIndexInPartition
		) {
			targetPartitionIndex = getPartition(ref nextState);
			if (targetPartitionIndex == partitionIndex) {
				stateSet.AddNext(out targetStateIndexInPartition);
			} else {
				// reference target partition
				Partition destinationPartition = stateSpace.GetOrCreatePartition(targetPartitionIndex, 64, rewardCount);
				if (stateSpace.StorageMode == StorageMode.Memory) {
					StateSet<T> destinationStateSet = partitionStates[targetPartitionIndex];
					destinationStateSet.ReserveNext() = nextState;
					destinationStateSet.AddNext(out targetStateIndexInPartition);
				} else {
					// open queue if new partition
					if (!partitionsWithOpenQueues.ContainsKey(targetPartitionIndex)) {
						// Each target partition's write queue is opened once, and its disposer is
						// kept in partitionsWithOpenQueues under the partition index.
						partitionsWithOpenQueues.Add(targetPartitionIndex, destinationPartition.OpenQueueWrite());
					}

					// enqueue
					targetStateIndexInPartition = destinationPartition.EnqueueState(ref nextState);
				}
			}
		}

		/// <summary>
		/// Builds the status line under a lock on data, and also updates the smoothed exploration
		/// rate at most once every 0.25 s.
		/// </summary>
		private static string StatusCallback(int partitionIndex, StatusCallbackData data) {
			string message = "State-space exploration" + data.experimentString;			

			lock (data) {
				DateTime now = DateTime.Now;
				double elapsed = (now - data.lastCallbackTime).TotalSeconds;
				bool showPartitionIndex;
				if (elapsed >= 0.25) {
					// update last exploration rate
					long totalCount = data.totalExploredStateCount + data.partitionStoredStateCount + data.partitionReducedStateCount;
					if (totalCount != 0) {
						long diff = totalCount - data.lastTotalExploredStateCount;
						data.lastTotalExploredStateCount = totalCount;
						data.lastCallbackTime = now;
						double newRate = diff/elapsed;
						if (data.lastExplorationRate < 0) {
							data.lastExplorationRate = newRate;
						} else {
							// smoothed update, weighted by the time elapsed since the last update
							double alpha = Math.Min(elapsed*0.2, 1);
							data.lastExplorationRate = ((1-alpha)*data.lastExplorationRate) + (alpha*newRate);
						}
					}
				}

				// The partition is named unless this is the first partition in the first sweep.
				showPartitionIndex = partitionIndex != 0 || data.partitionIteration != 0;
				switch (data.partitionStatus) {
				case PartitionExplorationStatus.Loading:
					message += " (loading";
					break;
				case PartitionExplorationStatus.Exploring:
					message += " (expanding";
					break;
				case PartitionExplorationStatus.Reducing:
					message += " (reducing";
					break;
				case PartitionExplorationStatus.Closing:
					message += " (closing";
					break;
				default:
					message += " (";
					break;
				}
				// For partition index 1 exploring in sweep 0, the text reads " (expanding
				// partition 2: … states stored, … waiting; total: … states stored, …/s, … MB)...".
				if (showPartitionIndex) {
					if (data.partitionStatus != PartitionExplorationStatus.None) {
						message += " ";
					} else {
						message += "done with ";
					}
					message += "partition " + (partitionIndex+1).ToString(CultureInfo.InvariantCulture);
					if (data.partitionIteration != 0) {
						message += ", iteration " + (data.partitionIteration+1).ToString(CultureInfo.InvariantCulture);
					}
				}
				if (showPartitionIndex || data.partitionStatus != PartitionExplorationStatus.None) {
					message += data.partitionStatus == PartitionExplorationStatus.None ? "; " : ": ";
				}
				if (data.partitionStatus != PartitionExplorationStatus.None) {
					message += Status.ShortenNumber(data.partitionStoredStateCount) + " states stored";
					if (data.partitionUnexploredCount != 0) {
						message += ", " + Status.ShortenNumber(data.partitionUnexploredCount) + " waiting";
					}
				}
				if (showPartitionIndex || data.partitionStatus == PartitionExplorationStatus.None) {
					if (showPartitionIndex && data.partitionStatus != PartitionExplorationStatus.None) {
						message += "; ";
					}
					if (showPartitionIndex) {
						message += "total: ";
					}
					message += Status.ShortenNumber(data.totalStoredStateCount) + " states stored";
				}
				if (data.partitionStatus == PartitionExplorationStatus.Exploring && data.lastExplorationRate >= 0) {
					// Capped at Int32.MaxValue before conversion to long.
					message += ", " + Status.ShortenImpreciseNumber((long) Math.Min(data.lastExplorationRate, Int32.MaxValue)) + "/s";
				}
				if (data.currentMemory - data.initialMemory > 0) {
					// Memory above the starting baseline, rounded up to whole MiB; omitted when it
					// is not above the baseline.
					message += ", " + Math.Ceiling((data.currentMemory - data.initialMemory)/(1024.0*1024.0)).ToString("F0", CultureInfo.InvariantCulture) + " MB";
				}
				message += ")";
			}
			return message + "...";
		}
	}
}
