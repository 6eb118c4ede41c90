/*
 * Learns a tabular Q-function over choice states that several workers share, each worker created
 * by CreateLearner with its own random generator. During an episode a worker interns every choice
 * state through TrackChoiceState and records the chosen transition and the reward gathered until
 * the next choice. At episode end it passes that path to OnThreadEpisodeEnd, which applies a
 * backward Q-update and counts the episode. Once the configured episode count is reached, workers
 * stop learning and only exploit the table. The state set, the Q arrays, the episode counter and
 * the start-state tallies are changed under a lock on the state set.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Schedulers;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Multi-threaded Q-learner (thread-safe).
    /// </summary>
    /// <typeparam name="T">Type of states.</typeparam>
    internal sealed class MultiThreadedQLearner<T> : ILearnerFactory<T>
        where T : struct, IState<T>
    {
        /// <summary>
        /// Starting length of the three Q arrays, which grow by doubling.
        /// </summary>
        private const int InitialArraySize = 64;
        /// <summary>
        /// Incremented atomically for each created worker, so each call to getRng receives a
        /// distinct id, starting at 1.
        /// </summary>
        private int nextThreadId;
        private readonly Func<int, Random> getRng;
        private readonly double initialLearningRate;
        private readonly double finalLearningRate;
        private readonly double learningGamma;
        private readonly double initialGreedyEpsilon;
        private readonly double finalGreedyEpsilon;
        private readonly int episodes;
        private readonly bool collectDiagnostics;
        /// <summary>
        /// Episodes completed across all workers; it is written under the lock and gives the
        /// progress fraction for the decaying learning rate and exploration probability.
        /// </summary>
        private long episodeCount;
        private readonly int reportingInterval;
        /// <summary>
        /// Held as an int rather than a bool so IsTimeForDiagnostics can read and clear it in one
        /// Interlocked.CompareExchange; 1 means a report is due.
        /// </summary>
        private int isTimeForDiagnostics;
        private readonly SmallStateSet<T> states;
        /// <summary>
        /// For each state index, the number of transitions, which is also how many Q slots the
        /// state owns.
        /// </summary>
        private int[] qCounts;
        /// <summary>
        /// For each state index, the position of its first Q slot, so state s owns
        /// qValues[qOffsets[s] .. qOffsets[s] + qCounts[s]).
        /// </summary>
        private int[] qOffsets;
        private double[] qValues;
        /// <summary>
        /// First unused slot in qValues, which is also the total number of Q values allocated so
        /// far.
        /// </summary>
        private int nextFreeQIndex;
        /// <summary>
        /// When true the best transition is the one with the maximum Q value, otherwise the
        /// minimum; the constructor overwrites this initializer from the configuration.
        /// </summary>
        private readonly bool computeMax = true;
        /// <summary>
        /// Maps each state that was the first choice of an episode to the number of episodes that
        /// started there; Value uses these counts as weights.
        /// </summary>
        private readonly Dictionary<int, long> initialStates = [];

        /// <summary>
        /// Initialises the learner.
        /// </summary>
        /// <param name="config">Model checking configuration.</param>
        /// <param name="getRng">Callback for obtaining a thread-specific RNG.</param>
        /// <param name="stateEquality">Equality comparer for states, if any.</param>
        public MultiThreadedQLearner(LearningConfiguration config, Func<int, Random> getRng, IRefEqualityComparer<T>? stateEquality = null)
        {
            this.getRng = getRng;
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
            // The Q arrays start at InitialArraySize, grow only in TrackChoiceState and are
            // trimmed after the last episode.
            qOffsets = new int[InitialArraySize];
            qCounts = new int[InitialArraySize];
            qValues = new double[InitialArraySize];
        }

        /// <inheritdoc/>
        public Learner<T> CreateLearner(StrategyObserver<T>? strategyObserver) => new QLearningThread(this, strategyObserver, getRng(Interlocked.Increment(ref nextThreadId)));

        /// <summary>
        /// Tracks a choice state.
        /// </summary>
        /// <param name="state">The choice state to track.</param>
        /// <param name="transitionCount">The number of result transitions from the given state.</param>
        /// <param name="isInitialChoiceState">Whether the given state is an initial state.</param>
        /// <returns>The index of the tracked choice state.</returns>
        private int TrackChoiceState(ref T state, int transitionCount, bool isInitialChoiceState)
        {
            // Interning and slot allocation touch shared data, so they take the same lock as
            // OnThreadEpisodeEnd and the exploiting branch of Schedule.
            lock (states)
            {
                // The state is first copied into a reserved slot of the set; AddNext then returns
                // true if it kept the copy as a new entry, or gives the index of an equal state
                // already stored.
                ref var s = ref states.ReserveNext();
                state.CopyTo(out s);
                if (states.AddNext(out var result))
                {
                    // State indices come out one after another, so an index equal to the array
                    // length is the first that does not fit; for example, the 65th state gets
                    // index 64 and both per-state arrays grow to 128.
                    if (result == qCounts.Length)
                    {
                        Array.Resize(ref qCounts, qCounts.Length * 2);
                        Array.Resize(ref qOffsets, qOffsets.Length * 2);
                    }
                    // A new state gets a contiguous block of transitionCount slots at the end of
                    // qValues, whose values start at 0.
                    qOffsets[result] = nextFreeQIndex;
                    qCounts[result] = transitionCount;
                    nextFreeQIndex += transitionCount;
                    // Doubling repeats until the block fits; for example, with 64 slots and
                    // nextFreeQIndex rising to 150, qValues grows to 128 and then to 256.
                    while (nextFreeQIndex > qValues.Length)
                    {
                        Array.Resize(ref qValues, qValues.Length * 2);
                    }
                }
                else if (qCounts[result] != transitionCount)
                {
                    if (collectDiagnostics)
                    {
                        throw new ExplorationException($"Inconsistent transitions for equivalent states in q-learning: {qCounts[result]} transition{(qCounts[result] == 1 ? string.Empty : "s")} in state {states[result]} vs. {transitionCount} transition{(transitionCount == 1 ? string.Empty : "s")} in state {state}.", null);
                    }
                    throw new ExplorationException($"Inconsistent transitions for equivalent states in q-learning.", null);
                }
                // Counted on every call flagged as an episode's first choice, so repeated starts
                // in the same state add up.
                if (isInitialChoiceState)
                {
                    if (initialStates.TryGetValue(result, out var count))
                    {
                        initialStates[result] = count + 1;
                    }
                    else
                    {
                        initialStates.Add(result, 1);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Returns whether to decide for exploring the model.
        /// </summary>
        /// <param name="rng">Thread-local random number generator to use.</param>
        /// <returns><see langword="true"/> if exploration is to be done; <see langword="false"/> if exploitation is to be done.</returns>
        private bool DecideToExplore(Random rng) => rng.NextDouble() < finalGreedyEpsilon + (double)(episodes - episodeCount) / episodes * (initialGreedyEpsilon - finalGreedyEpsilon);

        /// <summary>
        /// Schedules a single Q-learning iteration.
        /// </summary>
        /// <param name="state">Current state.</param>
        /// <param name="stateIndex">Index of current state.</param>
        /// <param name="transitionCount">The number of result transitions possible from the current state.</param>
        /// <param name="rng">Random number generator to use.</param>
        /// <param name="scheduledNonprobabilistically">Whether the state is a Markovian choice state.</param>
        /// <returns>The index of the transition that is chosen by the scheduler.</returns>
        private int ScheduleQ(ref T state, int stateIndex, int transitionCount, Random rng, out bool scheduledNonprobabilistically)
        {
            // Repeats the transition-count check, because an index can come from a plain lookup
            // instead of from TrackChoiceState.
            if (qCounts[stateIndex] != transitionCount)
            {
                if (collectDiagnostics)
                {
                    throw new ExplorationException($"Inconsistent transitions for equivalent states in q-learning: {qCounts[stateIndex]} transition{(qCounts[stateIndex] == 1 ? string.Empty : "s")} in state {states[stateIndex]} vs. {transitionCount} transition{(transitionCount == 1 ? string.Empty : "s")} in state {state}.", null);
                }
                throw new ExplorationException($"Inconsistent transitions for equivalent states in q-learning.", null);
            }

            double value;
            int index;
            int count;
            // MinCount and MaxCount return the best value, the absolute qValues position of its
            // first occurrence, and how many of the state's slots hold it.
            if (!computeMax)
            {
                (value, index, count) = MinCount(stateIndex, double.PositiveInfinity);
            }
            else
            {
                (value, index, count) = MaxCount(stateIndex, double.NegativeInfinity);
            }
            // A unique best transition is taken directly and reported as a non-probabilistic
            // choice.
            if (count == 1)
            {
                scheduledNonprobabilistically = true;
                return index - qOffsets[stateIndex];
            }

            scheduledNonprobabilistically = false;
            // Ties are broken uniformly: rng.Next(count) picks an occurrence, and the loop walks
            // forward from the first one, counting down at each slot with the same value; for
            // slots [3, 5, 5, 1, 5] and skip 2 it passes position 2, skips position 3 and stops at
            // position 4.
            var skip = rng.Next(count);
            while (skip > 0)
            {
                index++;
                if (qValues[index] == value)
                {
                    skip--;
                }
            }
            // Turns the absolute qValues position back into a transition index relative to the
            // state.
            return index - qOffsets[stateIndex];
        }

        /// <summary>
        /// Executes actions after a Q-learning thread has finished episode iteration.
        /// </summary>
        /// <param name="currentPath">The path that the thread just traversed.</param>
        /// <returns><see langword="true"/> if further episode iteration needs to be done; <see langword="false"/> otherwise.</returns>
        private bool OnThreadEpisodeEnd(List<(int StateIndex, int StateTransitionIndex, double AccumulatedReward)> currentPath)
        {
            // A worker whose path arrives after the last episode has already been counted has its
            // path dropped, and the false result tells it to stop.
            lock (states)
            {
                if (episodeCount < episodes)
                {
                    // The rate decays linearly from the initial to the final value; for example,
                    // initial 0.5, final 0.1, 100 episodes and 25 done give 0.1 + 0.75 × 0.4 =
                    // 0.4.
                    var learningRate = finalLearningRate + Math.Max(episodes - episodeCount, 0) / (double)episodes * (initialLearningRate - finalLearningRate);
                    var nextStateIndex = -1;
                    // The path is walked from its end, so each step's target uses the best Q value
                    // of the following choice state as already updated in this pass; the last step
                    // has no successor and uses 0.
                    for (int i = currentPath.Count - 1; i >= 0; i--)
                    {
                        var (stateIndex, transitionIndex, accumulatedReward) = currentPath[i];
                        var nextStateValue = nextStateIndex == -1 ? 0 : (computeMax ? Max(nextStateIndex, double.NegativeInfinity) : Min(nextStateIndex, double.PositiveInfinity));
                        // Moves the Q value toward reward plus discounted successor value. For
                        // example, for path (s0, t1, 2), (s1, t0, 3), all Q at 0, rate 0.5,
                        // discount 0.9 and maximisation, Q(s1,t0) becomes 1.5 and then Q(s0,t1)
                        // becomes 0.5 × (2 + 1.35) = 1.675.
                        qValues[qOffsets[stateIndex] + transitionIndex] += learningRate * (accumulatedReward + learningGamma * nextStateValue - qValues[qOffsets[stateIndex] + transitionIndex]);
                        nextStateIndex = stateIndex;
                    }
                    episodeCount++;
                    // Raises the flag every reportingInterval episodes and after the final one;
                    // IsTimeForDiagnostics clears it when read.
                    if (episodeCount % reportingInterval == 0 || episodeCount == episodes)
                    {
                        isTimeForDiagnostics = 1;
                    }
                    if (episodeCount == episodes)
                    {
                        // No new states are tracked once learning stops, so the arrays are cut to
                        // the states and Q values actually used.
                        Array.Resize(ref qCounts, states.Count);
                        Array.Resize(ref qOffsets, states.Count);
                        Array.Resize(ref qValues, nextFreeQIndex);
                    }
                }
                // Each worker stores this result as its own learning flag.
                return episodeCount < episodes;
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
            // Folds the given start value with every Q value of the state; starting at negative
            // infinity gives the state's best value under maximisation.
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
            // Mirror of Max; starting at positive infinity gives the state's best value under
            // minimisation.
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
            // A slot equal to the current best only raises count, so maxIndex keeps the first
            // occurrence, which is where ScheduleQ starts its tie walk.
            var count = 0;
            var maxIndex = 0;
            var start = qOffsets[stateIndex];
            for (int i = start, end = start + qCounts[stateIndex]; i < end; i++)
            {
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
            // Like MaxCount, minIndex keeps the first occurrence of the minimum, and later equal
            // slots only raise count.
            var count = 0;
            var minIndex = 0;
            var start = qOffsets[stateIndex];
            for (int i = start, end = start + qCounts[stateIndex]; i < end; i++)
            {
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
        public double Value
        {
            get
            {
                // The per-state value function is chosen before taking the lock, so the lock
                // covers only the sum.
                var op = computeMax ? s => Max(s, double.NegativeInfinity) : new Func<int, double>(s => Min(s, double.PositiveInfinity));
                lock (states)
                {
                    // Weights each start state's value by the share of episodes that began there;
                    // for example, value 2 in 3 of 4 episodes and value 6 in 1 of 4 give 2 × 0.75
                    // + 6 × 0.25 = 3.
                    return initialStates.Sum(kvp => op(kvp.Key) * ((double) kvp.Value / episodeCount));
                }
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
        public bool IsTimeForDiagnostics() => Interlocked.CompareExchange(ref isTimeForDiagnostics, 0, 1) == 1;

        /// <summary>
        /// Thread-specific Q-Learner instance.
        /// </summary>
        private sealed class QLearningThread(MultiThreadedQLearner<T> parent, StrategyObserver<T>? strategyObserver, Random rng) : Learner<T>
        {
            /// <summary>
            /// Set to false once OnThreadEpisodeEnd reports that all episodes are done, and never
            /// set back; from then on this worker only exploits.
            /// </summary>
            private bool isLearning = true;
            /// <summary>
            /// -1 means no choice has been made yet in the current episode; otherwise it is the
            /// latest choice state, whose path entry is written at the next choice or at episode
            /// end.
            /// </summary>
            private int lastChoiceStateIndex;
            private int lastChoiceTransitionIndex;
            /// <summary>
            /// Reward gathered since the latest choice; the NaN set at episode start is replaced by
            /// 0 at the first choice.
            /// </summary>
            private double lastChoiceAccumulatedReward;
            /// <summary>
            /// Steps of the current episode as (state, transition, reward until the next choice),
            /// handed to the parent at episode end.
            /// </summary>
            private readonly List<(int StateIndex, int StateTransitionIndex, double AccumulatedReward)> currentPath = [];

            /// <inheritdoc/>
            public override void StartEpisode(ref T initialState)
            {
                if (isLearning)
                {
                    lastChoiceStateIndex = -1;
                    lastChoiceTransitionIndex = -1;
                    lastChoiceAccumulatedReward = double.NaN;
                }
            }

            /// <inheritdoc/>
            public override int Schedule(ref T currentState, Span<Synchronisation> transitions, out bool scheduledNonProbabilistically)
            {
                int index;
                if (isLearning)
                {
                    // Reaching this choice closes the previous one, which is stored with the
                    // reward gathered in between.
                    if (lastChoiceStateIndex != -1)
                    {
                        currentPath.Add((lastChoiceStateIndex, lastChoiceTransitionIndex, lastChoiceAccumulatedReward));
                    }
                    // The first choice of an episode is flagged so that its state is counted as a
                    // start state.
                    index = lastChoiceStateIndex = parent.TrackChoiceState(ref currentState, transitions.Length, lastChoiceStateIndex == -1);
                    lastChoiceAccumulatedReward = 0.0;
                }
                else
                {
                    // After learning, states are only looked up, never added; an unseen state
                    // gives -1, which leads to a random transition.
                    index = parent.states.Lookup(ref currentState);
                }
                int result;
                // While learning, the worker explores with the decaying epsilon probability and
                // otherwise exploits the Q table.
                if (index == -1 || (isLearning && parent.DecideToExplore(rng)))
                {
                    scheduledNonProbabilistically = false;
                    result = rng.Next(transitions.Length);
                }
                else
                {
                    // Other threads update the Q-values under this lock; a tie read while they do
                    // could vanish mid-scan.
                    lock (parent.states)
                        result = parent.ScheduleQ(ref currentState, index, transitions.Length, rng, out scheduledNonProbabilistically);
                }
                lastChoiceTransitionIndex = result;
                if (!isLearning)
                {
                    // Only decisions of the learned strategy, made after learning, reach the
                    // observer.
                    strategyObserver?.OnDecision(ref currentState, transitions[result], scheduledNonProbabilistically, null);
                }
                return result;
            }

            /// <inheritdoc/>
            public override void MakeStep(ref T targetState, double reward)
            {
                if (isLearning)
                {
                    // Rewards between two choices add up on the latest choice.
                    lastChoiceAccumulatedReward += reward;
                }
            }

            /// <inheritdoc/>
            public override void EndEpisode(double reward)
            {
                if (isLearning)
                {
                    if (lastChoiceStateIndex != -1)
                    {
                        // The episode's final reward is added to the last choice's accumulated
                        // reward.
                        currentPath.Add((lastChoiceStateIndex, lastChoiceTransitionIndex, lastChoiceAccumulatedReward + reward));
                    }
                    // currentPath is cleared right after this call returns, so the parent uses the
                    // path only inside the call.
                    isLearning = parent.OnThreadEpisodeEnd(currentPath);
                    currentPath.Clear();
                }
            }

            /// <inheritdoc/>
            public override void Dispose()
            {
            }

            /// <inheritdoc/>
            public override bool IsLearning => isLearning;
        }
    }
}
