/*
 * Decides whether a property fits this checker and rewrites it into a ReachabilityPropertyInfo. It
 * also evaluates numeric bound expressions and defines the settings and expression-index tables.
 * IsCompatible accepts only filters over the initial states whose value is a probability,
 * expected-reward or steady-state operator, optionally compared with a constant, and returns null
 * for anything else. It stores bounds and comparison values as unevaluated expressions.
 * EvaluateBound turns such an expression into a Rational by substituting model constants and
 * simplifying.
 */
#region Using directives

using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Pelrifen.StateSpace;

using Google.OrTools.LinearSolver;

#endregion

namespace Pelrifen.ModelChecking;

public static partial class MAModelChecker
{
  internal static ReachabilityPropertyInfo IsCompatible(Property property)
  {
    // IsCompatible never assigns ComparisonValue, so it leaves here as NaN; only
    // ComparisonValueExpression is filled in.
    ReachabilityPropertyInfo info = new()
    {
      Property = property,
      ComparisonValue = double.NaN,
    };
    if (property.Expression is not PropertyFilter filter)
    {
      return null;
    }
    if (filter.States is not InitialStatePredicate)
    {
      return null;
    }
    Expression value = filter.Values;
    // A comparison is normalised so that the constant ends up on the right, using Flip when only
    // the left side is constant. The non-constant side then becomes the value to analyse, and the
    // constant and operator are kept. A comparison between two non-constant sides is rejected.
    // Without a comparison, ComparisonOperator keeps its default.
    if (value is Comparison valueComparison)
    {
      if (!valueComparison.Right.IsConstant)
      {
        if (!valueComparison.Left.IsConstant)
        {
          return null;
        }
        else
        {
          valueComparison = valueComparison.Flip();
        }
      }
      value = valueComparison.Left;
      info.ComparisonValueExpression = valueComparison.Right;
      info.ComparisonOperator = valueComparison.Operator;
    }
    if (value is ProbabilityValue probabilityValue)
    {
      info.PropertyType = PropertyType.ProbabilisticReachability;
      // Any probability operator that is not MaximumProbabilityValue is treated as minimising.
      info.MaxMin = probabilityValue is MaximumProbabilityValue
                      ? NondeterminismResolution.Maximum
                      : NondeterminismResolution.Minimum;
      value = probabilityValue.Expression;
      // "a U b" is rewritten as "F b" with the same step, time and reward bounds. A left side
      // other than the literal true is stored negated as AvoidProperty, so "true U b" adds no
      // avoid expression.
      if (probabilityValue.Expression is Until until)
      {
        Eventually eventually = new(until.Right,
                                    until.StepBounds,
                                    until.TimeBounds,
                                    until.RewardBounds,
                                    until.Location);
        // A nested P, E or S operator inside the left side cannot be expressed as a state
        // predicate, so it is rejected.
        if (until.Left.ContainsPropertyOperator())
        {
          return null;
        }
        else if (!BooleanValue.True.Equals(until.Left))
        {
          info.AvoidProperty = new BooleanNot(until.Left);
        }
        value = eventually;
      }
      // A probability operand that is neither Until nor Eventually falls through to the null
      // return below.
      if (value is Eventually eventuallyExpression)
      {
        // Rejected cases are: any lower step or time bound; any reward bound with a lower bound, a
        // missing or exclusive upper bound, or non-step accumulation; and more than one upper
        // bound of any kind in total. For example, F[S<=5,T<=2] counts two bounds and is rejected.
        if (eventuallyExpression.StepBounds.Lower is not null
            || eventuallyExpression.TimeBounds.Lower is not null
            || eventuallyExpression.RewardBounds.Any(rb => rb.Bounds.Lower is not null || rb.Bounds.Upper is null || !rb.Bounds.IsUpperInclusive || rb.Accumulation != RewardAccumulations.Steps)
            || (eventuallyExpression.StepBounds.Upper != null ? 1 : 0) + (eventuallyExpression.TimeBounds.Upper != null ? 1 : 0) + eventuallyExpression.RewardBounds.Length > 1)
        {
          return null;
        }
        else if (eventuallyExpression.Expression.ContainsPropertyOperator())
        {
          return null;
        }
        else
        {
          info.StateProperty = eventuallyExpression.Expression;
          if (eventuallyExpression.StepBounds.Upper is not null)
          {
            // Steps are whole numbers, so "[S<k]" is answered as "[S<=k-1]".
            info.StepBoundValueExpression = eventuallyExpression.StepBounds.IsUpperInclusive
                                              ? eventuallyExpression.StepBounds.Upper
                                              : new Subtraction(eventuallyExpression.StepBounds.Upper, NumericValue.One, eventuallyExpression.StepBounds.Upper.Location);
          }
          if (eventuallyExpression.TimeBounds.Upper is not null)
          {
            info.TimeBoundValueExpression = eventuallyExpression.TimeBounds.Upper;
          }
          if (eventuallyExpression.RewardBounds.Length == 1)
          {
            PathOperator.RewardBound rewardBound0 = eventuallyExpression.RewardBounds[0];
            // A positive integer constant reward c with bound u becomes a step bound of
            // IntegerCast(u / c); for example, reward 2 with bound 7 gives IntegerCast(7 / 2).
            // This cannot overwrite an explicit step bound, because at most one bound passed the
            // check above.
            if ((rewardBound0.Expression is NumericValue rewardValue && rewardValue.Value.IsInteger && rewardValue.Value > (Rational)0))
            {
              info.StepBoundValueExpression =
                new IntegerCast(new Division(rewardBound0.Bounds.Upper,
                                             rewardValue,
                                             rewardBound0.Location));
            }
            else
            {
              // Any other reward expression is kept as a branch-reward bound "reward <= upper".
              info.BranchRewardBoundOperator = ComparisonOperator.LessThanOrEqual;
              info.BranchRewardBoundRewardExpression = rewardBound0.Expression;
              info.BranchRewardBoundValueExpression = rewardBound0.Bounds.Upper;
            }
          }
          return info;
        }
      }
      return null;
    }
    else if (value is ExpectedValue expectedValue)
    {
      info.PropertyType = PropertyType.ExpectedAccumulatedReward;
      info.MaxMin = expectedValue is MaximumExpectedValue
                      ? NondeterminismResolution.Maximum
                      : NondeterminismResolution.Minimum;
      // An expected reward needs target states and step or time accumulation. It must not have a
      // step or time instant. It may have at most one reward instant, which must accumulate steps.
      // Its target must not contain a nested property operator.
      if (expectedValue.TargetStates is null
          || (expectedValue.Accumulation != RewardAccumulations.Steps
              && expectedValue.Accumulation != RewardAccumulations.Time)
          || expectedValue.StepInstant is not null
          || expectedValue.TimeInstant is not null
          || expectedValue.RewardInstants.Length > 1
          || expectedValue.RewardInstants.Any(re => re.Accumulation != RewardAccumulations.Steps)
          || expectedValue.TargetStates.ContainsPropertyOperator())
      {
        return null;
      }
      info.StateProperty = expectedValue.TargetStates;
      info.RewardExpression = expectedValue.Expression;
      // Time accumulation marks the reward as a rate reward, and step accumulation as a branch
      // reward.
      info.RewardIsRateReward = expectedValue.Accumulation == RewardAccumulations.Time;
      if (expectedValue.TimeInstant is not null)
      {
        info.TimeBoundValueExpression = expectedValue.TimeInstant;
      }
      if (expectedValue.RewardInstants.Length == 1)
      {
        // A single reward instant becomes an equality bound: the accumulated instant reward must
        // equal the given instant value.
        info.BranchRewardBoundOperator = ComparisonOperator.Equal;
        info.BranchRewardBoundRewardExpression =
          expectedValue.RewardInstants[0].Expression;
        info.BranchRewardBoundValueExpression =
          expectedValue.RewardInstants[0].Instant;
      }
      return info;
    }
    else if (value is SteadyStateValue steadyStateValue)
    {
      // Long-run averages set no StateProperty; only the reward and its accumulation kind are
      // recorded.
      info.PropertyType = PropertyType.LongRunAverageReward;
      info.MaxMin = steadyStateValue is MaximumSteadyStateValue
                      ? NondeterminismResolution.Maximum
                      : NondeterminismResolution.Minimum;
      if (steadyStateValue.Accumulation != RewardAccumulations.Steps
          && steadyStateValue.Accumulation != RewardAccumulations.Time)
      {
        return null;
      }
      info.RewardExpression = steadyStateValue.Expression;
      info.RewardIsRateReward = steadyStateValue.Accumulation == RewardAccumulations.Time;
      return info;
    }
    return null;
  }

