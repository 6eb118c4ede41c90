/*
 * Registers, removes and fetches the S0 precomputation settings on a property analysis task under
 * the fixed configuration name "S0". The only setting is the bitmap key used by ComputeSMin0 and
 * ComputeSMax0, fixed when the object is constructed.
 */
using System;

namespace Pelrifen.ModelChecking
{
  public static partial class Precomputations
  {
    public sealed class S0PrecomputationConfiguration
    {
      public String S0Key { get; }

      public S0PrecomputationConfiguration(String s0Key)
      {
        if (s0Key == null)
          throw new ArgumentNullException(nameof(s0Key));

        this.S0Key = s0Key;
      }
    }

    public static S0PrecomputationConfiguration AddS0Precomputation(this PropertyAnalysisTask task, String s0Key)
    {
      // The task is checked before the key, so neither a null task nor a null key registers
      // anything.
      if (task == null)
        throw new ArgumentNullException(nameof(task));

      var configuration = new S0PrecomputationConfiguration(s0Key);

      task.AddConfiguration("S0", configuration);

      return configuration;
    }

    public static void RemoveS0Precomputation(this PropertyAnalysisTask task)
    {
      task.RemoveConfiguration("S0");
    }

    public static S0PrecomputationConfiguration GetS0Precomputation(this PropertyAnalysisTask task)
    {
      // A configuration of another type stored under "S0" makes this cast throw an
      // InvalidCastException.
      return (S0PrecomputationConfiguration)task.GetConfiguration("S0");
    }
  }
}
