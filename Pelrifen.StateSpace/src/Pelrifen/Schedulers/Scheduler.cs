/*
 * Schedulers return the index of the enabled transition to take from a given state.
 */
using Pelrifen.Exploration;

namespace Pelrifen.Schedulers
{
    public abstract class Scheduler<T>
        where T : struct, IState<T>
    {
        public abstract int Schedule(ref T state, Span<Synchronisation> transitions,
            out bool scheduledNonProbabilistically);
    }
}