  public static Rational EvaluateBound(Expression expression,
                                       bool requireIntegerValue = false)
  {
    // Every ConstantReference is replaced by its assigned value before Optimize folds the
    // expression. A constant without a value raises ErrorException naming that constant.
    Expression boundExpression = expression
      .Replace(exp =>
      {
        if (exp is not ConstantReference constantReference)
        {
          return exp;
        }
        if (constantReference.Constant.Value is not null)
        {
          return constantReference.Constant.Value;
        }
        throw new ErrorException(string.Empty,
                                 "No value specified for model parameter '" + constantReference.Constant.Name + "'.",
                                 constantReference.Constant.Location);
      })
      .Optimize();
    // If folding does not yield a single NumericValue, for example because a variable is still
    // present, the bound cannot be evaluated.
    if (boundExpression is not NumericValue numericBoundValue)
    {
      throw new ErrorException(String.Empty,
                               "Cannot evaluate bound expression.",
                               expression.Location);
    }
    if (requireIntegerValue)
    {
      // With requireIntegerValue set, a result such as 5/2 is refused.
      if (!numericBoundValue.Value.IsInteger)
      {
        throw new ErrorException(string.Empty,
                                 "Bound must be an integer expression.",
                                 expression.Location);
      }
    }
    return numericBoundValue.Value;
  }

