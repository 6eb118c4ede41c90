/*
 * Learns a tabular Q-function over choice states in one object that is both the factory and the
 * only learner it hands out. Schedule interns each choice state and its Q slots through
 * TrackChoiceState, then picks a transition either at random, with a decaying exploration
 * probability, or by best Q value, and records the previous choice with the reward gathered since.
 * EndEpisode closes the path, applies a backward update and counts the episode. When the
 * configured number of episodes is reached, lookups replace tracking and decisions are reported to
 * the strategy observer.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Schedulers;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.FormattableString;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Q-learning strategy construction.
    /// </summary>
    /// <typeparam name="T">The type of states.</typeparam>
    internal sealed class QLearner<T>
        : Learner<T>,
        ILearnerFactory<T>
        where T : struct, IState<T>
    {
        private const int InitialArraySize = 64;
        /// <summary>
        /// Taken from the first CreateLearner call that passes a non-null observer; after that only
        /// the same observer is accepted.
        /// </summary>
        private StrategyObserver<T>? strategyObserver;
        /// <summary>
        /// Episodes completed; IsLearning and the decay of the learning rate and exploration
        /// probability are derived from it.
        /// </summary>
        private long episodeCount;
        /// <summary>
        /// Once set it stays set until IsTimeForDiagnostics reads and clears it.
        /// </summary>
        private bool isTimeForDiagnostics;
        private readonly Random rng;
        private readonly double initialLearningRate;
        private readonly double finalLearningRate;
        private readonly double learningGamma;
        private readonly double initialGreedyEpsilon;
        private readonly double finalGreedyEpsilon;
        private readonly int episodes;
        private readonly int reportingInterval;
        private readonly bool collectDiagnostics;
        private readonly SmallStateSet<T> states;
        /// <summary>
        /// Q values live in one flat array, and state s owns qValues[qOffsets[s] .. qOffsets[s] +
        /// qCounts[s]), one slot per transition.
        /// </summary>
        private int[] qCounts;
        private int[] qOffsets;
        private double[] qValues;
        /// <summary>
        /// First unused qValues slot, which is also the number of Q values allocated.
        /// </summary>
        private int nextFreeQIndex;
        /// <summary>
        /// -1 until the first choice of an episode; after that, the latest choice state, whose path
        /// entry is written at the next choice or at episode end.
        /// </summary>
        private int lastChoiceStateIndex;
        private int lastChoiceTransitionIndex;
        /// <summary>
        /// Reward summed since the latest choice.
        /// </summary>
        private double lastChoiceAccumulatedReward;
        private readonly bool computeMax = true;
        private readonly List<(int StateIndex, int StateTransitionIndex, double AccumulatedReward)> currentPath = [];
        /// <summary>
        /// Maps each start state to the number of episodes that began there; Value uses these
        /// counts as weights.
        /// </summary>
        private readonly Dictionary<int, long> initialStates = [];

        /// <summary>
        /// Initialises the Q-learner.
        /// </summary>
        /// <param name="config">Model checking configuration.</param>
        /// <param name="rng">RNG to use.</param>
        /// <param name="stateEquality">Equality comparer for states, if any.</param>
        public QLearner(LearningConfiguration config, Random rng, IRefEqualityComparer<T>? stateEquality = null)
        {
            this.rng = rng;
            states = new(stateEquality);
            computeMax = config.Optimisation == LearningOptimisation.Maximise;
            initialLearningRate = config.InitialLearningRate;
            finalLearningRate = config.FinalLearningRate;
            learningGamma = config.DiscountingFactor;
            initialGreedyEpsilon = config.InitialGreedyEpsilon;
            finalGreedyEpsilon = config.FinalGreedyEpsilon;
            episodes = config.Episodes;
            reportingInterval = config.ReportingInterval;
            collectDiagnostics = config.CollectDiagnostics;
            qOffsets = new int[InitialArraySize];
            qCounts = new int[InitialArraySize];
            qValues = new double[InitialArraySize];
        }

        /// <inheritdoc/>
        public Learner<T> CreateLearner(StrategyObserver<T>? strategyObserver)
        {
            // Passing the current observer again is accepted; a different one, null included, is
            // accepted only while none is set, and otherwise the call throws.
            if (!ReferenceEquals(this.strategyObserver, strategyObserver))
            {
                if (this.strategyObserver != null)
                {
                    throw new InvalidOperationException();
                }
                this.strategyObserver = strategyObserver;
            }
            // Returns this same object, so every caller shares one episode state.
            return this;
        }

        /// <inheritdoc/>
        public override void StartEpisode(ref T initialState)
        {
            if (IsLearning)
            {
                lastChoiceStateIndex = -1;
                lastChoiceTransitionIndex = -1;
                lastChoiceAccumulatedReward = double.NaN;
            }
        }

        /// <inheritdoc/>
        public override int Schedule(ref T currentState, Span<Synchronisation> transitions, out bool scheduledNonProbabilistically)
        {
            bool isLearning = IsLearning;
            int index;
            if (isLearning)
            {
                // Reaching this choice closes the previous one, stored with the reward gathered in
                // between.
                if (lastChoiceStateIndex != -1)
                {
                    currentPath.Add((lastChoiceStateIndex, lastChoiceTransitionIndex, lastChoiceAccumulatedReward));
                }
                // TrackChoiceState writes lastChoiceStateIndex itself; the flag marks the
                // episode's first choice as a start state.
                TrackChoiceState(ref currentState, transitions.Length, lastChoiceStateIndex == -1);
                index = lastChoiceStateIndex;
                lastChoiceAccumulatedReward = 0.0;
            }
            else
            {
                // After learning, unseen states are not added; Lookup gives -1 for them and a
                // random transition follows.
                index = states.Lookup(ref currentState);
            }
            int result;
            // While learning, exploration happens with a probability that falls linearly from the
            // initial to the final epsilon as episodes complete.
            if (index == -1 || (isLearning && DecideToExplore()))
            {
                scheduledNonProbabilistically = false;
                result = rng.Next(transitions.Length);
            }
            else
            {
                result = ScheduleQ(ref currentState, index, transitions.Length, out scheduledNonProbabilistically);
            }
            lastChoiceTransitionIndex = result;
            if (!isLearning)
            {
                // Only decisions made after learning reach the observer.
                strategyObserver?.OnDecision(ref currentState, transitions[result], scheduledNonProbabilistically, null);
            }
            return result;
        }

        /// <summary>
        /// Returns whether to decide for exploring the model.
        /// </summary>
        /// <returns><see langword="true"/> if exploration is to be done; <see langword="false"/> if exploitation is to be done.</returns>
        private bool DecideToExplore() => rng.NextDouble() < finalGreedyEpsilon + (double)(episodes - episodeCount) / episodes * (initialGreedyEpsilon - finalGreedyEpsilon);

        /// <summary>
        /// Schedules a single Q-learning iteration.
        /// </summary>
        /// <param name="state">Current state.</param>
        /// <param name="stateIndex">Index of current state.</param>
        /// <param name="transitionCount">The number of result transitions possible from the current state.</param>
        /// <param name="scheduledNonprobabilistically">Whether the state is a Markovian choice state.</param>
        /// <returns>The index of the transition that is chosen by the scheduler.</returns>
        private int ScheduleQ(ref T state, int stateIndex, int transitionCount, out bool scheduledNonprobabilistically)
        {
            // Q slots are addressed by transition index, so a state equal to a known one must
            // expose the same number of transitions.
            if (qCounts[stateIndex] != transitionCount)
            {
                if (collectDiagnostics)
                {
                    throw new ExplorationException(Invariant($"Inconsistent transitions for equivalent states in q-learning: {qCounts[stateIndex]} transition{(qCounts[stateIndex] == 1 ? string.Empty : "s")} in state {states[stateIndex]} vs. {transitionCount} transition{(transitionCount == 1 ? string.Empty : "s")} in state {state}."), null);
                }
                throw new ExplorationException($"Inconsistent transitions for equivalent states in q-learning.", null);
            }

            double value;
            int index;
            int count;
            // Returns the best value, the absolute position of its first occurrence and the number
            // of ties.
            if (!computeMax)
            {
                (value, index, count) = MinCount(stateIndex, double.PositiveInfinity);
            }
            else
            {
                (value, index, count) = MaxCount(stateIndex, double.NegativeInfinity);
            }
            // A unique best transition is taken directly and reported as non-probabilistic.
            if (count == 1)
            {
                scheduledNonprobabilistically = true;
                return index - qOffsets[stateIndex];
            }

            scheduledNonprobabilistically = false;
            // Ties are broken uniformly by walking forward from the first best slot; under
            // minimisation, slots [4, 4, 7, 4] give count 3, and skip 1 stops at position 1.
            var skip = rng.Next(count);
            while (skip > 0)
            {
                index++;
                if (qValues[index] == value)
                {
                    skip--;
                }
            }
            // Converts the absolute position into a transition index relative to the state.
            return index - qOffsets[stateIndex];
        }

        /// <inheritdoc/>
        public override void MakeStep(ref T targetState, double reward)
        {
            if (IsLearning)
            {
                // Rewards between two choices add up on the latest choice.
                lastChoiceAccumulatedReward += reward;
            }
        }

        /// <inheritdoc/>
        public override void EndEpisode(double reward)
        {
            if (IsLearning)
            {
                if (lastChoiceStateIndex != -1)
                {
                    // The final reward of the episode is added to the last choice's reward.
                    currentPath.Add((lastChoiceStateIndex, lastChoiceTransitionIndex, lastChoiceAccumulatedReward + reward));
                }
                // Linear decay; for example, initial 0.8, final 0.2, 10 episodes and 5 done give
                // 0.2 + 0.5 × 0.6 = 0.5.
                var learningRate = finalLearningRate + (double)(episodes - episodeCount) / episodes * (initialLearningRate - finalLearningRate);
                var nextStateIndex = -1;
                // Walking backwards lets each step use its successor's freshly updated best value;
                // the last step has no successor and uses 0.
                for (int i = currentPath.Count - 1; i >= 0; i--)
                {
                    var (stateIndex, transitionIndex, accumulatedReward) = currentPath[i];
                    var nextStateValue = nextStateIndex == -1 ? 0 : (computeMax ? Max(nextStateIndex, double.NegativeInfinity) : Min(nextStateIndex, double.PositiveInfinity));
                    // Moves Q toward reward plus discounted successor value; for example, Q at 1,
                    // reward 4, no successor and rate 0.5 give 1 + 0.5 × 3 = 2.5.
                    qValues[qOffsets[stateIndex] + transitionIndex] += learningRate * (accumulatedReward + learningGamma * nextStateValue - qValues[qOffsets[stateIndex] + transitionIndex]);
                    nextStateIndex = stateIndex;
                }
                // The path is cleared here because the object is reused for the next episode.
                currentPath.Clear();
                episodeCount++;
                if (!isTimeForDiagnostics)
                {
                    // A flag that is already raised is not lowered here, so a due report survives
                    // until it is read.
                    isTimeForDiagnostics = (episodeCount % reportingInterval) == 0;
                }
                // The episode just counted was the last one: a final report is forced and the
                // arrays are trimmed to the used sizes.
                if (!IsLearning)
                {
                    isTimeForDiagnostics = true;
                    Array.Resize(ref qCounts, states.Count);
                    Array.Resize(ref qOffsets, states.Count);
                    Array.Resize(ref qValues, nextFreeQIndex);
                }
            }
        }

        /// <inheritdoc/>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Tracks a choice state.
        /// </summary>
        /// <param name="state">The choice state to track.</param>
        /// <param name="transitionCount">The number of result transitions from the given state.</param>
        /// <param name="isInitialChoiceState">Whether the given state is an initial state.</param>
        private void TrackChoiceState(ref T state, int transitionCount, bool isInitialChoiceState)
        {
            // The state is copied into a reserved slot; AddNext returns true when the copy is kept
            // as a new entry, otherwise it yields the index of the equal stored state.
            ref var s = ref states.ReserveNext();
            state.CopyTo(out s);
            if (states.AddNext(out lastChoiceStateIndex))
            {
                // Indices arrive one after another, so index 64 with length 64 grows both
                // per-state arrays to 128.
                if (lastChoiceStateIndex == qCounts.Length)
                {
                    Array.Resize(ref qCounts, qCounts.Length * 2);
                    Array.Resize(ref qOffsets, qOffsets.Length * 2);
                }
                // A new state gets a contiguous block of transitionCount slots at the end of
                // qValues, with values starting at 0.
                qOffsets[lastChoiceStateIndex] = nextFreeQIndex;
                qCounts[lastChoiceStateIndex] = transitionCount;
                nextFreeQIndex += transitionCount;
                // Doubles until the block fits; for example, 64 slots and a need for 150 grow to
                // 128 and then 256.
                while (nextFreeQIndex > qValues.Length)
                {
                    Array.Resize(ref qValues, qValues.Length * 2);
                }
            }
            else if (qCounts[lastChoiceStateIndex] != transitionCount)
            {
                // The exception names both states only when diagnostics are collected.
                if (collectDiagnostics)
                {
                    throw new ExplorationException(Invariant($"Inconsistent transitions for equivalent states in q-learning: {qCounts[lastChoiceStateIndex]} transition{(qCounts[lastChoiceStateIndex] == 1 ? string.Empty : "s")} in state {states[lastChoiceStateIndex]} vs. {transitionCount} transition{(transitionCount == 1 ? string.Empty : "s")} in state {state}."), null);
                }
                throw new ExplorationException($"Inconsistent transitions for equivalent states in q-learning.", null);
            }
            if (isInitialChoiceState)
            {
                // Repeated starts in the same state add up to its weight in Value.
                if (initialStates.TryGetValue(lastChoiceStateIndex, out var count))
                {
                    initialStates[lastChoiceStateIndex] = count + 1;
                }
                else
                {
                    initialStates.Add(lastChoiceStateIndex, 1);
                }
            }
        }

        /// <summary>
        /// Computes the maximum.
        /// </summary>
        /// <param name="stateIndex">Index of the state.</param>
        /// <param name="initialValue">The current maximum value.</param>
        /// <returns>Computed maximum.</returns>
        private double Max(int stateIndex, double initialValue)
        {
            // Folds the start value with all of the state's Q values.
            var start = qOffsets[stateIndex];
            for (int i = start, end = start + qCounts[stateIndex]; i < end; i++)
            {
                initialValue = Math.Max(initialValue, qValues[i]);
            }
            return initialValue;
        }

        /// <summary>
        /// Computes the minimum.
        /// </summary>
        /// <param name="stateIndex">Index of the state.</param>
        /// <param name="initialValue">The current minimum value.</param>
        /// <returns>Computed minimum.</returns>
        private double Min(int stateIndex, double initialValue)
        {
            // Mirror of Max, folding toward the smallest value.
            var start = qOffsets[stateIndex];
            for (int i = start, end = start + qCounts[stateIndex]; i < end; i++)
            {
                initialValue = Math.Min(initialValue, qValues[i]);
            }
            return initialValue;
        }

        /// <summary>
        /// Computes the maximum and counts how often it occurs.
        /// </summary>
        /// <param name="stateIndex">Index of the state.</param>
        /// <param name="initialValue">The current maximum value.</param>
        /// <returns>Computed maximum and its count.</returns>
        private (double value, int index, int count) MaxCount(int stateIndex, double initialValue)
        {
            var count = 0;
            var maxIndex = 0;
            var start = qOffsets[stateIndex];
            for (int i = start, end = start + qCounts[stateIndex]; i < end; i++)
            {
                // Equal slots only raise count, so maxIndex stays at the first occurrence, which
                // ScheduleQ's tie walk needs.
                if (qValues[i] == initialValue)
                {
                    count++;
                }
                else if (qValues[i] > initialValue)
                {
                    initialValue = qValues[i];
                    count = 1;
                    maxIndex = i;
                }
            }
            return (initialValue, maxIndex, count);
        }

        /// <summary>
        /// Computes the minimum and counts how often it occurs.
        /// </summary>
        /// <param name="stateIndex">Index of the state.</param>
        /// <param name="initialValue">The current minimum value.</param>
        /// <returns>Computed minimum and its count.</returns>
        private (double value, int index, int count) MinCount(int stateIndex, double initialValue)
        {
            var count = 0;
            var minIndex = 0;
            var start = qOffsets[stateIndex];
            for (int i = start, end = start + qCounts[stateIndex]; i < end; i++)
            {
                // Equal slots only raise count, so minIndex stays at the first occurrence.
                if (qValues[i] == initialValue)
                {
                    count++;
                }
                else if (qValues[i] < initialValue)
                {
                    initialValue = qValues[i];
                    count = 1;
                    minIndex = i;
                }
            }
            return (initialValue, minIndex, count);
        }

        /// <inheritdoc/>
        public override bool IsLearning => episodeCount < episodes;

        /// <inheritdoc/>
        public double Value
        {
            get
            {
                var op = computeMax ? s => Max(s, double.NegativeInfinity) : new Func<int, double>(s => Min(s, double.PositiveInfinity));
                // Weights each start state's value by its share of episodes; for example, value 2
                // in 3 of 4 episodes and 6 in 1 give 3.
                return initialStates.Sum(kvp => op(kvp.Key) * ((double) kvp.Value / episodeCount));
            }
        }

        /// <inheritdoc/>
        public long EpisodeCount => episodeCount;

        /// <inheritdoc/>
        public long StateCount => states.Count;

        /// <inheritdoc/>
        public long ValueCount => nextFreeQIndex;

        /// <inheritdoc/>
        public string Name => "Q-learning";

        /// <inheritdoc/>
        public bool IsTimeForDiagnostics()
        {
            // Returns whether a report is due and clears the flag, so each raise is reported once.
            if (isTimeForDiagnostics)
            {
                isTimeForDiagnostics = false;
                return true;
            }
            return false;
        }
    }
}
