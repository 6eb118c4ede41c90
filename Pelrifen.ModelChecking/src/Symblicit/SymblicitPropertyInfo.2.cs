using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking.Symblicit
{
    /// <summary>
    /// Analysis information for NSHA analysis engines.
    /// </summary>
    internal sealed class SymblicitPropertyInfo : IEquatable<SymblicitPropertyInfo>
    {
        /// <summary>
        /// Original property.
        /// </summary>
        public Property Property;

        /// <summary>
        /// Type of the property.
        /// </summary>
        public PropertyType PropertyType;

        /// <summary>
        /// Max/min?
        /// </summary>
        public NondeterminismResolution MaxMin;

        /// <summary>
        /// State property.
        /// </summary>
        public Expression StateProperty;

        /// <summary>
        /// Index of state property in <code>ExpressionEvaluationsPerState</code>.
        /// </summary>
        public int StatePropertyIndex = -1;

        /// <summary>
        /// Avoid property.
        /// </summary>
        public Expression AvoidProperty;

        /// <summary>
        /// Index of avoid property in <code>ExpressionEvaluationsPerState</code>.
        /// </summary>
        public int AvoidPropertyIndex = -1;

        /// <summary>
        /// Reward expression.
        /// </summary>
        public Expression RewardExpression;

        /// <summary>
        /// Index of the reward expression in <code>ExpressionEvaluationsPerState</code>.
        /// </summary>
        public int RewardExpressionIndex = -1;

        /// <summary>
        /// Is the reward expression a rate or a transition reward?
        /// </summary>
        public bool RewardIsRateReward;

        /// <summary>
        /// Comparison value for checking expected times/rewards, as an expression.
        /// </summary>
        public Expression ComparisonValueExpression;

        /// <summary>
        /// Comparison value for checking expected times/rewards.
        /// </summary>
        public double ComparisonValue;

        /// <summary>
        /// Comparison operator for checking expected times/rewards.
        /// </summary>
        public ComparisonOperator ComparisonOperator;



        /// <summary>
        /// Must agree with Equals; the same fields are combined with multiplier 31, starting from
        /// fixed seeds for each enum case.
        /// </summary>
        public override int GetHashCode()
        {
            // Property types other than the two named ones share one seed, and so do all
            // resolutions other than Minimize, so those values do not change the hash.
            return
                ((((((-415251164 + (PropertyType == PropertyType.ExpectedAccumulatedReward ? 10565753 : PropertyType == PropertyType.LongRunAverageReward ? 911336677 : 683449992)) * 31 + (MaxMin == NondeterminismResolution.Minimize ? 794513916 : 340894923)) * 31 +
                (StateProperty?.GetHashCode() ?? 0)) * 31 +
                (AvoidProperty?.GetHashCode() ?? 0)) * 31 +
                (RewardExpression?.GetHashCode() ?? 0)) * 31 +
                (ComparisonValueExpression?.GetHashCode() ?? 0)) * 31 +
                ComparisonOperator.GetHashCode();
        }
        /// <summary>
        /// Returns false when obj is not a SymblicitPropertyInfo, because the cast then yields
        /// null.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as SymblicitPropertyInfo);
        }
        /// <summary>
        /// Property, ComparisonValue and the index fields are left out, so different properties
        /// that need the same computation compare equal.
        /// </summary>
        public bool Equals(SymblicitPropertyInfo other)
        {
            return other != null &&
                   PropertyType == other.PropertyType &&
                   MaxMin == other.MaxMin &&
                   ComparisonOperator == other.ComparisonOperator &&
                   Equals(StateProperty, other.StateProperty) &&
                   Equals(AvoidProperty, other.AvoidProperty) &&
                   Equals(RewardExpression, other.RewardExpression) &&
                   Equals(ComparisonValueExpression, other.ComparisonValueExpression);
        }
    }
}
