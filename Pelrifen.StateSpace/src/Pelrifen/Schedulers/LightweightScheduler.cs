/*
 * Picks a transition by hashing the current state: both hash codes from the state comparer, with
 * the scheduler id as seed, go through LightweightSchedulers.DeterministicRandom. The same state
 * and id therefore always yield the same index. An optional observer is told of each choice.
 */
using Pelrifen.Exploration;
using Pelrifen.StateSpace;

namespace Pelrifen.Schedulers
{
    public sealed class LightweightScheduler<T> : Scheduler<T>
        where T : struct, IState<T>
    {
        private readonly int schedulerId;
        private readonly StrategyObserver<T>? observer;
        private readonly IRefEqualityComparer<T> stateEquality;

        public LightweightScheduler(int schedulerId, StrategyObserver<T>? observer = null,
            IRefEqualityComparer<T>? stateEquality = null)
        {
            this.schedulerId = schedulerId;
            this.observer = observer;
            this.stateEquality = stateEquality ?? DefaultStateEqualityComparer<T>.Instance;
        }

        public override int Schedule(ref T currentState, Span<Synchronisation> enabledTransitions,
            out bool scheduledNonProbabilistically)
        {
            // The transition count is the modulo, so the index lies in 0 to Length-1. An empty
            // span makes the modulo zero and throws DivideByZeroException.
            int index = LightweightSchedulers.DeterministicRandom(stateEquality.GetHashCode(ref currentState),
                stateEquality.GetAlternativeHashCode(ref currentState), schedulerId, enabledTransitions.Length);

            scheduledNonProbabilistically = true;
            observer?.OnDecision(ref currentState, enabledTransitions[index], scheduledNonProbabilistically);
            return index;
        }
    }
}
