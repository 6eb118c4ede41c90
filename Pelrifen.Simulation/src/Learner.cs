/*
 * Abstract scheduler that also learns over episodes: StartEpisode, then MakeStep after each step
 * with its reward, then EndEpisode with the final reward.
 */
using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using System;

namespace Pelrifen.Simulation
{
    internal abstract class Learner<T> : Scheduler<T>, IDisposable where T : struct, IState<T>
    {
        public abstract void StartEpisode(ref T initialState);

        public abstract void MakeStep(ref T targetState, double reward);

        public abstract void EndEpisode(double reward);

        public abstract void Dispose();

        public abstract bool IsLearning { get; }
    }
}
