/*
 * Holds the settings shared by every property configuration: batching, random number generation,
 * run limits, estimation targets, nondeterminism resolution, scheduler sampling, rare-event
 * simulation and splitting, learning, and numeric integration and root finding. Name and Location
 * are fixed at construction and must be non-null. Every other setting is a public field set
 * afterwards. The protected copy constructor copies each field one by one, so a derived
 * configuration can start from another configuration's settings.
 */
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Simulation
{
  internal abstract class PropertyConfigurationBase
  {
    public readonly string Name;
    public readonly ILocation Location;
    /// <summary>
    /// BatchSize, RNGType, MaxRunLength, MaxCycleLength and most scheduler fields below must all be
    /// equal between two compiled configurations before CanShareRunsWith lets them share runs.
    /// </summary>
    public int BatchSize;
    public RNGType RNGType;
    public int Seed;
    public int MaxRunLength;
    public int MaxCycleLength;
    public bool IndependentRuns;
    /// <summary>
    /// Nullable, so a null value stays distinct from every evaluation method.
    /// </summary>
    public EvaluationMethod? EvaluationMethod;
    public long RunCount;
    public double Confidence;
    public double Width;
    public bool IsRelativeWidth;
    public Resolver Resolver;
    public Scheduler Scheduler;
    public int? SchedulerId;
    public bool UseSchedulerSampling;
    public SchedulerSamplingStrategy SchedulerSamplingStrategy;
    public int SchedulerCount;
    public int SchedulerIterationBudget;
    public bool CollectSchedulerResults;
    public int SchedulerSeed;
    public STASchedulerClass STASchedulerClass;
    public bool UseDistributedSchedulers;
    /// <summary>
    /// The importance and splitting fields from here on are compared by
    /// CanShareImportanceFunctionWith, which requires this method to be something other than None
    /// on both sides.
    /// </summary>
    public RareEventSimulationMethod RareEventSimulationMethod;
    public int RareEventSimulationMethodParameter;
    public ImportanceFunctionCalculation ImportanceFunctionCalculation;
    public double ImportanceFunctionPrecision;
    public SplittingLevelCalculation SplittingLevelCalculation;
    public int SplittingLevelCalculationParameter;
    public bool PerSchedulerLevels;
    public int? ImportanceExpressionInitialValue;
    public int? ImportanceExpressionTargetValue;
    public int RareEventSimulationEffort;
    /// <summary>Manual splitting: from importance Item1 on, Item2 splits.</summary>
    public (int, double)[] ManualSplittingLevels;
    public bool UsePartiallyObservingSchedulers;
    public string SchedulerTracingFolder;
    public LearningMethod LearningMethod;
    public LearningConfiguration LearningConfiguration;
    public NonlinearIntegrationMethod Integrator;
    public string IntegrationSpec;
    public RootFindingMethod RootFinding;
    public string RootFindingSpec;

    protected PropertyConfigurationBase(string name, ILocation location)
    {
      if (name == null)
        throw new ArgumentNullException(nameof(name));
      if (location == null)
        throw new ArgumentNullException(nameof(location));

      this.Name = name;
      this.Location = location;
    }

    /// <summary>
    /// Copies every field in declaration order; a new field must be added here as well, or
    /// configurations built from another one lose its value. Arrays such as ManualSplittingLevels
    /// are copied by reference, so both objects share the same array.
    /// </summary>
    protected PropertyConfigurationBase(PropertyConfigurationBase baseConfig)
    {
      this.Name = baseConfig.Name;
      this.Location = baseConfig.Location;
      this.BatchSize = baseConfig.BatchSize;
      this.RNGType = baseConfig.RNGType;
      this.Seed = baseConfig.Seed;
      this.MaxRunLength = baseConfig.MaxRunLength;
      this.MaxCycleLength = baseConfig.MaxCycleLength;
      this.IndependentRuns = baseConfig.IndependentRuns;
      this.EvaluationMethod = baseConfig.EvaluationMethod;
      this.RunCount = baseConfig.RunCount;
      this.Confidence = baseConfig.Confidence;
      this.Width = baseConfig.Width;
      this.IsRelativeWidth = baseConfig.IsRelativeWidth;
      this.Resolver = baseConfig.Resolver;
      this.Scheduler = baseConfig.Scheduler;
      this.SchedulerId = baseConfig.SchedulerId;
      this.UseSchedulerSampling = baseConfig.UseSchedulerSampling;
      this.SchedulerSamplingStrategy = baseConfig.SchedulerSamplingStrategy;
      this.SchedulerCount = baseConfig.SchedulerCount;
      this.SchedulerIterationBudget = baseConfig.SchedulerIterationBudget;
      this.CollectSchedulerResults = baseConfig.CollectSchedulerResults;
      this.SchedulerSeed = baseConfig.SchedulerSeed;
      this.STASchedulerClass = baseConfig.STASchedulerClass;
      this.UseDistributedSchedulers = baseConfig.UseDistributedSchedulers;
      this.RareEventSimulationMethod = baseConfig.RareEventSimulationMethod;
      this.RareEventSimulationMethodParameter = baseConfig.RareEventSimulationMethodParameter;
      this.ImportanceFunctionCalculation = baseConfig.ImportanceFunctionCalculation;
      this.ImportanceFunctionPrecision = baseConfig.ImportanceFunctionPrecision;
      this.SplittingLevelCalculation = baseConfig.SplittingLevelCalculation;
      this.SplittingLevelCalculationParameter = baseConfig.SplittingLevelCalculationParameter;
      this.PerSchedulerLevels = baseConfig.PerSchedulerLevels;
      this.ImportanceExpressionInitialValue = baseConfig.ImportanceExpressionInitialValue;
      this.ImportanceExpressionTargetValue = baseConfig.ImportanceExpressionTargetValue;
      this.RareEventSimulationEffort = baseConfig.RareEventSimulationEffort;
      this.ManualSplittingLevels = baseConfig.ManualSplittingLevels;
      this.UsePartiallyObservingSchedulers = baseConfig.UsePartiallyObservingSchedulers;
      this.SchedulerTracingFolder = baseConfig.SchedulerTracingFolder;
      this.LearningMethod = baseConfig.LearningMethod;
      this.LearningConfiguration = baseConfig.LearningConfiguration;
      this.Integrator = baseConfig.Integrator;
      this.IntegrationSpec = baseConfig.IntegrationSpec;
      this.RootFinding = baseConfig.RootFinding;
      this.RootFindingSpec = baseConfig.RootFindingSpec;
    }
  }
}
