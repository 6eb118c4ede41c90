/*
 * Attaches a scheduler-computation setting to a PropertyAnalysisTask and reads it back. Both
 * extension methods use the same "Compute scheduler" configuration key, so GetComputeScheduler
 * only finds what AddComputeScheduler stored. The stored object is an immutable
 * ComputeSchedulerConfiguration that holds the scheduler key and the distribution-writing flag.
 */
using System;
using System.Collections.Immutable;
using System.Security.Cryptography;

using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking;

public static partial class MAModelChecker
{
  public static MAModelChecker.ComputeSchedulerConfiguration AddComputeScheduler(this PropertyAnalysisTask task,
                                                                                 string schedulerKey,
                                                                                 bool writeDistributions)
  {
    ArgumentNullException.ThrowIfNull(task, nameof(task));
    var computeSchedulerConfiguration = new ComputeSchedulerConfiguration(schedulerKey, writeDistributions);
    // The key string must match the one in GetComputeScheduler exactly, or the lookup stops
    // finding this object.
    task.AddConfiguration("Compute scheduler", computeSchedulerConfiguration);
    return computeSchedulerConfiguration;
  }

  public static MAModelChecker.ComputeSchedulerConfiguration GetComputeScheduler(this PropertyAnalysisTask task)
  {
    // If an object of another type is stored under this key, the explicit cast throws
    // InvalidCastException.
    return (MAModelChecker.ComputeSchedulerConfiguration)task.GetConfiguration("Compute scheduler");
  }

  public sealed class ComputeSchedulerConfiguration
  {
    private readonly string schedulerKey;

    private readonly bool writeDistributions;

    public ComputeSchedulerConfiguration(string schedulerKey, bool writeDistributions)
    {
      // Because a null key is rejected here, SchedulerKey never returns null.
      ArgumentNullException.ThrowIfNull(schedulerKey, nameof(schedulerKey));
      this.schedulerKey = schedulerKey;
      this.writeDistributions = writeDistributions;
    }

    public string SchedulerKey
    {
      get
      {
        return this.schedulerKey;
      }
    }

    public bool WriteDistributions
    {
      get
      {
        return this.writeDistributions;
      }
    }
  }
}
