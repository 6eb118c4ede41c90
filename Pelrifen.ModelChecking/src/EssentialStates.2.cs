/*
 * Registers essential-state settings on a property analysis task under a fixed key and retrieves
 * them again. The configuration carries storage keys, reward indices and a time-bound flag, plus
 * counts that are filled in later through internal setters.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using Pelrifen.Expressions;

namespace Pelrifen.ModelChecking
{
   public static class EssentialStates
   {
      private const string Action = "essential states";

      public static EssentialStatesConfiguration AddEssentialStates(
         this PropertyAnalysisTask task, string essentialStatesKey, string essentialExpectedRewardsKey,
         int expectedRewardIndex = -1, int boundRewardIndex = -1, bool isTimeBounded = false)
      {
         // Adding twice to the same task throws, because AddConfiguration adds to a dictionary.
         if (task == null) throw new ArgumentNullException(nameof(task));
         var essentialStates = new EssentialStatesConfiguration(essentialStatesKey,
            essentialExpectedRewardsKey, expectedRewardIndex, boundRewardIndex, isTimeBounded);
         task.AddConfiguration("Essential states", essentialStates);
         return essentialStates;
      }

      public static EssentialStatesConfiguration GetEssentialStates(this PropertyAnalysisTask task)
      {
         // Returns null when nothing was registered, since GetConfiguration yields null for an
         // absent key.
         return (EssentialStatesConfiguration)task.GetConfiguration("Essential states");
      }

      public sealed class EssentialStatesConfiguration
      {
         public string EssentialStatesKey { get; }
         /// <summary>
         /// The only input that can change after construction, through its internal setter.
         /// </summary>
         public string EssentialExpectedRewardsKey { get; internal set; }
         public int ExpectedRewardIndex { get; }
         public int BoundRewardIndex { get; }
         public bool IsTimeBounded { get; }
         public int EssentialStateCount { get; internal set; }
         public int RemainingTransitionCount { get; internal set; }
         public int RemainingBranchCount { get; internal set; }

         public EssentialStatesConfiguration(string essentialStatesKey, string essentialExpectedRewardsKey,
            int expectedRewardIndex, int boundRewardIndex, bool isTimeBounded)
         {
            EssentialStatesKey = essentialStatesKey;
            EssentialExpectedRewardsKey = essentialExpectedRewardsKey;
            ExpectedRewardIndex = expectedRewardIndex;
            BoundRewardIndex = boundRewardIndex;
            IsTimeBounded = isTimeBounded;
            // -1 means the essential states have not been counted yet.
            EssentialStateCount = -1;
         }
      }
   }
}
