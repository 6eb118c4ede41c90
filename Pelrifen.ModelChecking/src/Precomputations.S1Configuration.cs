/*
 * Registers, removes and fetches the S1 precomputation settings on a property analysis task,
 * stored under the fixed configuration name "S1". The only setting is the key of the bitmap that
 * ComputeSMin1 and ComputeSMax1 allocate and fill.
 */
using System;

namespace Pelrifen.ModelChecking
{
  public static partial class Precomputations
  {
    public sealed class S1PrecomputationConfiguration
    {
      public String S1Key { get; set; }

      public S1PrecomputationConfiguration(String s1Key)
      {
        // The key is checked only here; the setter accepts any value later.
        if (s1Key == null)
          throw new ArgumentNullException(nameof(s1Key));

        this.S1Key = s1Key;
      }
    }

    public static S1PrecomputationConfiguration AddS1Precomputation(this PropertyAnalysisTask task, String s1Key)
    {
      // The task is checked first, so a null task or a null key fails before anything is
      // registered.
      if (task == null)
        throw new ArgumentNullException(nameof(task));

      var configuration = new S1PrecomputationConfiguration(s1Key);

      task.AddConfiguration("S1", configuration);

      return configuration;
    }

    public static void RemoveS1Precomputation(this PropertyAnalysisTask task)
    {
      task.RemoveConfiguration("S1");
    }

    public static S1PrecomputationConfiguration GetS1Precomputation(this PropertyAnalysisTask task)
    {
      // A configuration of another type stored under "S1" makes this cast throw an
      // InvalidCastException.
      return (S1PrecomputationConfiguration)task.GetConfiguration("S1");
    }
  }
}
