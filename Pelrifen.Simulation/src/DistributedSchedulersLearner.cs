/*
 * Learns a scheduler for a system split into components by keeping one Q-learner per component,
 * each comparing states only on that component's projection. It is its own factory: CreateLearner
 * returns this instance after binding at most one strategy observer. Each Schedule call picks an
 * enabled component uniformly at random and collects that component's transitions into reusable
 * scratch arrays. The component's learner then chooses among them, and the choice is mapped back
 * to the caller's index. Episode calls go to every component learner until all of them stop
 * learning; after that, decisions are reported to the observer.
 */
using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Simulation
{
    internal sealed class DistributedSchedulersLearner<T> : Learner<T>, ILearnerFactory<T> where T : struct, IState<T>
    {
        private readonly Random rng;
        /// <summary>
        /// One projection per component; component c takes part in a transition when that
        /// transition's Transitions[c] is not -1.
        /// </summary>
        private readonly int[] componentProjections;
        private readonly ILearnerFactory<T>[] componentLearnerFactories;
        private readonly Learner<T>[] componentLearners;
        private StrategyObserver<T> strategyObserver;
        /// <summary>
        /// Scratch state that each Schedule call fills and then clears. enabledComponents lists
        /// components in first-seen order, componentTransitionCounts counts their transitions, and
        /// the two first-transition arrays record where each component first appears. All of it
        /// must be empty or zero when Schedule starts.
        /// </summary>
        private readonly List<int> enabledComponents;
        private readonly int[] componentTransitionCounts;
        private readonly Synchronisation[] componentFirstTransition;
        private readonly int[] componentFirstTransitionIndex;
        /// <summary>
        /// Buffers for the chosen component's transitions and their original indices; they start at
        /// length 4 and are always doubled together, so both keep the same length.
        /// </summary>
        private Synchronisation[] componentTransitions;
        private int[] componentTransitionIndices;
        private long episodeCount;
        private readonly int reportingInterval;
        /// <summary>
        /// Stays true until every component learner reports that it has stopped learning; while
        /// true, decisions are not reported to the observer.
        /// </summary>
        private bool isLearning;
        /// <summary>
        /// Set by EndEpisode and cleared by IsTimeForDiagnostics, so a report request is kept until
        /// it is read.
        /// </summary>
        private bool isTimeForDiagnostics;

        public DistributedSchedulersLearner(int[] componentProjections, LearningMethod method, LearningConfiguration config, Random rng)
        {
            isLearning = true;
            this.rng = rng;
            this.componentProjections = componentProjections;
            componentLearnerFactories = new ILearnerFactory<T>[this.componentProjections.Length];
            componentLearners = new Learner<T>[this.componentProjections.Length];

            // Each component gets its own factory and learner; any method other than Q-learning
            // throws before the remaining components are built.
            for (int c = 0; c < this.componentProjections.Length; ++c)
            {
                ProjectionEqualityComparer<T> equalityComparer = new(this.componentProjections[c]);

                if (method == LearningMethod.QLearning)
                    componentLearnerFactories[c] = new QLearner<T>(config, rng, equalityComparer);
                else
                    throw new NotSupportedException();

                componentLearners[c] = componentLearnerFactories[c].CreateLearner();
            }

            enabledComponents = new(this.componentProjections.Length);
            componentTransitionCounts = new int[this.componentProjections.Length];
            componentFirstTransition = new Synchronisation[this.componentProjections.Length];
            componentFirstTransitionIndex = new int[this.componentProjections.Length];
            componentTransitions = new Synchronisation[4];
            componentTransitionIndices = new int[4];

            reportingInterval = config.ReportingInterval;
        }

        /// <summary>
        /// Binds the first non-null observer passed; passing the same one again is harmless, but
        /// any different observer, including null once one is bound, throws. Every caller gets this
        /// same instance and shares its state.
        /// </summary>
        public Learner<T> CreateLearner(StrategyObserver<T> strategyObserver)
        {
            if (this.strategyObserver != strategyObserver)
            {
                if (this.strategyObserver != null)
                    throw new InvalidOperationException();

                this.strategyObserver = strategyObserver;
            }

            return this;
        }

        public override void StartEpisode(ref T initialState)
        {
            if (!isLearning)
                return;

            foreach (Learner<T> learner in componentLearners)
                learner.StartEpisode(ref initialState);
        }

        public override int Schedule(ref T currentState, Span<Synchronisation> transitions, out bool scheduledNonprobabilistically)
        {
            scheduledNonprobabilistically = true;

            // First pass counts, per component, the transitions it takes part in and remembers the
            // first one; e.g. if component 1 appears in transitions 1 and 3, its count is 2 and
            // its first index is 1.
            for (int t = 0; t < transitions.Length; ++t)
                for (int c = 0; c < transitions[t].Transitions.Length; ++c)
                    if (transitions[t].Transitions[c] != -1)
                    {
                        if (componentTransitionCounts[c] == 0)
                        {
                            enabledComponents.Add(c);
                            componentFirstTransition[c] = transitions[t];
                            componentFirstTransitionIndex[c] = t;
                        }

                        ++componentTransitionCounts[c];
                    }

            int randomComponent;

            // With a single enabled component the choice is forced; otherwise the uniform random
            // pick makes the decision probabilistic.
            if (enabledComponents.Count == 1)
                randomComponent = enabledComponents[0];
            else
            {
                randomComponent = enabledComponents[rng.Next(enabledComponents.Count)];
                scheduledNonprobabilistically = false;
            }

            int index;

            // A component with a single transition needs no learner call; its recorded first index
            // is the answer.
            if (componentTransitionCounts[randomComponent] == 1)
                index = componentFirstTransitionIndex[randomComponent];
            else
            {
                // Doubling repeats until the buffers can hold the component's count; checked
                // multiplication throws on overflow instead of wrapping.
                while (componentTransitionCounts[randomComponent] > componentTransitions.Length)
                {
                    Array.Resize(ref componentTransitions, checked(2 * unchecked(componentTransitions.Length)));
                    Array.Resize(ref componentTransitionIndices, checked(2 * unchecked(componentTransitionIndices.Length)));
                }

                componentTransitions[0] = componentFirstTransition[randomComponent];
                componentTransitionIndices[0] = componentFirstTransitionIndex[randomComponent];
                int counter = 1;

                // The scan resumes after the first recorded index and keeps the caller's order, so
                // in the example the buffers hold transitions 1 and 3 with indices [1, 3].
                for (int i = componentTransitionIndices[0] + 1; i < transitions.Length; ++i)
                    if (transitions[i].Transitions[randomComponent] != -1)
                    {
                        componentTransitions[counter] = transitions[i];
                        componentTransitionIndices[counter] = i;
                        ++counter;
                    }

                // The component learner sees only its own transitions and answers with a position
                // in that slice, so a returned 1 maps back to caller index 3 in the example.
                int componentIndex = componentLearners[randomComponent].Schedule(ref currentState,
                    componentTransitions.AsSpan<Synchronisation>(0, componentTransitionCounts[randomComponent]),
                    out bool prob);

                index = componentTransitionIndices[componentIndex];
                scheduledNonprobabilistically = prob && scheduledNonprobabilistically;
            }

            // Resetting here keeps the rule that the next Schedule call starts with no enabled
            // components and all counts at zero.
            enabledComponents.Clear();

            for (int c = 0; c < componentTransitionCounts.Length; ++c)
                componentTransitionCounts[c] = 0;

            if (!isLearning)
                strategyObserver?.OnDecision(ref currentState, transitions[index], scheduledNonprobabilistically, null);

            return index;
        }

        public override void MakeStep(ref T targetState, double reward)
        {
            if (!isLearning)
                return;

            // Every component learner receives the same target state and the same reward.
            for (int l = 0; l < componentLearners.Length; ++l)
                componentLearners[l].MakeStep(ref targetState, reward);
        }

        public override void EndEpisode(double reward)
        {
            if (!isLearning)
                return;

            foreach (Learner<T> learner in componentLearners)
                learner.EndEpisode(reward);

            // Only learning episodes are counted, because this method returns early once learning
            // has stopped.
            ++episodeCount;

            // Requests a report every reportingInterval episodes; e.g. with an interval of 100,
            // episodes 100, 200 and so on set the flag.
            if (!isTimeForDiagnostics)
                isTimeForDiagnostics = episodeCount % reportingInterval == 0;

            // Learning goes on while any component learner still learns; once none does, learning
            // stops for good and a final report is requested.
            foreach (Learner<T> learner in componentLearners)
                if (learner.IsLearning)
                    return;

            isLearning = false;
            isTimeForDiagnostics = true;
        }

        public override void Dispose()
        {
        }

        public override bool IsLearning => isLearning;

        /// <summary>
        /// Value is the mean over the component factories; the state and value counts below are
        /// their sums.
        /// </summary>
        public double Value => componentLearnerFactories.Average(cl => cl.Value);

        public long EpisodeCount => episodeCount;

        public long StateCount => componentLearnerFactories.Sum(cl => cl.StateCount);

        public long ValueCount => componentLearnerFactories.Sum(cl => cl.ValueCount);

        /// <summary>
        /// Uses the first component factory's name as the base.
        /// </summary>
        public string Name => $"{componentLearnerFactories[0].Name} for distributed schedulers";

        /// <summary>
        /// Reading clears the flag, so each requested report returns true only once.
        /// </summary>
        public bool IsTimeForDiagnostics()
        {
            if (isTimeForDiagnostics)
            {
                isTimeForDiagnostics = false;
                return true;
            }

            return false;
        }
    }
}
