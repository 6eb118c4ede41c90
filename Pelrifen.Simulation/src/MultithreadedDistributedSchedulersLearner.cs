/*
 * Learns one scheduler per component of a composed model instead of one for the whole model. The
 * factory builds a Q-learning factory for each component. For each thread it creates a learner
 * that holds one component learner from each of those factories. At each decision, that learner
 * draws at random one component that takes part in some enabled synchronisation. It then lets that
 * component's learner choose among the synchronisations the component takes part in. Threads share
 * the episode counter, the diagnostics flag and the overall learning flag of the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Factory for multi-threaded learners for distributed schedulers.
    /// </summary>
    /// <typeparam name="T">The type of state.</typeparam>
    sealed class MultithreadedDistributedSchedulersLearner<T> : ILearnerFactory<T> where T : struct, IState<T>
    {
        /// <summary>
        /// Incremented on each CreateLearner call before use, so the first thread gets ID 1.
        /// </summary>
        private int nextThreadId = 0;
        private readonly int[] componentProjections;
        private readonly ILearnerFactory<T>[] componentLearnerFactories;
        private readonly Func<int, Random> getRng;
        /// <summary>
        /// Shared by all threads and incremented through Interlocked once per finished learning
        /// episode.
        /// </summary>
        private long episodeCount = 0;
        private readonly int reportingInterval;
        /// <summary>
        /// Threads set this to 1 when diagnostics are due, and IsTimeForDiagnostics resets it to 0.
        /// It is an int so that Interlocked can work on it.
        /// </summary>
        private int isTimeForDiagnostics = 0;
        /// <summary>
        /// Stays 1 while learning continues for the factory as a whole. The first thread to find
        /// all of its component learners done swaps it to 0.
        /// </summary>
        private int isLearning = 1;

        /// <summary>
        /// Initialises a new <see cref="MultithreadedDistributedSchedulersLearner{T}"/> object.
        /// </summary>
        /// <param name="componentProjections">The vector of component indices for each distributed scheduler.</param>
        /// <param name="method">The learning method.</param>
        /// <param name="config">The learning configuration.</param>
        /// <param name="getRng">A function for getting random numbers, taking the thread ID as parameter.</param>
        public MultithreadedDistributedSchedulersLearner(int[] componentProjections, LearningMethod method, LearningConfiguration config, Func<int, Random> getRng)
        {
            this.getRng = getRng;
            this.componentProjections = componentProjections;
            this.componentLearnerFactories = new ILearnerFactory<T>[componentProjections.Length];
            for (int i = 0; i < componentProjections.Length; i++)
            {
                // Copied into a local so each lambda captures its own component index and not the
                // loop variable, which a for loop shares across iterations.
                int componentIndex = i;
                ProjectionEqualityComparer<T> pec = new ProjectionEqualityComparer<T>(componentProjections[i]);
                if (method == LearningMethod.QLearning)
                {
                    // Component i asks getRng for the thread ID plus i, so component 2 on thread 3
                    // uses getRng(5). Only Q-learning builds component factories; any other method
                    // throws NotImplementedException.
                    componentLearnerFactories[i] = new MultiThreadedQLearner<T>(config, (j) => getRng(j + componentIndex), pec);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }

            this.reportingInterval = config.ReportingInterval;
        }

        /// <inheritdoc/>
        public Learner<T> CreateLearner(StrategyObserver<T> strategyObserver)
        {
            // Each call returns a fresh learner with its own component learners and scratch
            // buffers. One learner must therefore be used by only one thread at a time.
            Learner<T>[] componentLearners = new Learner<T>[componentProjections.Length];
            for (int i = 0; i < componentProjections.Length; i++)
            {
                componentLearners[i] = componentLearnerFactories[i].CreateLearner(null); // Strategies for each component do not matter
            }

            int threadId = Interlocked.Increment(ref nextThreadId);
            return new DistributedSchedulersLearningThread(this, componentLearners, strategyObserver, getRng(threadId));
        }

        /// <inheritdoc/>
        public double Value => componentLearnerFactories.Average(cl => cl.Value);

        /// <inheritdoc/>
        public long EpisodeCount => episodeCount;

        /// <inheritdoc/>
        public long StateCount => componentLearnerFactories.Sum(cl => cl.StateCount);

        /// <inheritdoc/>
        public long ValueCount => componentLearnerFactories.Sum(cl => cl.ValueCount);

        /// <inheritdoc/>
        public string Name => componentLearnerFactories[0].Name + " for distributed schedulers";

        /// <inheritdoc/>
        public bool IsTimeForDiagnostics()
        {
            // Swaps 1 for 0 atomically and reports whether it saw 1. Each raised flag is therefore
            // consumed by exactly one caller, even when several callers poll at once.
            return Interlocked.CompareExchange(ref this.isTimeForDiagnostics, 0, 1) == 1;
        }

        private sealed class DistributedSchedulersLearningThread : Learner<T>
        {
            private readonly MultithreadedDistributedSchedulersLearner<T> parent;
            private readonly Learner<T>[] componentLearners;
            private readonly StrategyObserver<T> strategyObserver;
            private readonly Random rng;
            /// <summary>
            /// Components with at least one enabled synchronisation in the current decision, in the
            /// order they were first seen.
            /// </summary>
            private readonly List<int> enabledComponents;
            /// <summary>
            /// Per component, the number of synchronisations it takes part in for the current
            /// decision. Every entry must be zero when Schedule starts.
            /// </summary>
            private readonly int[] componentTransitionCounts;
            /// <summary>
            /// The first such synchronisation and its index, so a component with only one
            /// synchronisation needs no gathering.
            /// </summary>
            private readonly Synchronisation[] componentFirstTransition;
            private readonly int[] componentFirstTransitionIndex;
            /// <summary>
            /// Scratch buffers that start at four entries and double as needed. They hold the
            /// chosen component's synchronisations and each one's index in the full span.
            /// </summary>
            private Synchronisation[] componentTransitions;
            private int[] componentTransitionIndices;
            /// <summary>
            /// Becomes false once every component learner has stopped learning. After that, only
            /// Schedule does any work.
            /// </summary>
            private bool isLearning = true;

            public DistributedSchedulersLearningThread(
                MultithreadedDistributedSchedulersLearner<T> parent,
                Learner<T>[] componentLearners,
                StrategyObserver<T> strategyObserver,
                Random rng)
            {
                this.parent = parent;
                this.componentLearners = componentLearners;
                this.strategyObserver = strategyObserver;
                this.rng = rng;
                this.enabledComponents = new List<int>(componentLearners.Length);
                this.componentTransitionCounts = new int[componentLearners.Length];
                this.componentFirstTransition = new Synchronisation[componentLearners.Length];
                this.componentFirstTransitionIndex = new int[componentLearners.Length];
                this.componentTransitions = new Synchronisation[4];
                this.componentTransitionIndices = new int[4];
            }

            public override void StartEpisode(ref T initialState)
            {
                if (!this.isLearning)
                {
                    return;
                }

                foreach (Learner<T> componentLearner in componentLearners)
                {
                    componentLearner.StartEpisode(ref initialState);
                }
            }

            public override int Schedule(ref T currentState, Span<Synchronisation> transitions, out bool scheduledNonprobabilistically)
            {
                // Starts true and is cleared when either the choice of component or the choice of
                // transition involved randomness.
                scheduledNonprobabilistically = true;

                // Accumulate component information
                for (int i = 0; i < transitions.Length; i++)
                {
                    for (int j = 0; j < transitions[i].Transitions.Length; j++)
                    {
                        // An entry other than -1 means component j takes part in synchronisation
                        // i. Example: synchronisation 0 involves components 0 and 1, 1 involves
                        // component 1, and 2 involves component 0. Both counts become 2, and
                        // enabledComponents is [0, 1].
                        if (transitions[i].Transitions[j] != -1)
                        {
                            if (this.componentTransitionCounts[j] == 0)
                            {
                                this.enabledComponents.Add(j);
                                this.componentFirstTransition[j] = transitions[i];
                                this.componentFirstTransitionIndex[j] = i;
                            }

                            this.componentTransitionCounts[j]++;
                        }
                    }
                }

                // Choose component and transition
                int componentIndex;
                // With one enabled component the choice is fixed. With several, one is drawn
                // uniformly with this thread's rng, which makes the decision probabilistic. At
                // least one synchronisation must involve some component, otherwise the empty list
                // is indexed.
                if (this.enabledComponents.Count == 1)
                {
                    componentIndex = this.enabledComponents[0];
                }
                else
                {
                    componentIndex = this.enabledComponents[this.rng.Next(this.enabledComponents.Count)];
                    scheduledNonprobabilistically = false;
                }

                int transitionIndex;
                // A component with a single synchronisation gets it directly, without asking its
                // learner.
                if (this.componentTransitionCounts[componentIndex] == 1)
                {
                    transitionIndex = this.componentFirstTransitionIndex[componentIndex];
                }
                else
                {
                    // The buffers keep doubling until they can hold every transition of the
                    // component, so the loop below never writes past their end.
                    while (this.componentTransitionCounts[componentIndex] > this.componentTransitions.Length)
                    {
                        Array.Resize(ref this.componentTransitions, this.componentTransitions.Length * 2);
                        Array.Resize(ref this.componentTransitionIndices, this.componentTransitionIndices.Length * 2);
                    }

                    // Gathering starts after the first index, because no earlier synchronisation
                    // involves the component. In the example, choosing component 1 gathers indices
                    // 0 and 1.
                    this.componentTransitions[0] = this.componentFirstTransition[componentIndex];
                    this.componentTransitionIndices[0] = this.componentFirstTransitionIndex[componentIndex];
                    int j = 1;
                    for (int i = this.componentTransitionIndices[0] + 1; i < transitions.Length; i++)
                    {
                        if (transitions[i].Transitions[componentIndex] != -1)
                        {
                            this.componentTransitions[j] = transitions[i];
                            this.componentTransitionIndices[j] = i;
                            j++;
                        }
                    }

                    // The component learner sees only its own synchronisations and returns a
                    // position c within them. componentTransitionIndices maps c back to the index
                    // in the full span; in the example, c = 1 gives index 1.
                    int c = this.componentLearners[componentIndex].Schedule(ref currentState, this.componentTransitions.AsSpan(0, this.componentTransitionCounts[componentIndex]), out bool nonprob);
                    transitionIndex = this.componentTransitionIndices[c];
                    scheduledNonprobabilistically = scheduledNonprobabilistically && nonprob;
                }

                // Reset durable state
                this.enabledComponents.Clear();
                // Counts are zeroed before returning so the next call starts clean. The buffers
                // need no clearing, because only their first count entries are read.
                for (int i = 0; i < this.componentTransitionCounts.Length; i++)
                {
                    this.componentTransitionCounts[i] = 0;
                }

                // The observer hears of decisions only after learning has ended, and it receives
                // the whole chosen synchronisation.
                if (!this.isLearning)
                {
                    strategyObserver?.OnDecision(ref currentState, transitions[transitionIndex], scheduledNonprobabilistically, null!);
                }

                return transitionIndex;
            }

            public override void MakeStep(ref T targetState, double reward)
            {
                if (!this.isLearning)
                {
                    return;
                }

                // Every component learner receives the full target state and the same reward.
                for (int i = 0; i < this.componentLearners.Length; i++)
                {
                    this.componentLearners[i].MakeStep(ref targetState, reward);
                }
            }

            public override void EndEpisode(double reward)
            {
                if (!this.isLearning)
                {
                    return;
                }

                foreach (Learner<T> componentLearner in this.componentLearners)
                {
                    componentLearner.EndEpisode(reward);
                }

                // Diagnostics are flagged every reportingInterval episodes counted across all
                // threads; with the default, that is at 10000, 20000 and so on.
                if (Interlocked.Increment(ref this.parent.episodeCount) % this.parent.reportingInterval == 0L)
                {
                    this.parent.isTimeForDiagnostics = 1;
                }

                // This thread keeps learning while any of its component learners is still
                // learning.
                foreach (Learner<T> componentLearner in this.componentLearners)
                {
                    if (componentLearner.IsLearning)
                    {
                        return;
                    }
                }

                this.isLearning = false;
                // Only the thread that swaps the shared flag raises diagnostics for the end of
                // learning, so this fires once however many threads finish.
                if (Interlocked.CompareExchange(ref this.parent.isLearning, 0, 1) == 1)
                {
                    this.parent.isTimeForDiagnostics = 1;
                }

                return;
            }

            public override void Dispose()
            {
                // Do nothing
            }

            public override bool IsLearning => this.isLearning;
        }
    }
}
