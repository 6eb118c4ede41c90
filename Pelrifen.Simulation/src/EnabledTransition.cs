/*
 * Pairs a synchronisation with a guard value of any struct type; the transition is read-only once
 * built, while the guard field can still be changed in place.
 */
using Pelrifen.Exploration;

namespace Pelrifen.Simulation
{
    internal struct EnabledTransition<T> where T : struct
	{
		public readonly Synchronisation Transition;
		public T Guard;
		
		public EnabledTransition(Synchronisation transition, T guard)
		{
			this.Transition = transition;
			this.Guard = guard;
		}
	}
}
