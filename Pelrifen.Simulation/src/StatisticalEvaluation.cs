/*
 * Chooses the statistical evaluator for a property and builds the warnings shown when the choice
 * differs from what was asked. It first tries the caller's preferences, then every registered
 * method. If nothing fits, it falls back to a fixed-number-of-runs evaluator. ToShortName supplies
 * the readable method names used in those messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MathNet.Numerics.Distributions;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    internal static class StatisticalEvaluation
    {
        public static PropertyEvaluator CreatePropertyEvaluator(StatisticsConfiguration config, IEnumerable<StatisticalEvaluationMethod> preferences = null, LocationErrorHandler leh = null, string locationSpecifier = null)
        {
            // Stays true when no preferences were given, so the "not applicable" warning is only
            // raised for preferences that really failed.
            bool preferencesFulfilled = true;
            PropertyEvaluator evaluator = null;

            // An empty preference list is treated like null and skips straight to the general
            // scan.
            if (preferences != null && preferences.Any())
            {
                evaluator = PropertyEvaluatorInfo.InstantiateBest(config, preferences);
                preferencesFulfilled = evaluator != null;
            }

            // Runs both when no preferences were given and when none of them accepted config.
            if (evaluator == null)
                evaluator = PropertyEvaluatorInfo.InstantiateBest(config);

            if (evaluator == null)
            {
                // The "10000" text appears only when config.RunCount is null. The wording switches
                // between "compute" and "compare with" depending on config.Task. This path never
                // emits the preferences warning.
                leh?.Invoke(string.Empty, $"No statistical method is available for the given parameters{(locationSpecifier == null ? string.Empty : " for " + locationSpecifier)}; using a fixed number of{(config.RunCount != null ? string.Empty : " " + 10000L.ToString())} simulation runs to {((config.Task == StatisticsTask.ComputePointEstimate) ? "compute" : "compare with")} a point estimate instead.");
                return new FixedNumberOfRunsEvaluator(config);
            }

            // Reached only when preferences were given, none applied, and the general scan did
            // find an evaluator.
            if (!preferencesFulfilled)
            {
                // Only the first name gets "The". For example, preferences SPRT and Hoeffding give
                // "The SPRT" and "Hoeffding's inequality", because Hoeffding ignores the article.
                string preferenceList = preferences.Select((pref, i) => ToShortName(pref, i == 0 ? "The" : string.Empty)).Implode(", ", " and ", string.Empty, string.Empty, string.Empty, string.Empty);
                // Uses "are" when more than one preference was given and "is" for exactly one.
                leh?.Invoke(string.Empty, $"{preferenceList} {(preferences.Skip(1).Any() ? "are" : "is")} not applicable{(locationSpecifier == null ? string.Empty : " to " + locationSpecifier)} for the given parameters; using {ToShortName(evaluator.Method, "the")} instead.");
            }

            return evaluator;
        }

        /// <summary>
        /// A non-empty article gets a trailing space, so "the" plus Wald gives "the Wald interval".
        /// Methods without a case, including None, throw ArgumentException.
        /// </summary>
        public static string ToShortName(this StatisticalEvaluationMethod method, string definiteArticle = "")
        {
            if (definiteArticle.Length > 0) definiteArticle += " ";
            switch (method)
            {
                case StatisticalEvaluationMethod.Adaptive:                  return definiteArticle + "adaptive method";
                case StatisticalEvaluationMethod.DKW:                       return definiteArticle + "Dvoretzky-Kiefer-Wolfowitz-Massart inequality";
                case StatisticalEvaluationMethod.DKWLowerBound:             return definiteArticle + "lower bound of the Dvoretzky-Kiefer-Wolfowitz-Massart inequality";
                case StatisticalEvaluationMethod.Hoeffding:                 return "Hoeffding's inequality";
                case StatisticalEvaluationMethod.ClopperPearson:            return definiteArticle + "Clopper-Pearson interval";
                case StatisticalEvaluationMethod.WilsonScore:               return definiteArticle + "Wilson score interval with continuity correction";
                case StatisticalEvaluationMethod.WaldInterval:              return definiteArticle + "Wald interval";
                case StatisticalEvaluationMethod.StudentsTInterval:         return definiteArticle + "Student's-t confidence interval";
                case StatisticalEvaluationMethod.NormalInterval:            return definiteArticle + "normal approximation confidence interval";
                case StatisticalEvaluationMethod.SPRT:                      return definiteArticle + "SPRT";
                case StatisticalEvaluationMethod.ChowRobbins:               return definiteArticle + "Chow-Robbins sequential method";
                default: throw new ArgumentException(null, nameof(method));
            }
        }
    }
}
