/*
 * Drives the statistical simulation of one or more compiled properties and turns the evaluators'
 * outcomes into analysis data sets, taking every shared setting from the first property. Start
 * picks one of three pipelines: rare-event simulation (importance bounds, then splitting levels,
 * then sampling), scheduler sampling (sequential, two-phase, smart or interruptible), or a single
 * Monte Carlo job. Each stage builds a SimulationJob, registers it with PostJob and hands it to
 * the master; the master feeds batch results back through ProcessRunResult to the job's
 * PropertyTask, and when that task stops asking for runs EndJob invokes the stage's continuation
 * callback. Stop ends every registered job, and because isActive is already false, each
 * continuation then winds down instead of posting more work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
  /// <summary>
  /// T is the concrete state type, used when instantiating the network and the typed importance
  /// functions for level-up probability estimation and ad-hoc bounds.
  /// </summary>
  internal sealed class PropertyJob<T> where T: struct, IState<T>
  {
    /// <summary>
    /// Receives posted and terminated jobs and the errors and warnings raised here, tagged with
    /// index.
    /// </summary>
    private readonly Master master;
    private readonly int index;

    /// <summary>
    /// Instantiated only during level-up probability estimation, to get the initial state and
    /// prepare the importance function.
    /// </summary>
    private readonly CompiledNetwork compiledNetwork;
    /// <summary>
    /// Never empty; element 0 supplies the simulation, scheduler and rare-event settings used for
    /// all of them.
    /// </summary>
    private readonly CompiledPropertyConfiguration[] properties;
    /// <summary>
    /// One data set per property, aligned with properties, starting with just the property name and
    /// replaced via MakePropertyDataSet once an evaluator yields a property result.
    /// </summary>
    private readonly AnalysisDataSet[] propertyResults;
    /// <summary>
    /// Caps how many scheduler jobs the scheduler-sampling PostRound loops keep in flight at once.
    /// </summary>
    private readonly int maxParallelism;
    private readonly bool collectDiagnostics;
    private readonly string experimentString;
    /// <summary>
    /// Seeded from the first property's seed, so the n-th job built by GetDefaultJob gets the same
    /// seed on every run as long as jobs are created in the same order.
    /// </summary>
    private readonly Random jobSeedRng;

    /// <summary>
    /// jobs, jobTasks and jobCallbacks are filled together in PostJob and emptied together in
    /// EndJob, so a job id in jobs always has a task and a callback.
    /// </summary>
    private readonly Dictionary<int, SimulationJob> jobs = new Dictionary<int, SimulationJob>();
    private readonly Dictionary<SimulationJob, PropertyTask> jobTasks = new Dictionary<SimulationJob, PropertyTask>();
    private readonly Dictionary<SimulationJob, System.Action> jobCallbacks = new Dictionary<SimulationJob, System.Action>();
    /// <summary>
    /// Appended after each property's own results in GetResults; only scheduler sampling adds to it
    /// here, and only with diagnostics on.
    /// </summary>
    private readonly List<AnalysisResult> globalResults = new List<AnalysisResult>();

    /// <summary>
    /// Set by Start and cleared by Stop; every continuation checks it and stops the pipeline
    /// instead of posting new jobs once it is false.
    /// </summary>
    private bool isActive;
    /// <summary>
    /// Set only by a pipeline that completed with its evaluators finished, not when stopped early.
    /// </summary>
    private bool isFinished;
    private bool didLevelCalculation = false;
    /// <summary>
    /// Created in Start; Progress and Status read it, so they need Start to have run.
    /// </summary>
    private OperationState rootOperationState;

    /// <summary>
    /// Checks every argument before any field is set, then prepares an empty result set per
    /// property.
    /// </summary>
    public PropertyJob(Master master, int index, CompiledNetwork compiledNetwork, CompiledPropertyConfiguration[] properties, int maxParallelism, bool collectDiagnostics, string experimentString)
    {
      if (master == null)
        throw new ArgumentNullException(nameof(master));
      if (index < 0)
        throw new ArgumentOutOfRangeException(nameof(index));
      if (compiledNetwork == null)
        throw new ArgumentNullException(nameof(compiledNetwork));
      if (properties == null)
        throw new ArgumentNullException(nameof(properties));
      // An empty array is rejected because nearly every method reads properties[0].
      if (properties.Length == 0)
        throw new ArgumentException(null, nameof(properties));
      if (maxParallelism <= 0)
        throw new ArgumentOutOfRangeException(nameof(maxParallelism));

      this.master = master;
      this.index = index;
      this.compiledNetwork = compiledNetwork;
      this.properties = properties;
      this.propertyResults = new AnalysisDataSet[this.properties.Length];
      for (int i = 0; i < this.propertyResults.Length; i++)
        this.propertyResults[i] = new AnalysisDataSet(this.properties[i].Name, null, null);
      this.maxParallelism = maxParallelism;
      this.collectDiagnostics = collectDiagnostics;
      this.experimentString = experimentString;
      // Seeded from properties[0].Seed, so the whole job sequence of this property job is
      // reproducible from that one seed.
      this.jobSeedRng = new Random(properties[0].Seed);
    }

    /// <summary>
    /// Start may run only when inactive; the pipeline is chosen from properties[0] alone, with
    /// rare-event simulation taking precedence over scheduler sampling.
    /// </summary>
    public void Start()
    {
      if (isActive)
        throw new InvalidOperationException();

      isActive = true;
      // The root state gets default cancellation and zero weight; each pipeline binds or updates
      // it as its steps progress.
      rootOperationState = new OperationState(default, 0);
      if (properties[0].RareEventSimulationMethod != RareEventSimulationMethod.None)
      {
        // The "{0}" format means stage texts such as "preparing" are shown unchanged; nested
        // stages can wrap them.
        PerformRareEventSimulation(rootOperationState, "{0}");
      }
      else if (properties[0].UseSchedulerSampling)
      {
        PerformSchedulerSampling(rootOperationState, "{0}");
      }
      else
      {
        PerformMonteCarloSimulation(rootOperationState, "{0}");
      }
    }

    /// <summary>
    /// Stop may run only when active. Clearing isActive first makes every continuation invoked by
    /// EndJob, and any later PostJob, finish at once without sending work to the master.
    /// </summary>
    public void Stop()
    {
      if (!isActive)
        throw new InvalidOperationException();

      isActive = false;
      // Copied to a list because EndJob removes entries from jobs while the loop runs.
      foreach (var job in jobs.Values.ToList())
        EndJob(job);
    }

    /// <summary>
    /// Returns whether the master should keep producing batches for this job; results for unknown
    /// ids, such as a job already ended by Stop, are ignored and answered with false.
    /// </summary>
    public bool ProcessRunResult(BatchResult result)
    {
      if (!jobs.ContainsKey(result.Job))
        return false;

      // The result carries only the job id, so the job object is looked up to reach its task and
      // callback.
      var job = jobs[result.Job];
      //PropertyTask determines if we are done
      bool propertyJobStillQueuing = jobTasks[job].Invoke(result);
      // The continuation runs synchronously inside this call, so it may post the next stage's job
      // before ProcessRunResult returns.
      if (!propertyJobStillQueuing)
        EndJob(job);

      return propertyJobStillQueuing;
    }

    /// <summary>
    /// The master is told first, then the job is removed from all three maps before its callback
    /// runs, so a callback that posts follow-up jobs finds the ended job already gone.
    /// </summary>
    private void EndJob(SimulationJob job)
    {
      master.TerminateSimulationJob(job);
      var jobCallback = jobCallbacks[job];
      jobCallbacks.Remove(job);
      jobTasks.Remove(job);
      jobs.Remove(job.Id);
      jobCallback();
    }

    /// <summary>
    /// Valid only after Stop. A single property keeps its own data set as the top level; several
    /// properties get a combined label with each property's non-empty data set nested below.
    /// </summary>
    public AnalysisDataSet GetResults()
    {
      if (isActive)
        throw new InvalidOperationException();

      AnalysisDataSet results;
      if (properties.Length == 1)
      {
        // Property is set only after MakePropertyDataSet; the property result is then passed as
        // the headline and filtered out of the remaining results so it is not listed twice.
        if (propertyResults[0].Property != null)
          results = new AnalysisDataSet(propertyResults[0].Property, propertyResults[0].PropertyResult, propertyResults[0].Results.Where(pr => pr != propertyResults[0].PropertyResult).Concat(globalResults), propertyResults[0].DataSets);
        else
          results = new AnalysisDataSet(propertyResults[0].Label, propertyResults[0].Results.Concat(globalResults), propertyResults[0].DataSets);
      }
      else
      {
        // The label lists the names of all but the last property in quotes after "Properties ",
        // separated by commas, and appends the last name after " and ".
        var label = properties.Take(properties.Length - 1).Select(p => p.Name).Implode(", ", "Properties ", "\"", "\"", " and \"" + properties[properties.Length - 1].Name + "\"");
        // Properties whose evaluator produced no results and no data sets are left out of the
        // combined result.
        var datasets = propertyResults.Where(pr => pr.Results.Any() || pr.DataSets.Any());
        results = new AnalysisDataSet(label, globalResults, datasets);
      }

      // Importance-function details exist only after rare-event simulation and are attached for
      // the first property only.
      if (properties[0].ImportanceFunctionData != null)
        results.AddDataSet(properties[0].ImportanceFunctionData);
      // Per-scheduler importance data is reported only with diagnostics, and slots that stayed
      // null or empty are skipped.
      if (collectDiagnostics && properties[0].SchedulerImportanceFunctionData != null)
      {
        foreach (var ifd in properties[0].SchedulerImportanceFunctionData)
        {
          if (ifd != null && (ifd.Results.Any() || ifd.DataSets.Any()))
            results.AddDataSet(ifd);
        }
      }
      return results;
    }

    /// <summary>
    /// Finds the importance range between the initial state and the target set for the ad-hoc
    /// importance function, either from configured values or by sampling runs, then replaces the
    /// incomplete importance function with one that carries those bounds and reports success
    /// through callback.
    /// </summary>
    private void CreateAdHocImportanceFunction(string statusFormat, OperationState operationState, System.Action<bool> callback)
    {
      var property = properties[0];
      int runCount = 0;
      int? minValue = null;
      int? maxValue = null;
      IDisposable statusCallbackDisposer = null;

      // With both bounds configured no sampling is needed; the local callback is invoked directly
      // with runCount still 0, so no "Target search runs" result is recorded.
      if (property.ImportanceExpressionInitialValue != null && property.ImportanceExpressionTargetValue != null)
      {
        minValue = property.ImportanceExpressionInitialValue.Value;
        maxValue = property.ImportanceExpressionTargetValue.Value;
        importantStatesCallback();
        return;
      }
      // The search job evaluates only the first property, runs without rare-event splitting, and
      // uses a Mersenne Twister RNG; without a fixed scheduler id it resolves nondeterminism
      // uniformly with the ASAP scheduler.
      var importantStatesJob = GetDefaultJob();
      {
        importantStatesJob.CollectImportanceBounds = true;
        importantStatesJob.RunEvaluatorData = new PropertyRunEvaluatorData[] { importantStatesJob.RunEvaluatorData[0] };
        importantStatesJob.RareEventSimulationMethod = RareEventSimulationMethod.None;
        if (!importantStatesJob.SchedulerId.HasValue)
        {
          importantStatesJob.Resolver = Resolver.Uniform;
          importantStatesJob.Scheduler = Scheduler.ASAP;
          importantStatesJob.STASchedulerClass = null;
          importantStatesJob.UseDistributedSchedulers = false;
          importantStatesJob.UsePartiallyObservingSchedulers = false;
        }
        importantStatesJob.RNGType = RNGType.MersenneTwister;
      }

      // Keeps the lowest initial-state importance and the highest target-set importance seen in
      // any batch.
      bool importantStatesTask(BatchResult result)
      {
        var rr = (ImportanceBoundsBatchResult)result;
        if (rr.InitialStateImportance != null)
          minValue = minValue == null ? rr.InitialStateImportance : Math.Min(minValue.Value, rr.InitialStateImportance.Value);
        if (rr.TargetSetImportance != null)
          maxValue = maxValue == null ? rr.TargetSetImportance : Math.Max(maxValue.Value, rr.TargetSetImportance.Value);
        // runCount grows by the batch size per result. Sampling goes on until at least 1000 runs
        // are counted and both bounds exist with min below max; with a batch size of 100 that
        // means at least 10 batches.
        return (runCount += importantStatesJob.BatchSize) < 1000 || minValue == null || maxValue == null || !(minValue < maxValue);
      }
      // The status text stays "searching for target states" until more than one run is counted,
      // then appends the run count with a plural when needed.
      statusCallbackDisposer = operationState.SetStatusCallback(() => string.Format(statusFormat, "searching for target states" + (runCount <= 1 ? string.Empty : ": " + runCount.ToString(CultureInfo.InvariantCulture) + " sample run" + (runCount == 1 ? string.Empty : "s") + " done")));

      void importantStatesCallback()
      {
        // Reached when the job was ended by Stop or posted while inactive; the step is completed
        // and failure reported so the rare-event pipeline stops.
        if (!isActive)
        {
          operationState.MarkCompleted();
          callback(false);
          return;
        }

        property.ImportanceFunctionData = new AnalysisDataSet("Importance function");
        property.ImportanceFunctionData.AddResult(new AnalysisResult("Type", "Ad-hoc monolithic"));
        if (runCount != 0)
          property.ImportanceFunctionData.AddResult(new AnalysisResult("Target search runs", runCount));
        // Importance values are shifted so the search range starts at zero; for example a minimum
        // of 2 and a maximum of 9 give a maximum value of 7, so importance runs from 0 to 7.
        property.ImportanceFunctionMaxValue = maxValue.Value - minValue.Value;
        // The incomplete function must already be an AdHocImportanceFunction<T>; its expression
        // index, levels and splits are carried over into the new instance with the found bounds.
        var oldImportanceFunction = (AdHocImportanceFunction<T>)property.IncompleteImportanceFunction;
        property.IncompleteImportanceFunction = new AdHocImportanceFunction<T>(oldImportanceFunction.ImportanceExpressionIndex, minValue.Value, maxValue.Value, oldImportanceFunction.Levels, oldImportanceFunction.Splits);
        statusCallbackDisposer?.Dispose();
        operationState.Progress = 1;
        operationState.MarkCompleted();
        callback(true);
      }

      PostJob(importantStatesJob, new PropertyTask(importantStatesTask), importantStatesCallback);
    }
    /// <summary>
    /// Computes splitting levels for either the monolithic importance function (schedulerIndex -1)
    /// or the per-scheduler slot schedulerIndex, using the configured calculation method, then
    /// records the level count and reports through callback.
    /// </summary>
    private void CalculateLevels(int? schedulerId, int schedulerIndex, string statusFormat, OperationState operationState, System.Action<bool> callback)
    {
      var property = properties[0];

      // Shared completion for all methods: it records "Levels" as the target level plus one and,
      // with diagnostics, the function's own diagnostics, in the data set that matches
      // schedulerIndex.
      void levelsCallback(bool success)
      {
        // A stop or failure skips recording because the final importance function may not exist.
        if (!isActive || !success)
        {
          callback(false);
          return;
        }
        if (schedulerIndex == -1)
        {
          property.ImportanceFunctionData.AddResult(new AnalysisResult("Levels", property.FinalImportanceFunction.TargetLevel + 1));
          if (collectDiagnostics)
            property.FinalImportanceFunction.GetDiagnostics(property.ImportanceFunctionData);
        }
        else
        {
          property.SchedulerImportanceFunctionData[schedulerIndex].AddResult(new AnalysisResult("Levels", property.SchedulerFinalImportanceFunction[schedulerIndex].TargetLevel + 1));
          if (collectDiagnostics)
            property.SchedulerFinalImportanceFunction[schedulerIndex].GetDiagnostics(property.SchedulerImportanceFunctionData[schedulerIndex]);
        }
        callback(true);
      }

      switch (property.SplittingLevelCalculation)
      {
        case SplittingLevelCalculation.ExpectedSuccess:
        
          // Expected-success and sequential Monte Carlo calculations post simulation jobs and
          // finish asynchronously through levelsCallback.
          GetExpectedSuccessLevels(schedulerId, schedulerIndex, statusFormat, operationState, levelsCallback);

          break;
        case SplittingLevelCalculation.SequentialMonteCarlo:

          GetSequentialMonteCarloLevels(schedulerId, schedulerIndex, statusFormat, operationState, levelsCallback);

          break;
        case SplittingLevelCalculation.StaticNumber:
        case SplittingLevelCalculation.StaticWidth:

          // Static and manual levels are computed at once, so the step is completed here and the
          // callback runs before CalculateLevels returns.
          operationState.Status = string.Format(statusFormat, "determining levels");
          GetStaticLevels(schedulerId, schedulerIndex, property);
          operationState.Progress = 1;
          operationState.MarkCompleted();
          levelsCallback(true);

          break;
        case SplittingLevelCalculation.Manual:

          operationState.Status = string.Format(statusFormat, "determining levels");
          GetManualLevels(schedulerId, schedulerIndex, property);
          operationState.Progress = 1;
          operationState.MarkCompleted();
          levelsCallback(true);
          break;
        default:
          // Any other calculation value is rejected with NotImplementedException.
          throw new NotImplementedException();
      }
    }

    /// <summary>
    /// Builds levels from the manual list of (importance threshold, split count) pairs: level 0
    /// covers importances below the first threshold and each threshold reached starts the next
    /// level.
    /// </summary>
    public static void GetManualLevels(int? schedulerId, int schedulerIndex, CompiledPropertyConfiguration property)
    {
      var levels = new int[property.ImportanceFunctionMaxValue + 1];
      int previousLevel = 0;
      for (int importance = 0; importance < levels.Length; importance++)
      {
        // At most one threshold is passed per importance value. With thresholds 3 and 6 and a
        // maximum importance of 7, importances 0 to 2 map to level 0, 3 to 5 to level 1 and 6 to 7
        // to level 2.
        if (previousLevel < property.ManualSplittingLevels.Length && importance >= property.ManualSplittingLevels[previousLevel].Item1)
          previousLevel++;
        levels[importance] = previousLevel;
      }
      // There is one split entry per level, and entry i + 1 takes the split count of threshold i,
      // truncated to int.
      var splits = new int[property.ManualSplittingLevels.Length + 1];
      splits[0] = 1; //no splits on initial level
      for (int i = 0; i < property.ManualSplittingLevels.Length; i++)
        splits[i + 1] = (int)property.ManualSplittingLevels[i].Item2;

      // A finished slot gets a final function and its incomplete function is cleared, whether
      // monolithic or per scheduler.
      if (schedulerIndex == -1)
      {
        property.FinalImportanceFunction = property.IncompleteImportanceFunction.SetLevelsAndSplits(levels, splits);
        property.IncompleteImportanceFunction = null;
      }
      else
      {
        property.SchedulerFinalImportanceFunction[schedulerIndex] = property.SchedulerIncompleteImportanceFunction[schedulerIndex].SetLevelsAndSplits(levels, splits);
        property.SchedulerIncompleteImportanceFunction[schedulerIndex] = null;
      }
    }
    /// <summary>
    /// Builds evenly spaced levels: StaticNumber divides the importance range into the given number
    /// of bands, StaticWidth uses bands of the given width.
    /// </summary>
    private static void GetStaticLevels(int? schedulerId, int schedulerIndex, CompiledPropertyConfiguration property)
    {
      var levels = new int[property.ImportanceFunctionMaxValue + 1];
      for (int importance = 0; importance < levels.Length; importance++)
        if (property.SplittingLevelCalculation == SplittingLevelCalculation.StaticNumber)
          levels[importance] = (int)(importance / ((double)property.ImportanceFunctionMaxValue / property.SplittingLevelCalculationParameter));
        else
          levels[importance] = importance / property.SplittingLevelCalculationParameter;

      // Unlike the manual and expected-success methods, every level including level 0 gets the
      // same split factor: the effort for RESTART, otherwise 2.
      var splits = new int[levels[levels.Length - 1] + 1];
      for (int i = 0; i < splits.Length; i++)
        splits[i] = (property.RareEventSimulationMethod == RareEventSimulationMethod.Restart) ? property.RareEventSimulationEffort : 2;

      if (schedulerIndex == -1)
      {
        // Records the method and its parameter, for example "Static number (4)", in the data set
        // that matches schedulerIndex.
        property.ImportanceFunctionData.AddResult(new AnalysisResult("Level calc. method", "Static " + (property.SplittingLevelCalculation == SplittingLevelCalculation.StaticNumber ? "number" : "width") + " (" + property.SplittingLevelCalculationParameter.ToString(CultureInfo.InvariantCulture) + ")"));
        property.FinalImportanceFunction = property.IncompleteImportanceFunction.SetLevelsAndSplits(levels, splits);
        property.IncompleteImportanceFunction = null;
      }
      else
      {
        property.SchedulerImportanceFunctionData[schedulerIndex].AddResult(new AnalysisResult("Level calc. method", "Static " + (property.SplittingLevelCalculation == SplittingLevelCalculation.StaticNumber ? "number" : "width") + " (" + property.SplittingLevelCalculationParameter.ToString(CultureInfo.InvariantCulture) + ")"));
        property.SchedulerFinalImportanceFunction[schedulerIndex] = property.SchedulerIncompleteImportanceFunction[schedulerIndex].SetLevelsAndSplits(levels, splits);
        property.SchedulerIncompleteImportanceFunction[schedulerIndex] = null;
      }
    }

    /// <summary>
    /// Derives splitting from estimated level-up probabilities: each importance step gets a split
    /// factor of about parameter / probability, and every step whose factor differs from 1 begins a
    /// new level.
    /// </summary>
    private void GetExpectedSuccessLevels(int? schedulerId, int schedulerIndex, string statusFormat, OperationState operationState, System.Action<bool> callback)
    {
      var property = properties[0];

      (schedulerIndex == -1 ? property.ImportanceFunctionData : property.SchedulerImportanceFunctionData[schedulerIndex]).AddResult(new AnalysisResult("Level calc. method", "Expected success (" + property.SplittingLevelCalculationParameter.ToString(CultureInfo.InvariantCulture) + ")"));
      // The probability-estimating runs take 99 percent of this step's progress and the level
      // arithmetic the remaining 1 percent.
      var stepOperationState = operationState.Bind(0.99f, 0.01f);

      {
        // A null probability array means instantiation failed, too few successful runs were seen,
        // or the job was stopped.
        GetLevelUpProbabilities(schedulerId, schedulerIndex, statusFormat, stepOperationState[0], levelUpProb =>
        {
          if (!isActive || levelUpProb == null)
          {
            operationState.MarkCompleted();
            callback(false);
            return;
          }

          var levels = new int[property.ImportanceFunctionMaxValue + 1];
          var dropoff = 0.0;
          for (int i = 0; i < levels.Length - 1; i++) // i<Levels.Length-1 implies that the last level (with prob = 0) does not have split
          {
            // A step that is never left (probability 0 or below) gets factor 1, so it does not
            // start a level.
            var newLevels = levelUpProb[i] <= 0 ? 1.0 : property.SplittingLevelCalculationParameter / levelUpProb[i];
            //Using a leaky bucket to determine fractional additional splits
            newLevels += dropoff;
            // The fraction lost by rounding is carried into the next step. With a parameter of 1
            // and probabilities of 0.4 twice, the first step gives 2.5, which Math.Round makes 2
            // and leaves 0.5; the second step gives 2.5 + 0.5 = 3, carry 0.
            levels[i] = Math.Max(1, (int)Math.Round(newLevels));
            dropoff = (newLevels - levels[i]);
          }
          // The highest importance is forced to factor 1 so the target value never starts a level
          // of its own.
          levels[levels.Length - 1] = 1; //final level (safety measure)

          int[] intermediate = new int[property.ImportanceFunctionMaxValue + 1];
          int d = 0;
          // Running count of steps whose factor is not 1: factors 1,2,1,3,1 give levels 0,1,1,2,2.
          for (int i = 0; i < intermediate.Length; i++)
            intermediate[i] = (levels[i] != 1) ? (++d) : d;

          // Split entry d holds the factor of the step that began level d; for the factors above
          // the splits are 1,2,3.
          var splits = new int[intermediate[intermediate.Length - 1] + 1];
          splits[0] = 1; //no splits on initial level
          d = 0;
          for (int i = 0; i < intermediate.Length; i++)
            if (levels[i] != 1)
              splits[++d] = levels[i];

          if (schedulerIndex == -1)
          {
            property.FinalImportanceFunction = property.IncompleteImportanceFunction.SetLevelsAndSplits(intermediate, splits);
            property.IncompleteImportanceFunction = null;
          }
          else
          {
            property.SchedulerFinalImportanceFunction[schedulerIndex] = property.SchedulerIncompleteImportanceFunction[schedulerIndex].SetLevelsAndSplits(intermediate, splits);
            property.SchedulerIncompleteImportanceFunction[schedulerIndex] = null;
          }

          stepOperationState[1].Progress = 1;
          stepOperationState[1].MarkCompleted();
          operationState.MarkCompleted();
          callback(true);
          return;
        });

        return;
      }
    }
    /// <summary>
    /// Estimates, for each importance value, the probability that a run reaching it moves one step
    /// higher, using fixed-effort splitting runs in which each importance value above the initial
    /// state is its own level. Returns the probabilities through callback, or null on failure.
    /// </summary>
    private void GetLevelUpProbabilities(int? schedulerId, int schedulerIndex, string statusFormat, OperationState operationState, System.Action<double[]> callback)
    {
      var property = properties[0];

      T initialState;
      ImportanceFunction<T> importanceFunction;
      try
      {
        // A fresh network instance supplies the initial state and is needed to prepare the
        // importance function before values can be read from it.
        var network = (Network<T>)compiledNetwork.Instantiate(true);
        network.GetInitialState(new Random(), out initialState);
        importanceFunction = (ImportanceFunction<T>)(schedulerIndex == -1 ? property.IncompleteImportanceFunction : property.SchedulerIncompleteImportanceFunction[schedulerIndex]);
        importanceFunction.Prepare(network);
      }
      catch (ExplorationException e)
      {
        master.ProcessError(index, String.Empty, e.Message, Severity.Error, null);
        operationState.MarkCompleted();
        callback(null);
        return;
      }
      catch (OverflowException)
      {
        master.ProcessError(index, String.Empty, "Value out of range (overflow).", Severity.Error, null);
        operationState.MarkCompleted();
        callback(null);
        return;
      }
      catch (IndexOutOfRangeException)
      {
        master.ProcessError(index, String.Empty, "Array index out of range.", Severity.Error, null);
        operationState.MarkCompleted();
        callback(null);
        return;
      }

      // Importance values below the initial state are never visited by runs, so they are treated
      // as certain to be passed.
      var initialStateOffset = importanceFunction.GetImportanceValue(ref initialState);
      var levelUpProb = new double[property.ImportanceFunctionMaxValue + 1];
      //set all probabilities below initial state probability to halting probability (1.0)
      for (int importance = 0; importance < initialStateOffset; importance++)
        levelUpProb[importance] = 1.0;

      var intermediate = new int[property.ImportanceFunctionMaxValue + 1];
      var tempSplits = new int[property.ImportanceFunctionMaxValue + 1 - initialStateOffset];
      for (int importance = 0; importance < intermediate.Length; importance++)
      {
        // Each importance value from the initial one upward becomes its own level, starting at
        // level 0; lower values are folded into level 0.
        intermediate[importance] = Math.Max(0, importance - initialStateOffset);
        if (importance >= initialStateOffset)
          tempSplits[importance - initialStateOffset] = 2; //just to avoid "zero" paths (no importance is lost between depth selection phase)
      }
      //No splits on level zero
      tempSplits[0] = 1;

      var ifun = property.IncompleteImportanceFunction.SetLevelsAndSplits(intermediate, tempSplits);
      if (schedulerIndex == -1)
        property.IncompleteImportanceFunction = ifun;
      else
        property.SchedulerIncompleteImportanceFunction[schedulerIndex] = ifun;

      // Fixed-effort sweeps of 256 with 2 runs per batch; the job returns level-up probabilities
      // and evaluates only the first property.
      var levelUpJob = GetDefaultJob();
      {
        levelUpJob.GetLevelUpProbabilities = true;
        levelUpJob.RunEvaluatorData = new PropertyRunEvaluatorData[] { levelUpJob.RunEvaluatorData[0] };
        levelUpJob.BatchSize = 2;
        levelUpJob.RareEventSimulationMethod = RareEventSimulationMethod.FixedEffort;
        levelUpJob.RareEventSimulationEffort = 256;
        levelUpJob.IncompleteImportanceFunction = ifun;
        // Without a scheduler id, nondeterminism is resolved uniformly with the ASAP scheduler, as
        // in the bound search.
        levelUpJob.SchedulerId = schedulerId;
        if (!schedulerId.HasValue)
        {
          levelUpJob.Resolver = Resolver.Uniform;
          levelUpJob.Scheduler = Scheduler.ASAP;
          levelUpJob.STASchedulerClass = null;
          levelUpJob.UseDistributedSchedulers = false;
          levelUpJob.UsePartiallyObservingSchedulers = false;
        }
        levelUpJob.RNGType = RNGType.MersenneTwister;
      }

      var runCount = 0;
      int successCount = 0;

      operationState.Status = string.Format(statusFormat, "determining levels");
      var levelUpCallbackDisposer = operationState.SetStatusCallback(() => string.Format(statusFormat, "determining levels" + (runCount == 0 ? string.Empty : ": " + runCount.ToString(CultureInfo.InvariantCulture) + " sweep" + (runCount == 1 ? string.Empty : "s") + " done")));

      PostJob(levelUpJob, new PropertyTask(result =>
      {
        var rr = (LevelUpProbabilitiesBatchResult)result;

        //weighted average based on run count:
        for (int i = 0; i < rr.LevelUpProbabilities.Length; i++)
        {
          // A run counts as successful when the first property's observation is neither NaN nor
          // zero.
          if (!double.IsNaN(rr.Observations[i][0]) && rr.Observations[i][0] != 0.0)
            successCount++;
          runCount++;
          var levelUpProb_i = rr.LevelUpProbabilities[i];
          for (int importance = initialStateOffset; importance < levelUpProb.Length; importance++)
            levelUpProb[importance] += (levelUpProb_i[importance - initialStateOffset] - levelUpProb[importance]) / runCount;
        }
        //Continue until we have enough successful samples
        return successCount < 8;
      }
      ), () =>
      {
        // Fewer than two successes, including a job ended by Stop, leave too little data, so the
        // estimation reports failure.
        if (!isActive || successCount < 2)
        {
          operationState.MarkCompleted();
          callback(null);
          return;
        }
        (schedulerIndex == -1 ? property.ImportanceFunctionData : property.SchedulerImportanceFunctionData[schedulerIndex]).AddResult(new AnalysisResult("Level calc. sweeps", runCount));

        operationState.Progress = 1;
        operationState.MarkCompleted();
        callback(levelUpProb);
      });
    }

    /// <summary>
    /// Asks a single simulation job to run sequential Monte Carlo level search with n particles and
    /// k kept per step, then installs the returned levels and splits in the importance function
    /// that matches schedulerIndex.
    /// </summary>
    private void GetSequentialMonteCarloLevels(int? schedulerId, int schedulerIndex, string statusFormat, OperationState operationState, System.Action<bool> callback)
    {
      var property = properties[0];
      var n = property.SplittingLevelCalculationParameter;
      // k is n divided by the split factor (RESTART effort, otherwise 2) and at least 1; n = 100
      // with the default factor 2 gives k = 50.
      var k = Math.Max(1, n / (property.RareEventSimulationMethod == RareEventSimulationMethod.Restart ? property.RareEventSimulationEffort : 2));

      (schedulerIndex == -1 ? property.ImportanceFunctionData : property.SchedulerImportanceFunctionData[schedulerIndex]).AddResult(new AnalysisResult("Level calc. method", "Sequential Monte Carlo (n\u2009=\u2009" + n.ToString(CultureInfo.InvariantCulture) + ", k\u2009=\u2009" + k.ToString(CultureInfo.InvariantCulture) + ")"));

      // Weight 1 and maximum parallelism 1 make this a single worker job.
      var importantStatesJob = GetDefaultJob(1, 1);
      importantStatesJob.SequentialMonteCarloN = n;
      importantStatesJob.SequentialMonteCarloK = k;
      importantStatesJob.RunEvaluatorData = new PropertyRunEvaluatorData[] { importantStatesJob.RunEvaluatorData[0] };
      importantStatesJob.ImportanceFunctionMaxValue = property.ImportanceFunctionMaxValue;
      importantStatesJob.RareEventSimulationMethod = RareEventSimulationMethod.None;
      // For the monolithic case the default job already carries the first property's incomplete
      // importance function.
      if (schedulerIndex != -1)
        importantStatesJob.IncompleteImportanceFunction = property.SchedulerIncompleteImportanceFunction[schedulerIndex];
      importantStatesJob.SchedulerId = schedulerId;
      if (!schedulerId.HasValue)
      {
        importantStatesJob.Resolver = Resolver.Uniform;
        importantStatesJob.Scheduler = Scheduler.ASAP;
        importantStatesJob.STASchedulerClass = null;
        importantStatesJob.UseDistributedSchedulers = false;
        importantStatesJob.UsePartiallyObservingSchedulers = false;
      }
      importantStatesJob.RNGType = RNGType.MersenneTwister;

      int[] levels = null;
      int[] splits = null;
      var runCount = 0;

      var statusCallbackDisposer = operationState.SetStatusCallback(() => string.Format(statusFormat, "determining levels" + (runCount == 0 ? string.Empty : ": " + runCount.ToString(CultureInfo.InvariantCulture) + " sequence" + (runCount == 1 ? string.Empty : "s") + " done")));

      PostJob(importantStatesJob, new PropertyTask(result =>
      {
        var rr = (ImportanceLevelsBatchResult)result;

        // Each result overwrites the stored values; the job keeps running until a result delivers
        // levels.
        levels = rr.Levels;
        splits = rr.Splits;
        runCount = rr.RunCount;

        return levels == null;
      }), () =>
      {
        // A null levels array after a stop means no levels were found, so the step fails.
        if (!isActive || levels == null)
        {
          operationState.MarkCompleted();
          callback(false);
          return;
        }
        if (schedulerIndex == -1)
        {
          property.ImportanceFunctionData.AddResult(new AnalysisResult("Level calc. sequences", runCount));
          property.FinalImportanceFunction = property.IncompleteImportanceFunction.SetLevelsAndSplits(levels, splits);
          property.IncompleteImportanceFunction = null;
        }
        else
        {
          property.SchedulerImportanceFunctionData[schedulerIndex].AddResult(new AnalysisResult("Level calc. sequences", runCount));
          property.SchedulerFinalImportanceFunction[schedulerIndex] = property.SchedulerIncompleteImportanceFunction[schedulerIndex].SetLevelsAndSplits(levels, splits);
          property.SchedulerIncompleteImportanceFunction[schedulerIndex] = null;
        }
        statusCallbackDisposer.Dispose();
        operationState.Progress = 1;
        operationState.MarkCompleted();
        callback(true);
      });
    }

    /// <summary>
    /// Runs the rare-event pipeline: importance bounds if an expression is set, then level
    /// calculation unless it is deferred to per-scheduler sampling, then the sampling stage on the
    /// remaining share of progress.
    /// </summary>
    private void PerformRareEventSimulation(OperationState operationState, string statusFormat)
    {

      var property = properties[0];
      // Only the first property drives splitting, so any importance data on the other properties
      // is cleared.
      for (int i = 1; i < properties.Length; i++)
        properties[i].ClearImportanceFunctionInfo();

      // Progress share of level preparation out of 100. It is 0.1 when there is no bound search
      // and levels are per scheduler or static (e.g. 0.1 against 99.9), otherwise 2.5 with
      // per-scheduler levels and 5 without.
      float levelProgressProportion = ((property.ImportanceExpressionIndex == -1 && (property.PerSchedulerLevels || property.SplittingLevelCalculation == SplittingLevelCalculation.StaticNumber || property.SplittingLevelCalculation == SplittingLevelCalculation.StaticWidth)) ? 0.1f : (property.PerSchedulerLevels ? 2.5f : 5.0f));
      var stepOperationStates = operationState.Bind(levelProgressProportion, 100.0f - levelProgressProportion);

      // An index of -1 skips the ad-hoc importance function search. With per-scheduler levels and
      // scheduler sampling the levels are computed later, inside scheduler sampling, so this step
      // is simply marked complete.
      if (properties[0].ImportanceExpressionIndex == -1)
      {
        if (property.PerSchedulerLevels && property.UseSchedulerSampling)
        {
          stepOperationStates[0].Progress = 1;
          stepOperationStates[0].MarkCompleted();
          callback(true);
        }
        else
          CalculateLevels(property.SchedulerId, -1, statusFormat, stepOperationStates[0], callback);
        return;
      }

      // The bound search takes 0.9 and level calculation 2.1 for the sampled methods (sequential
      // Monte Carlo, expected success) or 0.1 for the others.
      var monolithicStepOperationStates = stepOperationStates[0].Bind(0.9f, property.SplittingLevelCalculation == SplittingLevelCalculation.SequentialMonteCarlo || property.SplittingLevelCalculation == SplittingLevelCalculation.ExpectedSuccess ? 2.1f : 0.1f);
      CreateAdHocImportanceFunction(statusFormat, monolithicStepOperationStates[0], success =>
      {
        if (!success)
        {
          callback(false);
          return;
        }

        //This brings us to the splitting level calculation!
        if (property.PerSchedulerLevels && property.UseSchedulerSampling)
        {
          monolithicStepOperationStates[1].Progress = 1;
          monolithicStepOperationStates[1].MarkCompleted();
          callback(true);
        }
        else
          CalculateLevels(property.SchedulerId, -1, statusFormat, monolithicStepOperationStates[1], levelsSuccess =>
          {
            // CalculateLevels completes only its own sub-step, so the enclosing preparation step
            // is closed here.
            stepOperationStates[0].MarkCompleted();
            callback(levelsSuccess);
          });
      });

      // Shared continuation after preparation; it marks that levels were calculated and starts the
      // sampling stage unless the job was stopped or preparation failed.
      void callback(bool success)
      {
        if (!isActive || !success)
        {
          operationState.MarkCompleted();
          return;
        }
        didLevelCalculation = true;
        //do the monte carlo simulation
        if (property.UseSchedulerSampling)
          PerformSchedulerSampling(stepOperationStates[1], statusFormat);
        else
          PerformMonteCarloSimulation(stepOperationStates[1], statusFormat);
      }
    }

    /// <summary>
    /// Dispatches on the first property's strategy; smart and interruptible sampling do not support
    /// per-scheduler splitting levels and reject that combination.
    /// </summary>
    private void PerformSchedulerSampling(OperationState operationState, string statusFormat)
    {
      switch (properties[0].SchedulerSamplingStrategy)
      {
        case SchedulerSamplingStrategy.Sequential:
        case SchedulerSamplingStrategy.TwoPhase:
          PerformSequentialOrTwoPhaseSchedulerSampling(operationState, statusFormat);
          break;
        case SchedulerSamplingStrategy.Smart:
          if (properties[0].RareEventSimulationMethod != RareEventSimulationMethod.None && properties[0].PerSchedulerLevels)
            throw new InvalidOperationException();
          PerformSmartSchedulerSampling(operationState, statusFormat);
          break;
        case SchedulerSamplingStrategy.Interruptible:
          if (properties[0].RareEventSimulationMethod != RareEventSimulationMethod.None && properties[0].PerSchedulerLevels)
            throw new InvalidOperationException();
          PerformInterruptibleSchedulerSampling(operationState, statusFormat);
          break;
        default:
          throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// Samples batches of fresh schedulers with a fixed number of runs each, then re-estimates the
    /// batch winner together with the best scheduler so far and keeps the better one, repeating
    /// batches until the job is stopped.
    /// </summary>
    private void PerformInterruptibleSchedulerSampling(OperationState operationState, string statusFormat)
    {
      operationState.Status = string.Format(statusFormat, "preparing");

      var property = properties[0];
      int m = property.SchedulerCount;
      // Runs per scheduler are the iteration budget divided by the batch size, never below 16: a
      // budget of 1000 with 10 schedulers gives 100, a budget of 100 gives 16.
      int n = Math.Max(16, property.SchedulerIterationBudget / m);

      int schedulersInFlight = 0;
      int schedulersToDo = 0;
      int batchDoneCount = 0;
      long totalRunCount = 0;

      // The current best survives across batches together with the results and data of its last
      // estimation, which finish reports.
      int currentBestId = -1;
      double currentBestResult = double.NaN;
      AnalysisResult currentBestMetaPropertyResult = null;
      IEnumerable<AnalysisResult> currentBestMetaResults = null;
      IEnumerable<AnalysisDataSet> currentBestMetaData = null;
      
      // The best of the batch under exploration; reset when each batch starts.
      int bestId = -1;
      double bestResult = double.NaN;
      PropertyEvaluator bestEvaluator = null;
      
      // Guards the counters and dictionaries that the status callback reads, which may run on
      // another thread.
      object statusLock = new object();

      bool isExploring = true;
      long doneRunCount = 0;
      Dictionary<int, System.Func<float>> inFlightProgressDict = new Dictionary<int, System.Func<float>>();
      Dictionary<int, System.Func<long>> inFlightStatusDict = new Dictionary<int, System.Func<long>>();
      List<int> schedulerSeeds = null;

      var statusCallbackDisposer = operationState.SetStatusCallback(() =>
      {
        int totalScheds;
        int doneScheds;
        long newDoneRunCount;
        bool localIsExploring;
        int localBatchDoneCount;
        double localCurrentBestResult;

        lock (statusLock)
        {
          totalScheds = m;
          doneScheds = m - schedulersToDo - schedulersInFlight;
          // Runs done include the live counts of schedulers still in flight.
          newDoneRunCount = doneRunCount + inFlightStatusDict.Values.Sum(vc => vc());
          localIsExploring = isExploring;
          localBatchDoneCount = batchDoneCount;
          localCurrentBestResult = currentBestResult;
        }
        return string.Format(statusFormat, (double.IsNaN(localCurrentBestResult) ? string.Empty : "best at " + localCurrentBestResult.ToString("G4", CultureInfo.InvariantCulture) + ", ") + (localIsExploring ? "batch " + (localBatchDoneCount + 1).ToString(CultureInfo.InvariantCulture) + ": " + doneScheds.ToString(CultureInfo.InvariantCulture) + "/" + totalScheds.ToString(CultureInfo.InvariantCulture) + " schedulers, " + newDoneRunCount.ToString(CultureInfo.InvariantCulture) + " runs done (" + n.ToString(CultureInfo.InvariantCulture) + " per scheduler)" : "batch " + localBatchDoneCount.ToString(CultureInfo.InvariantCulture) + ": estimating, " + newDoneRunCount.ToString(CultureInfo.InvariantCulture) + " runs done"));
      });

      var schedulerSeedGenerator = new Random(properties[0].SchedulerSeed);
      var schedulerSeedSet = new HashSet<int>();

      // Posts scheduler jobs until none are left to start or the parallelism limit is reached, and
      // returns true once no scheduler of the round is in flight.
      bool PostRound(JobCallback callback)
      {
        while (schedulersToDo - schedulersInFlight > 0 && schedulersInFlight < maxParallelism)
        {
          var schedulerId = schedulerSeeds[schedulerSeeds.Count - 1];
          schedulerSeeds.RemoveAt(schedulerSeeds.Count - 1);
          var sp = RunSimulations(callback, schedulerId, 1, overrideJob: job =>
          {
            // Batches are capped at n so a scheduler does not run past its fixed allowance in one
            // batch.
            job.BatchSize = Math.Min(job.BatchSize, n);
            return job;
          }, overrideEvaluator: i =>
          {
            // Exploration uses fixed-run evaluators of n runs instead of the configured
            // statistical method, so all schedulers of a batch are compared on equal run counts.
            if (!properties[0].PropertyKind.HasFlag(SimulationPropertyKinds.Probability))
              return new FixedNumberOfRunsValueEvaluator(1, n, this.properties[i].NondeterminismResolution, false, properties[i].ComparisonBound, properties[i].ComparisonOperator);
            else
              return new FixedNumberOfRunsProbabilityEvaluator(1, n, this.properties[i].NondeterminismResolution, false, properties[i].ComparisonBound, properties[i].ComparisonOperator);
          });
          lock (statusLock)
          {
            inFlightProgressDict.Add(schedulerId, sp.Item1);
            inFlightStatusDict.Add(schedulerId, sp.Item2);
          }
          schedulersToDo--;
          schedulersInFlight++;
        }
        return schedulersInFlight == 0;
      }

      // Starts one exploration batch of m distinct scheduler seeds; seeds come from a generator
      // seeded with the scheduler seed, and the +1 keeps them nonzero.
      void startIteration()
      {
        // Captured so callbacks from a batch that has already been closed do not trigger another
        // transition.
        var currentBatch = batchDoneCount;

        //set up exploration phase
        while (schedulerSeedSet.Count < m)
          schedulerSeedSet.Add(schedulerSeedGenerator.Next(int.MaxValue) + 1); // to prevent two zeroes;
        schedulerSeeds = schedulerSeedSet.ToList();
        schedulerSeedSet.Clear();
        schedulersInFlight = 0;
        schedulersToDo = m;

        // Records each finished scheduler's estimate, keeps the batch best by the resolution
        // direction, posts more schedulers, and moves to estimation once the batch is drained or
        // the job is stopped.
        void batchCallback(PropertyEvaluator[] evaluators, int? schedulerId)
        {
          schedulersInFlight--;

          var e = evaluators?[0];

          if (e != null && e.IsFinished)
          {
            totalRunCount += e.ObservationCount;
            var currentValue = e.CurrentEstimate;
            lock (statusLock)
            {
              // The first finished scheduler sets the best; afterwards Maximum keeps higher and
              // Minimum keeps lower estimates.
              if (bestId == -1 || (property.NondeterminismResolution == NondeterminismResolution.Maximum && bestResult < currentValue || property.NondeterminismResolution == NondeterminismResolution.Minimum && bestResult > currentValue))
              {
                bestResult = currentValue;
                bestId = schedulerId.Value;
              }
              inFlightProgressDict.Remove(schedulerId.Value);
              doneRunCount += inFlightStatusDict[schedulerId.Value]();
              inFlightStatusDict.Remove(schedulerId.Value);
            }
          }

          // PostRound returning true means no scheduler of this batch is in flight, so the batch
          // is over.
          if (currentBatch == batchDoneCount && (!isActive || PostRound(batchCallback)))
          {
            lock (statusLock)
            {
              isExploring = false;
              batchDoneCount++;
            }
            if (isActive)
              startEstimation();
            else
              finish();
          }
        }

        PostRound(batchCallback);
        bestResult = double.NaN;
        bestId = -1;
      }

      // Re-runs the batch best, and the overall best if one exists, with the configured
      // evaluators; m is set to the number of estimation jobs so status counts match.
      void startEstimation()
      {
        lock (statusLock)
        {
          doneRunCount = 0;
          inFlightProgressDict.Clear();
          inFlightStatusDict.Clear();
          schedulersInFlight = currentBestId == -1 ? 1 : 2;
          schedulersToDo = 0;
          m = schedulersInFlight;
        }

        // schedulersInFlight (1 or 2) is passed as the scheduler count to the evaluators of both
        // estimation jobs.
        var bestSp = RunSimulations(estimationCallback, bestId, schedulersInFlight);
        var currentBestSp = currentBestId != -1 ? RunSimulations(estimationCallback, currentBestId, schedulersInFlight) : default(Pair<System.Func<float>, System.Func<long>>);

        lock (statusLock)
        {
          inFlightProgressDict.Add(bestId, bestSp.Item1);
          inFlightStatusDict.Add(bestId, bestSp.Item2);
          if (currentBestId != -1)
          {
            inFlightProgressDict.Add(currentBestId, currentBestSp.Item1);
            inFlightStatusDict.Add(currentBestId, currentBestSp.Item2);
          }
        }
      }

      // Stores each estimate; when both estimation jobs are back, the batch best replaces the
      // overall best if there is none yet or it is better in the resolution direction, and then
      // the next batch starts or the stage finishes.
      void estimationCallback(PropertyEvaluator[] evaluators, int? schedulerId)
      {
        schedulersInFlight--;

        var e = evaluators?[0];

        if (e != null && e.ObservationCount != 0)
        {
          totalRunCount += e.ObservationCount;
          var currentValue = e.CurrentEstimate;
          lock (statusLock)
          {
            // The overall best is re-estimated each batch, so its value is refreshed even when it
            // stays the winner.
            if (schedulerId.Value == currentBestId)
              currentBestResult = currentValue;
            else
            {
              bestResult = currentValue;
              bestEvaluator = e;
            }
            inFlightProgressDict.Remove(schedulerId.Value);
            doneRunCount += inFlightStatusDict[schedulerId.Value]();
            inFlightStatusDict.Remove(schedulerId.Value);
            if (schedulersInFlight == 0)
            {
              if (currentBestId == -1 || (property.NondeterminismResolution == NondeterminismResolution.Maximum && currentBestResult < bestResult || property.NondeterminismResolution == NondeterminismResolution.Minimum && currentBestResult > bestResult))
              {
                currentBestResult = bestResult;
                currentBestId = bestId;
                // The winning evaluator's property result, results and data are kept for finish,
                // since later batches create new evaluators.
                currentBestMetaPropertyResult = bestEvaluator.GetPropertyResult();
                currentBestMetaResults = bestEvaluator.GetResults();
                currentBestMetaData = bestEvaluator.GetData();
              }
            }
          }
        }

        if (schedulersInFlight == 0)
        {
          //start iteration
          if (isActive)
          {
            lock (statusLock)
            {
              isExploring = true;
              m = property.SchedulerCount;
            }
            startIteration();
          }
          else
            finish();
        }
      }

      // Reports the overall best scheduler's estimate and statistics; "Schedulers sampled" counts
      // only batches whose estimation completed.
      void finish()
      {
        if (currentBestId != -1)
        {
          propertyResults[0] = propertyResults[0].MakePropertyDataSet(currentBestMetaPropertyResult);
          foreach (var result in currentBestMetaResults)
            propertyResults[0].AddResult(result, AnalysisDataSet.Position.AfterProperty);
          propertyResults[0].AddResult(new AnalysisResult("Total runs used", totalRunCount));
          foreach (var dataset in currentBestMetaData)
            propertyResults[0].AddDataSet(dataset, AnalysisDataSet.Position.AfterProperty);
          // batchDoneCount rises when exploration of a batch ends, so if the stop came outside
          // exploration the unfinished last batch is subtracted: stopping during the third batch's
          // estimation with 10 schedulers per batch reports 20.
          propertyResults[0].AddResult(new AnalysisResult("Schedulers sampled", (batchDoneCount - (isExploring ? 0 : 1)) * properties[0].SchedulerCount));
          if (collectDiagnostics)
            propertyResults[0].AddResult(new AnalysisResult("Scheduler sampling batches", batchDoneCount - (isExploring ? 0 : 1)));
          propertyResults[0].AddResult(new AnalysisResult("Best scheduler", currentBestId));
        }

        statusCallbackDisposer.Dispose();
        isFinished = true;
        operationState.Status = "done";
        operationState.Progress = 1;
        operationState.MarkCompleted();
      }

      startIteration();
    }

    /// <summary>
    /// Smart sampling: optionally explores to get a rough best probability, then runs rounds that
    /// halve the scheduler set and double each survivor's runs until one scheduler is left, which
    /// gets a final full estimation.
    /// </summary>
    private void PerformSmartSchedulerSampling(OperationState operationState, string statusFormat)
    {
      operationState.Status = string.Format(statusFormat, "preparing");

      var property = properties[0];
      long totalRunCount = 0;

      int n = 0, m = 0;
      int schedulersInFlight = 0, schedulersToDo = 0;

      SmartSamplingPhases phase = SmartSamplingPhases.Preparation;
      int iteration = 0;
      int iterationPhaseStartingSchedulers = -1;

      int bestId = -1;
      double bestResult = double.NaN;

      // A budget of 0 gives each first-round scheduler the 16 runs that sequential sampling uses.
      var b = property.SchedulerIterationBudget != 0 ? property.SchedulerIterationBudget : 16 * property.SchedulerCount;
      // Exploration happens only for probability properties with no fixed scheduler count; it uses
      // the best probability found to size the rounds.
      bool doExploration = property.SchedulerCount == 0 && property.PropertyKind.HasFlag(SimulationPropertyKinds.Probability);

      // Filled only when per-scheduler results are requested: scheduler id to running mean and
      // number of runs.
      var collectedSchedulerValues = !property.CollectSchedulerResults ? null : new ConcurrentDictionary<int, Pair<double, long>>();

      // Per-scheduler runs in a round are capped by the run count, else by the Okamoto run count
      // for an absolute width on probabilities, else by b.
      long maxNumberOfRunsPerScheduler = property.RunCount;
      if (maxNumberOfRunsPerScheduler == 0)
        if (property.PropertyKind.HasFlag(SimulationPropertyKinds.Probability) && !property.IsRelativeWidth)
          maxNumberOfRunsPerScheduler = OkamotoEvaluator.CalculateNumberOfRuns(property.Confidence == 0 ? 0 : 1 - property.Confidence, property.Width, 1);
        else
          maxNumberOfRunsPerScheduler = b;

      object statusLock = new object();
      long doneRunCount = 0;
      Dictionary<int, System.Func<float>> inFlightProgressDict = new Dictionary<int, System.Func<float>>();
      Dictionary<int, System.Func<long>> inFlightStatusDict = new Dictionary<int, System.Func<long>>();
      List<int> schedulerSeeds = null;

      var progressCallbackDisposer = operationState.SetProgressCallback(() =>
      {
        lock (statusLock)
        {
          // Progress stays 0 until the first iteration round sets its starting scheduler count.
          if (iterationPhaseStartingSchedulers == -1)
            return 0f;
          {
            // Exploration counts as one extra iteration, already done once exploration has passed.
            var localIteration = iteration + (doExploration ? phase == SmartSamplingPhases.Exploration ? 0 : 1 : 0);
            // One iteration per halving plus the final one, plus exploration if used: 100 starting
            // schedulers with exploration give 6 + 1 + 1 = 8.
            var totalIterations = Math.ILogB(iterationPhaseStartingSchedulers) + (doExploration ? 1 : 0) + 1;

            var localTotalSchedulers = m;
            float localDoneSchedulers = m - schedulersToDo - schedulersInFlight;
            localDoneSchedulers += (inFlightProgressDict.Values.Sum(vc => vc()));
            // Finished schedulers of the current round plus the fractional progress of those in
            // flight, as a share of the round, added to the iterations already done.
            return (localIteration + (localDoneSchedulers / localTotalSchedulers)) / totalIterations;
          }
        }
      });
      var statusCallbackDisposer = operationState.SetStatusCallback(() =>
      {
        int totalSchedulers;
        int doneSchedulers;
        long totalRuns;

        SmartSamplingPhases localPhase;
        int localIteration;
        double localBestResult;

        lock (statusLock)
        {
          totalSchedulers = m;
          doneSchedulers = m - schedulersToDo - schedulersInFlight;
          totalRuns = doneRunCount + inFlightStatusDict.Values.Sum(vc => vc());

          localPhase = phase;
          localIteration = iteration;
          localBestResult = bestResult;
        }

        string statusString;
        switch (localPhase)
        {
          case SmartSamplingPhases.Preparation:
            statusString = "preparing";
            break;
          case SmartSamplingPhases.Exploration:
            statusString = "exploration: " + doneSchedulers.ToString(CultureInfo.InvariantCulture) + "/" + totalSchedulers.ToString(CultureInfo.InvariantCulture) + " schedulers, " + (double.IsNaN(localBestResult) ? string.Empty : "best at " + localBestResult.ToString("G4", CultureInfo.InvariantCulture) + ", ") + totalRuns.ToString(CultureInfo.InvariantCulture) + " runs done (" + Math.Min(n, maxNumberOfRunsPerScheduler).ToString(CultureInfo.InvariantCulture) + " per scheduler)";
            break;
          case SmartSamplingPhases.Iteration:
            statusString = "iteration " + (localIteration + 1).ToString(CultureInfo.InvariantCulture) + ": " + doneSchedulers.ToString(CultureInfo.InvariantCulture) + "/" + totalSchedulers.ToString(CultureInfo.InvariantCulture) + " schedulers, " + (double.IsNaN(localBestResult) ? string.Empty : "best at " + localBestResult.ToString("G4", CultureInfo.InvariantCulture) + ", ") + totalRuns.ToString(CultureInfo.InvariantCulture) + " runs done (" + Math.Min(n, maxNumberOfRunsPerScheduler).ToString(CultureInfo.InvariantCulture) + " per scheduler)";
            break;
          case SmartSamplingPhases.Estimation:
            statusString = "estimation: " + totalRuns.ToString(CultureInfo.InvariantCulture) + " runs done";
            break;
          default:
            throw new InvalidOperationException();
        }

        return string.Format(statusFormat, statusString);
      });

      var schedulerSeedGenerator = new Random(property.SchedulerSeed);
      var schedulerSeedSet = new HashSet<int>();
      bool explorationPhaseDone = false;

      bool PostRound(JobCallback callback)
      {
        while (schedulersToDo - schedulersInFlight > 0 && schedulersInFlight < maxParallelism)
        {
          var schedulerId = schedulerSeeds[schedulerSeeds.Count - 1];
          schedulerSeeds.RemoveAt(schedulerSeeds.Count - 1);
          var sp = RunSimulations(callback, schedulerId, 1, overrideJob: job =>
          {
            job.BatchSize = Math.Min(job.BatchSize, n);
            return job;
          }, overrideEvaluator: i =>
          {
            if (!properties[0].PropertyKind.HasFlag(SimulationPropertyKinds.Probability))
              return new FixedNumberOfRunsValueEvaluator(1, Math.Min(n, maxNumberOfRunsPerScheduler), properties[i].NondeterminismResolution, false, properties[i].ComparisonBound, properties[i].ComparisonOperator);
            else
              return new FixedNumberOfRunsProbabilityEvaluator(1, Math.Min(n, maxNumberOfRunsPerScheduler), properties[i].NondeterminismResolution, false, properties[i].ComparisonBound, properties[i].ComparisonOperator);
          });
          lock (statusLock)
          {
            inFlightProgressDict.Add(schedulerId, sp.Item1);
            inFlightStatusDict.Add(schedulerId, sp.Item2);
          }
          schedulersToDo--;
          schedulersInFlight++;
        }
        return schedulersInFlight == 0;
      }

      // Exploration keeps the best estimate over sqrt(b) schedulers and starts the iteration
      // rounds once all are done; if stopped, nothing further is started.
      void explorationCallback(PropertyEvaluator[] evaluators, int? schedulerId)
      {
        schedulersInFlight--;

        var e = evaluators?[0];

        if (e != null && e.IsFinished)
        {
          totalRunCount += e.ObservationCount;
          var currentValue = e.CurrentEstimate;
          lock (statusLock)
          {
            // NaN marks that no estimate exists yet, so the first finished scheduler becomes the
            // best.
            if (double.IsNaN(bestResult) || (property.NondeterminismResolution == NondeterminismResolution.Maximum && bestResult < currentValue || property.NondeterminismResolution == NondeterminismResolution.Minimum && bestResult > currentValue))
            {
              bestResult = currentValue;
              bestId = schedulerId.Value;
            }
            inFlightProgressDict.Remove(schedulerId.Value);
            doneRunCount += inFlightStatusDict[schedulerId.Value]();
            inFlightStatusDict.Remove(schedulerId.Value);
          }
        }

        if (!explorationPhaseDone && (!isActive || PostRound(explorationCallback)))
        {
          explorationPhaseDone = true;
          if (isActive)
            startIteration();
        }
      }

      // Runs the single remaining scheduler with the configured evaluators and writes the final
      // results, including the sorted per-scheduler means when collected.
      void startEstimation()
      {
        lock (statusLock)
        {
          phase = SmartSamplingPhases.Estimation;
          doneRunCount = 0;
          inFlightProgressDict.Clear();
          inFlightStatusDict.Clear();
          schedulersToDo = 0;
          schedulersInFlight = 1;
        }

        Func<SimulationJob, SimulationJob> overrideJob = properties[0].SchedulerTracingFolder == null ? null : job =>
        {
          job.SchedulerTracingFolder = properties[0].SchedulerTracingFolder;
          return job;
        };
        var sp = RunSimulations((evaluators, schedulerId) =>
                {
                  if (evaluators != null && evaluators[0].IsFinished)
                  {
                    var result = evaluators[0].GetPropertyResult();
                    if (result != null)
                      propertyResults[0] = propertyResults[0].MakePropertyDataSet(result);
                    foreach (var r in evaluators[0].GetResults())
                      propertyResults[0].AddResult(r, AnalysisDataSet.Position.AfterProperty);
                    propertyResults[0].AddResult(new AnalysisResult("Total runs used", totalRunCount + evaluators[0].ObservationCount));
                    foreach (var d in evaluators[0].GetData())
                      propertyResults[0].AddDataSet(d, AnalysisDataSet.Position.AfterProperty);
                    // Reports the scheduler count of the first iteration round as the number
                    // sampled.
                    propertyResults[0].AddResult(new AnalysisResult("Schedulers sampled", iterationPhaseStartingSchedulers));
                    if (collectDiagnostics)
                      propertyResults[0].AddResult(new AnalysisResult("Scheduler sampling iterations", iteration));
                    propertyResults[0].AddResult(new AnalysisResult("Best scheduler", schedulerId.Value));
                  }

                  if (collectedSchedulerValues != null)
                  {
                    var collectedResults = collectedSchedulerValues.ToArray();
                    // Sorted by mean descending, ties by scheduler id ascending; each entry reads
                    // (id, mean [runs]).
                    Array.Sort(collectedResults, (sv1, sv2) =>
                    {
                      var result = -sv1.Value.Item1.CompareTo(sv2.Value.Item1);
                      if (result != 0)
                        return result;
                      return sv1.Key.CompareTo(sv2.Key);
                    });
                    string resultString = collectedResults.Select(sv => "(" + sv.Key.ToString(CultureInfo.InvariantCulture) + ", " + sv.Value.Item1.ToString(CultureInfo.InvariantCulture) + " [" + sv.Value.Item2.ToString(CultureInfo.InvariantCulture) + "])").Implode(", ");
                    propertyResults[0].AddResult(new AnalysisResult("Results per scheduler", resultString));
                  }

                  progressCallbackDisposer.Dispose();
                  statusCallbackDisposer.Dispose();
                  isFinished = true;
                  operationState.Status = "done";
                  operationState.Progress = 1;
                  operationState.MarkCompleted();

                }, schedulerSeeds[0], 1, overrideJob: overrideJob);
        lock (statusLock)
        {
          inFlightProgressDict.Add(schedulerSeeds[0], sp.Item1);
          inFlightStatusDict.Add(schedulerSeeds[0], sp.Item2);
        }
      }

      // Sets the round size from the exploration result or the configuration and runs halving
      // rounds until one scheduler is left.
      void startIteration()
      {
        Dictionary<int, double> schedulerValues; long schedulerRunCount = 0;
        lock (statusLock)
        {
          phase = SmartSamplingPhases.Iteration;
          iteration = 0;
          doneRunCount = 0;
          inFlightProgressDict.Clear();
          inFlightStatusDict.Clear();
          // With an exploration best p, n = ceil(1/p) runs per scheduler and m = ceil(b/n)
          // schedulers: b = 10000 and p = 0.01 give n = 100 and m = 100.
          if (!double.IsNaN(bestResult) && bestResult != 0.0)
          {
            n = (int)Math.Ceiling(1.0 / bestResult);
            m = (b + n - 1) / n;
            schedulerSeedSet.Add(bestId); //We need a sample of the best scheduler in order to be sure to pick the best again (if it did perform best that is)
            bestResult = double.NaN;
            bestId = -1;
          }
          else if (property.SchedulerCount == 0)
          {
            m = b;
            n = 1;
          }
          else
          {
            m = property.SchedulerCount;
            // Ceiling division: b = 1000 with 30 schedulers gives 34 runs each.
            n = (b + m - 1) / m;
          }
          iterationPhaseStartingSchedulers = m;
        }

        //set up iteration phase
        while (schedulerSeedSet.Count < m)
          schedulerSeedSet.Add(schedulerSeedGenerator.Next()); //0 is actually a valid scheduler id
        schedulerSeeds = schedulerSeedSet.ToList();
        // Later rounds take their ids from the surviving keys of schedulerValues, so the seed set
        // is no longer needed.
        schedulerSeedSet = null;
        schedulerValues = schedulerSeeds.ToDictionary(id => id, id => 0.0);
        schedulerRunCount = 0;

        // Posts one round of m schedulers with n runs each.
        void localPostRound()
        {
          schedulersInFlight = 0;
          schedulersToDo = m;

          bool iterationPhaseDone = false;

          void iterationCallback(PropertyEvaluator[] evaluators, int? schedulerId)
          {
            schedulersInFlight--;

            var e = evaluators?[0];

            if (e != null && e.IsFinished)
            {
              totalRunCount += e.ObservationCount;
              var currentValue = e.CurrentEstimate;
              // Weighted mean of the previous rounds and this round: a mean of 0.2 over 100 runs
              // and an estimate of 0.35 over 200 runs give (100/300)·0.2 + (200/300)·0.35 = 0.3.
              var meanValue = schedulerValues[schedulerId.Value] = ((double)schedulerRunCount / (schedulerRunCount + n)) * schedulerValues[schedulerId.Value] + ((double)n / (schedulerRunCount + n)) * currentValue;
              if (collectedSchedulerValues != null)
                collectedSchedulerValues[schedulerId.Value] = Pair.Create(meanValue, schedulerRunCount + n);

              lock (statusLock)
              {
                // A scheduler that is already the best always updates the best to its new mean,
                // even if the mean dropped.
                if (double.IsNaN(bestResult) || bestId == schedulerId.Value || (property.NondeterminismResolution == NondeterminismResolution.Maximum && bestResult < meanValue || property.NondeterminismResolution == NondeterminismResolution.Minimum && bestResult > meanValue))
                {
                  bestId = schedulerId.Value;
                  bestResult = meanValue;
                }

                inFlightProgressDict.Remove(schedulerId.Value);
                doneRunCount += inFlightStatusDict[schedulerId.Value]();
                inFlightStatusDict.Remove(schedulerId.Value);
              }
            }

            if (!iterationPhaseDone && !(isActive && !PostRound(iterationCallback)))
            {
              iterationPhaseDone = true;
              if (isActive)
              {
                KeyValuePair<int, double>[] list = schedulerValues.ToArray();
                Array.Sort(list, (kvp1, kvp2) =>
                {
                  // Orders worst first in the resolution direction (ascending for Maximum,
                  // descending for Minimum), ties by id.
                  var result = (property.NondeterminismResolution == NondeterminismResolution.Maximum ? 1 : -1) * kvp1.Value.CompareTo(kvp2.Value);
                  if (result != 0)
                    return result;
                  return kvp1.Key.CompareTo(kvp2.Key);
                });
                //We take the best (according to sample) half of the schedulers for a new iteration
                int mp = m / 2;
                while (schedulerValues.Count > mp)
                  schedulerValues.Remove(list[m - schedulerValues.Count].Key);

                schedulerSeeds = schedulerValues.Keys.ToList();
                schedulerRunCount += n;

                lock (statusLock)
                {
                  iteration++;
                  doneRunCount = 0;
                  inFlightProgressDict.Clear();
                  inFlightStatusDict.Clear();
                  m = mp;
                  // Half the schedulers with twice the runs keeps each round near budget b; 100
                  // schedulers go through 50, 25, 12, 6 and 3 down to 1.
                  n *= 2;
                }
                if (m == 1)
                  startEstimation();
                else
                  localPostRound();
              }
            }
          }

          PostRound(iterationCallback);
        }

        localPostRound();
      }

      if (doExploration)
      {
        lock (statusLock)
        {
          // Exploration uses about sqrt(b) schedulers with sqrt(b) runs each: b = 1000 gives 32
          // and 32.
          n = (int)Math.Ceiling(Math.Sqrt(b));
          m = n;
          phase = SmartSamplingPhases.Exploration;
        }
        while (schedulerSeedSet.Count < m)
          schedulerSeedSet.Add(schedulerSeedGenerator.Next(int.MaxValue) + 1); // to prevent two zeroes
        schedulerSeeds = schedulerSeedSet.ToList();
        schedulerSeedSet.Clear();
        schedulersInFlight = 0;
        schedulersToDo = m;
        PostRound(explorationCallback);
        return;
      }

      startIteration();
    }

    /// <summary>
    /// Samples SchedulerCount schedulers and evaluates every property on each. Sequential mode
    /// stops early once each property's scheduler test concludes and picks each property's best
    /// from the samples; two-phase mode samples all, then re-runs each property's best scheduler to
    /// get the reported estimate.
    /// </summary>
    private void PerformSequentialOrTwoPhaseSchedulerSampling(OperationState operationState, string statusFormat)
    {
      // Per-scheduler levels apply only with rare-event simulation; each sampled scheduler then
      // gets its own importance function and level calculation before it is simulated.
      bool perSchedulerLevels = properties[0].RareEventSimulationMethod != RareEventSimulationMethod.None && properties[0].PerSchedulerLevels;

      int propertySchedulerCount = properties[0].SchedulerCount;
      bool twoPhase = properties[0].SchedulerSamplingStrategy == SchedulerSamplingStrategy.TwoPhase;

      int schedulersInFlight = 0;
      int schedulersToDo = propertySchedulerCount;
      var schedulerResults = new List<Pair<int, PropertyEvaluator[]>>(propertySchedulerCount);
      if (perSchedulerLevels)
      {
        properties[0].SchedulerIncompleteImportanceFunction = new ImportanceFunction[propertySchedulerCount];
        properties[0].SchedulerFinalImportanceFunction = new ImportanceFunction[propertySchedulerCount];
        properties[0].SchedulerImportanceFunctionData = new AnalysisDataSet[propertySchedulerCount];
      }

      object statusLock = new object();
      long doneRunCount = 0;
      // -1 means phase two has not begun; afterwards it counts properties whose phase-two estimate
      // is in.
      int phaseTwoDone = -1;
      Dictionary<int, Func<float>> inFlightProgressDict = new Dictionary<int, Func<float>>();
      Dictionary<int, Func<long>> inFlightStatusDict = new Dictionary<int, Func<long>>();
      Dictionary<int, OperationState> inFlightLevelsDict = new Dictionary<int, OperationState>();
      IDisposable progressCallbackDisposer = operationState.SetProgressCallback(() =>
      {
        float value;

        lock (statusLock)
        {
          value = schedulerResults.Count + (phaseTwoDone == -1 ? 0 : phaseTwoDone) + inFlightProgressDict.Values.Sum(vc => vc());
        }
        // Finished schedulers plus finished phase-two properties plus the fraction of in-flight
        // work, over the scheduler count plus, in two-phase mode, the property count: 10
        // schedulers and 2 properties give a denominator of 12.
        return value / (propertySchedulerCount + (twoPhase ? properties.Length : 0));
      });
      IDisposable statusCallbackDisposer = operationState.SetStatusCallback(() =>
      {
        int localSchedulerResultsCount;
        int localPhaseTwoDone;
        long localDoneRunCount;

        lock (statusLock)
        {
          localPhaseTwoDone = phaseTwoDone;
          localSchedulerResultsCount = schedulerResults.Count;
          localDoneRunCount = doneRunCount + inFlightStatusDict.Values.Sum(vc => vc());
        }

        return string.Format(statusFormat, (localPhaseTwoDone == -1 ? localSchedulerResultsCount.ToString(CultureInfo.InvariantCulture) + "/" + propertySchedulerCount.ToString(CultureInfo.InvariantCulture) + " schedulers, " : localPhaseTwoDone.ToString(CultureInfo.InvariantCulture) + "/" + properties.Length.ToString(CultureInfo.InvariantCulture) + " best schedulers, ") + localDoneRunCount.ToString(CultureInfo.InvariantCulture) + " runs done");
      });

      var schedulerSeedGenerator = new Random(properties[0].SchedulerSeed);
      var schedulerSeedSet = new HashSet<int>();
      while (schedulerSeedSet.Count < propertySchedulerCount)
        schedulerSeedSet.Add(schedulerSeedGenerator.Next(int.MaxValue) + 1); // to prevent two zeroes
      List<int> schedulerSeeds = schedulerSeedSet.ToList();
      if (collectDiagnostics)
        schedulerSeeds.Sort((a, b) => a == b ? 0 : b < a ? -1 : 1);
      Dictionary<int, int> schedulerIndices = new Dictionary<int, int>();

      bool phaseOneProcessed = false;
      bool phaseTwoProcessed = false;

      // Per property, the index in schedulerResults of the scheduler on which its scheduler test
      // concluded, or null while it has not.
      int?[] isSchedulerTestFinished = new int?[properties.Length];
      long[] totalRunCount = new long[properties.Length];
      Dictionary<int, List<int>> phaseTwoMapping = null;
      PropertyEvaluator[] phaseTwoResults = null;

      JobCallback postRound = null;
      // Completion of one sampled scheduler: records its evaluators when all finished, then posts
      // more schedulers or ends phase one when none are in flight, when stopped, or in sequential
      // mode when every property's test concluded.
      postRound = (evaluators, schedulerId) =>
      {
        schedulersInFlight--;

        if (evaluators != null)
        {
          if (evaluators.All(e => e.IsFinished))
          {
            for (int i = 0; i < properties.Length; i++)
            {
              // In sequential mode a property stops accumulating runs and test results once its
              // test has concluded.
              if (twoPhase || isSchedulerTestFinished[i] == null)
              {
                totalRunCount[i] += evaluators[i].ObservationCount;
                if (evaluators[i].IsSchedulerTestFinished)
                  isSchedulerTestFinished[i] = schedulerResults.Count;
              }
            }
            lock (statusLock)
            {
              schedulerResults.Add(Pair.Create(schedulerId.Value, evaluators));
              inFlightProgressDict.Remove(schedulerId.Value);
              doneRunCount += inFlightStatusDict[schedulerId.Value]();
              inFlightStatusDict.Remove(schedulerId.Value);
            }
          }
        }
        
        if (!phaseOneProcessed && (!isActive || (!twoPhase && isSchedulerTestFinished.All(istf => istf != null)) || PostRound(postRound)))
        {
          phaseOneProcessed = true;
          if (twoPhase && isActive)
            perform2ndPhase();
          else if (!twoPhase)
            finish();
        }
      };

      bool PostRound(JobCallback callback)
      {
        while (schedulersToDo - schedulersInFlight > 0 && schedulersInFlight < maxParallelism)
        {
          // The first seed taken gets index 0, the next 1, matching the per-scheduler importance
          // arrays.
          var schedulerIndex = propertySchedulerCount - schedulerSeeds.Count;
          var schedulerId = schedulerSeeds[schedulerSeeds.Count - 1];
          schedulerSeeds.RemoveAt(schedulerSeeds.Count - 1);
          schedulerIndices.Add(schedulerId, schedulerIndex);

          OperationState innerOperationState;
          if (!perSchedulerLevels)
            levelsCallback(true);
          else
          {
            // Each scheduler starts from the shared incomplete importance function and gets its
            // own level calculation and data set.
            properties[0].SchedulerIncompleteImportanceFunction[schedulerIndex] = properties[0].IncompleteImportanceFunction;
            properties[0].SchedulerImportanceFunctionData[schedulerIndex] = new AnalysisDataSet("Scheduler " + schedulerId.ToString(CultureInfo.InvariantCulture));
            innerOperationState = new OperationState(operationState.CancellationToken, 0);
            lock (statusLock)
            {
              inFlightLevelsDict.Add(schedulerId, innerOperationState);
            }
            CalculateLevels(schedulerId, schedulerIndex, "{0}", innerOperationState, levelsCallback);
          }

          // Posts the scheduler's simulation once its levels exist, or right away without
          // per-scheduler levels; failure is passed on as null evaluators.
          void levelsCallback(bool success)
          {
            {
              lock (statusLock)
                inFlightLevelsDict.Remove(schedulerId);
            }
            if (!success)
            {
              callback(null, schedulerId);
              return;
            }
            // In sequential mode the evaluators get the total scheduler count; in two-phase mode
            // each sampling job is treated as a single scheduler.
            var sp = RunSimulations(callback, schedulerId, twoPhase ? 1 : propertySchedulerCount, overrideJob: job =>
            {
              if (perSchedulerLevels)
              {
                job.IncompleteImportanceFunction = null;
                job.FinalImportanceFunction = properties[0].SchedulerFinalImportanceFunction[schedulerIndex];
              }
              return job;
            });

            //We do not do this in the callbacks since those come as the evaluator is ready
            lock (statusLock)
            {
              inFlightProgressDict.Add(schedulerId, sp.Item1);
              inFlightStatusDict.Add(schedulerId, sp.Item2);
            }
          }

          schedulersToDo--;
          schedulersInFlight++;
        }
        return schedulersInFlight == 0;
      }

      // Picks, for each property, the sampled scheduler with the best estimate and runs those
      // again, grouping properties that share a winner into one job with that property subset.
      void perform2ndPhase()
      {
        if (schedulerResults.Count != 0)
        {
          lock (statusLock)
            phaseTwoDone = 0;

          phaseTwoMapping = new Dictionary<int, List<int>>();
          phaseTwoResults = new PropertyEvaluator[properties.Length];
          for (int i = 0; i < properties.Length; i++)
          {
            var bps = properties[i].NondeterminismResolution == NondeterminismResolution.Maximum ? schedulerResults.ArgMax(pep => pep.Item2[i].CurrentEstimate) : schedulerResults.ArgMin(pep => pep.Item2[i].CurrentEstimate);
            if (!phaseTwoMapping.ContainsKey(bps.Item1))
              phaseTwoMapping.Add(bps.Item1, new List<int>());
            phaseTwoMapping[bps.Item1].Add(i);
          }
          foreach (var kvp in phaseTwoMapping)
          {
            // The job uses the property subset, so evaluator i belongs to property indices[i].
            var sp = RunSimulations((evaluators2, schedulerId2) =>
                      {
                        var indices = phaseTwoMapping[schedulerId2.Value];
                        for (int i = 0; i < indices.Count; i++)
                        {
                          phaseTwoResults[indices[i]] = evaluators2[i];
                          totalRunCount[indices[i]] += evaluators2[i].ObservationCount;
                        }

                        lock (statusLock)
                        {
                          phaseTwoDone += indices.Count;
                          inFlightProgressDict.Remove(schedulerId2.Value);
                          doneRunCount += inFlightStatusDict[schedulerId2.Value]();
                          inFlightStatusDict.Remove(schedulerId2.Value);
                        }

                        if (!phaseTwoProcessed && (phaseTwoDone == properties.Length || !isActive))
                        {
                          phaseTwoProcessed = true;
                          finish();
                        }
                      }
                      , kvp.Key, 1, kvp.Value.ToArray(), overrideJob: job =>
                      {
                        if (perSchedulerLevels)
                        {
                          job.IncompleteImportanceFunction = null;
                          // The phase-two run reuses the levels computed for that scheduler during
                          // sampling.
                          job.FinalImportanceFunction = properties[0].SchedulerFinalImportanceFunction[schedulerIndices[kvp.Key]];
                        }
                        if (properties[0].SchedulerTracingFolder != null)
                          job.SchedulerTracingFolder = properties[0].SchedulerTracingFolder;
                        return job;
                      });

            lock (statusLock)
            {
              inFlightProgressDict.Add(kvp.Key, sp.Item1);
              inFlightStatusDict.Add(kvp.Key, sp.Item2);
            }
          }
        }
      }

      // Writes each property's chosen evaluator results; the job is marked finished only if all
      // schedulers were sampled or every scheduler test concluded.
      void finish()
      {
        if (schedulerResults.Count != 0)
        {
          for (int i = 0; i < properties.Length; i++)
          {
              PropertyEvaluator evaluator;
              int bestScheduler;

            if (twoPhase)
            {
              evaluator = phaseTwoResults[i];
              // The reported best is the scheduler whose phase-two job covered property i.
              bestScheduler = phaseTwoMapping.First(kvp => kvp.Value.Contains(i)).Key;
            }
            else if (isSchedulerTestFinished[i] != null)
            {
              var bps = schedulerResults[isSchedulerTestFinished[i].Value];
              evaluator = bps.Item2[i];
              bestScheduler = bps.Item1;
            }
            else
            {
              var bps = properties[i].NondeterminismResolution == NondeterminismResolution.Maximum ? schedulerResults.ArgMax(pes => pes.Item2[i].CurrentEstimate) : schedulerResults.ArgMin(pes => pes.Item2[i].CurrentEstimate);
              evaluator = bps.Item2[i];
              bestScheduler = bps.Item1;
            }

            if (evaluator != null)
            {
              var result = evaluator.GetPropertyResult();
              if (result != null)
                propertyResults[i] = propertyResults[i].MakePropertyDataSet(result);
              foreach (var r in evaluator.GetResults())
                propertyResults[i].AddResult(r, AnalysisDataSet.Position.AfterProperty);
              propertyResults[i].AddResult(new AnalysisResult("Total runs used", totalRunCount[i]));
              foreach (var d in evaluator.GetData())
                propertyResults[i].AddDataSet(d, AnalysisDataSet.Position.AfterProperty);
              // With a concluded test, schedulers used are the ones up to and including the
              // deciding one.
              var schedulersUsed = isSchedulerTestFinished[i] != null ? isSchedulerTestFinished[i].Value + 1 : schedulerResults.Count;
              propertyResults[i].AddResult(new AnalysisResult("Schedulers used", schedulersUsed));
              propertyResults[i].AddResult(new AnalysisResult("Best scheduler", bestScheduler));
            }

            if (properties[i].CollectSchedulerResults)
            {
              // Lists (id, estimate) for each scheduler with a finished evaluator, in ascending
              // estimate order.
              string resultString = schedulerResults.Where(sr => sr.Item2[i].IsFinished).OrderBy(sr => sr.Item2[i].CurrentEstimate).Select(sr => "(" + sr.Item1.ToString(CultureInfo.InvariantCulture) + ", " + sr.Item2[i].CurrentEstimate.ToString(CultureInfo.InvariantCulture) + ")").Implode(", ");
              propertyResults[i].AddResult(new AnalysisResult("Results per scheduler", resultString));
            }
          }
        }

        if (collectDiagnostics)
          globalResults.Add(new AnalysisResult("Schedulers generated", schedulerResults.Count));

        progressCallbackDisposer.Dispose();
        statusCallbackDisposer.Dispose();
        if (schedulerResults.Count == propertySchedulerCount || isSchedulerTestFinished.All(istf => istf != null))
        {
          isFinished = true;
          operationState.Status = "done";
          operationState.Progress = 1;
        }

        operationState.MarkCompleted();
      }
      PostRound(postRound);
    }
    /// <summary>
    /// Runs one job for all properties with the configured scheduler id and copies every
    /// evaluator's outcome into its property's data set.
    /// </summary>
    private void PerformMonteCarloSimulation(OperationState operationState, string statusFormat)
    {
      System.IDisposable progressCallbackDisposer = null;
      System.IDisposable statusCallbackDisposer = null;
      Func<SimulationJob, SimulationJob> overrideJob = properties[0].SchedulerTracingFolder == null ? null : job =>
      {
        job.SchedulerTracingFolder = properties[0].SchedulerTracingFolder;
        return job;
      };
      var sp = RunSimulations((evaluators, schedulerId) =>
      {
        var isFinished = true;
        for (int i = 0; i < properties.Length; i++)
        {
          isFinished &= evaluators[i].IsFinished;
          var propertyResult = evaluators[i].GetPropertyResult();
          if (propertyResult != null)
            propertyResults[i] = propertyResults[i].MakePropertyDataSet(propertyResult);
          foreach (var result in evaluators[i].GetResults())
            propertyResults[i].AddResult(result, AnalysisDataSet.Position.AfterProperty);
          foreach (var dataset in evaluators[i].GetData())
            propertyResults[i].AddDataSet(dataset, AnalysisDataSet.Position.AfterProperty);
        }

        // Null checks are needed because when the job is inactive PostJob runs this callback
        // before the disposers are assigned below.
        progressCallbackDisposer?.Dispose();
        statusCallbackDisposer?.Dispose();
        // A stopped run still reports partial results but is not marked finished.
        if (isFinished)
        {
          this.isFinished = true;
          operationState.Status = "done";
          operationState.Progress = 1;
        }
        operationState.MarkCompleted();
      }, properties[0].SchedulerId, 1, overrideJob: overrideJob);
      progressCallbackDisposer = operationState.SetProgressCallback(sp.Item1);
      statusCallbackDisposer = operationState.SetStatusCallback(() => string.Format(statusFormat, sp.Item2().ToString(CultureInfo.InvariantCulture) + " runs done"));
    }
    
    /// <summary>
    /// Builds one evaluator per property in the subset, posts a job whose observations are routed
    /// to them, and returns live progress (average evaluator progress) and run count (largest
    /// observation count).
    /// </summary>
    private Pair<System.Func<float>, System.Func<long>> RunSimulations(JobCallback callback, int? schedulerId, int schedulerCount, int[] propertySubset = null, int jobWeight = 1, Func<SimulationJob, SimulationJob> overrideJob = null, Func<int, PropertyEvaluator> overrideEvaluator = null)
    {
      if (schedulerCount < 1)
      {
        throw new ArgumentOutOfRangeException(nameof(schedulerCount));
      }

      if (propertySubset == null)
        propertySubset = properties.SelectArray((cpc, i) => i);

      var batchEvaluators = new PropertyEvaluator[propertySubset.Length];
      for (int i = 0; i < propertySubset.Length; i++)
      {
        if (overrideEvaluator != null)
        {
          batchEvaluators[i] = overrideEvaluator(propertySubset[i]);
          continue;
        }
        var property = properties[propertySubset[i]];
        // A nondeterminism resolution is handed to the evaluators only when a scheduler id is
        // given.
        var nr = schedulerId == null ? (NondeterminismResolution?)null : property.NondeterminismResolution;
        var isq = (property.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative;
        if (property.EvaluationMethod != null)
        {
          if (property.RareEventSimulationMethod != RareEventSimulationMethod.None)
          {
            // Rare-event simulation always uses the Student t interval evaluator, whatever method
            // is configured.
            batchEvaluators[i] = new StudentTConfidenceIntervalEvaluator(schedulerCount, property.RunCount, property.Confidence, property.Width, property.IsRelativeWidth, true, nr, isq, property.ComparisonBound, property.ComparisonOperator);
          }
          else
          {
            switch (property.EvaluationMethod.Value)
            {
              case EvaluationMethod.Adaptive:
                // Confidence is passed as 1 - Confidence to these evaluators, with 0 kept as 0.
                batchEvaluators[i] = new AdaptiveEvaluator(schedulerCount, property.Confidence == 0 ? 0 : 1 - property.Confidence, property.Width, property.IsRelativeWidth, nr, isq, property.ComparisonBound, property.ComparisonOperator);
                break;
              case EvaluationMethod.Okamoto:
                batchEvaluators[i] = new OkamotoEvaluator(schedulerCount, property.RunCount, property.Confidence == 0 ? 0 : 1 - property.Confidence, property.Width, nr, isq, property.ComparisonBound, property.ComparisonOperator);
                break;
              case EvaluationMethod.CI:
                if ((property.PropertyKind & SimulationPropertyKinds.Probability) == SimulationPropertyKinds.Probability)
                  batchEvaluators[i] = new ConfidenceIntervalProbabilityEvaluator(schedulerCount, property.RunCount, property.Confidence, property.Width, property.IsRelativeWidth, nr, isq, property.ComparisonBound, property.ComparisonOperator);
                else
                  batchEvaluators[i] = new NormalConfidenceIntervalEvaluator(schedulerCount, property.RunCount, property.Confidence, property.Width, property.IsRelativeWidth, false, nr, isq, property.ComparisonBound, property.ComparisonOperator);
                break;
              case EvaluationMethod.SPRT:
                batchEvaluators[i] = new SPRTEvaluator(schedulerCount, property.Width, property.Confidence == 0 ? 0 : 1 - property.Confidence, nr, isq, property.ComparisonBound, property.ComparisonOperator);
                break;
              default:
                throw new InvalidOperationException();
            }
          }
        }
        else
        {
          // Without an evaluation method a warning is reported at the property's location and a
          // fixed number of runs is used.
          master.ProcessError(this.index, String.Empty, "None of the statistical evaluation methods applies to property \"" + property.Name + "\", the " + (((property.PropertyKind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative) ? "decision will be based on the point estimate" : "result will be a point estimate") + " only.", Severity.Warning, property.Location);
          if ((property.PropertyKind & SimulationPropertyKinds.Probability) == SimulationPropertyKinds.Probability)
            batchEvaluators[i] = new FixedNumberOfRunsProbabilityEvaluator(schedulerCount, property.RunCount, nr, isq, property.ComparisonBound, property.ComparisonOperator);
          else
            batchEvaluators[i] = new FixedNumberOfRunsValueEvaluator(schedulerCount, property.RunCount, nr, isq, property.ComparisonBound, property.ComparisonOperator);
        }
      }

      int maxNeededRuns = 0;
      foreach (var evaluator in batchEvaluators)
      {
        // The job gets the largest run count any evaluator needs; if any evaluator reports 0 or
        // more than int.MaxValue, the cap becomes 0 for the whole job. Needs of 1000 and 5000 give
        // 5000.
        if (evaluator.NumberOfRuns != 0 && evaluator.NumberOfRuns <= int.MaxValue)
        {
          maxNeededRuns = Math.Max(maxNeededRuns, (int)evaluator.NumberOfRuns);
        }
        else
        {
          maxNeededRuns = 0;
          break;
        }
      }

      var job = GetDefaultJob(jobWeight);
      job.MaxNeededRunCount = maxNeededRuns;
      job.SchedulerId = schedulerId;
      // The evaluator data is reduced to the subset so observation column j of each run belongs to
      // batchEvaluators[j].
      job.RunEvaluatorData = Array.ConvertAll(propertySubset, i => job.RunEvaluatorData[i]);
      // The override runs last, so it can replace anything set above, including batch size and
      // importance functions.
      if (overrideJob != null)
        job = overrideJob(job);
      PostJob(job, ProcessSimulationResults(batchEvaluators), () => callback(batchEvaluators, schedulerId));
      return Pair.Create<System.Func<float>, System.Func<long>>(() => batchEvaluators.Average(pe => pe.Progress), () => batchEvaluators.Max(pe => pe.ObservationCount));
    }

    /// <summary>
    /// Each call draws the next seed from jobSeedRng and copies the first property's simulation,
    /// scheduler and rare-event settings, with evaluator data for every property in order.
    /// </summary>
    private SimulationJob GetDefaultJob(int weight = 1, int maxParallelism = 0)
    {
      return new SimulationJob(index, weight, maxParallelism)
      {
        BatchSize = properties[0].BatchSize,
        ExperimentString = experimentString,
        RNGType = properties[0].RNGType,
        Seed = jobSeedRng.Next(),
        MaxRunLength = properties[0].MaxRunLength,
        MaxCycleLength = properties[0].MaxCycleLength,
        CollectImportanceBounds = false,
        RunEvaluatorData = Array.ConvertAll(properties, p => new PropertyRunEvaluatorData(p.SimulationPropertyTypeId, p.StateExpressionIndices, p.JumpExpressionIndices, p.TimeConstraintIndices, p.RunEvaluatorData, p.RunEvaluatorSettings)),
        Integrator = properties[0].Integrator,
        IntegrationSpec = properties[0].IntegrationSpec,
        RootFinding = properties[0].RootFinding,
        RootFindingSpec = properties[0].RootFindingSpec,
        Resolver = properties[0].Resolver,
        Scheduler = properties[0].Scheduler,
        SchedulerId = properties[0].SchedulerId,
        STASchedulerClass = properties[0].STASchedulerClass,
        UseDistributedSchedulers = properties[0].UseDistributedSchedulers,
        UsePartiallyObservingSchedulers = properties[0].UsePartiallyObservingSchedulers,
        LearningMethod = properties[0].LearningMethod,
        LearningConfiguration = properties[0].LearningConfiguration,
        RareEventSimulationMethod = properties[0].RareEventSimulationMethod,
        RareEventSimulationMethodParameter = properties[0].RareEventSimulationMethodParameter,
        RareEventSimulationEffort = properties[0].RareEventSimulationEffort,
        IncompleteImportanceFunction = properties[0].IncompleteImportanceFunction,
        FinalImportanceFunction = properties[0].FinalImportanceFunction,
      };
    }

    /// <summary>
    /// Registers the job before handing it to the master so its results can be matched; when
    /// inactive nothing is sent and the callback runs at once.
    /// </summary>
    private void PostJob(SimulationJob job, PropertyTask task, System.Action callback)
    {
      if (!isActive)
      {
        callback();
        return;
      }
      jobs.Add(job.Id, job);
      jobTasks.Add(job, task);
      jobCallbacks.Add(job, callback);
      master.ProcessSimulationJob(job);
    }

    /// <summary>
    /// For each evaluator that is not yet finished, feeds its column of each run's observations
    /// until it stops asking; the second argument is true for all but the batch's last observation.
    /// The job continues while any evaluator still asks.
    /// </summary>
    private static PropertyTask ProcessSimulationResults(PropertyEvaluator[] batchEvaluators)
    {
      return new PropertyTask(result =>
      {
        bool propertyJobStillQueuing = false;

        RunBatchResult rr = (RunBatchResult)result;
        for (int evaluatorIndex = 0; evaluatorIndex < batchEvaluators.Length; evaluatorIndex++)
        {
          var evaluator = batchEvaluators[evaluatorIndex];
          var evaluatorQueuing = !evaluator.IsFinished;
          for (int i = 0; evaluatorQueuing && i < rr.Observations.Length; i++)
            evaluatorQueuing = evaluator.Evaluate2(rr.Observations[i][evaluatorIndex], i != rr.Observations.Length - 1);
          //If one evaluator needs another sample, we keep on sampling
          propertyJobStillQueuing |= evaluatorQueuing;
        }
        return propertyJobStillQueuing;
      });
    }

    public int Index
    {
      get
      {
        return index;
      }
    }
    public bool IsActive
    {
      get
      {
        return isActive;
      }
    }
    public bool IsFinished
    {
      get
      {
        return isFinished;
      }
    }

    public float Progress
    {
      get
      {
        return rootOperationState.Progress;
      }
    }
    public string Status
    {
      get
      {
        // Quoted property names joined with commas, followed by the root operation's status.
        return properties.Select(p => "\"" + p.Name + "\"").Implode(", ") + ": " + rootOperationState.Status;
      }
    }
    public bool DidLevelCalculation
    {
      get
      {
        return didLevelCalculation;
      }
    }

    /// <summary>
    /// Evaluators are null when a scheduler's level calculation failed before any simulation ran.
    /// </summary>
    private delegate void JobCallback(PropertyEvaluator[] evaluators, int? schedulerId);

    /// <summary>
    /// Phase of smart sampling as shown in its status text; Preparation lasts until exploration or
    /// the first iteration round begins.
    /// </summary>
    private enum SmartSamplingPhases
    {
      Preparation = 0,
      Exploration = 1,
      Iteration = 2,
      Estimation = 3
    }
  }
}
