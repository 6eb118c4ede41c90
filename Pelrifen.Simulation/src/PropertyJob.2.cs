/*
 * Runs the statistical evaluation of a group of compiled properties by posting simulation jobs to
 * a master and reacting to the batch results the master passes back. Start chooses one of three
 * paths from the first property's settings: rare-event simulation, scheduler sampling with one of
 * four strategies, or plain Monte Carlo simulation. Rare-event simulation first builds an
 * importance function and its splitting levels, then continues into one of the other two paths.
 * Each posted job is registered in three dictionaries. ProcessRunResult sends each batch result to
 * that job's task, and when the task says to stop, EndJob unregisters the job and runs its
 * completion callback, which chains to the next step. Results collect in per-property data sets,
 * which GetResults merges once the job is no longer active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation {
  /// <summary>
  /// Generic over the state struct so that the casts to AdHocImportanceFunction&lt;T&gt;,
  /// Network&lt;T&gt; and ImportanceFunction&lt;T&gt; below match the state type of the compiled
  /// network.
  /// </summary>
  internal sealed class PropertyJob<T> where T : struct, IState<T> {
    /// <summary>
    /// Called once a job posted by RunSimulations has ended, with the evaluators built for it and
    /// the scheduler id it ran under. The evaluators argument is null only where a caller passes
    /// null explicitly, as the failed per-scheduler level calculation does.
    /// </summary>
    private delegate void JobCallback(PropertyEvaluator[] evaluators, int? schedulerId);
    /// <summary>
    /// Phases of smart scheduler sampling. Preparation lasts until exploration or iteration starts,
    /// and the status text of that strategy switches on the current phase.
    /// </summary>
    private enum SmartSamplingPhases { Preparation, Exploration, Iteration, Estimation }

    private readonly Master master;
    private readonly int index;
    private readonly CompiledNetwork compiledNetwork;
    private readonly CompiledPropertyConfiguration[] properties;
    private readonly AnalysisDataSet[] propertyResults;
    private readonly int maxParallelism;
    private readonly bool collectDiagnostics;
    private readonly string experimentString;
    /// <summary>
    /// Seeded from the first property's seed, so the same seed and the same order of GetDefaultJob
    /// calls give the same job seeds.
    /// </summary>
    private readonly Random jobSeedRng;

    /// <summary>
    /// Set by Start and cleared by Stop. Completion callbacks check it to decide whether to post
    /// more work or wrap up, and PostJob uses it to refuse new jobs.
    /// </summary>
    private bool isActive;
    /// <summary>
    /// Set only when a path reaches its normal end with complete evaluators; a stopped run leaves
    /// it false.
    /// </summary>
    private bool isFinished;
    /// <summary>
    /// Set once rare-event preparation has succeeded, including the per-scheduler case where the
    /// levels are only computed later during sampling.
    /// </summary>
    private bool didLevelCalculation;
    /// <summary>
    /// Created by Start. Progress and Status read it, and every phase binds its own sub-states from
    /// it.
    /// </summary>
    private OperationState rootOperationState;

    /// <summary>
    /// Jobs by id, because a BatchResult names its job by id. This dictionary and the two below are
    /// always filled together in PostJob and emptied together in EndJob.
    /// </summary>
    private readonly Dictionary<int, SimulationJob> jobs = new Dictionary<int, SimulationJob>();
    private readonly Dictionary<SimulationJob, PropertyTask> jobTasks = new Dictionary<SimulationJob, PropertyTask>();
    private readonly Dictionary<SimulationJob, Action> jobCallbacks = new Dictionary<SimulationJob, Action>();

    /// <summary>
    /// Results that belong to the whole group rather than to one property; only the sequential and
    /// two-phase sampler adds one here, and only in diagnostics mode.
    /// </summary>
    private readonly List<AnalysisResult> globalResults = new List<AnalysisResult>();

    /// <summary>
    /// Validates its arguments and creates one labelled, empty data set per property. At least one
    /// property is required, because properties[0] supplies the settings for every job.
    /// </summary>
    public PropertyJob(Master master, int index, CompiledNetwork compiledNetwork, CompiledPropertyConfiguration[] properties, int maxParallelism, bool collectDiagnostics, string experimentString) {
      #region Contract
      if (master == null) {
        throw new ArgumentNullException(nameof(master));
      }
      if (index < 0) {
        throw new ArgumentOutOfRangeException(nameof(index));
      }
      if (compiledNetwork == null) {
        throw new ArgumentNullException(nameof(compiledNetwork));
      }
      if (properties == null) {
        throw new ArgumentNullException(nameof(properties));
      }
      if (properties.Length == 0) {
        throw new ArgumentException();
      }
      if (maxParallelism <= 0) {
        throw new ArgumentOutOfRangeException(nameof(maxParallelism));
      }
      #endregion
      this.master = master;
      this.index = index;
      this.compiledNetwork = compiledNetwork;
      this.properties = properties;
      this.propertyResults = new AnalysisDataSet[this.properties.Length];
      for (var i = 0; i < this.propertyResults.Length; i++) {
        // Placeholder data set holding only a label. It is replaced through MakePropertyDataSet
        // once an evaluator yields a property result.
        this.propertyResults[i] = new AnalysisDataSet("Property \"" + this.properties[i].Name + "\"");
      }
      this.maxParallelism = maxParallelism;
      this.collectDiagnostics = collectDiagnostics;
      this.experimentString = experimentString;
      this.jobSeedRng = new Random(properties[0].Seed);
    }

    public void Start() {
      #region Contract
      // A second Start is refused while the job is active.
      if (this.isActive) {
        throw new InvalidOperationException();
      }
      #endregion
      this.isActive = true;
      // Uses a default cancellation token; stopping goes through Stop and the isActive flag rather
      // than through this token.
      this.rootOperationState = new OperationState(default(CancellationToken), 0);
      // Rare-event settings take precedence over scheduler sampling, because
      // PerformRareEventSimulation itself moves on to scheduler sampling or Monte Carlo once the
      // importance function is ready. The "{0}" format passes phase text through unchanged.
      if (this.properties[0].RareEventSimulationMethod != RareEventSimulationMethod.None) {
        this.PerformRareEventSimulation(this.rootOperationState, "{0}");
      } else if (this.properties[0].UseSchedulerSampling) {
        this.PerformSchedulerSampling(this.rootOperationState, "{0}");
      } else {
        this.PerformMonteCarloSimulation(this.rootOperationState, "{0}");
      }
    }

    public void Stop() {
      #region Contract
      if (!this.isActive) {
        throw new InvalidOperationException();
      }
      #endregion
      // Cleared before the jobs are ended, so every callback run by EndJob sees the job as
      // inactive and wraps up instead of posting follow-up work.
      this.isActive = false;
      // Cancel running jobs.
      foreach (var job in this.jobs.Values.ToList()) {
        this.EndJob(job);
      }
    }

    public bool ProcessRunResult(BatchResult result) {
      // Results for ids that are not registered, for example ones arriving after EndJob removed
      // their job, are ignored and reported as not to be continued.
      if (!this.jobs.ContainsKey(result.Job)) {
        return false;
      }
      var job = this.jobs[result.Job];
      // The task folds the batch into its evaluators or counters and returns whether more batches
      // are wanted; that answer goes back to the caller as well.
      bool shouldContinue = this.jobTasks[job](result);
      if (!shouldContinue) {
        this.EndJob(job);
      }
      return shouldContinue;
    }
    /// <summary>
    /// Stops the job at the master, unregisters it, and only then runs its completion callback.
    /// That way the callback sees the job gone and is free to post new jobs.
    /// </summary>
    private void EndJob(SimulationJob job) {
      this.master.TerminateSimulationJob(job);
      // The callback is read before the entries are removed, because afterwards the lookup would
      // fail.
      var callback = this.jobCallbacks[job];
      this.jobCallbacks.Remove(job);
      this.jobTasks.Remove(job);
      this.jobs.Remove(job.Id);
      callback();
    }

    public AnalysisDataSet GetResults() {
      #region Contract
      // Results can only be read once the job is inactive, that is, before Start or after Stop.
      if (this.isActive) {
        throw new InvalidOperationException();
      }
      #endregion
      AnalysisDataSet result;
      // With a single property, its data set is flattened into the returned one, so the global
      // results sit next to the property's own results.
      if (this.properties.Length == 1) {
        // When the property has a headline result, it is kept as the headline and filtered out of
        // the result list so it does not appear twice.
        if (this.propertyResults[0].Property != null) {
          result = new AnalysisDataSet(
            this.propertyResults[0].Property,
            this.propertyResults[0].PropertyResult,
            this.propertyResults[0].Results.Where(pr => pr != this.propertyResults[0].PropertyResult).Concat(this.globalResults),
            this.propertyResults[0].DataSets
          );
        } else {
          result = new AnalysisDataSet(
            this.propertyResults[0].Label,
            this.propertyResults[0].Results.Concat(this.globalResults),
            this.propertyResults[0].DataSets
          );
        }
      } else {
        // Builds a label that names every property in quotes, with the last name joined by "and".
        var label = this.properties.Take(this.properties.Length - 1).Select(p => p.Name).Implode(", ", "Properties ", "\"", "\"", " and \"" + this.properties[this.properties.Length - 1].Name + "\"");
        // Properties whose data set has neither results nor nested data sets are left out of the
        // combined result.
        var relevantPropertyResults = this.propertyResults.Where(pr => pr.Results.Any() || pr.DataSets.Any());
        result = new AnalysisDataSet(
          label,
          this.globalResults,
          relevantPropertyResults
        );
      }
      // The importance function description of the first property is attached once, whichever
      // branch built the result.
      if (this.properties[0].ImportanceFunctionData != null) {
        result.AddDataSet(this.properties[0].ImportanceFunctionData);
      }
      // Per-scheduler importance function data is only reported in diagnostics mode. Null slots
      // (schedulers never dispatched) and empty data sets are skipped.
      if (this.collectDiagnostics) {
        if (this.properties[0].SchedulerImportanceFunctionData != null) {
          foreach (var sds in this.properties[0].SchedulerImportanceFunctionData) {
            if (sds == null) {
              continue;
            }
            if (sds.Results.Any() || sds.DataSets.Any()) {
              result.AddDataSet(sds);
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Finds the lowest and highest values of the importance expression and rebuilds the ad-hoc
    /// importance function over that range. The bounds come from configured initial and target
    /// values when both are set, and otherwise from sample runs that report importance bounds. The
    /// callback gets true on success and false when the job became inactive.
    /// </summary>
    private void CreateAdHocImportanceFunction(string statusFormat, OperationState operationState, Action<bool> callback) {
      int runCount = 0;
      int? minValue = null;
      int? maxValue = null;
      var property = this.properties[0];
      var statusCallbackDisposer = (IDisposable)null;
      // With both bounds configured, no job is posted and runCount stays 0, so the "Target search
      // runs" result is left out.
      if (property.ImportanceExpressionInitialValue.HasValue && property.ImportanceExpressionTargetValue.HasValue) {
        minValue = property.ImportanceExpressionInitialValue;
        maxValue = property.ImportanceExpressionTargetValue;
        CreateAdHocImportanceFunction_Finish();
        return;
      }
      // Only the first property's evaluator data is sent, because only the importance bounds of
      // these runs are used.
      var job = this.GetDefaultJob(1);
      job.CollectImportanceBounds = true;
      job.RunEvaluatorData = new[] { job.RunEvaluatorData[0] };
      job.RareEventSimulationMethod = RareEventSimulationMethod.None;
      // Without a fixed scheduler, nondeterminism is resolved uniformly with the ASAP scheduler,
      // so the search needs no scheduler setup.
      if (!job.SchedulerId.HasValue) {
        job.Resolver = Resolver.Uniform;
        job.Scheduler = Scheduler.ASAP;
        job.STASchedulerClass = null;
        job.UseDistributedSchedulers = false;
      }
      job.RNGType = RNGType.MersenneTwister;
      statusCallbackDisposer = operationState.SetStatusCallback(() => statusFormat.FormatWith("searching for target states" + (runCount <= 1 ? string.Empty : ": " + runCount.FormatWith() + " sample run" + (runCount == 1 ? string.Empty : "s") + " done")));
      this.PostJob(job, new PropertyTask(result => {
        // The bound from the initial state only ever lowers the minimum, and the target-set bound
        // only ever raises the maximum.
        var bounds = (ImportanceBoundsBatchResult)result;
        if (bounds.InitialStateImportance.HasValue) {
          minValue = minValue.HasValue ? Math.Min(minValue.Value, bounds.InitialStateImportance.Value) : bounds.InitialStateImportance.Value;
        }
        if (bounds.TargetSetImportance.HasValue) {
          // The target bound is the largest target-set importance seen across runs.
          maxValue = maxValue.HasValue ? Math.Max(maxValue.Value, bounds.TargetSetImportance.Value) : bounds.TargetSetImportance.Value;
        }
        // Keeps asking for batches while fewer than 1000 runs are done, or while either bound is
        // missing, or while the minimum is not strictly below the maximum. With batch size 100 the
        // earliest stop is after the tenth batch; if by then no target state was seen, or min
        // equals max, sampling goes on until these hold or Stop ends the job.
        return (runCount += job.BatchSize) < 1000 || !minValue.HasValue || !maxValue.HasValue || !(minValue.Value < maxValue.Value);
      }), CreateAdHocImportanceFunction_Finish);
      // Runs either directly when both bounds are configured, or as the job's completion callback
      // once the bound search ends.
      void CreateAdHocImportanceFunction_Finish() {
        // Stop also ends the search job, and this branch reports that as failure so no levels are
        // calculated.
        if (!this.isActive) {
          operationState.MarkCompleted();
          callback(false);
          return;
        }
        property.ImportanceFunctionData = new AnalysisDataSet("Importance function");
        property.ImportanceFunctionData.AddResult(new AnalysisResult("Type", "Ad-hoc monolithic"));
        if (runCount != 0) {
          property.ImportanceFunctionData.AddResult(new AnalysisResult("Target search runs", runCount));
        }
        // Stores the width of the range rather than the upper bound. For an initial value of 3 and
        // a target of 10 this is 7, so the level arrays below get 8 entries.
        property.ImportanceFunctionMaxValue = maxValue.Value - minValue.Value;
        // Expects the incomplete function to be the ad-hoc kind. The replacement keeps its
        // expression index, levels and splits and adds the bounds just found.
        var adHocImportanceFunction1 = (AdHocImportanceFunction<T>)property.IncompleteImportanceFunction;
        property.IncompleteImportanceFunction = new AdHocImportanceFunction<T>(adHocImportanceFunction1.ImportanceExpressionIndex, minValue.Value, maxValue.Value, adHocImportanceFunction1.Levels, adHocImportanceFunction1.Splits);
        statusCallbackDisposer?.Dispose();
        operationState.Progress = 1f;
        operationState.MarkCompleted();
        callback(true);
      }
    }

    /// <summary>
    /// Computes splitting levels for either the monolithic importance function (schedulerIndex -1)
    /// or one scheduler's slot. The static methods finish synchronously; the other two post jobs
    /// and report through CalculateLevels_Finish.
    /// </summary>
    private void CalculateLevels(int? schedulerId, int schedulerIndex, string statusFormat, OperationState operationState, Action<bool> callback) {
      var property = this.properties[0];
      switch (property.SplittingLevelCalculation) {
      case SplittingLevelCalculation.StaticNumber:
      case SplittingLevelCalculation.StaticWidth:
        operationState.Status = statusFormat.FormatWith("determining levels");
        // Static levels need no simulation, so the operation state is completed right here.
        GetStaticLevels(schedulerId, schedulerIndex, property);
        operationState.Progress = 1f;
        operationState.MarkCompleted();
        CalculateLevels_Finish(success: true);
        break;
      case SplittingLevelCalculation.SequentialMonteCarlo:
        GetSequentialMonteCarloLevels(schedulerId, schedulerIndex, statusFormat, operationState, CalculateLevels_Finish);
        break;
      case SplittingLevelCalculation.ExpectedSuccess:
        GetExpectedSuccessLevels(schedulerId, schedulerIndex, statusFormat, operationState, CalculateLevels_Finish);
        break;
      default:
        throw new NotImplementedException();
      }
      void CalculateLevels_Finish(bool success) {
        // Failure or deactivation is passed on without recording a level count.
        if (!this.isActive || !success) {
          callback(false);
          return;
        }
        if (schedulerIndex == -1) {
          // TargetLevel is zero-based, so one is added to report the number of levels.
          property.ImportanceFunctionData.AddResult(new AnalysisResult("Levels", property.FinalImportanceFunction.TargetLevel + 1));
          if (this.collectDiagnostics) {
            property.FinalImportanceFunction.GetDiagnostics(property.ImportanceFunctionData);
          }
        } else {
          property.SchedulerImportanceFunctionData[schedulerIndex].AddResult(new AnalysisResult("Levels", property.SchedulerFinalImportanceFunction[schedulerIndex].TargetLevel + 1));
          if (this.collectDiagnostics) {
            property.SchedulerFinalImportanceFunction[schedulerIndex].GetDiagnostics(property.SchedulerImportanceFunctionData[schedulerIndex]);
          }
        }
        callback(true);
      }
    }

    /// <summary>
    /// Maps every importance value 0..max to a level. Static number spreads the range over the
    /// given number of bands: with max 10 and parameter 4 the band width is 2.5, so value 10 falls
    /// in level 4, giving five levels 0..4. Static width uses integer division: with max 10 and
    /// parameter 3, values 9 and 10 fall in level 3. The function is public and static, so it works
    /// on the passed configuration only.
    /// </summary>
    public static void GetStaticLevels(int? schedulerId, int schedulerIndex, CompiledPropertyConfiguration property) {
      var levels = new int[property.ImportanceFunctionMaxValue + 1];
      for (var i = 0; i < levels.Length; i++) {
        if (property.SplittingLevelCalculation == SplittingLevelCalculation.StaticNumber) {
          levels[i] = (int)(i / ((double)property.ImportanceFunctionMaxValue / property.SplittingLevelCalculationParameter));
        } else {
          levels[i] = i / property.SplittingLevelCalculationParameter;
        }
      }
      // One split factor per level, so the array length is the last importance value's level plus
      // one.
      var splits = new int[levels[levels.Length - 1] + 1];
      for (var i = 0; i < splits.Length; i++) {
        // RESTART uses its method parameter as the split factor on every level; every other method
        // splits in two.
        splits[i] = property.RareEventSimulationMethod == RareEventSimulationMethod.Restart ? property.RareEventSimulationMethodParameter : 2;
      }
      if (schedulerIndex == -1) {
        property.ImportanceFunctionData.AddResult(new AnalysisResult("Level calc. method", "Static " + (property.SplittingLevelCalculation == SplittingLevelCalculation.StaticNumber ? "number" : "width") + " (" + property.SplittingLevelCalculationParameter.FormatWith() + ")"));
        // The final function replaces the incomplete one, and the incomplete one is cleared so
        // later jobs carry only the final function.
        property.FinalImportanceFunction = property.IncompleteImportanceFunction.SetLevelsAndSplits(levels, splits);
        property.IncompleteImportanceFunction = null;
      } else {
        property.SchedulerImportanceFunctionData[schedulerIndex].AddResult(new AnalysisResult("Level calc. method", "Static " + (property.SplittingLevelCalculation == SplittingLevelCalculation.StaticNumber ? "number" : "width") + " (" + property.SplittingLevelCalculationParameter.FormatWith() + ")"));
        property.SchedulerFinalImportanceFunction[schedulerIndex] = property.SchedulerIncompleteImportanceFunction[schedulerIndex].SetLevelsAndSplits(levels, splits);
        property.SchedulerIncompleteImportanceFunction[schedulerIndex] = null;
      }
    }

    /// <summary>
    /// Picks a split factor per importance value so that, in expectation, the configured number of
    /// runs move on to the next value. Level-up probabilities are measured first (99% of progress),
    /// then turned into levels and splits (1%).
    /// </summary>
    private void GetExpectedSuccessLevels(int? schedulerId, int schedulerIndex, string statusFormat, OperationState operationState, Action<bool> callback) {
      var property = this.properties[0];
      // Add method information.
      (schedulerIndex == -1 ? property.ImportanceFunctionData : property.SchedulerImportanceFunctionData[schedulerIndex]).AddResult(new AnalysisResult("Level calc. method", "Expected success (" + property.SplittingLevelCalculationParameter.FormatWith() + ")"));
      var stepOperationState = operationState.Bind(new[] { .99f, .01f });
      this.GetLevelUpProbabilities(schedulerId, schedulerIndex, statusFormat, stepOperationState[0], delegate (double[] levelUpProb) {
        if (!this.isActive || levelUpProb == null) {
          operationState.MarkCompleted();
          callback(false);
          return;
        }
        var levels = new int[property.ImportanceFunctionMaxValue + 1];
        double carry = 0;
        for (var i = 0; i < levels.Length - 1; i++) {
          // Split factor = parameter / probability; a measured probability of 0 or less gives
          // factor 1, that is, no split.
          var value = levelUpProb[i] <= 0 ? 1 : property.SplittingLevelCalculationParameter / levelUpProb[i];
          // The rounding remainder carries forward so that rounding errors do not build up. With
          // parameter 1 and probabilities 0.5, 1 and 0.3, the factors are 2, 1 and round(3.33) = 3
          // with 0.33 carried to the next value. Math.Round rounds halves to even, so 2.5 becomes
          // 2 with 0.5 carried.
          value += carry;
          levels[i] = Math.Max(1, (int)Math.Round(value));
          carry = value - levels[i];
        }
        // The last importance value is the target and never splits.
        levels[levels.Length - 1] = 1;
        var levels1 = new int[property.ImportanceFunctionMaxValue + 1];
        var count = 0;
        for (var i = 0; i < levels1.Length; i++) {
          // A new level starts at each value whose factor is not 1. Factors [2,1,3,1] give levels
          // [1,1,2,2].
          levels1[i] = levels[i] == 1 ? count : ++count;
        }
        // Level 0 gets split 1, then each non-one factor in order; for the example above splits
        // become [1,2,3].
        var splits = new int[levels1[levels1.Length - 1] + 1];
        splits[0] = 1;
        count = 0;
        for (var i = 0; i < levels1.Length; i++) {
          if (levels[i] != 1) {
            splits[++count] = levels[i];
          }
        }
        if (schedulerIndex == -1) {
          property.FinalImportanceFunction = property.IncompleteImportanceFunction.SetLevelsAndSplits(levels1, splits);
          property.IncompleteImportanceFunction = null;
        } else {
          property.SchedulerFinalImportanceFunction[schedulerIndex] = property.SchedulerIncompleteImportanceFunction[schedulerIndex].SetLevelsAndSplits(levels1, splits);
          property.SchedulerIncompleteImportanceFunction[schedulerIndex] = null;
        }
        stepOperationState[1].Progress = 1f;
        stepOperationState[1].MarkCompleted();
        operationState.MarkCompleted();
        callback(true);
      });
    }
    /// <summary>
    /// Estimates, for each importance value, the probability that a run at that value reaches the
    /// next one. It posts fixed-effort sweeps that use a one-level-per-value function, averages the
    /// per-sweep estimates, and hands the array to the callback. Null is passed on setup errors, on
    /// deactivation, and when fewer than two sweeps reached the target.
    /// </summary>
    private void GetLevelUpProbabilities(int? schedulerId, int schedulerIndex, string statusFormat, OperationState operationState, Action<double[]> callback) {
      var property = this.properties[0];
      // Create a network to get the initial state's importance value.
      T initialState;
      ImportanceFunction<T> importanceFunction;
      try {
        // A concrete network instance is needed only to get the initial state and to prepare the
        // importance function for it. The three caught exception types are reported to the master
        // as errors for this job.
        var network = (Network<T>)compiledNetwork.Instantiate(strictFloats: true);
        network.GetInitialState(new Random(), out initialState);
        importanceFunction = (ImportanceFunction<T>)(schedulerIndex == -1 ? property.IncompleteImportanceFunction : property.SchedulerIncompleteImportanceFunction[schedulerIndex]);
        importanceFunction.Prepare(network);
      } catch (ExplorationException ex) {
        master.ProcessError(index, string.Empty, ex.Message, Severity.Error, null);
        operationState.MarkCompleted();
        callback(null);
        return;
      } catch (OverflowException) {
        master.ProcessError(index, string.Empty, "Value out of range (overflow).", Severity.Error, null);
        operationState.MarkCompleted();
        callback(null);
        return;
      } catch (IndexOutOfRangeException) {
        master.ProcessError(index, string.Empty, "Array index out of range.", Severity.Error, null);
        operationState.MarkCompleted();
        callback(null);
        return;
      }
      var initialStateImportance = importanceFunction.GetImportanceValue(ref initialState);
      var levelUpProb = new double[property.ImportanceFunctionMaxValue + 1];
      // Importance values below the initial state's value are already behind the run, so their
      // level-up probability is taken as 1.
      for (var i = 0; i < initialStateImportance; i++) {
        levelUpProb[i] = 1;
      }
      // Dummy levels give every value at or above the initial importance its own level and map
      // lower values to level 0. With max 4 and initial importance 1, levels are [0,0,1,2,3] and
      // splits [1,2,2,2].
      var dummyLevels = new int[property.ImportanceFunctionMaxValue + 1];
      var dummySplits = new int[property.ImportanceFunctionMaxValue + 1 - initialStateImportance];
      for (var i = 0; i < dummyLevels.Length; i++) {
        dummyLevels[i] = Math.Max(0, i - initialStateImportance);
        if (i >= initialStateImportance) {
          dummySplits[i - initialStateImportance] = 2;
        }
      }
      dummySplits[0] = 1;
      // The dummy function is stored in the slot the levels are being computed for, so that later
      // steps start from it.
      var incompleteImportanceFunction = property.IncompleteImportanceFunction.SetLevelsAndSplits(dummyLevels, dummySplits);
      if (schedulerIndex == -1) {
        property.IncompleteImportanceFunction = incompleteImportanceFunction;
      } else {
        property.SchedulerIncompleteImportanceFunction[schedulerIndex] = incompleteImportanceFunction;
      }
      var job = this.GetDefaultJob(1);
      job.GetLevelUpProbabilities = true;
      job.RunEvaluatorData = new[] { job.RunEvaluatorData[0] };
      // Small batches of two sweeps, each run with fixed effort 256 per level.
      job.BatchSize = 2;
      job.RareEventSimulationMethod = RareEventSimulationMethod.FixedEffort;
      job.RareEventSimulationMethodParameter = 256;
      job.IncompleteImportanceFunction = incompleteImportanceFunction;
      job.SchedulerId = schedulerId;
      if (!schedulerId.HasValue) {
        job.Resolver = Resolver.Uniform;
        job.Scheduler = Scheduler.ASAP;
        job.STASchedulerClass = null;
        job.UseDistributedSchedulers = false;
      }
      job.RNGType = RNGType.MersenneTwister;
      var runCount = 0;
      var successCount = 0;
      operationState.Status = statusFormat.FormatWith("determining levels");
      operationState.SetStatusCallback(() => statusFormat.FormatWith("determining levels" + (runCount == 0 ? string.Empty : ": " + runCount.FormatWith() + " sweep" + (runCount == 1 ? string.Empty : "s") + " done")));
      this.PostJob(job, new PropertyTask(result => {
        var levelUpProbabilitiesResult = (LevelUpProbabilitiesBatchResult)result;
        for (var i = 0; i < levelUpProbabilitiesResult.LevelUpProbabilities.Length; i++) {
          // Observation 0 of each sweep is non-zero and not NaN when the sweep reached the target
          // set.
          var reachedTargetSet = levelUpProbabilitiesResult.Observations[0][i];
          if (!double.IsNaN(reachedTargetSet) && reachedTargetSet != 0) {
            successCount++;
          }
          runCount++;
          var levelUpProb1 = levelUpProbabilitiesResult.LevelUpProbabilities[i];
          for (var j = initialStateImportance; j < levelUpProb.Length; j++) {
            // Running mean over all sweeps so far: new = old + (x - old) / runCount. The per-sweep
            // array starts at the initial importance, hence the offset in the index.
            levelUpProb[j] = levelUpProb[j] + (levelUpProb1[j - initialStateImportance] - levelUpProb[j]) / runCount;
          }
        }
        // Sweeps continue until eight of them reached the target.
        return successCount < 8;
      }), () => {
        // Reached when the job ended early, for example through Stop. Fewer than two successful
        // sweeps give too little data, so failure is reported.
        if (!this.isActive || successCount < 2) {
          operationState.MarkCompleted();
          callback(null);
          return;
        }
        (schedulerIndex == -1 ? property.ImportanceFunctionData : property.SchedulerImportanceFunctionData[schedulerIndex]).AddResult(new AnalysisResult("Level calc. sweeps", runCount));
        operationState.Progress = 1f;
        operationState.MarkCompleted();
        callback(levelUpProb);
      });
    }

    /// <summary>
    /// Lets a posted job find levels and splits with a sequential Monte Carlo search using
    /// parameters n and k, then installs them into the monolithic or per-scheduler importance
    /// function.
    /// </summary>
    private void GetSequentialMonteCarloLevels(int? schedulerId, int schedulerIndex, string statusFormat, OperationState operationState, Action<bool> callback) {
      var property = this.properties[0];
      // Decide on parameters.
      var n = property.SplittingLevelCalculationParameter;
      // k is n divided by the split factor, and at least 1. For n 100 it is 20 with RESTART
      // parameter 5, and 50 with the default factor 2; n 1 gives k 1.
      var k = Math.Max(1, n / (property.RareEventSimulationMethod == RareEventSimulationMethod.Restart ? property.RareEventSimulationMethodParameter : 2));
      // Add method information.
      (schedulerIndex == -1 ? property.ImportanceFunctionData : property.SchedulerImportanceFunctionData[schedulerIndex]).AddResult(new AnalysisResult("Level calc. method", "Sequential Monte Carlo (n\u2009=\u2009" + n.FormatWith() + ", k\u2009=\u2009" + k.FormatWith() + ")"));
      // Prepare a job.
      var job = this.GetDefaultJob(1, 1);
      job.SequentialMonteCarloN = n;
      job.SequentialMonteCarloK = k;
      job.RunEvaluatorData = new[] { job.RunEvaluatorData[0] };
      job.ImportanceFunctionMaxValue = property.ImportanceFunctionMaxValue;
      job.RareEventSimulationMethod = RareEventSimulationMethod.None;
      // For the monolithic case the job keeps the incomplete function set by GetDefaultJob; a
      // scheduler slot needs its own.
      if (schedulerIndex != -1) {
        job.IncompleteImportanceFunction = property.SchedulerIncompleteImportanceFunction[schedulerIndex];
      }
      job.SchedulerId = schedulerId;
      if (!schedulerId.HasValue) {
        job.Resolver = Resolver.Uniform;
        job.Scheduler = Scheduler.ASAP;
        job.STASchedulerClass = null;
        job.UseDistributedSchedulers = false;
      }
      job.RNGType = RNGType.MersenneTwister;
      int[] levels = null, splits = null;
      int runCount = 0;
      var statusCallbackDisposer = operationState.SetStatusCallback(() => statusFormat.FormatWith("determining levels" + (runCount == 0 ? string.Empty : ": " + runCount.FormatWith() + " sequence" + (runCount == 1 ? string.Empty : "s") + " done")));
      this.PostJob(job, new PropertyTask(result => {
        var levelsResult = (ImportanceLevelsBatchResult)result;
        levels = levelsResult.Levels;
        splits = levelsResult.Splits;
        runCount = levelsResult.RunCount;
        // Batches continue until one comes back with levels; the run count reported with it
        // replaces the previous one.
        return levels == null;
      }), () => {
        // Without levels, for instance after Stop, the calculation fails and nothing is installed.
        if (!this.isActive || levels == null) {
          operationState.MarkCompleted();
          callback(false);
          return;
        }
        if (schedulerIndex == -1) {
          property.ImportanceFunctionData.AddResult(new AnalysisResult("Level calc. sequences", runCount));
          property.FinalImportanceFunction = property.IncompleteImportanceFunction.SetLevelsAndSplits(levels, splits);
          property.IncompleteImportanceFunction = null;
        } else {
          property.SchedulerImportanceFunctionData[schedulerIndex].AddResult(new AnalysisResult("Level calc. sequences", runCount));
          property.SchedulerFinalImportanceFunction[schedulerIndex] = property.SchedulerIncompleteImportanceFunction[schedulerIndex].SetLevelsAndSplits(levels, splits);
          property.SchedulerIncompleteImportanceFunction[schedulerIndex] = null;
        }
        statusCallbackDisposer?.Dispose();
        operationState.Progress = 1f;
        operationState.MarkCompleted();
        callback(true);
      });
    }

    /// <summary>
    /// Prepares the importance function of the first property, by an ad-hoc bound search and/or a
    /// monolithic level calculation, and then starts scheduler sampling or Monte Carlo simulation.
    /// With per-scheduler levels, the level calculation is left to the sequential sampler, which
    /// runs it for each scheduler.
    /// </summary>
    private void PerformRareEventSimulation(OperationState operationState, string statusFormat) {
      var property = this.properties[0];
      for (var i = 1; i < this.properties.Length; i++) {
        // Only the first property's importance function is used, so the others drop theirs.
        this.properties[i].ClearImportanceFunctionInfo();
      }
      // Share of progress out of 100 for preparation. It is 0.1 when there is no ad-hoc search and
      // no level-calculation job to wait for, 2.5 with per-scheduler levels, and 5 otherwise.
      float adHocOptimizationWeight = this.properties[0].ImportanceExpressionIndex == -1 && (this.properties[0].PerSchedulerLevels || this.properties[0].SplittingLevelCalculation == SplittingLevelCalculation.StaticNumber || this.properties[0].SplittingLevelCalculation == SplittingLevelCalculation.StaticWidth) ? 0.1f : (this.properties[0].PerSchedulerLevels ? 2.5f : 5);
      var stepOperationStates = operationState.Bind(new[] { adHocOptimizationWeight, 100 - adHocOptimizationWeight });
      // Monolithic preparations.
      if (this.properties[0].ImportanceExpressionIndex == -1) {
        if (property.PerSchedulerLevels) {
          stepOperationStates[0].Progress = 1;
          stepOperationStates[0].MarkCompleted();
          PerformSchedulerSampling_DoTheSamplingNow(success: true);
        } else {
          CalculateLevels(this.properties[0].SchedulerId, -1, statusFormat, stepOperationStates[0], PerformSchedulerSampling_DoTheSamplingNow);
        }
      } else {
        // Inside the preparation share, the bound search weighs 0.9. Level calculation weighs 2.1
        // for the job-based methods and 0.1 for the static ones.
        var monolithicStepOperationStates = stepOperationStates[0].Bind(new[] { .9f, this.properties[0].SplittingLevelCalculation == SplittingLevelCalculation.SequentialMonteCarlo || this.properties[0].SplittingLevelCalculation == SplittingLevelCalculation.ExpectedSuccess ? 2.1f : .1f });
        this.CreateAdHocImportanceFunction(statusFormat, monolithicStepOperationStates[0], success => {
          if (!success) {
            PerformSchedulerSampling_DoTheSamplingNow(false);
          } else {
            if (property.PerSchedulerLevels) {
              monolithicStepOperationStates[1].Progress = 1;
              monolithicStepOperationStates[1].MarkCompleted();
              PerformSchedulerSampling_DoTheSamplingNow(true);
            } else {
              this.CalculateLevels(property.SchedulerId, -1, statusFormat, monolithicStepOperationStates[1], success2 => {
                // The preparation state is completed here, because its two sub-states are bound to
                // it.
                stepOperationStates[0].MarkCompleted();
                PerformSchedulerSampling_DoTheSamplingNow(success2);
              });
            }
          }
        });
      }
      // Continues into the sampling phase with the remaining progress share, unless preparation
      // failed or the job was stopped.
      void PerformSchedulerSampling_DoTheSamplingNow(bool success) {
        if (!this.isActive || !success) {
          operationState.MarkCompleted();
          return;
        }
        this.didLevelCalculation = true;
        if (this.properties[0].UseSchedulerSampling) {
          this.PerformSchedulerSampling(stepOperationStates[1], statusFormat);
        } else {
          this.PerformMonteCarloSimulation(stepOperationStates[1], statusFormat);
        }
      }
    }

    /// <summary>
    /// Dispatches on the sampling strategy. Smart and interruptible sampling reject rare-event
    /// simulation with per-scheduler levels, because only the sequential and two-phase sampler
    /// fills the per-scheduler importance functions.
    /// </summary>
    private void PerformSchedulerSampling(OperationState operationState, string statusFormat) {
      switch (this.properties[0].SchedulerSamplingStrategy) {
      case SchedulerSamplingStrategy.Sequential:
      case SchedulerSamplingStrategy.TwoPhase:
        this.PerformSequentialOrTwoPhaseSchedulerSampling(operationState, statusFormat);
        break;
      case SchedulerSamplingStrategy.Smart:
        if (properties[0].RareEventSimulationMethod != RareEventSimulationMethod.None && properties[0].PerSchedulerLevels) {
          throw new InvalidOperationException();
        }
        this.PerformSmartSchedulerSampling(operationState, statusFormat);
        break;
      case SchedulerSamplingStrategy.Interruptible:
        if (properties[0].RareEventSimulationMethod != RareEventSimulationMethod.None && properties[0].PerSchedulerLevels) {
          throw new InvalidOperationException();
        }
        this.PerformInterruptibleSchedulerSampling(operationState, statusFormat);
        break;
      default:
        throw new InvalidOperationException();
      }
    }
    /// <summary>
    /// Repeats batches until the job is stopped. Each batch runs m fresh schedulers with n runs
    /// each and picks the best, then reruns that one and the best so far with full evaluators and
    /// keeps the better of the two. Runs per scheduler are the iteration budget divided by m but at
    /// least 16: budget 1000 and 100 schedulers give 10, raised to 16.
    /// </summary>
    private void PerformInterruptibleSchedulerSampling(OperationState operationState, string statusFormat) {
      operationState.Status = statusFormat.FormatWith("preparing");
      var property = this.properties[0];
      var m = property.SchedulerCount;
      var n = Math.Max(16, property.SchedulerIterationBudget / m);
      var schedulersInFlight = 0;
      var schedulersToDo = 0;
      var batchDoneCount = 0;
      var totalRunCount = 0L;
      var currentBestId = -1;
      var currentBestResult = double.NaN;
      var currentBestMetaPropertyResult = (AnalysisResult)null;
      var currentBestMetaResults = (IEnumerable<AnalysisResult>)null;
      var currentBestMetaData = (IEnumerable<AnalysisDataSet>)null;
      var bestId = -1;
      var bestResult = double.NaN;
      var statusLock = new object();
      var isExploring = true;
      var doneRunCount = 0L;
      var inFlightProgressDict = new Dictionary<int, Func<float>>();
      var inFlightStatusDict = new Dictionary<int, Func<long>>();
      // Status shows the best estimate so far, then either the exploration progress of the current
      // batch or the run count of its estimation part.
      var statusCallbackDisposer = operationState.SetStatusCallback(() => {
        lock (statusLock) {
          var schedulersOverall = m;
          var schedulersDone = (m - schedulersToDo - schedulersInFlight);
          var inFlightDoneRunCount = doneRunCount + inFlightStatusDict.Sum(vc => vc.Value());
          var e = isExploring;
          var b = batchDoneCount;
          var cr = currentBestResult;
          return statusFormat.FormatWith((double.IsNaN(cr) ? string.Empty : "best at " + cr.FormatWith("G4") + ", ") + (e ? "batch " + (b + 1).FormatWith() + ": " + schedulersDone.FormatWith() + "/" + schedulersOverall.FormatWith() + " schedulers, " + inFlightDoneRunCount.FormatWith() + " runs done (" + n.FormatWith() + " per scheduler)" : "batch " + b.FormatWith() + ": estimating, " + inFlightDoneRunCount.FormatWith() + " runs done"));
        }
      });
      // Scheduler ids come from the scheduler seed, so the same seed gives the same sequence of
      // ids.
      var schedulerSeedGenerator = new Random(property.SchedulerSeed);
      var schedulerSeedSet = new HashSet<int>();
      var schedulerSeeds = default(List<int>);
      startBestScheduler();
      // Starts jobs while undispatched schedulers remain and the parallelism limit allows. It
      // returns true when nothing is in flight, which callers take as the end of the batch.
      bool startBestSchedulerBatch(JobCallback callback) {
        for (; schedulersToDo - schedulersInFlight > 0 && schedulersInFlight < this.maxParallelism; schedulersToDo--, schedulersInFlight++) {
          var schedulerId = schedulerSeeds.Last();
          schedulerSeeds.RemoveAt(schedulerSeeds.Count - 1);
          // Each scheduler's evaluator stops after exactly n runs, and the batch size is capped at
          // n so a single batch cannot go past it.
          var pprg = RunSimulations(callback, schedulerId, 1, jobWeight: 1, overrideJob: job => {
            job.BatchSize = Math.Min(job.BatchSize, n);
            return job;
          }, overrideEvaluator: i => {
            if (!property.PropertyKind.HasFlag(SimulationPropertyKinds.Probability)) {
              return new FixedNumberOfRunsValueEvaluator(1, n, this.properties[i].NondeterminismResolution, false, this.properties[i].ComparisonBound, this.properties[i].ComparisonOperator);
            } else {
              return new FixedNumberOfRunsProbabilityEvaluator(1, n, this.properties[i].NondeterminismResolution, false, this.properties[i].ComparisonBound, this.properties[i].ComparisonOperator);
            }
          });
          lock (statusLock) {
            inFlightProgressDict.Add(schedulerId, pprg.Item1);
            inFlightStatusDict.Add(schedulerId, pprg.Item2);
          }
        }
        return schedulersInFlight == 0;
      }
      void startBestScheduler() {
        var currentBatch = batchDoneCount;
        // Ids lie in 1..int.MaxValue, and the set keeps them distinct within a batch.
        while (schedulerSeedSet.Count < m) {
          schedulerSeedSet.Add(schedulerSeedGenerator.Next(int.MaxValue) + 1);
        }
        schedulerSeeds = schedulerSeedSet.ToList();
        schedulerSeedSet.Clear();
        schedulersInFlight = 0;
        schedulersToDo = m;
        startBestSchedulerBatch(processBestSchedulerResult);
        // "Forget" the running evaluations from before.
        bestResult = double.NaN;
        bestId = -1;
        void processBestSchedulerResult(PropertyEvaluator[] evaluators, int? schedulerId) {
          schedulersInFlight--;
          var evaluator = evaluators != null ? evaluators[0] : null;
          if (evaluator != null && evaluator.IsFinished) { // May be null on cancellation.
            totalRunCount += evaluator.ObservationCount;
            var result = evaluator.CurrentEstimate;
            lock (statusLock) {
              // The first finished scheduler of a batch becomes its best; later ones replace it
              // only if better in the direction of the nondeterminism resolution.
              if (bestId == -1 || property.NondeterminismResolution == NondeterminismResolution.Maximum && bestResult < result || property.NondeterminismResolution == NondeterminismResolution.Minimum && bestResult > result) {
                bestResult = result;
                bestId = schedulerId.Value;
              }
              inFlightProgressDict.Remove(schedulerId.Value);
              doneRunCount += inFlightStatusDict[schedulerId.Value]();
              inFlightStatusDict.Remove(schedulerId.Value);
            }
          }
          if (currentBatch == batchDoneCount) { // Ignore callbacks from previous batches.
            // The exploration part ends when the job is inactive or when the last in-flight
            // scheduler has reported.
            if (!this.isActive || startBestSchedulerBatch(processBestSchedulerResult)) {
              // First part of this batch is done.
              lock (statusLock) {
                isExploring = false;
                batchDoneCount++;
              }
              if (this.isActive) {
                // Second part of this batch.
                startBestProbabilityScheduler();
              } else {
                PerformSchedulerSampling_Finish();
              }
            }
          }
        }
      }
      // Second part of a batch. It reruns the batch's best scheduler and, if there is one, the
      // best scheduler so far, using the default evaluators, and m is set to 1 or 2 for the status
      // text.
      void startBestProbabilityScheduler() {
        lock (statusLock) {
          doneRunCount = 0;
          inFlightProgressDict.Clear();
          inFlightStatusDict.Clear();
          schedulersInFlight = currentBestId == -1 ? 1 : 2;
          schedulersToDo = 0;
          m = schedulersInFlight;
        }
        var bestEvaluator = (PropertyEvaluator)null;
        // Run X runs on previous and current best and see if we find even better parameters.
        var pprg = this.RunSimulations(prpp, bestId, schedulersInFlight);
        var pprg2 = currentBestId == -1 ? default(Pair<Func<float>, Func<long>>) : this.RunSimulations(prpp, currentBestId, schedulersInFlight);
        lock (statusLock) {
          inFlightProgressDict.Add(bestId, pprg.Item1);
          inFlightStatusDict.Add(bestId, pprg.Item2);
          if (currentBestId != -1) {
            inFlightProgressDict.Add(currentBestId, pprg2.Item1);
            inFlightStatusDict.Add(currentBestId, pprg2.Item2);
          }
        }
        void prpp(PropertyEvaluator[] evaluators, int? schedulerId) {
          schedulersInFlight--;
          var evaluator = evaluators != null ? evaluators[0] : null;
          // Only evaluators that collected observations count here; unlike the exploration part,
          // they need not be finished.
          if (evaluator != null && evaluator.ObservationCount != 0) {
            totalRunCount += evaluator.ObservationCount;
            var result = evaluator.CurrentEstimate;
            lock (statusLock) {
              if (schedulerId.Value == currentBestId) {
                currentBestResult = result;
              } else {
                bestResult = result;
                bestEvaluator = evaluator;
              }
              inFlightProgressDict.Remove(schedulerId.Value);
              doneRunCount += inFlightStatusDict[schedulerId.Value]();
              inFlightStatusDict.Remove(schedulerId.Value);
              if (schedulersInFlight == 0) {
                // Once both reruns are back, the batch best replaces the best so far when there is
                // none yet or when it is better. Its property result, results and data are kept
                // for the final report.
                if (bestEvaluator != null && (currentBestId == -1 || (property.NondeterminismResolution == NondeterminismResolution.Maximum && currentBestResult < bestResult || property.NondeterminismResolution == NondeterminismResolution.Minimum && currentBestResult > bestResult))) {
                  currentBestResult = bestResult;
                  currentBestId = bestId;
                  currentBestMetaPropertyResult = bestEvaluator.GetPropertyResult();
                  currentBestMetaResults = bestEvaluator.GetResults();
                  currentBestMetaData = bestEvaluator.GetData();
                }
              }
            }
          }
          // Once both reruns have reported, the next batch starts with the full scheduler count,
          // or the sampling finishes if the job was stopped.
          if (schedulersInFlight == 0) {
            if (this.isActive) {
              // Start another probability and potentially scheduler batch.
              lock (statusLock) {
                isExploring = true;
                m = property.SchedulerCount;
              }
              startBestScheduler();
            } else {
              PerformSchedulerSampling_Finish();
            }
          }
        }
      }
      // Reports the best scheduler so far. When stopped during a batch's second part,
      // batchDoneCount already counts that batch, so one is subtracted: three completed
      // exploration parts while in the second part give two full batches times the scheduler
      // count.
      void PerformSchedulerSampling_Finish() {
        if (currentBestId != -1) {
          this.propertyResults[0] = this.propertyResults[0].MakePropertyDataSet(currentBestMetaPropertyResult);
          foreach (var result in currentBestMetaResults) {
            this.propertyResults[0].AddResult(result);
          }
          this.propertyResults[0].AddResult(new AnalysisResult("Total runs used", totalRunCount));
          foreach (var result in currentBestMetaData) {
            this.propertyResults[0].AddDataSet(result);
          }
          this.propertyResults[0].AddResult(new AnalysisResult("Schedulers sampled", (batchDoneCount - (isExploring ? 0 : 1)) * property.SchedulerCount));
          if (this.collectDiagnostics) {
            this.propertyResults[0].AddResult(new AnalysisResult("Scheduler sampling batches", batchDoneCount - (isExploring ? 0 : 1)));
          }
          this.propertyResults[0].AddResult(new AnalysisResult("Best scheduler", currentBestId));
        }
        statusCallbackDisposer.Dispose();
        this.isFinished = true;
        operationState.Status = "done";
        operationState.Progress = 1;
        operationState.MarkCompleted();
      }
    }
    /// <summary>
    /// Halving scheme over schedulers. An optional exploration samples about sqrt(budget)
    /// schedulers with as many runs each. Then each iteration gives every surviving scheduler n
    /// more runs, keeps the better half, and doubles n, until one scheduler is left. That one is
    /// finally estimated with the property's default evaluator.
    /// </summary>
    private void PerformSmartSchedulerSampling(OperationState operationState, string statusFormat) {
      operationState.Status = statusFormat.FormatWith("preparing");
      var property = this.properties[0];
      var phase = SmartSamplingPhases.Preparation;
      var iteration = 0;
      var totalRunCount = 0L;
      var n = 0;
      var m = 0;
      var schedulersInFlight = 0;
      int schedulersToDo = 0, iterationPhaseStartingSchedulers = -1;
      // Exploration runs only for probability properties without a fixed scheduler count.
      var doExploration = property.SchedulerCount == 0 && property.PropertyKind.HasFlag(SimulationPropertyKinds.Probability);
      long maxNumberOfRunsPerScheduler;
      var b = property.SchedulerIterationBudget;
      var bestId = -1;
      var bestResult = double.NaN;
      // Cap on runs per scheduler: the configured run count, else the Okamoto run count for an
      // absolute-width probability, else the iteration budget.
      maxNumberOfRunsPerScheduler = property.RunCount;
      if (maxNumberOfRunsPerScheduler == 0) {
        if (property.PropertyKind.HasFlag(SimulationPropertyKinds.Probability) && !property.IsRelativeWidth) {
          maxNumberOfRunsPerScheduler = OkamotoEvaluator.CalculateNumberOfRuns(property.Confidence == 0 ? 0 : 1 - property.Confidence, property.Width, 1);
        } else {
          // No bound available, just use budget.
          maxNumberOfRunsPerScheduler = b;
        }
      }
      var statusLock = new object();
      var doneRunCount = 0L;
      var inFlightProgressDict = new Dictionary<int, Func<float>>();
      var inFlightStatusDict = new Dictionary<int, Func<long>>();
      var progressCallbackDisposer = operationState.SetProgressCallback(() => {
        lock (statusLock) {
          if (iterationPhaseStartingSchedulers == -1) {
            return 0;
          }
          var r = iteration + (doExploration && phase != SmartSamplingPhases.Exploration ? 1 : 0);
          // Total rounds are the whole part of log2 of the starting scheduler count, plus one for
          // exploration when used, plus one for estimation. 64 starting schedulers without
          // exploration give 7 rounds, and halfway through iteration 2 progress is (2 + 0.5) / 7.
          var totalIterationCount = (Math.ILogB(iterationPhaseStartingSchedulers) + (doExploration ? 1 : 0)) + (1);
          var currentBatchOverall = m;
          float currentBatchDone = (m - schedulersToDo - schedulersInFlight);
          var inFlightDoneProgress = inFlightProgressDict.Sum(vp => vp.Value());
          currentBatchDone += inFlightDoneProgress;
          var ret = (r + (currentBatchDone / currentBatchOverall)) / (totalIterationCount);
          return (float)ret;
        }
      });
      var statusCallbackDisposer = operationState.SetStatusCallback(() => {
        lock (statusLock) {
          var schedulersOverall = m;
          var schedulersDone = (m - schedulersToDo - schedulersInFlight);
          var inFlightDoneRunCount = doneRunCount + inFlightStatusDict.Sum(vc => vc.Value());
          string s;
          switch (phase) {
          case SmartSamplingPhases.Preparation:
            s = "preparing";
            break;
          case SmartSamplingPhases.Exploration:
            s = "exploration: " + schedulersDone.FormatWith() + "/" + schedulersOverall.FormatWith() + " schedulers, " + (double.IsNaN(bestResult) ? string.Empty : "best at " + bestResult.FormatWith("G4") + ", ") + inFlightDoneRunCount.FormatWith() + " runs done (" + Math.Min(n, maxNumberOfRunsPerScheduler).FormatWith() + " per scheduler)";
            break;
          case SmartSamplingPhases.Iteration:
            s = "iteration " + (iteration + 1).FormatWith() + ": " + schedulersDone.FormatWith() + "/" + schedulersOverall.FormatWith() + " schedulers, " + (double.IsNaN(bestResult) ? string.Empty : "best at " + bestResult.FormatWith("G4") + ", ") + inFlightDoneRunCount.FormatWith() + " runs done (" + Math.Min(n, maxNumberOfRunsPerScheduler).FormatWith() + " per scheduler)";
            break;
          case SmartSamplingPhases.Estimation:
            s = "estimation: " + inFlightDoneRunCount.FormatWith() + " runs done";
            break;
          default:
            throw new InvalidOperationException();
          }
          return statusFormat.FormatWith(s);
        }
      });
      var schedulerSeedGenerator = new Random(property.SchedulerSeed);
      var schedulerSeedSet = new HashSet<int>();
      var schedulerSeeds = default(List<int>);
      var explorationPhaseDone = false;
      if (doExploration) {
        // Exploration phase with Ns = Nr = sqrt(n).
        lock (statusLock) {
          // Budget 1000 gives 32 schedulers with 32 runs each.
          n = (int)Math.Ceiling(Math.Sqrt(b));
          m = n;
          phase = SmartSamplingPhases.Exploration;
        }
        while (schedulerSeedSet.Count < m) {
          schedulerSeedSet.Add(schedulerSeedGenerator.Next(int.MaxValue) + 1);
        }
        schedulerSeeds = schedulerSeedSet.ToList();
        schedulerSeedSet.Clear();
        schedulersInFlight = 0;
        schedulersToDo = m;
        startBestSchedulerBatch(processExplorationResult);
      } else {
        startIterationPhase();
      }
      // Same dispatch as the interruptible sampler: start jobs within the parallelism limit,
      // return true once nothing is in flight. Runs per scheduler are the smaller of n and the run
      // cap.
      bool startBestSchedulerBatch(JobCallback callback) {
        while (schedulersToDo - schedulersInFlight > 0 && schedulersInFlight < this.maxParallelism) {
          var schedulerId = schedulerSeeds.Last();
          schedulerSeeds.RemoveAt(schedulerSeeds.Count - 1);
          var pprg = this.RunSimulations(callback, schedulerId, 1, jobWeight: 1, overrideJob: job => {
            job.BatchSize = Math.Min(job.BatchSize, n);
            return job;
          }, overrideEvaluator: i => {
            if (!property.PropertyKind.HasFlag(SimulationPropertyKinds.Probability)) {
              return new FixedNumberOfRunsValueEvaluator(1, Math.Min(n, maxNumberOfRunsPerScheduler), this.properties[i].NondeterminismResolution, false, this.properties[i].ComparisonBound, this.properties[i].ComparisonOperator);
            } else {
              return new FixedNumberOfRunsProbabilityEvaluator(1, Math.Min(n, maxNumberOfRunsPerScheduler), this.properties[i].NondeterminismResolution, false, this.properties[i].ComparisonBound, this.properties[i].ComparisonOperator);
            }
          });
          lock (statusLock) {
            inFlightProgressDict.Add(schedulerId, pprg.Item1);
            inFlightStatusDict.Add(schedulerId, pprg.Item2);
          }
          schedulersToDo--;
          schedulersInFlight++;
        }
        return schedulersInFlight == 0;
      }
      // Tracks the best exploration estimate; NaN means none yet. When dispatch is exhausted, the
      // iteration phase starts.
      void processExplorationResult(PropertyEvaluator[] evaluators, int? schedulerId) {
        schedulersInFlight--;
        var evaluator = evaluators != null ? evaluators[0] : null;
        if (evaluator != null && evaluator.IsFinished) {
          totalRunCount += evaluator.ObservationCount;
          var result = evaluator.CurrentEstimate;
          lock (statusLock) {
            if (double.IsNaN(bestResult) || (property.NondeterminismResolution == NondeterminismResolution.Maximum && bestResult < result || property.NondeterminismResolution == NondeterminismResolution.Minimum && bestResult > result)) {
              bestResult = result;
              bestId = schedulerId.Value;
            }
            inFlightProgressDict.Remove(schedulerId.Value);
            doneRunCount += inFlightStatusDict[schedulerId.Value]();
            inFlightStatusDict.Remove(schedulerId.Value);
          }
        }
        if (!explorationPhaseDone) {
          if (!this.isActive || startBestSchedulerBatch(processExplorationResult)) {
            explorationPhaseDone = true;
            if (this.isActive) {
              startIterationPhase();
            }
          }
        }
      }
      // Sets the iteration's scheduler count m and runs per scheduler n. After exploration with
      // best estimate p > 0, n = ceil(1/p), about one success per scheduler per round, and m =
      // ceil(budget/n), with the explored best carried over. Budget 1000 and p = 0.01 give n 100
      // and m 10. Otherwise m is the budget with n = 1, or the configured scheduler count with n =
      // ceil(budget/m).
      void startIterationPhase() {
        // "Ns = n / 2; Nr = 2 Nr".
        lock (statusLock) {
          phase = SmartSamplingPhases.Iteration;
          iteration = 0;
          doneRunCount = 0L;
          inFlightProgressDict.Clear();
          inFlightStatusDict.Clear();
          // Consider the previous best and find an appropriate run count.
          if (!double.IsNaN(bestResult) && bestResult != 0) {
            n = (int)Math.Ceiling(1 / bestResult);
            m = (b + n - 1) / n;
            schedulerSeedSet.Add(bestId);
            bestResult = double.NaN;
            bestId = -1;
          } else if (property.SchedulerCount == 0) {
            // Calculate a Ns for Nr = 1, for use in Mitzenmacher style iterations.
            m = b;
            n = 1;
          } else {
            m = property.SchedulerCount;
            n = (b + m - 1) / m;
          }
          iterationPhaseStartingSchedulers = m;
        }
        // We may need some new schedulers if optimum is n > 1.
        while (schedulerSeedSet.Count < m) {
          schedulerSeedSet.Add(schedulerSeedGenerator.Next(int.MaxValue) + 1);
        }
        schedulerSeeds = schedulerSeedSet.ToList();
        schedulerSeedSet = null; // Don't use any more.
        // Running estimate per scheduler, starting at 0 and merged after each round.
        var localSchedulerValues = schedulerSeeds.ToDictionary(id => id, id => 0d);
        var schedulerRunCount = 0L;
        startIterationBatch();
        void startIterationBatch() {
          schedulersInFlight = 0;
          schedulersToDo = m;
          var iterationPhaseDone = false;
          startBestSchedulerBatch(prpp);
          void prpp(PropertyEvaluator[] evaluators, int? schedulerId) {
            schedulersInFlight--;
            var evaluator = evaluators != null ? evaluators[0] : null;
            if (evaluator != null && evaluator.IsFinished) {
              totalRunCount += evaluator.ObservationCount;
              var result = evaluator.CurrentEstimate;
              // Weighted merge of the previous runs of this scheduler and the n new ones. Four
              // earlier runs at 0.25 and eight new at 0.5 give 4/12 x 0.25 + 8/12 x 0.5 = 0.417.
              // schedulerRunCount equals the runs each survivor has had so far.
              var schedulerValue = localSchedulerValues[schedulerId.Value] = (double)schedulerRunCount / (schedulerRunCount + n) * localSchedulerValues[schedulerId.Value] + ((double)n / (schedulerRunCount + n)) * result;
              lock (statusLock) {
                // The current best scheduler's own new value always replaces the best value, even
                // when it got worse.
                if (double.IsNaN(bestResult) || bestId == schedulerId.Value || (property.NondeterminismResolution == NondeterminismResolution.Maximum && bestResult < schedulerValue || property.NondeterminismResolution == NondeterminismResolution.Minimum && bestResult > schedulerValue)) {
                  bestId = schedulerId.Value;
                  bestResult = schedulerValue;
                }
                inFlightProgressDict.Remove(schedulerId.Value);
                doneRunCount += inFlightStatusDict[schedulerId.Value]();
                inFlightStatusDict.Remove(schedulerId.Value);
              }
            }
            if (!iterationPhaseDone) {
              if (!this.isActive || startBestSchedulerBatch(prpp)) {
                iterationPhaseDone = true;
                if (this.isActive) {
                  var sortedValues = localSchedulerValues.ToArray();
                  // Sorts worst first: ascending values when maximising, descending when
                  // minimising.
                  Array.Sort(sortedValues, (kvp1, kvp2) => (property.NondeterminismResolution == NondeterminismResolution.Maximum ? 1 : -1) * kvp1.Value.CompareTo(kvp2.Value));
                  var half = m / 2;
                  // Removes from the front of the sorted array until half remain. With m 5 and
                  // half 2, entries 0, 1 and 2 are removed.
                  while (localSchedulerValues.Count > half) {
                    localSchedulerValues.Remove(sortedValues[m - localSchedulerValues.Count].Key);
                  }
                  schedulerSeeds = localSchedulerValues.Keys.ToList();
                  schedulerRunCount += n;
                  lock (statusLock) {
                    iteration++;
                    doneRunCount = 0L;
                    inFlightProgressDict.Clear();
                    inFlightStatusDict.Clear();
                    m = half;
                    n *= 2;
                  }
                  // A single survivor moves on to estimation; otherwise the next round runs the
                  // survivors with twice the runs.
                  if (m == 1) {
                    // Estimation phase.
                    startEstimationPhase();
                  } else {
                    startIterationBatch();
                  }
                }
              }
            }
          }
        }
      }
      // Runs the last survivor with the property's default evaluator and records its results as
      // the property's result.
      void startEstimationPhase() {
        lock (statusLock) {
          phase = SmartSamplingPhases.Estimation;
          doneRunCount = 0L;
          inFlightProgressDict.Clear();
          inFlightStatusDict.Clear();
          schedulersToDo = 0;
          schedulersInFlight = 1;
        }
        var pprg = this.RunSimulations(babab, schedulerSeeds[0], 1);
        lock (statusLock) {
          inFlightProgressDict.Add(schedulerSeeds[0], pprg.Item1);
          inFlightStatusDict.Add(schedulerSeeds[0], pprg.Item2);
        }
        void babab(PropertyEvaluator[] evaluators, int? schedulerId) {
          // Results are recorded only for a finished evaluator, but the callbacks and the
          // operation state are closed down in every case.
          if (evaluators != null && evaluators[0].IsFinished) {
            var evaluator = evaluators[0];
            var propertyResult = evaluator.GetPropertyResult();
            if (propertyResult != null) {
              this.propertyResults[0] = this.propertyResults[0].MakePropertyDataSet(propertyResult);
            }
            foreach (var result in evaluator.GetResults()) {
              this.propertyResults[0].AddResult(result);
            }
            this.propertyResults[0].AddResult(new AnalysisResult("Total runs used", totalRunCount));
            foreach (var result in evaluator.GetData()) {
              this.propertyResults[0].AddDataSet(result);
            }
            // Counts the schedulers at the start of iteration, not those of exploration.
            this.propertyResults[0].AddResult(new AnalysisResult("Schedulers sampled", iterationPhaseStartingSchedulers));
            if (collectDiagnostics) {
              this.propertyResults[0].AddResult(new AnalysisResult("Scheduler sampling iterations", iteration));
            }
            this.propertyResults[0].AddResult(new AnalysisResult("Best scheduler", schedulerId.Value));
          }
          progressCallbackDisposer.Dispose();
          statusCallbackDisposer.Dispose();
          isFinished = true;
          operationState.Status = "done";
          operationState.Progress = 1;
          operationState.MarkCompleted();
        }
      }
    }
    /// <summary>
    /// Samples the configured number of schedulers. Sequential mode gives each job evaluators that
    /// see the full scheduler count, so a property's evaluator can declare its scheduler test
    /// finished before all schedulers ran. Two-phase mode runs each scheduler on its own, then
    /// reruns the best scheduler of each property. With per-scheduler levels, each scheduler first
    /// gets its own level calculation.
    /// </summary>
    private void PerformSequentialOrTwoPhaseSchedulerSampling(OperationState operationState, string statusFormat) {
      var propertySchedulerCount = this.properties[0].SchedulerCount;
      var twoPhase = this.properties[0].SchedulerSamplingStrategy == SchedulerSamplingStrategy.TwoPhase;
      var schedulersInFlight = 0;
      var schedulersToDo = propertySchedulerCount;
      var schedulerResults = new List<Pair<int, PropertyEvaluator[]>>(propertySchedulerCount);
      var statusLock = new object();
      var doneRunCount = 0L;
      var phaseTwoDone = -1;
      var inFlightProgressDict = new Dictionary<int, Func<float>>();
      var inFlightStatusDict = new Dictionary<int, Func<long>>();
      var inFlightLevelsDict = new Dictionary<int, OperationState>();
      var progressCallbackDisposer = operationState.SetProgressCallback(() => {
        lock (statusLock) {
          float p1 = schedulerResults.Count;
          if (phaseTwoDone != -1) {
            p1 += phaseTwoDone;
          }
          p1 += inFlightProgressDict.Sum(vc => vc.Value());
          // Progress counts finished schedulers, phase-two properties and in-flight fractions,
          // over the scheduler count plus, in two-phase mode, the property count.
          return p1 / (propertySchedulerCount + (twoPhase ? this.properties.Length : 0));
        }
      });
      var statusCallbackDisposer = operationState.SetStatusCallback(() => {
        lock (statusLock) {
          long inFlightDoneRunCount = doneRunCount + inFlightStatusDict.Sum(vc => vc.Value());
          return statusFormat.FormatWith(phaseTwoDone == -1 ? schedulerResults.Count.FormatWith() + "/" + propertySchedulerCount.FormatWith() + " schedulers, " + inFlightDoneRunCount.FormatWith() + " runs done" : phaseTwoDone.FormatWith() + "/" + this.properties.Length.FormatWith() + " best schedulers, " + inFlightDoneRunCount.FormatWith() + " runs done");
        }
      });
      var schedulerSeedGenerator = new Random(properties[0].SchedulerSeed);
      var schedulerSeedSet = new HashSet<int>();
      while (schedulerSeedSet.Count < propertySchedulerCount) {
        schedulerSeedSet.Add(schedulerSeedGenerator.Next(int.MaxValue) + 1);
      }
      var schedulerSeeds = schedulerSeedSet.ToList();
      if (collectDiagnostics) {
        // In diagnostics mode, ids are sorted descending; since dispatch takes from the end,
        // schedulers run in ascending id order, independent of HashSet ordering.
        schedulerSeeds.Sort((int a, int b) => a == b ? 0 : b < a ? -1 : 1);
      }
      var schedulerIndices = new Dictionary<int, int>();
      var perSchedulerLevels = this.properties[0].RareEventSimulationMethod != RareEventSimulationMethod.None && this.properties[0].PerSchedulerLevels;
      if (perSchedulerLevels) {
        this.properties[0].SchedulerIncompleteImportanceFunction = new ImportanceFunction[propertySchedulerCount];
        this.properties[0].SchedulerFinalImportanceFunction = new ImportanceFunction[propertySchedulerCount];
        this.properties[0].SchedulerImportanceFunctionData = new AnalysisDataSet[propertySchedulerCount];
      }
      var phaseOneProcessed = false;
      var phaseTwoProcessed = false;
      // Per property, the index in schedulerResults of the result at which its evaluator declared
      // the scheduler test finished.
      var isSchedulerTestFinished = new int?[this.properties.Length];
      var totalRunCount = new long[this.properties.Length];
      var phaseTwoMapping = (Dictionary<int, List<int>>)null;
      var phaseTwoResults = (PropertyEvaluator[])null;
      startMoreWork();
      bool startMoreWork() {
        while (schedulersToDo - schedulersInFlight > 0 && schedulersInFlight < this.maxParallelism) {
          // Zero-based dispatch order, used as the slot in the per-scheduler arrays.
          var schedulerIndex = propertySchedulerCount - schedulerSeeds.Count;
          var schedulerId = schedulerSeeds.Last();
          schedulerSeeds.RemoveAt(schedulerSeeds.Count - 1);
          schedulerIndices.Add(schedulerId, schedulerIndex);
          if (!perSchedulerLevels) {
            proceed(true);
          } else {
            // Copy optimal target importance function down.
            this.properties[0].SchedulerIncompleteImportanceFunction[schedulerIndex] = this.properties[0].IncompleteImportanceFunction;
            this.properties[0].SchedulerImportanceFunctionData[schedulerIndex] = new AnalysisDataSet("Scheduler " + schedulerId.FormatWith());
            var inFlightLevelsState = new OperationState(operationState.CancellationToken, 0);
            lock (statusLock) {
              inFlightLevelsDict.Add(schedulerId, inFlightLevelsState);
            }
            CalculateLevels(schedulerId: schedulerId, schedulerIndex: schedulerIndex, "{0}", inFlightLevelsState, proceed);
          }
          schedulersToDo--;
          schedulersInFlight++;
          // After a failed level calculation, the scheduler is reported as finished with no
          // evaluators, so the in-flight counter stays balanced.
          void proceed(bool success) {
            lock (statusLock) {
              inFlightLevelsDict.Remove(schedulerId);
            }
            if (!success) {
              SchedulerSampling_InFlightProcess(evaluators: null, schedulerId);
              return;
            }
            // In sequential mode the evaluator is told the full scheduler count; in two-phase mode
            // each scheduler is evaluated on its own.
            var pprg = RunSimulations(callback: SchedulerSampling_InFlightProcess, schedulerId: schedulerId, twoPhase ? 1 : propertySchedulerCount, jobWeight: 1, overrideJob: job => {
              if (perSchedulerLevels) {
                job.IncompleteImportanceFunction = null;
                job.FinalImportanceFunction = this.properties[0].SchedulerFinalImportanceFunction[schedulerIndex];
              }
              return job;
            });
            lock (statusLock) {
              inFlightProgressDict.Add(schedulerId, pprg.Item1);
              inFlightStatusDict.Add(schedulerId, pprg.Item2);
            }
          }
        }
        return schedulersInFlight == 0;
      }
      void SchedulerSampling_InFlightProcess(PropertyEvaluator[] evaluators, int? schedulerId) {
        schedulersInFlight--;
        if (evaluators != null) {
          if (evaluators.All(e => e.IsFinished)) { // May be null or incomplete on cancellation.
            for (var j = 0; j < this.properties.Length; j++) {
              // In sequential mode a property stops collecting run counts once its scheduler test
              // has finished.
              if (twoPhase || !isSchedulerTestFinished[j].HasValue) {
                totalRunCount[j] += evaluators[j].ObservationCount;
                if (evaluators[j].IsSchedulerTestFinished) {
                  // Records the index this result gets when it is added below.
                  isSchedulerTestFinished[j] = schedulerResults.Count;
                }
              }
            }
            lock (statusLock) {
              schedulerResults.Add(Pair.Create(schedulerId.Value, evaluators));
              inFlightProgressDict.Remove(schedulerId.Value);
              doneRunCount += inFlightStatusDict[schedulerId.Value]();
              inFlightStatusDict.Remove(schedulerId.Value);
            }
          }
        }
        if (!phaseOneProcessed) {
          // Phase one ends when the job is inactive, when in sequential mode every property's
          // scheduler test has finished, or when nothing is in flight anymore.
          if (!this.isActive || (!twoPhase && isSchedulerTestFinished.All(istf => istf.HasValue)) || startMoreWork()) {
            phaseOneProcessed = true;
            if (twoPhase && this.isActive) {
              startPhaseTwo();
            } else if (!twoPhase) {
              startPhaseTwoOrFinish();
            }
          }
        }
      }
      void startPhaseTwo() {
        if (schedulerResults.Count != 0) {
          lock (statusLock) {
            phaseTwoDone = 0; // Start reporting PT progress.
          }
          phaseTwoMapping = new Dictionary<int, List<int>>();
          phaseTwoResults = new PropertyEvaluator[this.properties.Length];
          for (var i = 0; i < this.properties.Length; i++) {
            // Picks each property's best scheduler by estimate. Properties sharing the same best
            // scheduler are grouped into one job with a property subset.
            var bestResultScheduler = this.properties[i].NondeterminismResolution == NondeterminismResolution.Maximum ? schedulerResults.ArgMax(pep => pep.Item2[i].CurrentEstimate) : schedulerResults.ArgMin(pep => pep.Item2[i].CurrentEstimate);
            if (!phaseTwoMapping.ContainsKey(bestResultScheduler.Item1)) {
              phaseTwoMapping.Add(bestResultScheduler.Item1, new List<int>());
            }
            phaseTwoMapping[bestResultScheduler.Item1].Add(i);
          }
          foreach (var kvp in phaseTwoMapping) {
            // The evaluators come back in the order of the subset, which p2process maps back to
            // property indices through the same list.
            var pprg = this.RunSimulations(p2process, kvp.Key, 1, kvp.Value.ToArray(), 1, overrideJob: j => {
              if (this.properties[0].RareEventSimulationMethod != RareEventSimulationMethod.None && perSchedulerLevels) {
                j.IncompleteImportanceFunction = null;
                // Reuses the level-calculated function of that scheduler, found by its dispatch
                // index.
                j.FinalImportanceFunction = this.properties[0].SchedulerFinalImportanceFunction[schedulerIndices[kvp.Key]];
              }
              return j;
            });
            lock (statusLock) {
              inFlightProgressDict.Add(kvp.Key, pprg.Item1);
              inFlightStatusDict.Add(kvp.Key, pprg.Item2);
            }
          }
          void p2process(PropertyEvaluator[] evaluators2, int? schedulerId2) {
            var pt = phaseTwoMapping[schedulerId2.Value];
            for (var i2 = 0; i2 < pt.Count; i2++) {
              phaseTwoResults[pt[i2]] = evaluators2[i2];
              totalRunCount[pt[i2]] += evaluators2[i2].ObservationCount;
            }
            lock (statusLock) {
              phaseTwoDone += pt.Count; // Report PT progress.
              inFlightProgressDict.Remove(schedulerId2.Value);
              doneRunCount += inFlightStatusDict[schedulerId2.Value]();
              inFlightStatusDict.Remove(schedulerId2.Value);
            }
            if (!phaseTwoProcessed) {
              // Finishes once every property has its phase-two result, or once the job was
              // stopped.
              if (phaseTwoDone == this.properties.Length || !this.isActive) {
                phaseTwoProcessed = true;
                startPhaseTwoOrFinish();
              }
            }
          }
        }
      }
      // Records each property's chosen evaluator: the phase-two rerun in two-phase mode, the
      // result at which the scheduler test finished, or else the best estimate over all
      // schedulers. Finished is set only when all schedulers returned or every test finished.
      void startPhaseTwoOrFinish() {
        if (schedulerResults.Count != 0) { // Can be empty on cancellation.
          for (var i = 0; i < this.properties.Length; i++) {
            PropertyEvaluator evaluator;
            int bestResultSchedulerId;
            if (twoPhase) {
              evaluator = phaseTwoResults[i];
              bestResultSchedulerId = phaseTwoMapping.First(kvp => kvp.Value.Contains(i)).Key;
            } else if (isSchedulerTestFinished[i].HasValue) {
              var bestResultScheduler = schedulerResults[isSchedulerTestFinished[i].Value];
              evaluator = bestResultScheduler.Item2[i];
              bestResultSchedulerId = bestResultScheduler.Item1;
            } else {
              var bestResultScheduler = this.properties[i].NondeterminismResolution == NondeterminismResolution.Maximum ? schedulerResults.ArgMax(pes => pes.Item2[i].CurrentEstimate) : schedulerResults.ArgMin(pes => pes.Item2[i].CurrentEstimate);
              evaluator = bestResultScheduler.Item2[i];
              bestResultSchedulerId = bestResultScheduler.Item1;
            }
            if (evaluator != null) {
              var propertyResult = evaluator.GetPropertyResult();
              if (propertyResult != null) {
                this.propertyResults[i] = this.propertyResults[i].MakePropertyDataSet(propertyResult);
              }
              foreach (var result in evaluator.GetResults()) {
                this.propertyResults[i].AddResult(result);
              }
              this.propertyResults[i].AddResult(new AnalysisResult("Total runs used", totalRunCount[i]));
              foreach (var result in evaluator.GetData()) {
                this.propertyResults[i].AddDataSet(result);
              }
              // Schedulers used are those up to and including the deciding one, or all returned
              // results.
              var schedulersUsed = isSchedulerTestFinished[i].HasValue ? isSchedulerTestFinished[i].Value + 1 : schedulerResults.Count;
              this.propertyResults[i].AddResult(new AnalysisResult("Schedulers used", schedulersUsed));
              this.propertyResults[i].AddResult(new AnalysisResult("Best scheduler", bestResultSchedulerId));
            }
            if (this.properties[i].CollectSchedulerResults) {
              // Lists the finished schedulers as "(id, estimate)" pairs, sorted by estimate.
              var schedulerResultsONE = schedulerResults.Where(sr => sr.Item2[i].IsFinished).OrderBy(sr => sr.Item2[i].CurrentEstimate).Select(sr => "(" + sr.Item1.FormatWith() + ", " + sr.Item2[i].CurrentEstimate.FormatWith() + ")").Implode(", ");
              this.propertyResults[i].AddResult(new AnalysisResult("Results per scheduler", schedulerResultsONE));
            }
          }
        }
        if (this.collectDiagnostics) {
          this.globalResults.Add(new AnalysisResult("Schedulers generated", schedulerResults.Count));
        }
        progressCallbackDisposer.Dispose();
        statusCallbackDisposer.Dispose();
        if (schedulerResults.Count == propertySchedulerCount || isSchedulerTestFinished.All(istf => istf.HasValue)) {
          this.isFinished = true;
          operationState.Status = "done";
          operationState.Progress = 1;
        }
        operationState.MarkCompleted();
      }
    }

    /// <summary>
    /// Runs one job over all properties with the first property's scheduler id and, when it ends,
    /// copies every evaluator's results into the property data sets.
    /// </summary>
    private void PerformMonteCarloSimulation(OperationState operationState, string statusFormat) {
      // Build evaluators, send jobs, gather data.
      var progressCallbackDisposer = (IDisposable)null;
      var statusCallbackDisposer = (IDisposable)null;
      var progressCallbacks = this.RunSimulations(
        (evaluators, _) => {
          // NOTE: Warnings and errors are also relayed by workers.
          var allEvaluatorsFinished = true;
          for (var i = 0; i < this.properties.Length; i++) {
            allEvaluatorsFinished &= evaluators[i].IsFinished;
            var propertyResult = evaluators[i].GetPropertyResult();
            if (propertyResult != null) {
              this.propertyResults[i] = this.propertyResults[i].MakePropertyDataSet(propertyResult);
            }
            foreach (var result in evaluators[i].GetResults()) {
              this.propertyResults[i].AddResult(result);
            }
            foreach (var result in evaluators[i].GetData()) {
              this.propertyResults[i].AddDataSet(result);
            }
          }
          // The disposers are assigned only after RunSimulations returns, and the callback can run
          // earlier, when PostJob finds the job inactive and invokes it at once; hence the null
          // checks.
          progressCallbackDisposer?.Dispose();
          statusCallbackDisposer?.Dispose();
          if (allEvaluatorsFinished) {
            this.isFinished = true;
            operationState.Status = "done";
            operationState.Progress = 1;
          }
          operationState.MarkCompleted();
        },
        this.properties[0].SchedulerId,
        1
      );
      progressCallbackDisposer = operationState.SetProgressCallback(progressCallbacks.Item1);
      statusCallbackDisposer = operationState.SetStatusCallback(() => statusFormat.FormatWith(progressCallbacks.Item2().FormatWith() + " runs done"));
    }

    /// <summary>
    /// Builds one evaluator per property in the subset, posts one job, and returns accessors for
    /// the mean progress and the largest observation count of those evaluators. An override
    /// evaluator factory replaces the whole selection. Without an applicable evaluation method, a
    /// warning is reported and a fixed run count is used. Rare-event properties use a confidence
    /// interval evaluator for rare values; all others use their configured method.
    /// </summary>
    private Pair<Func<float>, Func<long>> RunSimulations(JobCallback callback, int? schedulerId, int schedulerCount, int[] propertySubset = null, int jobWeight = 1, Func<SimulationJob, SimulationJob> overrideJob = null, Func<int, PropertyEvaluator> overrideEvaluator = null) {
      #region Contract
      if (schedulerCount < 1) {
        throw new ArgumentOutOfRangeException(nameof(schedulerCount));
      }
      #endregion
      if (propertySubset == null) {
        // With no subset given, every property index is used in order.
        propertySubset = this.properties.SelectArray((cpc, i) => i);
      }
      var batchEvaluators = new PropertyEvaluator[propertySubset.Length];
      for (var i = 0; i < propertySubset.Length; i++) {
        if (overrideEvaluator != null) {
          batchEvaluators[i] = overrideEvaluator(propertySubset[i]);
          continue;
        }
        var p = this.properties[propertySubset[i]];
        // The nondeterminism resolution is passed on only when a scheduler id is given.
        var nondeterminismResolution = schedulerId.HasValue ? (NondeterminismResolution?)p.NondeterminismResolution : null;
        if (!p.EvaluationMethod.HasValue) {
          this.master.ProcessError(this.index, string.Empty, "None of the statistical evaluation methods applies to property \"" + p.Name + "\", the " + ((p.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative ? "decision will be based on the point estimate" : "result will be a point estimate") + " only.", Severity.Warning, p.Location);
          if (p.PropertyKind.HasFlag(SimulationPropertyKinds.Probability)) {
            batchEvaluators[i] = new FixedNumberOfRunsProbabilityEvaluator(schedulerCount, p.RunCount, nondeterminismResolution, (p.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative, p.ComparisonBound, p.ComparisonOperator);
          } else {
            batchEvaluators[i] = new FixedNumberOfRunsValueEvaluator(schedulerCount, p.RunCount, nondeterminismResolution, (p.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative, p.ComparisonBound, p.ComparisonOperator);
          }
        } else if (p.RareEventSimulationMethod != RareEventSimulationMethod.None) {
          batchEvaluators[i] = new ConfidenceIntervalValueEvaluator(schedulerCount, p.RunCount, p.Confidence, p.Width, p.IsRelativeWidth, isRare: true, nondeterminismResolution, (p.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative, p.ComparisonBound, p.ComparisonOperator);
        } else {
          switch (p.EvaluationMethod.Value) {
          case EvaluationMethod.Adaptive:
            // A confidence of 0 is passed as 0; otherwise the complement goes through, so 0.95
            // becomes 0.05.
            batchEvaluators[i] = new AdaptiveEvaluator(schedulerCount, p.Confidence == 0 ? 0 : 1 - p.Confidence, p.Width, p.IsRelativeWidth, nondeterminismResolution, (p.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative, p.ComparisonBound, p.ComparisonOperator);
            break;
          case EvaluationMethod.Okamoto:
            batchEvaluators[i] = new OkamotoEvaluator(schedulerCount, p.RunCount, p.Confidence == 0 ? 0 : 1 - p.Confidence, p.Width, nondeterminismResolution, (p.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative, p.ComparisonBound, p.ComparisonOperator);
            break;
          case EvaluationMethod.CI:
            if ((p.PropertyKind & SimulationPropertyKinds.Probability) == SimulationPropertyKinds.Probability) {
              batchEvaluators[i] = new ConfidenceIntervalProbabilityEvaluator(schedulerCount, p.RunCount, p.Confidence, p.Width, p.IsRelativeWidth, nondeterminismResolution, (p.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative, p.ComparisonBound, p.ComparisonOperator);
            } else {
              batchEvaluators[i] = new ConfidenceIntervalValueEvaluator(schedulerCount, p.RunCount, p.Confidence, p.Width, p.IsRelativeWidth, isRare: false, nondeterminismResolution, (p.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative, p.ComparisonBound, p.ComparisonOperator);
            }
            break;
          case EvaluationMethod.SPRT:
            batchEvaluators[i] = new SPRTEvaluator(schedulerCount, p.Width, p.Confidence == 0 ? 0 : 1 - p.Confidence, nondeterminismResolution, (p.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative, p.ComparisonBound, p.ComparisonOperator);
            break;
          default:
            throw new InvalidOperationException();
          }
        }
      }
      var job = this.GetDefaultJob(jobWeight);
      job.SchedulerId = schedulerId;
      // Evaluator data is reduced to the subset in the same order, so observation array i of a
      // batch belongs to evaluator i.
      job.RunEvaluatorData = Array.ConvertAll(propertySubset, i => job.RunEvaluatorData[i]);
      if (overrideJob != null) {
        job = overrideJob(job);
      }
      // The completion callback gets this call's evaluators and scheduler id once EndJob has
      // unregistered the job.
      this.PostJob(job, this.ProcessSimulationResults(batchEvaluators), () => callback(batchEvaluators, schedulerId));
      return Pair.Create<Func<float>, Func<long>>(() => batchEvaluators.Average(pe => pe.Progress), () => batchEvaluators.Max(pe => pe.ObservationCount));
    }

    /// <summary>
    /// Every call draws one seed from jobSeedRng. Simulation settings come from the first property,
    /// evaluator data from every property; callers overwrite fields as needed.
    /// </summary>
    private SimulationJob GetDefaultJob(int weight = 1, int maxParallelism = 0) {
      return new SimulationJob(this.index, weight, maxParallelism) {
        BatchSize = this.properties[0].BatchSize,
        ExperimentString = this.experimentString,
        RNGType = this.properties[0].RNGType,
        Seed = this.jobSeedRng.Next(),
        MaxRunLength = this.properties[0].MaxRunLength,
        MaxCycleLength = this.properties[0].MaxCycleLength,
        CollectImportanceBounds = false,
        RunEvaluatorData = Array.ConvertAll(this.properties, p => new PropertyRunEvaluatorData(p.SimulationPropertyTypeId, p.StateExpressionIndices, p.JumpExpressionIndices, p.TimeConstraintIndices, p.RunEvaluatorData, p.RunEvaluatorSettings)),
        Resolver = this.properties[0].Resolver,
        Scheduler = this.properties[0].Scheduler,
        SchedulerId = this.properties[0].SchedulerId,
        STASchedulerClass = this.properties[0].STASchedulerClass,
        UseDistributedSchedulers = this.properties[0].UseDistributedSchedulers,
        RareEventSimulationMethod = this.properties[0].RareEventSimulationMethod,
        RareEventSimulationMethodParameter = this.properties[0].RareEventSimulationMethodParameter,
        IncompleteImportanceFunction = this.properties[0].IncompleteImportanceFunction,
        FinalImportanceFunction = this.properties[0].FinalImportanceFunction
      };
    }
    private void PostJob(SimulationJob job, PropertyTask task, Action callback) {
      // When inactive, nothing is posted and the completion callback runs at once, so each chain
      // still reaches its finishing step.
      if (!this.isActive) {
        callback();
        return;
      }
      // Registered before being handed to the master, so the job is known when its results come
      // back.
      this.jobs.Add(job.Id, job);
      this.jobTasks.Add(job, task);
      this.jobCallbacks.Add(job, callback);
      this.master.ProcessSimulationJob(job);
    }

    private PropertyTask ProcessSimulationResults(PropertyEvaluator[] batchEvaluators) {
      return new PropertyTask((BatchResult result) => {
        var shouldContinue = false;
        // NOTE: Warnings and errors are also relayed by workers.
        var runResult = (RunBatchResult)result;
        for (var i = 0; i < batchEvaluators.Length; i++) {
          // Evaluate is called before the or, so every evaluator sees every batch; the job
          // continues while any evaluator wants more.
          shouldContinue = batchEvaluators[i].Evaluate(runResult.Observations[i]) || shouldContinue;
        }
        return shouldContinue;
      });
    }

    public int Index {
      get { return this.index; }
    }
    public bool IsActive {
      get { return this.isActive; }
    }
    public bool IsFinished {
      get { return this.isFinished; }
    }
    public float Progress {
      // Reads the root state created by Start, so it is meaningful only after Start.
      get { return this.rootOperationState.Progress; }
    }
    public string Status {
      // Quoted property names joined by commas, followed by the root state's current status text.
      get { return this.properties.Select(p => '"' + p.Name + '"').ToArray().Implode(", ") + ": " + this.rootOperationState.Status; }
    }
    public bool DidLevelCalculation {
      get { return this.didLevelCalculation; }
    }
  }
}
