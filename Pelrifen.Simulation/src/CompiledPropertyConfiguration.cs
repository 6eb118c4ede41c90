/*
 * Extends the shared property settings with compiled data for simulation: expression indices, the
 * comparison against a bound, and the target set and importance functions used for rare-event
 * simulation, including per-scheduler variants. The constructor copies every shared setting from a
 * PropertyConfiguration and takes the comparison bound, operator and nondeterminism resolution
 * from its PropertyInfo. Two methods decide whether two configurations agree on everything needed
 * to use one importance function, or one set of runs, between them. ClearImportanceFunctionInfo
 * drops the importance data again.
 */
using Pelrifen.Expressions;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Modularity;
using System;
using System.Linq;

namespace Pelrifen.Simulation
{
  internal sealed class CompiledPropertyConfiguration : PropertyConfigurationBase
  {
    public SimulationPropertyKinds PropertyKind;
    public Guid SimulationPropertyTypeId;
    public int[] StateExpressionIndices;
    public int[] JumpExpressionIndices;
    public int[] TimeConstraintIndices;
    public object RunEvaluatorData;
    public object RunEvaluatorSettings;
    public Rational ComparisonBound;
    public ComparisonOperator ComparisonOperator;
    public NondeterminismResolution NondeterminismResolution;
    public Formula TargetSetFormula;
    public int[] TargetSetLiteralOwners;
    public int[] TargetSetLiteralIndices;
    public ImportanceFunction IncompleteImportanceFunction;
    public ImportanceFunction FinalImportanceFunction;
    public int ImportanceFunctionMaxValue;
    public AnalysisDataSet ImportanceFunctionData;
    /// <summary>
    /// -1 means no importance expression; CanShareImportanceFunctionWith then falls back to
    /// comparing the target-set literals.
    /// </summary>
    public int ImportanceExpressionIndex = -1;

    public ImportanceFunction[] SchedulerIncompleteImportanceFunction;
    public ImportanceFunction[] SchedulerFinalImportanceFunction;
    public AnalysisDataSet[] SchedulerImportanceFunctionData;


    public CompiledPropertyConfiguration(PropertyConfiguration baseConfig)
      : base(baseConfig)
    {
      // Only these three values come from PropertyInfo; every other setting was copied by the base
      // copy constructor.
      this.ComparisonBound = baseConfig.PropertyInfo.ComparisonBound;
      this.ComparisonOperator = baseConfig.PropertyInfo.ComparisonOperator;
      this.NondeterminismResolution = baseConfig.PropertyInfo.NondeterminismResolution;
    }

    /// <summary>
    /// Resets the target set, the importance functions and their data, including the per-scheduler
    /// arrays, and sets the maximum importance to -1. ImportanceExpressionIndex and the shared
    /// settings are left unchanged.
    /// </summary>
    public void ClearImportanceFunctionInfo()
    {
      this.TargetSetFormula = null;
      this.TargetSetLiteralOwners = null;
      this.TargetSetLiteralIndices = null;
      this.IncompleteImportanceFunction = null;
      this.FinalImportanceFunction = null;
      this.ImportanceFunctionMaxValue = -1;
      this.ImportanceFunctionData = null;
      this.SchedulerIncompleteImportanceFunction = null;
      this.SchedulerFinalImportanceFunction = null;
      this.SchedulerImportanceFunctionData = null;
    }

    public bool CanShareImportanceFunctionWith(CompiledPropertyConfiguration other)
    {
      // Both sides must use some rare-event method and must agree on how importance and splitting
      // levels are computed, on the importance expression and on the target formula. When no
      // importance expression is used (index -1), the literal owner and index arrays must also
      // match element by element, so they must be non-null in that case. With an expression, the
      // literals are not compared.
      return this.RareEventSimulationMethod != RareEventSimulationMethod.None &&
             other.RareEventSimulationMethod != RareEventSimulationMethod.None &&
             this.ImportanceFunctionCalculation == other.ImportanceFunctionCalculation &&
             this.ImportanceFunctionPrecision == other.ImportanceFunctionPrecision &&
             this.SplittingLevelCalculation == other.SplittingLevelCalculation &&
             this.SplittingLevelCalculationParameter == other.SplittingLevelCalculationParameter &&
             this.ImportanceExpressionIndex == other.ImportanceExpressionIndex &&
             object.Equals(this.TargetSetFormula, other.TargetSetFormula) &&
             (
               this.ImportanceExpressionIndex != -1 ||
               (
                 this.TargetSetLiteralOwners.SequenceEqual(other.TargetSetLiteralOwners) &&
                 this.TargetSetLiteralIndices.SequenceEqual(other.TargetSetLiteralIndices)
               )
             );
    }

    /// <summary>
    /// Runs may be shared only between non-independent properties with identical run-generating
    /// settings; among the rare-event methods only None and Restart qualify, and not under smart or
    /// interruptible scheduler sampling.
    /// </summary>
    public bool CanShareRunsWith(CompiledPropertyConfiguration other)
    {
      return !this.IndependentRuns &&
             !other.IndependentRuns &&
             this.RareEventSimulationMethod == other.RareEventSimulationMethod &&
             (
               this.RareEventSimulationMethod == RareEventSimulationMethod.None ||
               this.RareEventSimulationMethod == RareEventSimulationMethod.Restart
             ) &&
             object.ReferenceEquals(this.IncompleteImportanceFunction, other.IncompleteImportanceFunction) &&
             this.BatchSize == other.BatchSize &&
             this.RNGType == other.RNGType &&
             this.MaxRunLength == other.MaxRunLength &&
             this.MaxCycleLength == other.MaxCycleLength &&
             this.Resolver == other.Resolver &&
             this.Scheduler == other.Scheduler &&
             this.SchedulerId == other.SchedulerId &&
             this.UseSchedulerSampling == other.UseSchedulerSampling &&
             this.SchedulerSamplingStrategy == other.SchedulerSamplingStrategy &&
             // Smart and interruptible sampling choose a scheduler for their first property only.
             (!this.UseSchedulerSampling || this.SchedulerSamplingStrategy is not (SchedulerSamplingStrategy.Smart or SchedulerSamplingStrategy.Interruptible)) &&
             this.SchedulerCount == other.SchedulerCount &&
             this.SchedulerIterationBudget == other.SchedulerIterationBudget &&
             object.Equals(this.STASchedulerClass, other.STASchedulerClass) &&
             this.LearningMethod == other.LearningMethod &&
             object.Equals(this.LearningConfiguration, other.LearningConfiguration) &&
             this.UseDistributedSchedulers == other.UseDistributedSchedulers;
    }
  }
}
