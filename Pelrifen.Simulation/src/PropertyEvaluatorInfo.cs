/*
 * Creates property evaluators from a statistics configuration through a registry that gives each
 * evaluation method a factory object. Each factory's Instantiate returns null when its method
 * cannot serve the configuration, and every static method here reads null as "not applicable". It
 * then either gives up or moves on to the next candidate. Callers can ask for one specific method,
 * try all registered methods in registry order, or try a caller-supplied preference list in its
 * given order.
 */
using System.Collections.Generic;

namespace Pelrifen.Simulation
{
    internal abstract class PropertyEvaluatorInfo
    {
        /// <summary>
        /// Registry of one factory per method. DKW has two entries: the full inequality and a
        /// lower-bound-only variant. None maps to the fixed-number-of-runs factory, so that factory
        /// is also a candidate in the parameterless InstantiateBest scan.
        /// </summary>
        private static readonly IndexedDictionary<StatisticalEvaluationMethod, PropertyEvaluatorInfo> infos =
            new IndexedDictionary<StatisticalEvaluationMethod, PropertyEvaluatorInfo>
            {
                [StatisticalEvaluationMethod.SPRT] = new SPRTEvaluator.Info(),
                [StatisticalEvaluationMethod.WilsonScore] = new WilsonScoreIntervalEvaluator.Info(),
                [StatisticalEvaluationMethod.ClopperPearson] = new ClopperPearsonIntervalEvaluator.Info(),
                [StatisticalEvaluationMethod.DKW] = new DKWEvaluator.Info(),
                [StatisticalEvaluationMethod.DKWLowerBound] = new DKWEvaluator.LowerBoundOnlyInfo(),
                [StatisticalEvaluationMethod.Hoeffding] = new HoeffdingEvaluator.Info(),
                [StatisticalEvaluationMethod.Adaptive] = new AdaptiveEvaluator.Info(),
                [StatisticalEvaluationMethod.WaldInterval] = new WaldIntervalEvaluator.Info(),
                [StatisticalEvaluationMethod.StudentsTInterval] = new StudentsTIntervalEvaluator.Info(),
                [StatisticalEvaluationMethod.NormalInterval] = new NormalIntervalEvaluator.Info(),
                [StatisticalEvaluationMethod.ChowRobbins] = new ChowRobbinsEvaluator.Info(),
                [StatisticalEvaluationMethod.None] = new FixedNumberOfRunsEvaluator.Info(),
            };

        /// <summary>
        /// Returns a configured evaluator, or null when this method cannot handle config.
        /// </summary>
        public abstract PropertyEvaluator Instantiate(StatisticsConfiguration config);

        /// <summary>
        /// Returns null when the method has no registry entry or when its factory rejects config,
        /// so callers cannot tell these two cases apart.
        /// </summary>
        public static PropertyEvaluator Instantiate(StatisticalEvaluationMethod method, StatisticsConfiguration config)
        {
            if (!infos.TryGetValue(method, out PropertyEvaluatorInfo info))
                return null;

            return info.Instantiate(config);
        }

        /// <summary>
        /// Tries factories in the order infos.Values yields them and returns the first non-null
        /// evaluator. It returns null only if every factory rejects config.
        /// </summary>
        public static PropertyEvaluator InstantiateBest(StatisticsConfiguration config)
        {
            foreach (var info in infos.Values)
            {
                var evaluator = info.Instantiate(config);
                if (evaluator != null) return evaluator;
            }

            return null;
        }

        /// <summary>
        /// Same first-match scan, but over the caller's preferences in their given order. An empty
        /// sequence returns null.
        /// </summary>
        public static PropertyEvaluator InstantiateBest(StatisticsConfiguration config, IEnumerable<StatisticalEvaluationMethod> preferences)
        {
            foreach (var pref in preferences)
            {
                var evaluator = infos[pref].Instantiate(config);
                if (evaluator != null) return evaluator;
            }

            return null;
        }
    }
}
