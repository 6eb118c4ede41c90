/*
 * Pairs a fixed synchronisation with a guard of caller-chosen struct type that can be changed in
 * place.
 */
using Pelrifen.Exploration;

namespace Pelrifen.Simulation
{
    internal struct EnabledTransition<T>
          where T : struct
    {
        public readonly Synchronisation Transition;
        public T Guard;

        public EnabledTransition(Synchronisation transition, T guard)
        {
            Transition = transition;
            Guard = guard;
        }
    }
}
