/*
 * Recognizes which properties MDPPlanner can handle and turns numeric bound expressions into
 * values. IsCompatible accepts an initial-state filter whose value is a min/max probability or
 * expected value, optionally compared with a constant. It returns a ReachabilityPropertyInfo
 * holding the target, avoid, reward and bound expressions, or null for anything else.
 * EvaluateBound substitutes model constants into a bound expression and reduces it to a Rational,
 * throwing ErrorException when a constant has no value or the result is not numeric. Parameters
 * and ExpressionsInfo hold analysis settings and per-kind expression index arrays.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using ErrorException = Pelrifen.Modularity.ErrorException;


using Expression = Pelrifen.Expressions.Expression;

namespace Pelrifen.Planning
{
    /// <summary>
    /// Describes a query that MDPPlanner can handle. Equality and hashing cover only a subset of
    /// the fields, so two infos that differ only in lower time bounds, instants or computed values
    /// count as equal.
    /// </summary>
    internal sealed class ReachabilityPropertyInfo : IEquatable<ReachabilityPropertyInfo>
    {
        /// <summary>
        /// The property this info was built from; equality and hashing ignore it.
        /// </summary>
        public Property Property;

        public NondeterminismResolution MaxMin;

        public Expression StateProperty;

        public Expression AvoidProperty;

        public Expression RewardExpression;
        /// <summary>
        /// True when the expected value accumulates over time rather than steps; equality does not
        /// compare this flag.
        /// </summary>
        public bool RewardIsRateReward;

        /// <summary>
        /// Upper time-bound inclusiveness is stored but not compared by equality.
        /// </summary>
        public bool TimeBoundOperatorUpperInclusive;
        public Expression TimeBoundValueExpressionUpper;
        /// <summary>
        /// Numeric counterparts of the bound expressions; IsCompatible leaves them at their
        /// defaults.
        /// </summary>
        public double TimeBoundValueUpper;
        public Expression TimeBoundValueExpressionLower;
        public bool TimeBoundOperatorLowerInclusive;
        public double TimeBoundValueLower;


        public bool StepBoundOperatorUpperInclusive;
        public Expression StepBoundValueExpressionUpper;
        public double StepBoundValueUpper;
        public bool StepBoundOperatorLowerInclusive;
        public Expression StepBoundValueExpressionLower;
        public double StepBoundValueLower;

        public Expression BranchRewardBoundRewardExpression;
        public bool BranchRewardBoundUpperInclusive;
        public bool BranchRewardBoundLowerInclusive;
        public Expression BranchRewardBoundValueExpressionUpper;
        public Expression BranchRewardBoundValueExpressionLower;
        public double BranchRewardBoundValueUpper;
        public double BranchRewardBoundValueLower;

        public ComparisonOperator BranchRewardInstantBound;
        public Expression BranchRewardInstantBoundValueExpression;
        public int BranchRewardInstantBoundValue;

        public Expression ComparisonValueExpression;
        /// <summary>
        /// IsCompatible sets this to NaN and never changes it, so it holds NaN until a caller
        /// assigns a number.
        /// </summary>
        public double ComparisonValue;
        public ComparisonOperator ComparisonOperator;


        /// <summary>
        /// Each index starts at -1 and stays there unless something assigns it; IsCompatible does
        /// not.
        /// </summary>
        public int StatePropertyIndex = -1;
        public int AvoidPropertyIndex = -1;
        public int RewardExpressionIndex = -1;
        public int BranchRewardBoundRewardExpressionIndex = -1;

        /// <summary>
        /// Multiplies by 31 and adds one field at a time, starting from a fixed seed and a constant
        /// picked by MaxMin. Every hashed field is also compared in Equals, so equal infos always
        /// hash alike. The step-bound inclusive flags take part only in equality.
        /// </summary>
        public override int GetHashCode() => 
            (((((((((((((-415251164 + (MaxMin == NondeterminismResolution.Maximum ? 794513916 : 340894923)) * 31
            + StateProperty?.GetHashCode() ?? 0) * 31
            + AvoidProperty?.GetHashCode() ?? 0) * 31
            + RewardExpression?.GetHashCode() ?? 0) * 31
            + TimeBoundValueExpressionUpper?.GetHashCode() ?? 0) * 31
            + StepBoundValueExpressionUpper?.GetHashCode() ?? 0) * 31
            + StepBoundValueExpressionLower?.GetHashCode() ?? 0) * 31
            + BranchRewardBoundRewardExpression?.GetHashCode() ?? 0) * 31
            + BranchRewardBoundLowerInclusive.GetHashCode()) * 31
            + BranchRewardBoundUpperInclusive.GetHashCode()) * 31
            + BranchRewardBoundValueExpressionUpper?.GetHashCode() ?? 0) * 31
            + BranchRewardBoundValueExpressionLower?.GetHashCode() ?? 0) * 31
            + ComparisonValueExpression?.GetHashCode() ?? 0) * 31
            + ComparisonOperator.GetHashCode();


        public override bool Equals(Object obj) => Equals(obj as ReachabilityPropertyInfo);

        /// <summary>
        /// Expressions are compared with Object.Equals, so two nulls are equal; null other gives
        /// false.
        /// </summary>
        public bool Equals(ReachabilityPropertyInfo other) => 
                !(other is null)
                && this.MaxMin == other.MaxMin
                && Object.Equals(this.StateProperty, other.StateProperty)
                && Object.Equals(this.AvoidProperty, other.AvoidProperty)
                && Object.Equals(this.RewardExpression, other.RewardExpression)
                && Object.Equals(this.TimeBoundValueExpressionUpper, other.TimeBoundValueExpressionUpper)
                && Object.Equals(this.StepBoundValueExpressionUpper, other.StepBoundValueExpressionUpper)
                && Object.Equals(this.StepBoundValueExpressionLower, other.StepBoundValueExpressionLower)
                && this.StepBoundOperatorUpperInclusive == other.StepBoundOperatorUpperInclusive
                && this.StepBoundOperatorLowerInclusive == other.StepBoundOperatorLowerInclusive
                && Object.Equals(this.BranchRewardBoundRewardExpression, other.BranchRewardBoundRewardExpression)
                && this.BranchRewardBoundLowerInclusive == other.BranchRewardBoundLowerInclusive
                && this.BranchRewardBoundUpperInclusive == other.BranchRewardBoundUpperInclusive
                && Object.Equals(this.BranchRewardBoundValueExpressionUpper, other.BranchRewardBoundValueExpressionUpper)
                && Object.Equals(this.BranchRewardBoundValueExpressionLower, other.BranchRewardBoundValueExpressionLower)
                && Object.Equals(this.ComparisonValueExpression, other.ComparisonValueExpression)
                && this.ComparisonOperator == other.ComparisonOperator;

    }

    /// <summary>
    /// Computes maximum or minimum probabilities of reaching certain target states, or in the absence of
    /// deadlocks, maximum or minimum expected discounted rewards.
    /// </summary>
    public static class MDPPlanner
    {
        #region Property Information

        internal sealed class Parameters
        {
            /// <summary>
            /// Settings for an MDP analysis run; the defaults are a 1e-6 convergence tolerance,
            /// relative epsilon, terminating target states, compressed state chains and partial
            /// results allowed.
            /// </summary>
            public bool CollectDiagnostics = false;

            public int ThreadCount;
            public MDPAnalysisTechnique AnalysisTechnique;

            public bool CollapseEndComponents;
            public bool ReduceToEssentialStates;
            public bool FixDeadlocks;

            /// <summary>
            /// If true, the value gotten from GetEpsilon is multiplied by the corresponding values.
            /// If false, the value gotten from GetEpsilon is used unchanged.
            /// </summary>
            public bool IsRelativeEpsilon = true;

            public double ConvergenceEpsilon = 0.000001;


            public bool MakeTargetStatesTerminating = true;

            public bool CompressStateChains = true;
            public bool ReturnPartialResults = true;
            public int Timeout;
        }

        /// <summary>
        /// Returns null for any property that is not an initial-state filter over a min/max
        /// probability or expected value, possibly compared with a constant. Only expressions are
        /// collected here; numeric fields stay unevaluated.
        /// </summary>
        internal static ReachabilityPropertyInfo IsCompatible(Property property)
        {
            var rv = new ReachabilityPropertyInfo()
            {
                Property = property,
                ComparisonValue = Double.NaN,
            };

            // Must be a property filter
            if (property.Expression is not PropertyFilter filter)
                return null;

            // States must be the initial state
            if (filter.States is not InitialStatePredicate)
                return null;

            Expression expr = filter.Values;

            // There might be a comparison, e.g. P>=v[...], E>=v[...], filter
            if (expr is Comparison comparison)
            {
                // The bound must be constant on one side; with constants on neither side the
                // property is rejected.
                if (comparison.Right.IsConstant)
                {
                    // this is what we had expected
                }
                else if (comparison.Left.IsConstant)
                {
                    // After Flip, the code treats Left as the measured expression and Right as the
                    // constant bound, so "0.5 <= P[...]" is handled like "P[...] >= 0.5".
                    comparison = comparison.Flip();
                }
                else
                    return null;

                expr = comparison.Left;

                rv.ComparisonValueExpression = comparison.Right;
                rv.ComparisonOperator = comparison.Operator;
            }

            // Otherwise, there should either be a probability, e.g. P[F (state=1)] value, or expected value, e.g. E[F state=1], expression
            if (expr is ProbabilityValue probabilityValue)
            {
                // Any probability value that is not MaximumProbabilityValue counts as Minimum.
                rv.MaxMin = probabilityValue is MaximumProbabilityValue
                    ? NondeterminismResolution.Maximum
                    : NondeterminismResolution.Minimum;

                Eventually @event;

                // This could be either a reachability event or a constrained reachability event
                if (probabilityValue.Expression is Until until)
                {
                    // Until is recast as Eventually of its right side with the same bounds. For
                    // example, P[a U b] becomes "eventually b" with AvoidProperty "not a".
                    @event = new Eventually(until.Right, until.StepBounds, until.TimeBounds, until.RewardBounds, until.Location);

                    // Left side must contain no P operator
                    if (until.Left.ContainsPropertyOperator())
                        return null;

                    // If Left is TRUE, then the Until expression reduces to Eventually, so don't set AvoidState
                    if (!BooleanValue.True.Equals(until.Left))
                        rv.AvoidProperty = new BooleanNot(until.Left, null);

                }
                else
                    @event = probabilityValue.Expression as Eventually;

                // In essence, there should be an eventually operator
                if (null == @event || @event.RewardBounds.Length > 1 || @event.RewardBounds.Any(rb => rb.Accumulation != RewardAccumulations.Steps) || (@event.TimeBounds.Upper != null && @event.RewardBounds.Length > 0))
                    return null;

                // The state property must contain no P expression either
                if (@event.Expression.ContainsPropertyOperator())
                    return null;

                rv.StateProperty = @event.Expression;


                if (@event.TimeBounds.Upper != null)
                {
                    rv.TimeBoundValueExpressionUpper = @event.TimeBounds.Upper;
                    rv.TimeBoundOperatorUpperInclusive = @event.TimeBounds.IsUpperInclusive;
                }

                if (@event.TimeBounds.Lower != null)
                {
                    rv.TimeBoundValueExpressionLower = @event.TimeBounds.Lower;
                    rv.TimeBoundOperatorLowerInclusive = @event.TimeBounds.IsLowerInclusive;
                }


                if (@event.StepBounds.Upper != null)
                {
                    rv.StepBoundValueExpressionUpper = @event.StepBounds.Upper;
                    rv.StepBoundOperatorUpperInclusive = @event.StepBounds.IsUpperInclusive;
                }

                if (@event.StepBounds.Lower != null)
                {
                    rv.StepBoundValueExpressionLower = @event.StepBounds.Lower;
                    rv.StepBoundOperatorLowerInclusive = @event.StepBounds.IsLowerInclusive;
                }

                // Only a single reward bound can get here; its expression and both limits are
                // copied with their inclusiveness.
                if (@event.RewardBounds.Length == 1)
                {
                    rv.BranchRewardBoundLowerInclusive = @event.RewardBounds[0].Bounds.IsLowerInclusive;
                    rv.BranchRewardBoundUpperInclusive = @event.RewardBounds[0].Bounds.IsUpperInclusive;
                    rv.BranchRewardBoundRewardExpression = @event.RewardBounds[0].Expression;
                    rv.BranchRewardBoundValueExpressionUpper = @event.RewardBounds[0].Bounds.Upper;
                    rv.BranchRewardBoundValueExpressionLower = @event.RewardBounds[0].Bounds.Lower;
                }
            }
            else if (expr is ExpectedValue expectedValue)
            {
                rv.MaxMin = expectedValue is MaximumExpectedValue
                    ? NondeterminismResolution.Maximum
                    : NondeterminismResolution.Minimum;

                // Rejected if the accumulation is neither steps nor time, or if there is more than
                // one reward instant, or a reward instant not over steps.
                if (expectedValue.Accumulation != RewardAccumulations.Steps && expectedValue.Accumulation != RewardAccumulations.Time || (expectedValue.RewardInstants.Length > 1 || expectedValue.RewardInstants.Any(re => re.Accumulation != RewardAccumulations.Steps)))
                    return null;

                // Without TargetStates, StateProperty stays null.
                if (expectedValue.TargetStates != null)
                {

                    if (expectedValue.TargetStates.ContainsPropertyOperator())
                        return null;

                    rv.StateProperty = expectedValue.TargetStates;
                }

                rv.RewardExpression = expectedValue.Expression;
                rv.RewardIsRateReward = expectedValue.Accumulation == RewardAccumulations.Time;

                if (expectedValue.TimeInstant != null)
                {
                    // A time instant is stored only as an upper time bound; no lower bound or
                    // inclusiveness is set for it.
                    rv.TimeBoundValueExpressionUpper = expectedValue.TimeInstant;
                }

                if (expectedValue.StepInstant != null)
                {
                    // A step instant becomes a closed interval on both sides: instant 5 gives 5 <=
                    // steps <= 5.
                    rv.StepBoundValueExpressionUpper = expectedValue.StepInstant;
                    rv.StepBoundValueExpressionLower = expectedValue.StepInstant;
                    rv.StepBoundOperatorUpperInclusive = true;
                    rv.StepBoundOperatorLowerInclusive = true;
                }

                if (expectedValue.RewardInstants.Length == 1)
                {
                    // The single reward instant is recorded as a less-or-equal bound on that
                    // reward, with the instant as its limit.
                    rv.BranchRewardInstantBound = ComparisonOperator.LessEqual;
                    rv.BranchRewardBoundRewardExpression = expectedValue.RewardInstants[0].Expression;
                    rv.BranchRewardInstantBoundValueExpression = expectedValue.RewardInstants[0].Instant;
                }
            }
            else
                return null;

            return rv;
        }

        #endregion

        #region Bound Evaluation 

        /// <summary>
        /// Replaces every ConstantReference by its constant's value, then simplifies with Optimize
        /// and expects a NumericValue. For example, with N = 4, "N + 1" yields 5. It throws
        /// ErrorException if a constant has no value, the result is not numeric, or
        /// requireIntegerValue is set and the result is not an integer.
        /// </summary>
        public static Rational EvaluateBound(Expression expression, bool requireIntegerValue = false)
        {
            var substituted = expression.Replace(exp =>
            {
                ConstantReference constantReference = exp as ConstantReference;

                if (null == constantReference)
                    return exp;

                if (null != constantReference.Constant.Value)
                    return constantReference.Constant.Value;

                // A constant without a value cannot be substituted, so evaluation fails here,
                // naming the parameter and its location.
                throw new ErrorException(String.Empty, "No value specified for model parameter '" + constantReference.Constant.Name + "'.", constantReference.Constant.Location);
            });

            NumericValue numericValue = substituted.Optimize() as NumericValue;
            if (null == numericValue)
                throw new ErrorException(String.Empty, "Cannot evaluate bound expression.", expression.Location);

            if (requireIntegerValue)
            {
                if (!numericValue.Value.IsInteger)
                    throw new ErrorException(String.Empty, "Bound must be an integer expression.", expression.Location);
            }

            return numericValue.Value;
        }

        #endregion

        /// <summary>
        /// Holds one integer array per kind of expression: atomic propositions, branch rewards and
        /// rate rewards.
        /// </summary>
        public sealed class ExpressionsInfo
        {
            public int[] AtomicPropositionExpressions;
            public int[] BranchRewardExpressions;
            public int[] RateRewardExpressions;
        }
    }
}
