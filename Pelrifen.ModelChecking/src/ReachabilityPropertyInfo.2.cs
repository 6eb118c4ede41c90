/*
 * Describes one reachability-style property, with its expressions, their indices, resolved numeric
 * values and operators, and gives it value equality. Equality and hashing look only at the
 * property type, the min/max choice, the two operators and the seven expression fields. Indices,
 * Property, RewardIsRateReward and the resolved numbers are ignored.
 */
using System;
using Pelrifen.Expressions;

namespace Pelrifen.ModelChecking
{
	internal sealed class ReachabilityPropertyInfo : IEquatable<ReachabilityPropertyInfo>
	{
		/// <summary>
		/// Index fields start at -1; the numeric fields next to some expressions hold resolved
		/// values that play no part in equality.
		/// </summary>
		public int StatePropertyIndex = -1;
		public Expression StateProperty;
		public int AvoidPropertyIndex = -1;
		public Expression AvoidProperty;
		public Property Property;
		public PropertyType PropertyType;
		public NondeterminismResolution MaxMin;
		public int RewardExpressionIndex = -1;
		public Expression RewardExpression;
		public bool RewardIsRateReward;
		public Expression TimeBoundValueExpression;
		public double TimeBoundValue;
		public Expression BranchRewardBoundRewardExpression;
		public ComparisonOperator BranchRewardBoundOperator;
		public Expression BranchRewardBoundValueExpression;
		public int BranchRewardBoundValue;
		public int BranchRewardBoundRewardExpressionIndex = -1;
		public Expression ComparisonValueExpression;
		public double ComparisonValue;
		public ComparisonOperator ComparisonOperator;

		/// <summary>
		/// Hashes only fields that Equals compares, combining them with a multiply-by-31 chain. The
		/// property type is reduced to three buckets (expected accumulated reward, long-run average
		/// reward, anything else), and MaxMin to Max versus any other value; such coarser buckets
		/// still give equal objects equal hashes.
		/// </summary>
		public override int GetHashCode()
		{
			return ((((((((((-415251164
							  + (PropertyType == PropertyType.ExpectedAccumulatedReward ? 10565753
								: PropertyType == PropertyType.LongRunAverageReward ? 911336677
								: 683449992))
							 * 31
							 + (MaxMin == NondeterminismResolution.Max ? 794513916 : 340894923))
							* 31
							+ (StateProperty == null ? 0 : StateProperty.GetHashCode()))
						   * 31
						   + (AvoidProperty == null ? 0 : AvoidProperty.GetHashCode()))
						  * 31
						  + (RewardExpression == null ? 0 : RewardExpression.GetHashCode()))
						 * 31
						 + (TimeBoundValueExpression == null ? 0 : TimeBoundValueExpression.GetHashCode()))
						* 31
						+ (BranchRewardBoundRewardExpression == null ? 0 : BranchRewardBoundRewardExpression.GetHashCode()))
					   * 31
					   + BranchRewardBoundOperator.GetHashCode())
					  * 31
					  + (BranchRewardBoundValueExpression == null ? 0 : BranchRewardBoundValueExpression.GetHashCode()))
					 * 31
					 + (ComparisonValueExpression == null ? 0 : ComparisonValueExpression.GetHashCode()))
					* 31
					+ ComparisonOperator.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// Any object that is not a ReachabilityPropertyInfo becomes null through as and
			// compares unequal.
			return Equals(obj as ReachabilityPropertyInfo);
		}

		public bool Equals(ReachabilityPropertyInfo other)
		{
			// Expressions are compared with the static object.Equals, so two null fields count as
			// equal and non-null ones use the expression's own Equals.
			return other != null
				   && PropertyType == other.PropertyType
				   && MaxMin == other.MaxMin
				   && BranchRewardBoundOperator == other.BranchRewardBoundOperator
				   && ComparisonOperator == other.ComparisonOperator
				   && Equals(StateProperty, other.StateProperty)
				   && Equals(AvoidProperty, other.AvoidProperty)
				   && Equals(RewardExpression, other.RewardExpression)
				   && Equals(TimeBoundValueExpression, other.TimeBoundValueExpression)
				   && Equals(BranchRewardBoundRewardExpression, other.BranchRewardBoundRewardExpression)
				   && Equals(BranchRewardBoundValueExpression, other.BranchRewardBoundValueExpression)
				   && Equals(ComparisonValueExpression, other.ComparisonValueExpression);
		}
	}
}
