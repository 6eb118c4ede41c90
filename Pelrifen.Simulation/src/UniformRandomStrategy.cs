/*
 * Scheduler that picks one of the enabled transitions uniformly at random, using the given
 * generator.
 */
using Pelrifen.Exploration;
using Pelrifen.Schedulers;

namespace Pelrifen.Simulation;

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
        // Returns an index in [0, count); Random.Next gives 0 when no transitions are enabled.
        return rng.Next(enabledTransitions.Length);
    }
}
