/*
 * Decides which preparatory stages a model-checking run performs before its main analysis. These
 * are the precomputation direction, the S1 and S0 state sets, end-component collapsing,
 * essential-states reduction and scheduler computation. ConfigureStages sets these flags from the
 * property type, the bounds, the nondeterminism resolution, the comparison value, the caller's
 * requests and the selected technique. Whenever a requested scheduler is switched off, it reports
 * a warning naming the property through the optional error handler. Property types and techniques
 * that it does not cover throw NotImplementedException.
 */
using Pelrifen.Expressions;
using Pelrifen.StateSpace;
using Pelrifen.Serialization;
using System;
using Pelrifen.Modularity;
using MathNet.Numerics.Random;
using MathNet.Numerics.Distributions;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Holds public flag fields set by ConfigureStages, which is the only way to obtain an instance
    /// because the constructor is private.
    /// </summary>
    internal sealed class Stages
    {
        /// <summary>
        /// Starts true for Maximum resolution and is inverted for expected accumulated rewards. For
        /// those properties it is therefore true under any other resolution.
        /// </summary>
        public bool DoPrecompMax;
        public bool DoS1, DoS0;
        public bool DoEndComponents;
        public bool DoEssentialStates;
        public bool DoComputeScheduler;

        private Stages()
        {
        }

        /// <summary>
        /// Returns a new Stages for the given property. DoEssentialStates always equals
        /// requestEssentialStates, since no branch changes it; the other flags are set per branch
        /// below. Warnings are issued only when leh is non-null, and at most one per call, because
        /// each branch's messages sit in if/else chains or single checks.
        /// </summary>
        public static Stages ConfigureStages(
            PropertyType propertyType,
            bool isRewardBounded,
            bool isTimeBounded,
            NondeterminismResolution nd,
            double comparisonValue,
            bool requestS0,
            bool requestS1,
            bool requestEndComponents,
            bool requestEssentialStates,
            bool requestScheduler,
            MDPAnalysisTechnique mdpAlg,
            RewardBoundedTechnique boundedAlg,
            String propertyName,
            LocationErrorHandler leh)
        {
            var stages = new Stages();
            stages.DoPrecompMax = nd == NondeterminismResolution.Maximum;
            stages.DoEssentialStates = requestEssentialStates;

            // Expected accumulated rewards always compute S1 and invert the precomputation
            // direction chosen above.
            if (propertyType == PropertyType.ExpectedAccumulatedReward)
            {
                stages.DoPrecompMax = !stages.DoPrecompMax;
                stages.DoS1 = true;
                // Example: Maximum resolution gives DoPrecompMax false and therefore DoS0 true.
                // Minimum resolution gives DoPrecompMax true and therefore DoS0 false.
                stages.DoS0 = !stages.DoPrecompMax && stages.DoS1;

                // Any technique not listed here, such as LinearProgramming, reaches the default
                // case and throws.
                switch (mdpAlg)
                {
                    // Optimistic value iteration never computes a scheduler here, and it collapses
                    // end components only when asked.
                    case MDPAnalysisTechnique.OptimisticValueIteration:
                        stages.DoEndComponents = requestEndComponents;
                        stages.DoComputeScheduler = false;
                        {
                            if (requestScheduler && leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Computation of optimal schedulers is not implemented for optimistic value iteration. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                        }
                        break;
                    // Sound value iteration is handled exactly like optimistic value iteration,
                    // differing only in the wording of the warning.
                    case MDPAnalysisTechnique.SoundValueIteration:
                        stages.DoEndComponents = requestEndComponents;
                        stages.DoComputeScheduler = false;
                        {
                            if (requestScheduler && leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Computation of optimal schedulers is not implemented for sound value iteration. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                        }
                        break;
                    case MDPAnalysisTechnique.IntervalIteration:
                        // Collapsing is forced whenever DoPrecompMax is true, which for expected
                        // rewards means any resolution other than Maximum.
                        stages.DoEndComponents = stages.DoPrecompMax | requestEndComponents;
                        // A scheduler is computed only if one is requested and neither collapsing
                        // nor essential-states reduction is active. The warnings below name
                        // whichever of the two blocked it, checking collapsing first.
                        stages.DoComputeScheduler = !stages.DoEndComponents && !stages.DoEssentialStates && requestScheduler;
                        if (stages.DoEndComponents && requestScheduler)
                        {
                            if (leh != null)
                            {
                                // The parenthetical appears when collapsing was not explicitly
                                // requested but is implied by minimum resolution.
                                leh(
                                    String.Empty,
                                    "Collapsing of maximal end components" + (requestEndComponents ? String.Empty : " (implied by interval iteration for minimum expected rewards)") + " is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                        }
                        else if (stages.DoEssentialStates && requestScheduler)
                        {
                            if (leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Essential states reduction is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                        }
                        break;
                    case MDPAnalysisTechnique.ValueIteration:
                        // Plain value iteration collapses only on request, but otherwise applies
                        // the same scheduler rule and warnings as interval iteration.
                        stages.DoEndComponents = requestEndComponents;
                        stages.DoComputeScheduler = !stages.DoEndComponents && !stages.DoEssentialStates && requestScheduler;
                        if (stages.DoEndComponents && requestScheduler)
                        {
                            if (leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Collapsing of maximal end components is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                        }
                        else if (stages.DoEssentialStates && requestScheduler)
                        {
                            if (leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Essential states reduction is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                        }
                        break;
                    default:
                        throw (new NotImplementedException());
                }
            }
            else if (propertyType == PropertyType.LongRunAverageReward)
            {
                // Long-run averages skip S1, S0 and collapsing, and compute a scheduler exactly
                // when one is requested, with no warning. Essential-states reduction still follows
                // the request.
                stages.DoS1 = false;
                stages.DoS0 = false;
                stages.DoEndComponents = false;
                stages.DoComputeScheduler = requestScheduler;
            }
            else if (propertyType == PropertyType.ProbabilisticReachability)
            {
                // The time bound is tested first, so a property that is both time-bounded and
                // reward-bounded takes this branch.
                if (isTimeBounded)
                {
                    // Time-bounded reachability always computes S0 and never S1 or a scheduler. It
                    // collapses end components under Maximum resolution or on request.
                    stages.DoS1 = false;
                    stages.DoS0 = true;
                    stages.DoEndComponents = nd == NondeterminismResolution.Maximum | requestEndComponents;
                    stages.DoComputeScheduler = false;

                    if (requestScheduler)
                    {
                        if (leh != null)
                        {
                            leh(
                                String.Empty,
                                "Checking time-bounded properties is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                Severity.Warning);
                        }
                    }
                }
                else if (isRewardBounded)
                {
                    // Reward-bounded reachability never computes S1, whatever technique is chosen.
                    stages.DoS1 = false;
                    // State elimination is checked before mdpAlg, so it decides the stages
                    // whatever technique is selected, turning off S0, collapsing and the
                    // scheduler.
                    if (boundedAlg == RewardBoundedTechnique.StateElimination)
                    {
                        stages.DoS0 = false;
                        stages.DoEndComponents = false;
                        stages.DoComputeScheduler = false;

                        if (requestScheduler)
                        {
                            if (leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "State elimination is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                        }
                    }
                    else if (mdpAlg == MDPAnalysisTechnique.IntervalIteration)
                    {
                        // Reward-bounded interval iteration follows the unbounded
                        // interval-iteration rules, except that S1 stays off.
                        stages.DoS0 = true;
                        stages.DoEndComponents = nd == NondeterminismResolution.Maximum | requestEndComponents;
                        stages.DoComputeScheduler = !stages.DoEndComponents && !stages.DoEssentialStates && requestScheduler;

                        if (stages.DoEndComponents && requestScheduler)
                        {
                            if (leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Collapsing of maximal end components" + (requestEndComponents ? String.Empty : " (implied by interval iteration for maximum probabilities)") + " is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                        }
                        else if (stages.DoEssentialStates && requestScheduler)
                        {
                            if (leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Essential states reduction is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                        }
                    }
                    else
                    {
                        // S0 is needed when the comparison value is exactly 0 or S0 was requested;
                        // a NaN comparison value never triggers it. This branch blocks the
                        // scheduler only for collapsing, not for essential-states reduction.
                        stages.DoS0 = (!Double.IsNaN(comparisonValue) && comparisonValue == 0) || requestS0;
                        stages.DoEndComponents = requestEndComponents;
                        stages.DoComputeScheduler = !stages.DoEndComponents && requestScheduler;

                        if (stages.DoEndComponents && requestScheduler)
                        {
                            if (leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Collapsing of maximal end components is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                        }
                    }
                }
                else
                {
                    // For unbounded reachability, a comparison value of exactly 1 turns on S1 for
                    // every technique except linear programming, in addition to the explicit
                    // request.
                    switch (mdpAlg)
                    {
                        case MDPAnalysisTechnique.OptimisticValueIteration:
                            // Example: Minimum resolution with comparison value 1 sets DoS1, and
                            // since DoPrecompMax is then false, DoS0 is set as well. Under Maximum
                            // the same inputs set DoS0 only through a 0 comparison or requestS0.
                            stages.DoS1 = (!Double.IsNaN(comparisonValue) && comparisonValue == 1) || requestS1;
                            stages.DoS0 = (!stages.DoPrecompMax && stages.DoS1) || (!Double.IsNaN(comparisonValue) && comparisonValue == 0) || requestS0;
                            stages.DoEndComponents = requestEndComponents;
                            stages.DoComputeScheduler = false;

                            if (requestScheduler && leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Computation of optimal schedulers is not implemented for optimistic value iteration. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                            break;
                        case MDPAnalysisTechnique.SoundValueIteration:
                            stages.DoS1 = (!Double.IsNaN(comparisonValue) && comparisonValue == 1) || requestS1;
                            // Sound value iteration always computes S0 and forces collapsing under
                            // Maximum resolution, but it never computes a scheduler.
                            stages.DoS0 = true;
                            stages.DoEndComponents = nd == NondeterminismResolution.Maximum | requestEndComponents;
                            stages.DoComputeScheduler = false;

                            if (requestScheduler && leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Computation of optimal schedulers is not implemented for sound value iteration. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                            break;
                        case MDPAnalysisTechnique.IntervalIteration:
                            stages.DoS1 = (!Double.IsNaN(comparisonValue) && comparisonValue == 1) || requestS1;
                            // This uses the same S0 and collapsing rule as sound value iteration.
                            // The scheduler follows the shared rule: it must be requested, with no
                            // collapsing and no essential-states reduction active.
                            stages.DoS0 = true;
                            stages.DoEndComponents = nd == NondeterminismResolution.Maximum | requestEndComponents;
                            stages.DoComputeScheduler = !stages.DoEndComponents && !stages.DoEssentialStates && requestScheduler;

                            if (stages.DoEndComponents && requestScheduler)
                            {
                                if (leh != null)
                                {
                                    leh(
                                        String.Empty,
                                        "Collapsing of maximal end components" + (requestEndComponents ? String.Empty : " (implied by interval iteration for maximum probabilities)") + " is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                        Severity.Warning);
                                }
                            }
                            else if (stages.DoEssentialStates && requestScheduler)
                            {
                                if (leh != null)
                                {
                                    leh(
                                        String.Empty,
                                        "Essential states reduction is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                        Severity.Warning);
                                }
                            }
                            break;
                        case MDPAnalysisTechnique.ValueIteration:
                            stages.DoS1 = (!Double.IsNaN(comparisonValue) && comparisonValue == 1) || requestS1;
                            // S0 is derived as for optimistic value iteration. Unlike that case, a
                            // scheduler may still be computed under the shared rule.
                            stages.DoS0 = (!stages.DoPrecompMax && stages.DoS1) || (!Double.IsNaN(comparisonValue) && comparisonValue == 0) || requestS0;
                            stages.DoEndComponents = requestEndComponents;
                            stages.DoComputeScheduler = !stages.DoEndComponents && !stages.DoEssentialStates && requestScheduler;

                            if (stages.DoEndComponents && requestScheduler)
                            {
                                if (leh != null)
                                {
                                    leh(
                                        String.Empty,
                                        "Collapsing of maximal end components is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                        Severity.Warning);
                                }
                            }
                            else if (stages.DoEssentialStates && requestScheduler)
                            {
                                if (leh != null)
                                {
                                    leh(
                                        String.Empty,
                                        "Essential states reduction is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                        Severity.Warning);
                                }
                            }
                            break;
                        case MDPAnalysisTechnique.LinearProgramming:
                            // Linear programming ignores the comparison value: S1 only on request,
                            // S0 always, and never a scheduler.
                            stages.DoS1 = requestS1;
                            stages.DoS0 = true;
                            stages.DoEndComponents = requestEndComponents;
                            stages.DoComputeScheduler = false;

                            if (requestScheduler && leh != null)
                            {
                                leh(
                                    String.Empty,
                                    "Linear programming is not compatible with computing optimal schedulers. No scheduler will be computed for property \"" + propertyName + "\".",
                                    Severity.Warning);
                            }
                            break;
                        default:
                            // Techniques other than the five handled above throw here.
                            throw (new NotImplementedException());
                    }
                }
            }
            else
            {
                // Property types other than the three handled above throw NotImplementedException.
                throw (new NotImplementedException());
            }

            return stages;
        }
    }
}
