/*
 * Holds what the symblicit checker needs about one property: its kind, max/min resolution, goal,
 * avoid and reward expressions, bound comparison, and indices into the compiled expression array.
 * Equality and hashing use the kind, resolution, comparison operator and the four expressions.
 * They leave out Property, RewardIsRateReward, ComparisonValue and the indices, so entries that
 * differ only in those fields compare equal.
 */
using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking.Symblicit
{
	/// <summary>
	/// Property information wrapper.
	/// </summary>
	internal sealed class SymblicitPropertyInfo : IEquatable<SymblicitPropertyInfo>
	{
		#region Equality and hash

		public override int GetHashCode()
		{
			// Fields are combined by repeated multiply-by-31 steps, and each null expression adds
			// 0. Any MaxMin other than Maximum hashes the same as Minimum, so equal objects still
			// get equal hashes.
			return ((((((-415251164 +
				(PropertyType == PropertyType.ExpectedAccumulatedReward ? 10565753 :
				 PropertyType == PropertyType.LongRunAverageReward ? 911336677 : 683449992)) * 31 +
				(MaxMin == NondeterminismResolution.Maximum ? 794513916 : 340894923)) * 31 +
				(StateProperty?.GetHashCode() ?? 0)) * 31 +
				(AvoidProperty?.GetHashCode() ?? 0)) * 31 +
				(RewardExpression?.GetHashCode() ?? 0)) * 31 +
				(ComparisonValueExpression?.GetHashCode() ?? 0)) * 31 +
				ComparisonOperator.GetHashCode();
		}

		public override bool Equals(object? obj)
		{
			return Equals(obj as SymblicitPropertyInfo);
		}

		public bool Equals(SymblicitPropertyInfo? other)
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

		#endregion

		public Property? Property;
		public PropertyType PropertyType;
		public NondeterminismResolution MaxMin;
		public Expression? StateProperty;
		public Expression? AvoidProperty;
		public Expression? RewardExpression;
		public bool RewardIsRateReward;

		public Expression? ComparisonValueExpression;
		public double ComparisonValue;
		public ComparisonOperator ComparisonOperator;

		/// <summary>
		/// A value of -1 means no expression index has been assigned yet.
		/// </summary>
		public int StatePropertyIndex = -1;
		public int AvoidPropertyIndex = -1;
		public int RewardExpressionIndex = -1;
	}
}
