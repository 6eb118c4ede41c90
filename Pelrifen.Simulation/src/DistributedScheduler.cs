using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using System;
using System.Collections.Generic;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// A lightweight scheduler made of one scheduler per component: in turn, each component picks
    /// its own part of the next transition from what it observes (its projection of the state),
    /// and only the transitions that agree with every pick remain.
    /// </summary>
    internal sealed class DistributedScheduler<T> : Scheduler<T> where T : struct, IState<T>
    {
        private readonly int schedulerId;
        private readonly int[] componentProjections;
        private readonly StrategyObserver<T>? observer;
        private readonly List<int> candidates = new List<int>();
        private readonly List<int> choices = new List<int>();

        public DistributedScheduler(int schedulerId, int[] componentProjections, StrategyObserver<T>? observer)
        {
            this.schedulerId = schedulerId;
            this.componentProjections = componentProjections ?? throw new ArgumentNullException(nameof(componentProjections));
            this.observer = observer;
        }

        public override int Schedule(ref T state, Span<Synchronisation> transitions, out bool scheduledNonProbabilistically)
        {
            scheduledNonProbabilistically = true;
            candidates.Clear();
            for (int k = 0; k < transitions.Length; k++)
                candidates.Add(k);
            for (int i = 0; i < componentProjections.Length && candidates.Count > 1; i++)
            {
                // The component's own transitions among the candidates (-1: it takes no part).
                choices.Clear();
                foreach (var k in candidates)
                {
                    var t = i < transitions[k].Length ? transitions[k].Transitions[i] : -1;
                    if (!choices.Contains(t))
                        choices.Add(t);
                }
                if (choices.Count < 2)
                    continue;
                choices.Sort();
                int projection = componentProjections[i];
                var pick = choices[LightweightSchedulers.DeterministicRandom(state.GetHashCode(projection), state.GetAlternativeHashCode(projection), schedulerId + 7919L * (i + 1), choices.Count)];
                for (int c = candidates.Count - 1; c >= 0; c--)
                    if ((i < transitions[candidates[c]].Length ? transitions[candidates[c]].Transitions[i] : -1) != pick)
                        candidates.RemoveAt(c);
            }
            int index = candidates[0];
            observer?.OnDecision(ref state, transitions[index], true);
            return index;
        }
    }
}
