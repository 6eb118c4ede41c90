/*
 * Carries one property in the normalised form built by MAModelChecker.IsCompatible: its kind, its
 * max or min resolution, target, avoid and reward expressions, and its step, time, branch-reward
 * and comparison bounds. Many entries exist both as an Expression and as a resolved number or
 * index, where -1 or NaN means not yet resolved. Equality and hashing use only the kind, the
 * operators and the Expression fields. The Property object, RewardIsRateReward and all resolved
 * numbers and indices are ignored, so infos of the same shape from different properties compare
 * equal.
 */
#region Using directives

using System;

using Pelrifen.Expressions;

#endregion

namespace Pelrifen.ModelChecking;

internal sealed class ReachabilityPropertyInfo
  : IEquatable<ReachabilityPropertyInfo>
{
  public Property Property;
  public PropertyType PropertyType;
  public NondeterminismResolution MaxMin;
  public Expression StateProperty;
  public int StatePropertyIndex = -1;
  public Expression AvoidProperty;
  public int AvoidPropertyIndex = -1;
  public Expression RewardExpression;
  public bool RewardIsRateReward;
  public int RewardExpressionIndex = -1;
  public Expression StepBoundValueExpression;
  /// <summary>
  /// A value of -1 means no step bound has been resolved.
  /// </summary>
  public long StepBoundValue = -1;
  public Expression TimeBoundValueExpression;
  /// <summary>
  /// NaN means no time bound has been resolved.
  /// </summary>
  public double TimeBoundValue = double.NaN;
  public Expression BranchRewardBoundRewardExpression;
  public int BranchRewardBoundRewardExpressionIndex = -1;
  public ComparisonOperator BranchRewardBoundOperator;
  public Expression BranchRewardBoundValueExpression;
  /// <summary>
  /// Unlike its neighbours, this field has no sentinel and starts at 0.
  /// </summary>
  public int BranchRewardBoundValue;
  public Expression ComparisonValueExpression;
  public double ComparisonValue;
  public ComparisonOperator ComparisonOperator;

  public override int GetHashCode()
  {
    // Mixes the same fields that Equals compares, using fixed constants per kind and resolution
    // and a multiply-by-31 step, so equal infos hash alike. Null expressions contribute 0. Every
    // kind other than the two reward kinds shares one constant.
    return (((((((((((-415251164
           + (this.PropertyType == PropertyType.ExpectedAccumulatedReward
             ? 10565753
             : this.PropertyType == PropertyType.LongRunAverageReward
               ? 911336677
               : 683449992)) * 31
           + (this.MaxMin == NondeterminismResolution.Maximum
             ? 794513916
             : 340894923)) * 31
           + (this.StateProperty?.GetHashCode() ?? 0)) * 31
           + (this.AvoidProperty?.GetHashCode() ?? 0)) * 31
           + (this.RewardExpression?.GetHashCode() ?? 0)) * 31
           + (this.StepBoundValueExpression?.GetHashCode() ?? 0)) * 31
           + (this.TimeBoundValueExpression?.GetHashCode() ?? 0)) * 31
           + (this.BranchRewardBoundRewardExpression?.GetHashCode() ?? 0)) * 31
           + this.BranchRewardBoundOperator.GetHashCode()) * 31
           + (this.BranchRewardBoundValueExpression?.GetHashCode() ?? 0)) * 31
           + (this.ComparisonValueExpression?.GetHashCode() ?? 0)) * 31
           + this.ComparisonOperator.GetHashCode();
  }

  public override bool Equals(object obj)
  {
    return this.Equals(obj as ReachabilityPropertyInfo);
  }

  public bool Equals(ReachabilityPropertyInfo other)
  {
    // Expressions are compared with object.Equals, so two null expressions match each other while
    // a null and a non-null expression do not.
    return other is not null
           && this.PropertyType == other.PropertyType
           && this.MaxMin == other.MaxMin
           && this.BranchRewardBoundOperator == other.BranchRewardBoundOperator
           && this.ComparisonOperator == other.ComparisonOperator
           && object.Equals(this.StateProperty, other.StateProperty)
           && object.Equals(this.AvoidProperty, other.AvoidProperty)
           && object.Equals(this.RewardExpression, other.RewardExpression)
           && object.Equals(this.StepBoundValueExpression, other.StepBoundValueExpression)
           && object.Equals(this.TimeBoundValueExpression, other.TimeBoundValueExpression)
           && object.Equals(this.BranchRewardBoundRewardExpression, other.BranchRewardBoundRewardExpression)
           && object.Equals(this.BranchRewardBoundValueExpression, other.BranchRewardBoundValueExpression)
           && object.Equals(this.ComparisonValueExpression, other.ComparisonValueExpression);
  }

  public bool IsBounded
  {
    get
    {
      // True when a step, time or branch-reward bound is present, either as an expression or as a
      // resolved value or index. A comparison bound alone does not count. For example, an expected
      // reward with one reward instant is bounded, while a plain long-run average is not.
      return this.StepBoundValueExpression is not null ||
             this.StepBoundValue != -1 ||
             this.TimeBoundValueExpression is not null ||
             !double.IsNaN(this.TimeBoundValue) ||
             this.BranchRewardBoundRewardExpression is not null ||
             this.BranchRewardBoundRewardExpressionIndex != -1;
    }
  }
}
