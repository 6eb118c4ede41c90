/*
 * Callback base notified of each scheduling decision with its state and chosen transition;
 * subclasses also implement Dispose.
 */
using Pelrifen.Exploration;

namespace Pelrifen.Schedulers
{
    public abstract class StrategyObserver<T> : IDisposable
        where T : struct, IState<T>
    {
        public abstract void OnDecision(ref T state, Synchronisation transition,
            bool isNonProbabilisticDecision = true, double[]? continuousState = null);

        public abstract void Dispose();
    }
}
