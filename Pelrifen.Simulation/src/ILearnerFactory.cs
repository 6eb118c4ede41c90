/*
 * Defines the factory contract that hands out learners and exposes learning statistics, plus a
 * Create method that picks a Q-learning setup from its arguments. Component projections take
 * precedence and give a distributed-schedulers learner. Otherwise, an observable projection makes
 * the Q-learner compare states only on that projection. With neither, states are compared using a
 * null comparer.
 */
using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using Pelrifen.StateSpace;
using System;

namespace Pelrifen.Simulation
{
    internal interface ILearnerFactory<T> where T : struct, IState<T>
    {
        /// <summary>
        /// Passing null attaches no strategy observer.
        /// </summary>
        Learner<T> CreateLearner(StrategyObserver<T> strategyObserver = null);

        long EpisodeCount { get; }

        double Value { get; }

        long StateCount { get; }

        long ValueCount { get; }

        string Name { get; }

        bool IsTimeForDiagnostics();

        public static ILearnerFactory<T> Create(LearningMethod l, LearningConfiguration config,
            Func<int, Random> getRng, bool useMultithreading,
            int[] componentProjections = null, int? observableProjection = null)
        {
            if (l == LearningMethod.QLearning)
            {
                if (componentProjections != null)
                {
                    // Multithreaded variants receive getRng itself; single-threaded ones receive
                    // one Random obtained from getRng with a fixed argument.
                    if (useMultithreading)
                        return new MultithreadedDistributedSchedulersLearner<T>(componentProjections, LearningMethod.QLearning, config, getRng);

                    return new DistributedSchedulersLearner<T>(componentProjections, LearningMethod.QLearning, config, getRng(165142726));
                }

                if (observableProjection.HasValue)
                {
                    ProjectionEqualityComparer<T> equalityComparer = new(observableProjection.Value);

                    if (useMultithreading)
                        return new MultiThreadedQLearner<T>(config, getRng, equalityComparer);

                    return new QLearner<T>(config, getRng(711713016), equalityComparer);
                }

                if (useMultithreading)
                    return new MultiThreadedQLearner<T>(config, getRng, null);

                return new QLearner<T>(config, getRng(917121859), null);
            }

            // Any method other than Q-learning is rejected.
            throw new ArgumentException(null, nameof(l));
        }
    }
}
