/*
 * Scheduler that picks among the enabled transitions uniformly at random using the supplied
 * Random, and reports each choice as probabilistic.
 */
using System;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation
{
    using Pelrifen.Schedulers;

    public sealed class UniformRandomStrategy<T> : Scheduler<T> where T : struct, IState<T>
    {
        private readonly Random rng;

        public UniformRandomStrategy(Random rng)
        {
            this.rng = rng;
        }

        public override int Schedule(ref T currentState, Span<Synchronisation> enabledTransitions, out bool scheduledNonProbabilistically)
        {
            scheduledNonProbabilistically = false;

            // Returns an index from 0 up to Length - 1. With no enabled transitions,
            // Random.Next(0) returns 0.
            return rng.Next(enabledTransitions.Length);
        }
    }
}
