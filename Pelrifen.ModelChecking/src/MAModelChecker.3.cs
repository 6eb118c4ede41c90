/*
 * Decides whether a property has one of three shapes the Markov automaton checker handles
 * (reachability probability, expected accumulated reward, long-run average reward), recording its
 * parts in a ReachabilityPropertyInfo or returning null. It also evaluates constant bound
 * expressions to rationals, stores scheduler settings on analysis tasks, and defines the generic
 * checker's result type and state-space explorer. The checker validates its network, expression
 * indices, property list and parameters once in its constructor; GetRewardIndex then maps a
 * property's reward expression to a position among branch rewards followed by rate rewards. The
 * explorer copies its fields into an exploration configuration and hands the work to
 * StateSpaceExploration, with IsTerminating as the per-state stop test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Pelrifen.StateSpace;
using MathNet.Numerics;

namespace Pelrifen.ModelChecking
{
  public static class MAModelChecker
  {
    /// <summary>
    /// Settings bag. Fields without an initializer start at their type's default (false, zero or
    /// null), so precomputations, collapsing, deadlock fixing, partitioning, scheduler computation
    /// and export are off unless set.
    /// </summary>
    internal sealed class Parameters
    {
      public bool CollectDiagnostics = false;
      public int ThreadCount;

      public MDPAnalysisTechnique AnalysisTechnique;
      public RewardBoundedTechnique BoundedTechnique;
      public TimeBoundedTechnique TimeBoundedTechnique;
      public LongRunTechnique LongRunTechnique;

      public int MaximumIterationCount;
      public bool IsRelativeWidth;
      public bool IsRelativeEpsilon = true;
      public double ConvergenceEpsilon = 1e-6;
      public double HalfWidth = 1e-3;

      public bool EnableProb0Precomputation;
      public bool EnableProb1Precomputation;
      public bool CollapseEndComponents;
      public double UnifPlusKappa = 0.1;
      public bool ReduceToEssentialStates;
      public bool MakeTargetStatesTerminating = true;
      public bool FixDeadlocks;
      public bool UseDtmcSemantics;
      public bool CompressStateChains = true;

      public bool EnablePartitioning;
      public string PartitioningPropertyName;

      public DirectoryInfo StorageLocation;
      public StorageMode StorageMode;
      public CompressionMode StorageCompressionMode = CompressionMode.LZ4;

      public bool ReturnPartialResults = true;

      public bool ComputeScheduler;
      public SchedulerInformation SchedulerInformation;
      public FileInfo SchedulerFile;

      public bool ExportStateSpace;
      public FileInfo StateSpaceFile;
      public ExportFormat StateSpaceExportFormat;
      public bool StateSpaceExportCompact;
    }

    /// <summary>
    /// Returns null for any shape it cannot handle; only properties filtered on the initial states
    /// are accepted. ComparisonValue starts as NaN and is not filled in here; only the comparison's
    /// expression and operator are recorded.
    /// </summary>
    internal static ReachabilityPropertyInfo IsCompatible(Property property)
    {
      var ret = new ReachabilityPropertyInfo() { Property = property, ComparisonValue = Double.NaN };
      var pf = property.Expression as PropertyFilter;
      if (pf == null)
      {
        return null;
      }
      if (!(pf.States is InitialStatePredicate))
      {
        return null;
      }

      var values = pf.Values;
      var comp = values as Comparison;
      // When only the left operand is constant, the comparison is flipped before its Left is taken
      // as the measured value and its Right as the constant; if neither side is constant the
      // property is rejected. A constant right side is used as is.
      if (comp != null)
      {
        if (!comp.Right.IsConstant)
        {
          if (comp.Left.IsConstant)
          {
            comp = comp.Flip();
          }
          else
          {
            return null;
          }
        }
        values = comp.Left;
        ret.ComparisonValueExpression = comp.Right;
        ret.ComparisonOperator = comp.Operator;
      }

      var pv = values as ProbabilityValue;
      if (pv != null)
      {
        ret.PropertyType = PropertyType.ProbabilisticReachability;
        ret.MaxMin = pv is MaximumProbabilityValue ? NondeterminismResolution.Maximum : NondeterminismResolution.Minimum;
        Eventually ev;
        var up = pv.Expression as Until;
        // An until formula is treated as eventually-right with the same bounds, while its left
        // operand becomes an avoid condition; a nested property operator in the left operand
        // rejects the property.
        if (up != null)
        {
          ev = new Eventually(up.Right, up.StepBounds, up.TimeBounds, up.RewardBounds, up.Location);
          if (up.Left.ContainsPropertyOperator())
          {
            return null;
          }
          // A left operand equal to true constrains nothing, so no avoid condition is set.
          if (!BooleanValue.True.Equals(up.Left))
          {
            ret.AvoidProperty = new BooleanNot(up.Left, null);
          }
        }
        else
        {
          ev = pv.Expression as Eventually;
        }
        // Accepted: step bounds unbounded or zero to infinity, no lower time bound, at most one
        // reward bound with only an inclusive upper bound on step accumulation, and not both a
        // time bound and a reward bound. For example, a reward bound of at most 5 on step rewards
        // passes, while at least 5 is rejected.
        if (ev == null ||
          !(ev.StepBounds.IsRealLine || ev.StepBounds.IsConstantZeroToInfinity) || ev.TimeBounds.Lower != null ||
          ev.RewardBounds.Length > 1 || ev.RewardBounds.Any(rb =>
              !(rb.Bounds.Lower == null && rb.Bounds.Upper != null && rb.Bounds.IsUpperInclusive && rb.Accumulation == RewardAccumulations.Step)) ||
          ev.TimeBounds.Upper != null && ev.RewardBounds.Length > 0)
        {
          return null;
        }
        if (ev.Expression.ContainsPropertyOperator())
        {
          return null;
        }
        ret.StateProperty = ev.Expression;
        if (ev.TimeBounds.Upper != null)
        {
          ret.TimeBoundValueExpression = ev.TimeBounds.Upper;
        }
        if (ev.RewardBounds.Length == 1)
        {
          // The single reward bound is stored as less-or-equal with its upper bound as the value.
          ret.BranchRewardBoundOperator = ComparisonOperator.LessThanOrEqual;
          ret.BranchRewardBoundRewardExpression = ev.RewardBounds[0].Expression;
          ret.BranchRewardBoundValueExpression = ev.RewardBounds[0].Bounds.Upper;
        }
        return ret;
      }

      var ev2 = values as ExpectedValue;
      if (ev2 != null)
      {
        ret.PropertyType = PropertyType.ExpectedAccumulatedReward;
        ret.MaxMin = ev2 is MaximumExpectedValue ? NondeterminismResolution.Maximum : NondeterminismResolution.Minimum;
        // An expected value needs target states and step or time accumulation, and allows no step
        // or time instant and at most one reward instant, which must use step accumulation.
        if (ev2.TargetStates == null || (ev2.Accumulation != RewardAccumulations.Step && ev2.Accumulation != RewardAccumulations.Time) ||
          ev2.StepInstant != null || ev2.TimeInstant != null || ev2.RewardInstants.Length > 1 ||
            ev2.RewardInstants.Any(re => re.Accumulation != RewardAccumulations.Step))
        {
          return null;
        }
        if (ev2.TargetStates.ContainsPropertyOperator())
        {
          return null;
        }
        ret.StateProperty = ev2.TargetStates;
        ret.RewardExpression = ev2.Expression;
        // Time accumulation marks the reward as a rate reward; step accumulation marks it as a
        // branch reward.
        ret.RewardIsRateReward = ev2.Accumulation == RewardAccumulations.Time;
        if (ev2.TimeInstant != null)
        {
          ret.TimeBoundValueExpression = ev2.TimeInstant;
        }
        if (ev2.RewardInstants.Length == 1)
        {
          // A reward instant is stored with an equality operator, unlike the less-or-equal used
          // for reward bounds on probabilities.
          ret.BranchRewardBoundOperator = ComparisonOperator.Equal;
          ret.BranchRewardBoundRewardExpression = ev2.RewardInstants[0].Expression;
          ret.BranchRewardBoundValueExpression = ev2.RewardInstants[0].Instant;
        }
        return ret;
      }

      var ssv = values as SteadyStateValue;
      if (ssv != null)
      {
        // Long-run averages have no target state property; only the accumulation kind is checked.
        ret.PropertyType = PropertyType.LongRunAverageReward;
        ret.MaxMin = ssv is MaximumSteadyStateValue ? NondeterminismResolution.Maximum : NondeterminismResolution.Minimum;
        if (ssv.Accumulation != RewardAccumulations.Step && ssv.Accumulation != RewardAccumulations.Time)
        {
          return null;
        }
        ret.RewardExpression = ssv.Expression;
        ret.RewardIsRateReward = ssv.Accumulation == RewardAccumulations.Time;
        return ret;
      }

      return null;
    }

    public sealed class ExpressionsInfo
    {
      public int[] AtomicPropositionExpressions;
      public int[] BranchRewardExpressions;
      public int[] RateRewardExpressions;
      /// <summary>
      /// Starts at -1.
      /// </summary>
      public int PartitioningExpressionIndex = -1;
    }

    /// <summary>
    /// Replaces every constant reference with its value, throwing if a constant has none, then
    /// optimizes and requires a numeric literal. For example, 2*N with N = 3 yields 6; with
    /// requireIntegerValue set, a result of 2.5 throws.
    /// </summary>
    public static Rational EvaluateBound(Expression expression, bool requireIntegerValue = false)
    {
      var replaced = expression.Replace(exp =>
      {
        if (!(exp is ConstantReference confRef))
        {
          return exp;
        }
        if (confRef.Constant.Value != null)
        {
          return confRef.Constant.Value;
        }
        throw new ErrorException(string.Empty, "No value specified for model parameter '" +
          confRef.Constant.Name + "'.", confRef.Constant.Location);
      });
      if (!(replaced.Optimize() is NumericValue numeric))
      {
        throw new ErrorException(string.Empty, "Cannot evaluate bound expression.", expression.Location);
      }
      if (requireIntegerValue && !numeric.Value.IsInteger)
      {
        throw new ErrorException(string.Empty, "Bound must be an integer expression.", expression.Location);
      }
      return numeric.Value;
    }

    /// <summary>
    /// Immutable holder; a null key is refused at construction.
    /// </summary>
    public sealed class ComputeSchedulerConfiguration
    {
      private readonly string schedulerKey;
      private readonly bool writeDistributions;

      public ComputeSchedulerConfiguration(string schedulerKey, bool writeDistributions)
      {
        if (schedulerKey == null)
        {
          throw new ArgumentNullException(nameof(schedulerKey));
        }
        this.schedulerKey = schedulerKey;
        this.writeDistributions = writeDistributions;
      }

      public string SchedulerKey => schedulerKey;
      public bool WriteDistributions => writeDistributions;
    }

    /// <summary>
    /// Stores the configuration under the key "Compute scheduler"; GetComputeScheduler reads the
    /// same key and casts, so a different type stored under that key makes the cast throw.
    /// </summary>
    public static ComputeSchedulerConfiguration AddComputeScheduler(this PropertyAnalysisTask task, string schedulerKey, bool writeDistributions)
    {
      if (task == null)
      {
        throw new ArgumentNullException(nameof(task));
      }
      var config = new ComputeSchedulerConfiguration(schedulerKey, writeDistributions);
      task.AddConfiguration("Compute scheduler", config);
      return config;
    }

    public static ComputeSchedulerConfiguration GetComputeScheduler(this PropertyAnalysisTask task)
    {
      return (ComputeSchedulerConfiguration)task.GetConfiguration("Compute scheduler");
    }
  }

  /// <summary>
  /// Provides methods for the analysis of (partial) Markov Automaton.
  /// </summary>
  internal sealed class MAModelChecker<T> where T : struct, IState<T>
  {
    /// <summary>
    /// Carries a number, a verdict, both or neither. HasValue is false whenever the number is NaN,
    /// so the bool constructor and None report no value, and a result built from NaN cannot be told
    /// apart from one without a value.
    /// </summary>
    public sealed class PropertyResult
    {
      public static readonly PropertyResult None = new PropertyResult();

      private readonly double value = Double.NaN;
      private bool? result;

      private PropertyResult()
      {
      }
      public PropertyResult(bool result)
      {
        this.result = result;
      }
      public PropertyResult(double value)
      {
        this.value = value;
      }

      public bool HasValue { get { return !Double.IsNaN(value); } }
      public double Value { get { return value; } }
      /// <summary>
      /// Settable, so a numeric result can receive a verdict after construction.
      /// </summary>
      public bool? Result { get { return result; } set { result = value; } }
    }

    private readonly Network<T> network;
    private readonly MAModelChecker.ExpressionsInfo expInfo;
    private readonly ReachabilityPropertyInfo[] properties;
    private readonly MAModelChecker.Parameters parameters;

    private readonly ILocation documentLocation;

    /// <summary>
    /// Every argument is required and the property list must not be empty; an empty list throws
    /// ArgumentException without a parameter name.
    /// </summary>
    public MAModelChecker(Network<T> network, MAModelChecker.ExpressionsInfo expInfo, ReachabilityPropertyInfo[] properties,
      MAModelChecker.Parameters parameters, ILocation documentLocation)
    {
      if (network == null)
      {
        throw new ArgumentNullException(nameof(network));
      }
      if (expInfo == null)
      {
        throw new ArgumentNullException(nameof(expInfo));
      }
      if (properties == null)
      {
        throw new ArgumentNullException(nameof(properties));
      }
      if (properties.Length == 0)
      {
        throw new ArgumentException();
      }
      if (parameters == null)
      {
        throw new ArgumentNullException(nameof(parameters));
      }
      if (documentLocation == null)
      {
        throw new ArgumentNullException(nameof(documentLocation));
      }
      this.network = network;
      this.expInfo = expInfo;
      this.properties = properties;
      this.parameters = parameters;
      this.documentLocation = documentLocation;
    }

    /// <summary>
    /// Reward indices count branch rewards first, then rate rewards. Example: with three branch
    /// rewards and rate rewards [7, 9], a rate-reward property whose expression index is 9 maps to
    /// 3 + 1 = 4; -1 passes through as no reward.
    /// </summary>
    private int GetRewardIndex(ReachabilityPropertyInfo prop)
    {
      if (prop.RewardExpressionIndex == -1)
      {
        return -1;
      }
      return prop.RewardIsRateReward ? (expInfo.BranchRewardExpressions.Length + expInfo.RateRewardExpressions.IndexOf(prop.RewardExpressionIndex)) :
        expInfo.BranchRewardExpressions.IndexOf(prop.RewardExpressionIndex);
    }

    /// <summary>
    /// Holds everything one exploration needs so ExploreStateSpace takes only per-run arguments.
    /// </summary>
    private sealed class StateSpaceExplorer
    {
      private readonly Network<T> network;
      private readonly MAModelChecker.ExpressionsInfo expInfo;

      private readonly int[][] terminatingStateExpressions;
      private readonly bool fixDeadlocks;
      private readonly bool useDtmcSemantics;
      private readonly bool compressStateChains;
      private readonly bool collectDiagnostics;

      private readonly StateSpaceExploration<T>.StatePartitionGetter getPartition;
      private readonly DirectoryInfo storageLocation;
      private readonly StorageMode storageMode;
      private readonly ICompressionAlgorithm compression;

      public Tuple<PartitionedStateSpace, Dictionary<int, StateSet<T>>> ExploreStateSpace(
        StateSpaceExploration.Diagnostics diagnostics, string experimentString, OperationState operationState,
        LocationErrorHandler leh)
      {
        // Deadlocks are never ignored here; whether they are fixed comes from the fixDeadlocks
        // field.
        var config = new StateSpaceExploration.Configuration
        {
          CollectDiagnostics = collectDiagnostics,
          FixDeadlocks = fixDeadlocks,
          IgnoreDeadlocks = false,
          UseDtmcSemantics = useDtmcSemantics,
          CompressStateChains = compressStateChains,

          StorageLocation = storageLocation, StorageMode = storageMode, Compression = compression
        };

        return StateSpaceExploration<T>.ExploreStateSpace(network,
          getPartition,
          expInfo.AtomicPropositionExpressions, expInfo.BranchRewardExpressions, expInfo.RateRewardExpressions,
          IsTerminating, config, diagnostics, experimentString,
          operationState,
          leh);
      }

      /// <summary>
      /// Reads the index arrays as a conjunction of disjunctions over atomic proposition values:
      /// each inner array needs at least one true entry, and every inner array must be satisfied.
      /// Null means no state terminates; an empty outer array makes every state terminate; an empty
      /// inner array makes none terminate. Example: {{0, 2}, {1}} with values [false, true, true]
      /// is satisfied by entry 2, then by entry 1, so the state terminates.
      /// </summary>
      private bool IsTerminating(bool[] aps)
      {
        if (terminatingStateExpressions == null)
        {
          return false;
        }
        foreach (var conjunction in terminatingStateExpressions)
        {
          var satisfied = false;
          foreach (var i in conjunction)
          {
            if (aps[i])
            {
              satisfied = true;
              break;
            }
          }
          if (!satisfied)
          {
            return false;
          }
        }
        return true;
      }
    }
  }
}
