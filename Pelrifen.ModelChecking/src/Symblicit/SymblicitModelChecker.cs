using Pelrifen;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking.Symblicit
{
    public static class SymblicitModelChecker
    {
        internal sealed class Parameters
        {
            /// <summary>
            /// Indicates whether to collect diagnostic information.
            /// </summary>
            public bool CollectDiagnostics;

            /// <summary>
            /// Indicates whether deadlocks should be fixed by adding self loop transitions.
            /// </summary>
            public bool FixDeadlocks;

            /// <summary>
            /// Indicates whether probability distributions should be rescaled to have the sum one.
            /// </summary>
            public bool UseDtmcSemantics;

            /// <summary>
            /// Indicates whether partial results are to be returned even if an exception was thrown.
            /// </summary>
            public bool ReturnPartialResults = true;
        }

        internal static SymblicitPropertyInfo? IsCompatible(Property property)
        {
            // ComparisonValue starts as NaN so that a property without a comparison can be told
            // apart from one that has a numeric bound; it stays NaN when no comparison is present.
            var info = new SymblicitPropertyInfo { Property = property, ComparisonValue = double.NaN };

            // check that the expression is a property filter and the state predicate is the initial state
            if (property.Expression is not PropertyFilter propertyFilter) return null;
            // Only queries on the initial state are accepted, since the engine computes a single
            // value for that state.
            if (propertyFilter.States is not InitialStatePredicate) return null;

            // get the expression of the property filter
            var expression = propertyFilter.Values;

            // check that the expression has the form "p <comp> v" where p is a property, <comp> is ==, !=, <, <=, >, >=, and v is a numeric constant
            if (expression is Comparison comparison)
            {
                if (!comparison.Right.IsConstant)
                {
                    // A constant on the left, as in "0.5 < P", is flipped so the constant ends up
                    // on the right and the operator is mirrored; a comparison with no constant
                    // side is rejected.
                    if (comparison.Left.IsConstant) comparison = comparison.Flip();
                    else return null;
                }
                expression = comparison.Left;
                info.ComparisonValueExpression = comparison.Right;
                info.ComparisonOperator = comparison.Operator;
            }

            // check that the expression defines a probability value
            if (expression is ProbabilityValue probabilityValue)
            {
                // the property type is probabilistic reachability
                info.PropertyType = PropertyType.ProbabilisticReachability;

                // get whether the reachability probability is minimized or maximized
                info.MaxMin = probabilityValue is MaximumProbabilityValue ? NondeterminismResolution.Maximize : NondeterminismResolution.Minimize;

                // retrieve the "eventually" expression which can also be the right operand of an "until" operator
                Eventually? eventually;
                // An "until" is reduced to an "eventually" on its right operand, keeping its
                // bounds, and its left operand becomes a set of states to avoid.
                if (probabilityValue.Expression is Until until)
                {
                    eventually = new Eventually(until.Right, until.StepBounds, until.TimeBounds, until.RewardBounds, until.Location);
                    // The left operand must be a plain state formula, because nested property
                    // operators cannot be turned into an avoid set.
                    if (until.Left.ContainsPropertyOperator()) return null;
                    // "true U x" is the same as "F x", so no avoid property is set in that case.
                    if (!BooleanValue.True.Equals(until.Left)) info.AvoidProperty = new BooleanNot(until.Left, null);
                }
                else eventually = probabilityValue.Expression as Eventually;

                // check that the expression has the form "Pmax=? [ F <property> ]"
                if (eventually is null || (!eventually.StepBounds.IsRealLine && !eventually.StepBounds.IsConstantZeroToInfinity) || (!eventually.TimeBounds.IsRealLine && !eventually.TimeBounds.IsConstantZeroToInfinity) || eventually.RewardBounds.Length != 0) return null;

                // check that the property contains no property operators
                if (eventually.Expression.ContainsPropertyOperator()) return null;

                // retrieve the state property
                info.StateProperty = eventually.Expression;
                // Step and time bounds must be absent or exactly [0, infinity), and reward bounds
                // are not allowed, because only unbounded reachability is supported.
                return info;
            }
            // Every other value expression, such as an expectation or a long-run average, is not
            // compatible.
            return null;
        }
        /// <summary>
        /// Substitutes model parameter values and folds the result to one exact rational; it throws
        /// if any parameter has no value or if the result is not a numeric constant.
        /// </summary>
        public static Rational EvaluateBound(Expression expression, bool requireIntegerValue = false)
        {
            // replace all constant references and optimize
            var result = expression.Replace(exp =>
            {
                if (exp is not ConstantReference constantReference) return exp;

                // Parameters left without a value, for example ones not set on the command line,
                // abort evaluation instead of being left symbolic.
                if (constantReference.Constant.Value is not null) return constantReference.Constant.Value;
                else throw new ErrorException(string.Empty, "No value specified for model parameter '" + constantReference.Constant.Name + "'.", constantReference.Constant.Location);

            }).Optimize();

            // check that the bound evaluates to a real number
            if (result is not NumericValue constant) throw new ErrorException(string.Empty, "Cannot evaluate bound expression.", expression.Location);
            if (requireIntegerValue)
            {
                // Integer bounds such as step counts reject values like 2.5 here rather than
                // truncating them.
                if (!constant.Value.IsInteger) throw new ErrorException(string.Empty, "Bound must be an integer expression.", expression.Location);
            }
            return constant.Value;
        }

        /// <summary>
        /// Contains information about expressions for properties, reward definitions and color definitions.
        /// </summary>
        public sealed class ExpressionsInfo
        {
            /// <summary>
            /// Contains indices of expressions for atomic propositions.
            /// </summary>
            public int[] AtomicPropositionExpressions;

            /// <summary>
            /// Contains indices of expressions for branch rewards.
            /// </summary>
            public int[] BranchRewardExpressions;

            /// <summary>
            /// Contains indices of expressions for rate rewards.
            /// </summary>
            public int[] RateRewardExpressions;
        }

    }
}
