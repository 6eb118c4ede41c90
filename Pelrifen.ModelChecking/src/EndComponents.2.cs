/*
 * Registers end-component settings on a property analysis task and computes an int component
 * number for every state of a state space, stored under the configured data key. States are first
 * grouped. In time-bounded analysis each state with a defined exit rate gets a number of its own.
 * Target states share one number, avoid states share another, and all remaining states share a
 * further one. That last group is then split again and again with Tarjan's strongly connected
 * components pass until no new numbers appear. The numbers are then renumbered densely, and the
 * count is stored once in the configuration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using Pelrifen.Expressions;

namespace Pelrifen.ModelChecking
{
   public static partial class EndComponents
   {
      private const string Action = "end components";

      /// <summary>
      /// Builds the configuration from the arguments and registers it under the fixed key that
      /// GetEndComponents reads. A reward index of -1 means that reward is not used, since
      /// ComputeEndComponents only loads reward values for other indices. Registering twice on one
      /// task throws, because AddConfiguration adds to a dictionary.
      /// </summary>
      public static EndComponentsConfiguration AddEndComponents(this PropertyAnalysisTask task,
         string endComponentsKey, int expectedRewardIndex = -1, int boundRewardIndex = -1,
         bool isTimeBounded = false, bool compactTransitionsAndBranches = false,
         bool reportEndComponentNumber = false)
      {
         if (task == null) throw new ArgumentNullException("task");
         EndComponentsConfiguration endComponents = new EndComponentsConfiguration(endComponentsKey,
            expectedRewardIndex, boundRewardIndex, isTimeBounded, compactTransitionsAndBranches,
            reportEndComponentNumber);
         task.AddConfiguration("End components", endComponents);
         return endComponents;
      }

      /// <summary>
      /// Returns null when no end-component configuration was added, because GetConfiguration
      /// yields null for an absent key and casting null succeeds.
      /// </summary>
      public static EndComponentsConfiguration GetEndComponents(this PropertyAnalysisTask task)
      {
         return (EndComponentsConfiguration)task.GetConfiguration("End components");
      }

      /// <summary>
      /// Holds the immutable settings for one decomposition, plus the resulting component count,
      /// which ComputeEndComponents writes once.
      /// </summary>
      public sealed class EndComponentsConfiguration
      {
         private readonly string endComponentsKey;
         private readonly int expectedRewardIndex;
         private readonly int boundRewardIndex;
         private readonly bool isTimeBounded;
         private readonly bool compactTransitionsAndBranches;
         private readonly bool reportEndComponentNumber;

         /// <summary>
         /// -1 marks the count as not yet computed.
         /// </summary>
         private int endComponentCount = -1;

         public EndComponentsConfiguration(string endComponentsKey, int expectedRewardIndex,
            int boundRewardIndex, bool isTimeBounded, bool compactTransitionsAndBranches,
            bool reportEndComponentNumber)
         {
            this.endComponentsKey = endComponentsKey;
            this.expectedRewardIndex = expectedRewardIndex;
            this.boundRewardIndex = boundRewardIndex;
            this.isTimeBounded = isTimeBounded;
            this.compactTransitionsAndBranches = compactTransitionsAndBranches;
            this.reportEndComponentNumber = reportEndComponentNumber;
         }

         public string EndComponentsKey { get { return endComponentsKey; } }
         public int ExpectedRewardIndex { get { return expectedRewardIndex; } }
         public int BoundRewardIndex { get { return boundRewardIndex; } }
         public bool IsTimeBounded { get { return isTimeBounded; } }
         public bool CompactTransitionsAndBranches { get { return compactTransitionsAndBranches; } }

         /// <summary>
         /// Write-once: reading before a value is set, or setting a second time, throws
         /// InvalidOperationException.
         /// </summary>
         public int EndComponentCount
         {
            get
            {
               if (endComponentCount == -1) throw new InvalidOperationException();
               return endComponentCount;
            }
            set
            {
               if (endComponentCount != -1) throw new InvalidOperationException();
               endComponentCount = value;
            }
         }

         public bool ReportEndComponentNumber { get { return reportEndComponentNumber; } }
      }

      /// <summary>
      /// Returns false without computing when the state count exceeds int.MaxValue - 1, and true
      /// after storing the numbers and the count; cancellation surfaces as an exception from the
      /// token checks. The end-component configuration must have been added to the task first,
      /// since its key and reward indices are read here.
      /// </summary>
      public unsafe static bool ComputeEndComponents(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace,
         AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
      {
               try
            {
               // init steps
               operationState.Status = string.Format(statusFormat, "end components (preprocessing)");
               // Two sub-operations: the first tracks grouping and decomposition, the second the
               // final renumbering.
               OperationState[] preparations = operationState.Bind(0.9f, 0.1f);
               EndComponentsConfiguration ec = task.GetEndComponents();
               // Component numbers are ints and each state can receive its own, so the state count
               // has to fit.
               if (stateSpace.StateCount > int.MaxValue - 1)
               {
                  if (leh != null)
                     leh(string.Empty, "End component decomposition is not supported for state spaces with more " +
                        "than " + (int.MaxValue - 1).ToString(CultureInfo.InvariantCulture) + " states.", Severity.Error);
                  return false;
               }
               int ecCount = 0;
               // One 4-byte int per state, reinterpreted as the ecNumbers array below.
               stateSpace.AllocateData(ec.EndComponentsKey, stateSpace.StateCount * 4, false);
               // A reward pointer stays null when its index is -1, since the matching using
               // statement then takes a default Disposer instead of loading values.
               double* expectedRewardValues = null, boundRewardValues = null;
               using (Disposer disposer1 = stateSpace.GetStates(out State* states))
               using (Disposer disposer2 = stateSpace.GetTransitions(out Transition* transitions))
               using (Disposer disposer3 = stateSpace.GetBranches(out Branch* branches))
               using (Disposer disposer4 = (ec.ExpectedRewardIndex != -1 ? stateSpace.GetRewardValues(ec.ExpectedRewardIndex, out expectedRewardValues) : default(Disposer)))
               using (Disposer disposer5 = (ec.BoundRewardIndex != -1 ? stateSpace.GetRewardValues(ec.BoundRewardIndex, out boundRewardValues) : default(Disposer)))
               using (Disposer disposer6 = stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet statesZ))
               using (Disposer disposer7 = stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet statesS))
               using (Disposer disposer7a = stateSpace.GetData(ec.EndComponentsKey, out byte* endComponentsData))
               {
                  int* ecNumbers = (int*)endComponentsData;

                  // step 1: group states into end components (some with special meaning...)
                  operationState.CancellationToken.ThrowIfCancellationRequested();
                  // These hold the numbers shared by all target states, all avoid states and all
                  // remaining states, and stay -1 until the first such state is met. Target
                  // membership is tested before avoid membership, so a state in both joins the
                  // target group.
                  int zec = -1, sec = -1, other = -1;
                  for (int i = 0; i < stateSpace.StateCount; i++)
                  {
                     // In time-bounded analysis, a state with a defined exit rate is never merged
                     // and gets a number of its own.
                     if (ec.IsTimeBounded && !double.IsNaN(states[i].ExitRate))
                        ecNumbers[i] = ecCount++;
                     else if (statesS != null && statesS[i])
                     {
                        if (sec == -1)
                           sec = ecCount++;
                        ecNumbers[i] = sec;
                     }
                     else if (statesZ != null && statesZ[i])
                     {
                        if (zec == -1)
                           zec = ecCount++;
                        ecNumbers[i] = zec;
                     }
                     else
                     {
                        if (other == -1)
                           other = ecCount++;
                        ecNumbers[i] = other;
                     }
                  }

                  // make sure S and Z are separate (S = z'(ZeroState); Z = s'(SState))
                  if (other != -1)
                  {
                     // prepare data
                     operationState.CancellationToken.ThrowIfCancellationRequested();
                     // Counts decomposition passes. It stays 0 before the first pass, so the
                     // status callback shows the preprocessing text.
                     int iteration = 0;
                     string stepStatusFormat = statusFormat.NestFormatString("end components (iteration {0})", 1);
                     string getIterationStatus()
                     {
                        return iteration == 0
                           ? string.Format(statusFormat, "end components (preprocessing)")
                           : string.Format(CultureInfo.InvariantCulture, stepStatusFormat, iteration);
                     }
                     using (preparations[0].SetStatusCallback(getIterationStatus))
                     {
                        // allocate and init state information for Tarjan's algorithm
                        using (stateSpace.OpenDataScope())
                        {
                           stateSpace.AllocateData("TarjanData", stateSpace.StateCount * sizeof(StateInfo), true);
                           using (Disposer disposer8 = stateSpace.GetData("TarjanData", out byte* tarjanDataBytes))
                           {
                              StateInfo* tarjanData = (StateInfo*)tarjanDataBytes;
                              Stack<int> s = new Stack<int>();
                              int tarjanIndex;
                              int oldEcCount;
                              // Only the group of remaining states is examined at first. Entries
                              // are only ever set to true, so the target, avoid and single-state
                              // groups are never split.
                              bool[] skipEc = new bool[ecCount];
                              for (int i = 0; i < skipEc.Length; i++)
                                 if (i != other)
                                    skipEc[i] = true;

                              // main loop to recurse into sub-ECs
                              do
                              {
                                 // Each pass re-runs Tarjan's algorithm on every group not yet
                                 // skipped; a pass that creates no new numbers ends the loop.
                                 iteration++;
                                 oldEcCount = ecCount;

                                 // Tarjan's algorithm
                                 stateSpace.ZeroData("TarjanData");
                                 // One counter per number that existed when the pass started,
                                 // fresh for each pass.
                                 int[] subSccCounts = new int[ecCount];
                                 tarjanIndex = 0;
                                 for (int i = 0; i < stateSpace.StateCount; i++)
                                 {
                                    // Starts a search only from unvisited states whose group is
                                    // still being decomposed.
                                    if (!tarjanData[i].HasIndex && !skipEc[ecNumbers[i]])
                                    {
                                       operationState.CancellationToken.ThrowIfCancellationRequested();
                                       StrongConnectAndDecompose(i, ecNumbers[i]);
                                    }
                                 }
                                 // A group that yielded exactly one sub-component in this pass is
                                 // stable and is skipped from now on.
                                 for (int i = 0; i < skipEc.Length; i++)
                                    if (subSccCounts[i] == 1)
                                       skipEc[i] = true;
                                 // Numbers created during the pass get new false entries, so their
                                 // groups are examined in the next pass.
                                 Array.Resize(ref skipEc, ecCount);
                              }
                              while (ecCount != oldEcCount);
                           }
                        }
                     }
                     // Reports how many passes ran, including the final one that found nothing
                     // new.
                     dataSet?.AddResult(new AnalysisResult("Iterations", iteration));
                  }
                  operationState.CancellationToken.ThrowIfCancellationRequested();
                  preparations[0].Progress = 1;
                  preparations[0].MarkCompleted();
                  if (ec.ReportEndComponentNumber && leh != null)
                     leh(string.Empty, "Identified " + ecCount.ToString(CultureInfo.InvariantCulture) +
                        " maximal end components.", Severity.Info);

                  // finalisation and compaction
                  int i1 = 0;
                  preparations[1].Status = string.Format(statusFormat, "end components (finalising)");
                  string stepStatusFormat1 = statusFormat.NestFormatString("end components (finalising, {0} states remaining)", 1);
                  // Reads i1 as the loop below advances it, so the status shows how many states
                  // are still to be renumbered.
                  string getFinalisationStatus()
                  {
                     return string.Format(stepStatusFormat1, Status.ShortenNumber(stateSpace.StateCount - i1));
                  }
                  using (preparations[1].SetStatusCallback(getFinalisationStatus))
                  {
                     // Maps each old number to a dense new one, with -1 while unassigned; new
                     // numbers follow the order in which states first use them. Example: ecNumbers
                     // [3, 0, 3, 5] becomes [0, 1, 0, 2] with newEcCount 3. Numbers that no state
                     // holds get no new number.
                     int[] compactEcNumbers = new int[ecCount];
                     for (int i = 0; i < compactEcNumbers.Length; i++) compactEcNumbers[i] = -1;
                     int newEcCount = 0;
                     for (i1 = 0; i1 < stateSpace.StateCount; i1++)
                     {
                        int oldEcNumber = ecNumbers[i1];
                        if (compactEcNumbers[oldEcNumber] == -1)
                           compactEcNumbers[oldEcNumber] = newEcCount++;
                        ecNumbers[i1] = compactEcNumbers[oldEcNumber];
                     }
                     ecCount = newEcCount;
                  }
                  operationState.CancellationToken.ThrowIfCancellationRequested();
                  preparations[1].Progress = 1;
                  preparations[1].MarkCompleted();
                  dataSet?.AddResult(new AnalysisResult("MECs", ecCount));
                  // Setting the count a second time throws, so this method runs once per
                  // configuration.
                  ec.EndComponentCount = ecCount;
                  return true;
               }
            }
            finally
            {
               // Runs on success, on the false return, and when cancellation or another exception
               // escapes.
               operationState.MarkCompleted();
            }
      }

      /// <summary>
      /// Tarjan bookkeeping laid out so that zeroed memory means unvisited. The stored index is
      /// shifted by one, so after ZeroData HasIndex is false and Index reads -1; setting Index to 0
      /// stores 1.
      /// </summary>
      private struct StateInfo
      {
         private int index;
         public int LowLink;
         public bool IsOnStack;
         public int Index { get { return index - 1; } set { index = value + 1; } }
         public bool HasIndex { get { return index != 0; } }
      }

      /// <summary>
      /// Orders transitions first by branch count, then branch by branch with CompareBranches,
      /// returning the first nonzero result. Checked arithmetic makes an overflowing difference
      /// throw OverflowException instead of wrapping.
      /// </summary>
      private unsafe static int CompareTransitions(Branch* branches, ref Transition t1, ref Transition t2, double*[] rewardValues)
      {
         if (t1.BranchCount != t2.BranchCount) return checked(t1.BranchCount - t2.BranchCount);
         for (int i = 0; i < t1.BranchCount; i++)
         {
            int cmp = CompareBranches(branches, t1.BranchIndex + i, t2.BranchIndex + i, rewardValues);
            if (cmp != 0) return cmp;
         }
         return 0;
      }

      /// <summary>
      /// Sorts the inclusive branch range first..last in place with CompareBranches. Each reward
      /// array's entries are swapped along with the branches, so every value stays at its branch's
      /// position. The left part is handled by recursion and the right part by continuing the loop.
      /// </summary>
      private unsafe static void QuickSortBranches(Branch* branches, long first, long last, double*[] rewardValues)
      {
         while (first < last)
         {
            // Two elements are compared and swapped directly.
            if (last - first == 1)
            {
               if (CompareBranches(branches, first, last, rewardValues) > 0)
               {
                  // swap
                  Branch tmpB;
                  tmpB = branches[first]; branches[first] = branches[last]; branches[last] = tmpB;
                  for (int i = 0; i < rewardValues.Length; i++)
                  {
                     double tmpR = rewardValues[i][first];
                     rewardValues[i][first] = rewardValues[i][last]; rewardValues[i][last] = tmpR;
                  }
               }
               return;
            }

            // The pivot is an index, not a copied value, so comparisons see whatever element is
            // currently stored there.
            long pivot = (first + last) / 2;
            long first_cand = first - 1, last_cand = last + 1;

            while (true)
            {
               while (CompareBranches(branches, ++first_cand, pivot, rewardValues) < 0) { }
               while (CompareBranches(branches, --last_cand, pivot, rewardValues) > 0) { }
               if (first_cand >= last_cand) break;

               // When the pivot element is about to be swapped, the pivot index follows it to its
               // new position; otherwise later comparisons would use a different element.
               if (first_cand == pivot) { pivot = last_cand; }
               else if (last_cand == pivot) { pivot = first_cand; }

               // swap
               Branch tmpB;
               tmpB = branches[first_cand]; branches[first_cand] = branches[last_cand]; branches[last_cand] = tmpB;
               for (int i = 0; i < rewardValues.Length; i++)
               {
                  double tmpR = rewardValues[i][first_cand];
                  rewardValues[i][first_cand] = rewardValues[i][last_cand]; rewardValues[i][last_cand] = tmpR;
               }
            }

            // Recurses on first..last_cand, then loops on the part after it.
            QuickSortBranches(branches, first, last_cand, rewardValues);
            first = last_cand + 1;
         }
      }

      /// <summary>
      /// Per-component counts and exit rate, plus four flags packed into bitField: bit 1 IsZero, 2
      /// IsTarget, 4 IsS1, 8 NeedsSelfLoop. Each setter sets or clears only its own bit.
      /// </summary>
      private struct EndComponentInfo
      {
         public int StateCount, TransitionCount, BranchCount;
         private int bitField;
         public double ExitRate;

         public bool IsZero { get { return ((bitField & 1) != 0); } set { bitField = value ? (bitField | 1) : (bitField & ~ 1); } }
         public bool IsTarget { get { return ((bitField & 2) != 0); } set { bitField = value ? (bitField | 2) : (bitField & ~ 2); } }
         public bool IsS1 { get { return ((bitField & 4) != 0); } set { bitField = value ? (bitField | 4) : (bitField & ~ 4); } }
         public bool NeedsSelfLoop { get { return ((bitField & 8) != 0); } set { bitField = value ? (bitField | 8) : (bitField & ~ 8); } }
      }
   }
}
