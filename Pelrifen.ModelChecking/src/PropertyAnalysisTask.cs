/*
 * Describes one property to analyse: its name, the keys of the avoid and target state sets, a
 * reward index, and how nondeterminism is resolved. It also holds a string-keyed store of
 * configurations that extension methods such as AddEndComponents and GetEndComponents attach and
 * read. Instances come only from the three factory methods, which check their arguments before
 * calling the private constructor.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Expressions;

namespace Pelrifen.ModelChecking
{
   public sealed class PropertyAnalysisTask
   {
      private readonly string propertyName;
      private string avoidStatesKey;
      private string targetStatesKey;
      private int expectedRewardIndex;
      private readonly NondeterminismResolution nondeterminismResolution;
      private readonly bool collectDiagnostics;
      private bool floatingPointErrorReported;

      /// <summary>
      /// One entry per key, where other analysis steps keep their settings.
      /// </summary>
      private readonly Dictionary<string, object> configurations = new Dictionary<string, object>();

      private PropertyAnalysisTask(string propertyName, string avoidStatesKey, string targetStatesKey,
         int expectedReward, NondeterminismResolution nondeterminismResolution, bool collectDiagnostics = false)
      {
         if (propertyName == null) throw new ArgumentNullException("propertyName");
         this.propertyName = propertyName;
         this.avoidStatesKey = avoidStatesKey;
         this.targetStatesKey = targetStatesKey;
         this.expectedRewardIndex = expectedReward;
         this.nondeterminismResolution = nondeterminismResolution;
         this.collectDiagnostics = collectDiagnostics;
      }

      /// <summary>
      /// Passes -1 as the reward index, so IsProbability is true; the avoid key may be null.
      /// </summary>
      public static PropertyAnalysisTask Probability(string propertyName, string avoidStatesKey,
         string targetStatesKey, NondeterminismResolution maxMin, bool collectDiagnostics = false)
      {
         if (targetStatesKey == null) throw new ArgumentNullException("targetStatesKey");
         return new PropertyAnalysisTask(propertyName, avoidStatesKey, targetStatesKey, -1, maxMin, collectDiagnostics);
      }

      /// <summary>
      /// Rejects negative indices, so the resulting task reports IsExpectedReward; no avoid set is
      /// used.
      /// </summary>
      public static PropertyAnalysisTask ExpectedReward(string propertyName, string targetStatesKey,
         int expectedReward, NondeterminismResolution maxMin, bool collectDiagnostics = false)
      {
         if (targetStatesKey == null) throw new ArgumentNullException("targetStatesKey");
         if (expectedReward < 0) throw new ArgumentOutOfRangeException("expectedReward");
         return new PropertyAnalysisTask(propertyName, null, targetStatesKey, expectedReward, maxMin, collectDiagnostics);
      }

      /// <summary>
      /// Needs neither avoid nor target keys, so both stay null.
      /// </summary>
      public static PropertyAnalysisTask LongRunAverageReward(string propertyName, int longRunReward,
         NondeterminismResolution maxMin, bool collectDiagnostics = false)
      {
         return new PropertyAnalysisTask(propertyName, null, null, longRunReward, maxMin, collectDiagnostics);
      }

      /// <summary>
      /// Returns null instead of throwing for an unknown key.
      /// </summary>
      public object GetConfiguration(string key)
      {
         if (!configurations.ContainsKey(key))
            return null;
         return configurations[key];
      }

      /// <summary>
      /// Throws ArgumentException if the key is already present; call RemoveConfiguration first to
      /// replace an entry.
      /// </summary>
      public void AddConfiguration(string key, object configuration)
      {
         configurations.Add(key, configuration);
      }

      public void RemoveConfiguration(string key)
      {
         // Does nothing for an absent key.
         configurations.Remove(key);
      }


      public string PropertyName { get { return propertyName; } }
      public string AvoidStatesKey { get { return avoidStatesKey; } set { avoidStatesKey = value; } }
      public string TargetStatesKey { get { return targetStatesKey; } set { targetStatesKey = value; } }
      /// <summary>
      /// Both flags derive from the one index, with -1 meaning probability, so changing
      /// ExpectedRewardIndex switches them.
      /// </summary>
      public bool IsProbability { get { return expectedRewardIndex == -1; } }
      public bool IsExpectedReward { get { return expectedRewardIndex != -1; } }
      public int ExpectedRewardIndex { get { return expectedRewardIndex; } set { expectedRewardIndex = value; } }
      public NondeterminismResolution NondeterminismResolution { get { return nondeterminismResolution; } }
      public bool CollectDiagnostics { get { return collectDiagnostics; } }
      public bool FloatingPointErrorReported { get { return floatingPointErrorReported; } set { floatingPointErrorReported = value; } }
   }
}
