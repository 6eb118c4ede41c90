/*
 * Learns a scheduler by tabular Q-learning over the states met at choice points, then replays the
 * learned choices once the episode budget is spent. Every new state gets a contiguous slice of a
 * shared value array, located by qOffsets and sized by qCounts, one entry per outgoing transition.
 * While learning, Schedule records each choice and the reward collected until the next choice, and
 * EndEpisode walks that path backwards to update the values; exploration and learning rate both
 * shrink linearly with the episodes done. The calls per episode are StartEpisode, then Schedule
 * and MakeStep as the run proceeds, then EndEpisode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation {
	internal sealed class QLearner<T> : Learner<T>, ILearnerFactory<T> where T : struct, IState<T> {
		private const int InitialArraySize = 64;

		private readonly bool computeMax = true;
		private readonly Random rng;
		private readonly double initialLearningRate, finalLearningRate, learningGamma;
		private readonly double initialGreedyEpsilon, finalGreedyEpsilon;
		private readonly int episodes;
		private readonly int reportingInterval;
		private readonly bool collectDiagnostics;
		/// <summary>
		/// Choices of the running episode as (state index, transition, reward collected until the
		/// next choice or the end).
		/// </summary>
		private readonly List<(int state, int transition, double accumulatedReward)> currentPath = [];
		/// <summary>
		/// How often each state was the first choice of an episode; Value uses these counts as
		/// weights.
		/// </summary>
		private readonly Dictionary<int, long> initialStates = [];
		private Schedulers.StrategyObserver<T>? strategyObserver;
		private readonly SmallStateSet<T> states;
		/// <summary>
		/// Indexed by state index: qOffsets is the start of the state's slice in qValues and
		/// qCounts its length.
		/// </summary>
		private int[] qCounts, qOffsets;
		private double[] qValues;
		private long episodeCount;
		private int nextFreeQIndex;
		private int lastChoiceStateIndex;
		private int lastChoiceTransitionIndex;
		private double lastChoiceAccumulatedReward;
		private bool isTimeForDiagnostics;

		/// <summary>
		/// Values start at 0 for every transition, since array slots are zero-filled.
		/// </summary>
		public QLearner(LearningConfiguration config, Random rng, IRefEqualityComparer<T>? stateEquality = null) {
			this.rng = rng;
			this.states = new SmallStateSet<T>(stateEquality);
			this.computeMax = config.Optimisation == LearningOptimisation.Maximise;
			this.initialLearningRate = config.InitialLearningRate;
			this.finalLearningRate = config.FinalLearningRate;
			this.learningGamma = config.DiscountingFactor;
			this.initialGreedyEpsilon = config.InitialGreedyEpsilon;
			this.finalGreedyEpsilon = config.FinalGreedyEpsilon;
			this.episodes = config.Episodes;
			this.reportingInterval = config.ReportingInterval;
			this.collectDiagnostics = config.CollectDiagnostics;
			this.qOffsets = new int[InitialArraySize];
			this.qCounts = new int[InitialArraySize];
			this.qValues = new double[InitialArraySize];
		}

		/// <summary>
		/// The learner is its own factory, so all callers share one table; one observer may be
		/// bound, and passing a different one after that throws.
		/// </summary>
		public Learner<T> CreateLearner(Schedulers.StrategyObserver<T> strategyObserver) {
			if (!object.ReferenceEquals(this.strategyObserver, strategyObserver)) {
				if (this.strategyObserver != null) {
					throw new InvalidOperationException();
				}

				this.strategyObserver = strategyObserver;
			}

			return this;
		}

		public override void StartEpisode(ref T initialState) {
			if (this.IsLearning) {
				// -1 marks that no choice has been made yet this episode, so the next Schedule
				// treats its state as the initial choice state.
				this.lastChoiceStateIndex = -1;
				this.lastChoiceTransitionIndex = -1;
				this.lastChoiceAccumulatedReward = double.NaN;
			}
		}

		public override int Schedule(ref T currentState, Span<Exploration.Synchronisation> transitions, out bool scheduledNonProbabilistically) {
			int stateIndex;
			bool isLearning = this.IsLearning;
			if (isLearning) {
				// The previous choice is complete now that the next one is reached, so it is
				// recorded with the reward collected in between.
				if (this.lastChoiceStateIndex != -1) {
					this.currentPath.Add((this.lastChoiceStateIndex, this.lastChoiceTransitionIndex, this.lastChoiceAccumulatedReward));
				}

				this.TrackChoiceState(ref currentState, transitions.Length, this.lastChoiceStateIndex == -1);
				stateIndex = this.lastChoiceStateIndex;
				this.lastChoiceAccumulatedReward = 0;
			} else {
				// Once learning ends states are only looked up, never added; -1 means the state
				// was never seen and a uniform random choice is made.
				stateIndex = this.states.Lookup(ref currentState);
			}

			int transition;
			if (stateIndex == -1 || (isLearning && this.DecideToExplore())) {
				scheduledNonProbabilistically = false;
				transition = this.rng.Next(transitions.Length);
			} else {
				transition = this.ScheduleQ(ref currentState, stateIndex, transitions.Length, out scheduledNonProbabilistically);
			}

			this.lastChoiceTransitionIndex = transition;
			if (!isLearning) {
				this.strategyObserver?.OnDecision(ref currentState, transitions[transition], scheduledNonProbabilistically, null);
			}

			return transition;
		}

		/// <summary>
		/// Epsilon falls linearly from the initial to the final value; with initial 1.0, final 0.1,
		/// 100 episodes and 50 done it is 0.1 + 0.5 * 0.9 = 0.55.
		/// </summary>
		private bool DecideToExplore() {
			return this.rng.NextDouble() < this.finalGreedyEpsilon + (this.episodes - this.episodeCount) / (double)this.episodes * (this.initialGreedyEpsilon - this.finalGreedyEpsilon);
		}

		private int ScheduleQ(ref T state, int stateIndex, int transitionCount, out bool scheduledNonprobabilistically) {
			// Equivalent states under the chosen equality must offer the same number of
			// transitions, or their slices would not line up.
			if (this.qCounts[stateIndex] != transitionCount) {
				throw this.collectDiagnostics
					? new ExplorationException(FormattableString.Invariant($"Inconsistent transitions for equivalent states in q-learning: {this.qCounts[stateIndex]} transition{(this.qCounts[stateIndex] == 1 ? string.Empty : "s")} in state {this.states[stateIndex]} vs. {transitionCount} transition{(transitionCount == 1 ? string.Empty : "s")} in state {state}."))
					: new ExplorationException("Inconsistent transitions for equivalent states in q-learning.");
			}

			double optimalValue;
			int optimalJ, count;
			if (!this.computeMax) {
				(optimalValue, optimalJ, count) = this.MinCount(stateIndex, double.PositiveInfinity);
			} else {
				(optimalValue, optimalJ, count) = this.MaxCount(stateIndex, double.NegativeInfinity);
			}

			// A unique optimum is reported as a non-probabilistic choice; ties are broken at
			// random.
			if (count == 1) {
				scheduledNonprobabilistically = true;
				return optimalJ - this.qOffsets[stateIndex];
			}

			scheduledNonprobabilistically = false;
			// Picks the n-th tied entry by scanning forward from the first one; for slice values
			// [3, 5, 5, 1] at offset 0, MaxCount gives index 1 and count 2, and selection 1 moves
			// to index 2.
			var selection = this.rng.Next(count);
			while (selection > 0) {
				optimalJ++;
				if (this.qValues[optimalJ] == optimalValue) {
					selection--;
				}
			}

			return optimalJ - this.qOffsets[stateIndex];
		}

		public override void MakeStep(ref T targetState, double reward) {
			if (this.IsLearning) {
				this.lastChoiceAccumulatedReward += reward;
			}
		}

		public override void EndEpisode(double reward) {
			if (this.IsLearning) {
				if (this.lastChoiceStateIndex != -1) {
					this.currentPath.Add((this.lastChoiceStateIndex, this.lastChoiceTransitionIndex, this.lastChoiceAccumulatedReward + reward));
				}

				// The learning rate decays linearly like epsilon, using the episode count before
				// this episode is counted.
				var learningRate = this.finalLearningRate + (this.episodes - this.episodeCount) / (double)this.episodes * (this.initialLearningRate - this.finalLearningRate);
				int stateIndex = -1;
				for (int i = this.currentPath.Count - 1; i >= 0; i--) {
					var (lastState, lastIndex, accumulatedReward) = this.currentPath[i];

					// The last choice of the path has no successor and uses 0; each earlier one
					// uses the best value of the state handled in the previous step.
					var totalQValueForLastPath = stateIndex == -1
						? 0
						: (this.computeMax ? this.Max(stateIndex, double.NegativeInfinity) : this.Min(stateIndex, double.PositiveInfinity));

					// With rate 0.5, gamma 1, old value 0, reward 2 and successor value 0, the
					// entry becomes 0 + 0.5 * (2 + 0 - 0) = 1.
					this.qValues[this.qOffsets[lastState] + lastIndex] += learningRate * (accumulatedReward + this.learningGamma * totalQValueForLastPath - this.qValues[this.qOffsets[lastState] + lastIndex]);
					stateIndex = lastState;
				}

				this.currentPath.Clear();
				this.episodeCount++;

				if (!this.isTimeForDiagnostics) {
					// Once set, the flag stays set until IsTimeForDiagnostics reads and clears it.
					this.isTimeForDiagnostics = this.episodeCount % this.reportingInterval == 0;
				}

				// After the last learning episode diagnostics are forced and the arrays are
				// trimmed to the states and values in use.
				if (!this.IsLearning) {
					this.isTimeForDiagnostics = true;
					Array.Resize(ref this.qCounts, this.states.Count);
					Array.Resize(ref this.qOffsets, this.states.Count);
					Array.Resize(ref this.qValues, this.nextFreeQIndex);
				}
			}
		}

		public override void Dispose() { }

		private void TrackChoiceState(ref T state, int transitionCount, bool isInitialChoiceState) {
			// The state is copied into the set's next slot; AddNext returns true only when it is
			// new and sets the index of the new or matching state.
			state.CopyTo(out states.ReserveNext());
			if (this.states.AddNext(out this.lastChoiceStateIndex)) {
				if (this.lastChoiceStateIndex == this.qCounts.Length) {
					// New indices are dense, so the index equals the array length exactly when the
					// arrays are full, and doubling is then enough.
					Array.Resize(ref this.qCounts, checked((this.qCounts.Length * 2)));
					Array.Resize(ref this.qOffsets, checked((this.qOffsets.Length * 2)));
				}

				this.qOffsets[this.lastChoiceStateIndex] = this.nextFreeQIndex;
				this.qCounts[this.lastChoiceStateIndex] = transitionCount;
				this.nextFreeQIndex += transitionCount;

				// A state with many transitions may need more than one doubling.
				while (this.nextFreeQIndex > this.qValues.Length) {
					Array.Resize(ref this.qValues, checked((this.qValues.Length * 2)));
				}
			} else if (this.qCounts[this.lastChoiceStateIndex] != transitionCount) {
				throw this.collectDiagnostics
					? new ExplorationException(FormattableString.Invariant($"Inconsistent transitions for equivalent states in q-learning: {this.qCounts[this.lastChoiceStateIndex]} transition{(this.qCounts[this.lastChoiceStateIndex] == 1 ? string.Empty : "s")} in state {this.states[this.lastChoiceStateIndex]} vs. {transitionCount} transition{(transitionCount == 1 ? string.Empty : "s")} in state {state}."))
					: new ExplorationException("Inconsistent transitions for equivalent states in q-learning.");
			}

			if (isInitialChoiceState) {
				if (this.initialStates.TryGetValue(this.lastChoiceStateIndex, out long count)) {
					this.initialStates[this.lastChoiceStateIndex] = count + 1;
				} else {
					this.initialStates.Add(this.lastChoiceStateIndex, 1);
				}
			}
		}

		private double Max(int stateIndex, double initialValue) {
			for (int j = this.qOffsets[stateIndex], end = j + this.qCounts[stateIndex]; j < end; j++) {
				initialValue = Math.Max(initialValue, this.qValues[j]);
			}

			return initialValue;
		}

		private double Min(int stateIndex, double initialValue) {
			for (int j = this.qOffsets[stateIndex], end = j + this.qCounts[stateIndex]; j < end; j++) {
				initialValue = Math.Min(initialValue, this.qValues[j]);
			}

			return initialValue;
		}

		/// <summary>
		/// Returns the first index holding the optimum and how many entries share it; starting at
		/// negative infinity makes any finite value win over the start value.
		/// </summary>
		private (double value, int optimalJ, int count) MaxCount(int stateIndex, double initialValue) {
			int optimalJ = 0;
			int count = 0;
			for (int j = this.qOffsets[stateIndex], end = j + this.qCounts[stateIndex]; j < end; j++) {
				if (this.qValues[j] == initialValue) {
					count++;
				} else if (this.qValues[j] > initialValue) {
					initialValue = this.qValues[j];
					count = 1;
					optimalJ = j;
				}
			}

			return (initialValue, optimalJ, count);
		}

		private (double value, int optimalJ, int count) MinCount(int stateIndex, double initialValue) {
			int optimalJ = 0;
			int count = 0;
			for (int j = this.qOffsets[stateIndex], end = j + this.qCounts[stateIndex]; j < end; j++) {
				if (this.qValues[j] == initialValue) {
					count++;
				} else if (this.qValues[j] < initialValue) {
					initialValue = this.qValues[j];
					count = 1;
					optimalJ = j;
				}
			}

			return (initialValue, optimalJ, count);
		}

		/// <summary>
		/// Learning ends after the configured number of episodes; with 0 episodes the learner never
		/// learns.
		/// </summary>
		public override bool IsLearning => this.episodeCount < this.episodes;

		public double Value {
			get {
				// The optimal value of each initial choice state weighted by how often episodes
				// started there; for 3 of 4 episodes at value 10 and 1 at value 2, it is 7.5 + 0.5
				// = 8.
				var op = this.computeMax ? (Func<int, double>)((int s) => this.Max(s, double.NegativeInfinity)) : (int s) => this.Min(s, double.PositiveInfinity);
				return this.initialStates.Sum(kvp => op(kvp.Key) * (kvp.Value / (double)this.episodeCount));
			}
		}

		public long EpisodeCount => this.episodeCount;
		public long StateCount => this.states.Count;
		public long ValueCount => this.nextFreeQIndex;
		public string Name => "Q-learning";

		/// <summary>
		/// Reading the flag clears it, so each reporting point is reported once.
		/// </summary>
		public bool IsTimeForDiagnostics() {
			if (this.isTimeForDiagnostics) {
				this.isTimeForDiagnostics = false;
				return true;
			}

			return false;
		}
	}
}