  /// <summary>
  /// Mutable bag of analysis settings with public fields. Only the fields with initializers have
  /// non-default starting values.
  /// </summary>
  internal sealed class Parameters
  {
    public bool CollectDiagnostics;

    public int ThreadCount;

    public LinearProgramming.Solver LPSolver = LinearProgramming.Solver.Glop;

    public MDPAnalysisTechnique AnalysisTechnique;

    public RewardBoundedTechnique BoundedTechnique;

    public TimeBoundedTechnique TimeBoundedTechnique;

    public LongRunTechnique LongRunTechnique;

    public SccAlgorithm SccAlgorithm;

    public StopAnalysisPhases StopAnalysisPhases;

    public int MaximumIterationCount;

    /// <summary>
    /// Defaults are a convergence epsilon of 0.000001 with the relative flag on, and a half-width
    /// of 0.001 with its relative flag off.
    /// </summary>
    public bool IsRelativeEpsilon = true;

    public double ConvergenceEpsilon = 0.000001d;

    public bool IsRelativeWidth;

    public double HalfWidth = 0.001d;

    public double UnifPlusKappa = 0.1d;

    public bool EnableProb0Precomputation;

    public bool EnableProb1Precomputation;

    public bool MakeTargetStatesTerminating = true;

    public bool CompressStateChains = true;

    public CompressionMode StorageCompressionMode
      = CompressionMode.LZ4;

    public bool ReturnPartialResults = true;

    public Fpu Fpu;
    public FpPrecision FpPrecision;
    public FpRounding FpRounding;

    public bool CollapseEndComponents;
    public bool ReduceToEssentialStates;
    public bool UseTopologicalAlgorithm;
    public bool FixDeadlocks;
    public bool UseDtmcSemantics;

    public bool IsContinuousTimeMarkovModel;

    public bool EnablePartitioning;

    public string PartitioningPropertyName = null;

    public DirectoryInfo StorageLocation = null;

    public StorageMode StorageMode;

    public bool ComputeScheduler;

    public SchedulerInformation SchedulerInformation;

    public FileInfo SchedulerFile = null;

    public FileInfo DtControlMetadataFile = null;

    public bool ExportStateSpace;

    public FileInfo StateSpaceFile = null;
    public ExportFormat StateSpaceExportFormat;
    public bool StateSpaceExportCompact;

    /// <summary>
    /// A null value in these nullable fields means no id or projection was given.
    /// </summary>
    public int? SchedulerId;

    public bool UseDistributedSchedulers;

    public int[] SchedulerComponentProjections;

    public bool UsePartiallyObservingSchedulers;

    public int? ObservableProjection;
  }

  /// <summary>
  /// Holds integer index arrays for atomic propositions, branch rewards and rate rewards.
  /// </summary>
  public sealed class ExpressionsInfo
  {
    public int[] AtomicPropositionExpressions;

    public int[] BranchRewardExpressions;

    public int[] RateRewardExpressions;

    /// <summary>
    /// -1 means that no partitioning expression index has been assigned.
    /// </summary>
    public int PartitioningExpressionIndex = -1;
  }
}
