/*
 * Holds the settings for one learning run in an object that never changes: every property is
 * get-only and is set once by the private constructor. FromString is the usual way to get an
 * instance. It starts from fixed defaults, reads a comma-separated list of name=value pairs, and
 * checks each value. On the first bad entry it reports through the error handler and returns null.
 * ToString writes the settings back in the same name = value form and leaves out optional entries
 * that match their defaults. The With... methods and Clone build new instances, and Equals and
 * GetHashCode compare settings by value.
 */
using System;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Stores the learning configuration.
    /// </summary>
    sealed class LearningConfiguration
    {
        /// <summary>
        /// Gets the number of episodes to execute.
        /// </summary>
        public int Episodes { get; }

        /// <summary>
        /// Gets the initial learning rate.
        /// </summary>
        public double InitialLearningRate { get; }

        /// <summary>
        /// Gets the final learning rate.
        /// </summary>
        /// <remarks>
        /// The learning rate will be adjusted in a linear fashion across all episodes.
        /// </remarks>
        public double FinalLearningRate { get; }

        /// <summary>
        /// Gets the discounting factor.
        /// </summary>
        public double DiscountingFactor { get; }

        /// <summary>
        /// Gets the initial greedy epsilon.
        /// </summary>
        public double InitialGreedyEpsilon { get; }

        /// <summary>
        /// Gets the final greedy epsilon
        /// </summary>
        /// <remarks>
        /// The greedy epsilon will be adjusted in a linear fashion across all episodes.
        /// </remarks>
        public double FinalGreedyEpsilon { get; }

        /// <summary>
        /// Gets the optimisation direction for nondeterministic decisions.
        /// </summary>
        public LearningOptimisation Optimisation { get; }

        /// <summary>
        /// Gets a value indicating whether to learn the distributed scheduler.
        /// </summary>
        public bool LearnDistributedScheduler { get; }

        /// <summary>
        /// Gets a value indicating whether to learn the partially-observing scheduler.
        /// </summary>
        public bool LearnPartiallyObservingScheduler { get; }

        /// <summary>
        /// Gets a value indicating whether to learn the nonprophetic scheduler.
        /// </summary>
        public bool UseNonPropheticScheduling { get; }

        /// <summary>
        /// Gets the factor for continuous random variable discretisation.
        /// </summary>
        public int ContinuousDiscretisationFactor { get; }

        /// <summary>
        /// Gets the reporting interval.
        /// </summary>
        public int ReportingInterval { get; }

        /// <summary>
        /// Gets a value indicating whether to collect diagnostics.
        /// </summary>
        public bool CollectDiagnostics { get; }

        /// <summary>
        /// Stores the values exactly as given and checks none of them. Range checks exist only in
        /// FromString, so the clone methods pass on whatever the source instance or the caller
        /// supplies.
        /// </summary>
        private LearningConfiguration(
            int episodes,
            double initialLearningRate,
            double finalLearningRate,
            double discountingFactor,
            double initialGreedyEpsilon,
            double finalGreedyEpsilon,
            LearningOptimisation optimisation,
            bool learnDistributedScheduler,
            bool learnPartiallyObservingScheduler,
            bool useNonPropheticScheduling,
            int continuousDiscretisationFactor,
            int reportingInterval,
            bool collectDiagnostics)
        {
            Episodes = episodes;
            InitialLearningRate = initialLearningRate;
            FinalLearningRate = finalLearningRate;
            DiscountingFactor = discountingFactor;
            InitialGreedyEpsilon = initialGreedyEpsilon;
            FinalGreedyEpsilon = finalGreedyEpsilon;
            Optimisation = optimisation;
            LearnDistributedScheduler = learnDistributedScheduler;
            LearnPartiallyObservingScheduler = learnPartiallyObservingScheduler;
            UseNonPropheticScheduling = useNonPropheticScheduling;
            ContinuousDiscretisationFactor = continuousDiscretisationFactor;
            ReportingInterval = reportingInterval;
            CollectDiagnostics = collectDiagnostics;
        }

        /// <summary>
        /// Parses the learning configuration from a string.
        /// </summary>
        /// <param name="learningSpec">The comma-separated learning specification.</param>
        /// <param name="leh">The delegate for handling errors.</param>
        /// <returns>The parsed learning configuration.</returns>
        public static LearningConfiguration FromString(string learningSpec, Modularity.LocationErrorHandler leh = null!)
        {
            // These defaults apply when the spec is null or empty, or when it omits a parameter:
            // 10000 episodes, rate 0.1, discount 1, epsilon 0.15, discretisation factor 10, a
            // report every 10000 episodes, and diagnostics off. ToString compares against the
            // literals 10 and 10000, so a change to those two defaults needs the same change
            // there.
            int episodes = 10000;
            double learningRate = 0.1;
            // NaN marks a final rate that was not given, so after parsing it can fall back to the
            // initial rate. finalGreedyEpsilon uses the same marker.
            double finalLearningRate = double.NaN;
            double discountingFactor = 1;
            double greedyEpsilon = 0.15;
            double finalGreedyEpsilon = double.NaN;
            LearningOptimisation optimisation = LearningOptimisation.AsInProperty;
            // The three scheduler settings are nullable so the parser can tell a setting not yet
            // given from one already set, and can reject a second flag for the same setting.
            bool? learnDistSched = null;
            bool? learnPartialSched = null;
            bool? nonPropheticSched = null;
            int discretisation = 10;
            int reportingInterval = 10000;
            bool enableDiagnostics = false;
            if (!string.IsNullOrEmpty(learningSpec))
            {
                // Empty entries are dropped and each entry is trimmed, so "rate=0.2,, epsilon=0.1
                // " yields two parameters.
                foreach (string paramSpec in learningSpec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // Exactly two parts must remain after empty pieces are dropped. "rate=" gives
                    // one part and "a=b=c" gives three, and both are rejected.
                    string[] parameter = paramSpec.Split('=', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (parameter.Length != 2)
                    {
                        // Every failure path calls leh only when a handler was given and then
                        // returns null, so callers must check the result. Without a handler, the
                        // null result is the only sign that parsing failed.
                        leh?.Invoke(string.Empty, "Invalid learning parameters.", Modularity.Severity.Error);
                        return null!;
                    }

                    // Names and values are lowered, so matching ignores case. Error messages show
                    // the lowered value but the parameter name as it was typed.
                    string value = parameter[1].ToLowerInvariant();
                    string name = parameter[0].ToLowerInvariant();
                    // Entries are handled in order, so when a numeric parameter appears twice the
                    // last occurrence wins.
                    switch (name)
                    {
                        case "runs":
                        case "episodes":
                            // No format provider is passed, so TryParse uses the current culture.
                            // Zero episodes is accepted, but a negative count is rejected.
                            if (int.TryParse(value, System.Globalization.NumberStyles.Integer, null, out episodes) && episodes >= 0)
                            {
                                break;
                            }

                            ReportInvalidParameter(value, parameter[0], leh);
                            return null!;
                        case "rate":
                        case "learning-rate":
                            // The negated comparisons accept the closed range [0, 1], including
                            // both 0 and 1. The same check is used for the final rate, the
                            // discount and both epsilons.
                            if (double.TryParse(value, System.Globalization.NumberStyles.Float, null, out learningRate) && !(learningRate < 0) && !(learningRate > 1))
                            {
                                break;
                            }

                            ReportInvalidParameter(value, parameter[0], leh);
                            return null!;
                        case "final-rate":
                            if (double.TryParse(value, System.Globalization.NumberStyles.Float, null, out finalLearningRate) && !(finalLearningRate < 0) && !(finalLearningRate > 1))
                            {
                                break;
                            }

                            ReportInvalidParameter(value, parameter[0], leh);
                            return null!;
                        case "discount":
                        case "gamma":
                            if (double.TryParse(value, System.Globalization.NumberStyles.Float, null, out discountingFactor) && !(discountingFactor < 0) && !(discountingFactor > 1))
                            {
                                break;
                            }

                            ReportInvalidParameter(value, parameter[0], leh);
                            return null!;
                        case "epsilon": // not epsilon-greedy, but greedy-epsilon
                            if (double.TryParse(value, System.Globalization.NumberStyles.Float, null, out greedyEpsilon) && !(greedyEpsilon < 0) && !(greedyEpsilon > 1))
                            {
                                break;
                            }

                            ReportInvalidParameter(value, parameter[0], leh);
                            return null!;
                        case "final-epsilon":
                            if (double.TryParse(value, System.Globalization.NumberStyles.Float, null, out finalGreedyEpsilon) && !(finalGreedyEpsilon < 0) && !(finalGreedyEpsilon > 1))
                            {
                                break;
                            }

                            ReportInvalidParameter(value, parameter[0], leh);
                            return null!;
                        case "nondet":
                        case "opt":
                            // Only "max" and "min" are accepted. No spelling selects AsInProperty,
                            // which stays in place only when opt and nondet are both absent.
                            if (value == "max")
                            {
                                optimisation = LearningOptimisation.Maximise;
                            }
                            else if (value == "min")
                            {
                                optimisation = LearningOptimisation.Minimise;
                            }
                            else
                            {
                                ReportInvalidParameter(value, parameter[0], leh);
                                return null!;
                            }

                            break;
                        case "scheduler":
                            // The value is a dash-separated list of flags, for example
                            // "distributed-po-nonprophetic". A flag may set its setting only while
                            // that setting is still null. So "global-distributed", a repeated
                            // flag, or a second scheduler entry that touches the same setting is
                            // rejected. "global" and "prophetic" explicitly select the false
                            // defaults.
                            string[] flags = value.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                            for (int i = 0; i < flags.Length; i++)
                            {
                                string flag = flags[i];
                                if (flag == "prophetic" && nonPropheticSched is null)
                                {
                                    nonPropheticSched = false;
                                }
                                else if (flag == "nonprophetic" && nonPropheticSched is null)
                                {
                                    nonPropheticSched = true;
                                }
                                else if (flag == "global" && learnDistSched is null)
                                {
                                    learnDistSched = false;
                                }
                                else if (flag == "distributed" && learnDistSched is null)
                                {
                                    learnDistSched = true;
                                }
                                else if (flag == "po" && learnPartialSched is null)
                                {
                                    learnPartialSched = true;
                                }
                                else
                                {
                                    ReportInvalidParameter(value, parameter[0], leh);
                                    return null!;
                                }
                            }

                            break;
                        case "disc-factor":
                            if (int.TryParse(value, System.Globalization.NumberStyles.Integer, null, out discretisation) && discretisation > 0)
                            {
                                break;
                            }

                            ReportInvalidParameter(value, parameter[0], leh);
                            return null!;
                        case "report":
                            if (int.TryParse(value, System.Globalization.NumberStyles.Integer, null, out reportingInterval) && reportingInterval > 0)
                            {
                                break;
                            }

                            ReportInvalidParameter(value, parameter[0], leh);
                            return null!;
                        case "diagnostics":
                            // Any value other than "true", in any case, turns diagnostics off
                            // without an error. A later diagnostics entry overrides an earlier
                            // one.
                            enableDiagnostics = value == "true";
                            break;
                        default:
                            // An unknown name stops parsing at once, even if later entries are
                            // valid.
                            leh?.Invoke(string.Empty, "Invalid learning parameters: Unknown parameter \"" + parameter[0] + "\".", Modularity.Severity.Error);
                            return null!;
                    }
                }
            }

            // For "rate=0.5" alone the final rate becomes 0.5, so the rate stays constant. If
            // "final-rate=0.1" is added, it stays 0.1 and the rate moves from 0.5 to 0.1.
            if (double.IsNaN(finalLearningRate))
            {
                // If the final learning rate is not explicitly stated, do not vary it.
                finalLearningRate = learningRate;
            }

            if (double.IsNaN(finalGreedyEpsilon))
            {
                // If the final greedy epsilon is not explicitly stated, do not vary it.
                finalGreedyEpsilon = greedyEpsilon;
            }

            // Scheduler settings that were never given become false. The default is therefore a
            // global, not partially observing, prophetic scheduler.
            return new LearningConfiguration(
                episodes,
                learningRate,
                finalLearningRate,
                discountingFactor,
                greedyEpsilon,
                finalGreedyEpsilon,
                optimisation,
                learnDistSched ?? false, // default
                learnPartialSched ?? false, // default
                nonPropheticSched ?? false, // default
                discretisation,
                reportingInterval,
                enableDiagnostics);
        }

        /// <summary>
        /// Every rejected value goes through this single reporting path. It does nothing when no
        /// handler is given, and the caller still returns null.
        /// </summary>
        private static void ReportInvalidParameter(string value, string parameterName, Modularity.LocationErrorHandler leh)
        {
            leh?.Invoke(string.Empty, $"Invalid learning parameters: Unsupported value \"{value}\" for parameter \"{parameterName}\".", Modularity.Severity.Error);
        }

        /// <summary>
        /// Episodes, rate, discount and epsilon are always written. The final values appear only
        /// when they differ from the initial ones. Opt, scheduler, disc-factor, report and
        /// diagnostics appear only when they differ from the defaults used by FromString. The "R"
        /// format writes text that parses back to the same double.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("episodes = ").Append(Episodes);
            sb.Append(", rate = ").Append(InitialLearningRate.ToString("R"));
            if (FinalLearningRate != InitialLearningRate)
            {
                sb.Append(", final-rate = ").Append(FinalLearningRate.ToString("R"));
            }

            sb.Append(", discount = ").Append(DiscountingFactor.ToString("R"));
            sb.Append(", epsilon = ").Append(InitialGreedyEpsilon.ToString("R"));
            if (FinalGreedyEpsilon != InitialGreedyEpsilon)
            {
                sb.Append(", final-epsilon = ").Append(FinalGreedyEpsilon.ToString("R"));
            }

            if (Optimisation != LearningOptimisation.AsInProperty)
            {
                sb.Append(", opt = ").Append(Optimisation == LearningOptimisation.Maximise ? "max" : "min");
            }

            // Flags are written in a fixed order, each followed by a dash, and then the last dash
            // is removed. For example, distributed plus nonprophetic gives "scheduler =
            // distributed-nonprophetic". This branch runs only when at least one flag is true, so
            // something is always appended and the removal always drops a dash.
            if (LearnDistributedScheduler || LearnPartiallyObservingScheduler || UseNonPropheticScheduling)
            {
                sb.Append(", scheduler = ");
                if (LearnDistributedScheduler)
                {
                    sb.Append("distributed-");
                }

                if (LearnPartiallyObservingScheduler)
                {
                    sb.Append("po-");
                }

                if (UseNonPropheticScheduling)
                {
                    sb.Append("nonprophetic-");
                }

                sb.Remove(sb.Length - 1, 1);
            }

            // This omission is correct only while the literal 10 here matches the default in
            // FromString; the same holds for 10000 below.
            if (ContinuousDiscretisationFactor != 10)
            {
                sb.Append(", disc-factor = ").Append(ContinuousDiscretisationFactor);
            }

            if (ReportingInterval != 10000)
            {
                sb.Append(", report = ").Append(ReportingInterval);
            }

            if (CollectDiagnostics)
            {
                sb.Append(", diagnostics = true");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Clones the learning configuration with a different optimisation direction.
        /// </summary>
        /// <param name="opt">The optimisation direction.</param>
        /// <returns>The cloned learning configuration.</returns>
        public LearningConfiguration WithOptimisationDirection(LearningOptimisation opt)
        {
            // Returns a new instance and leaves this one unchanged. Any enum value is accepted,
            // including AsInProperty.
            return new LearningConfiguration(
                this.Episodes,
                this.InitialLearningRate,
                this.FinalLearningRate,
                this.DiscountingFactor,
                this.InitialGreedyEpsilon,
                this.FinalGreedyEpsilon,
                opt,
                this.LearnDistributedScheduler,
                this.LearnPartiallyObservingScheduler,
                this.UseNonPropheticScheduling,
                this.ContinuousDiscretisationFactor,
                this.ReportingInterval,
                this.CollectDiagnostics);
        }

        /// <summary>
        /// Clones the learning configuration with diagnostics enabled.
        /// </summary>
        /// <returns>The cloned configuration.</returns>
        public LearningConfiguration WithDiagnostics()
        {
            // Sets CollectDiagnostics to true on the copy whatever this instance holds. No method
            // here builds a copy with it turned off.
            return new LearningConfiguration(
                this.Episodes,
                this.InitialLearningRate,
                this.FinalLearningRate,
                this.DiscountingFactor,
                this.InitialGreedyEpsilon,
                this.FinalGreedyEpsilon,
                this.Optimisation,
                this.LearnDistributedScheduler,
                this.LearnPartiallyObservingScheduler,
                this.UseNonPropheticScheduling,
                this.ContinuousDiscretisationFactor,
                this.ReportingInterval,
                true);
        }

        public LearningConfiguration Clone()
        {
            // All properties are get-only, so the copy compares equal to this instance but is a
            // separate object.
            return new LearningConfiguration(
                this.Episodes,
                this.InitialLearningRate,
                this.FinalLearningRate,
                this.DiscountingFactor,
                this.InitialGreedyEpsilon,
                this.FinalGreedyEpsilon,
                this.Optimisation,
                this.LearnDistributedScheduler,
                this.LearnPartiallyObservingScheduler,
                this.UseNonPropheticScheduling,
                this.ContinuousDiscretisationFactor,
                this.ReportingInterval,
                this.CollectDiagnostics);
        }

        public override bool Equals(object? obj)
        {
            // Compares every setting except ReportingInterval, so two configurations that differ
            // only in reporting frequency are equal. GetHashCode leaves out the same member, which
            // keeps equal objects hashing alike.
            return obj is LearningConfiguration lc
                && this.Episodes == lc.Episodes
                && this.InitialLearningRate == lc.InitialLearningRate
                && this.FinalLearningRate == lc.FinalLearningRate
                && this.DiscountingFactor == lc.DiscountingFactor
                && this.InitialGreedyEpsilon == lc.InitialGreedyEpsilon
                && this.FinalGreedyEpsilon == lc.FinalGreedyEpsilon
                && this.Optimisation == lc.Optimisation
                && this.LearnDistributedScheduler == lc.LearnDistributedScheduler
                && this.LearnPartiallyObservingScheduler == lc.LearnPartiallyObservingScheduler
                && this.UseNonPropheticScheduling == lc.UseNonPropheticScheduling
                && this.ContinuousDiscretisationFactor == lc.ContinuousDiscretisationFactor
                && this.CollectDiagnostics == lc.CollectDiagnostics;
        }

        public override int GetHashCode()
        {
            // HashCode.Combine accepts at most eight values. The last five fields are therefore
            // combined first, and their hash is passed as the eighth value. Any field added to
            // Equals must also be added here.
            return HashCode.Combine(
                this.Episodes,
                this.InitialLearningRate,
                this.FinalLearningRate,
                this.DiscountingFactor,
                this.InitialGreedyEpsilon,
                this.FinalGreedyEpsilon,
                this.Optimisation,
                HashCode.Combine(
                    this.LearnDistributedScheduler,
                    this.LearnPartiallyObservingScheduler,
                    this.UseNonPropheticScheduling,
                    this.ContinuousDiscretisationFactor,
                    this.CollectDiagnostics));
        }
    }
}
