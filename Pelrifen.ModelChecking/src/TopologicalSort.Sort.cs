/*
 * Builds a new state space whose states are reordered by a permutation stored as long data under
 * the SCC states key of the source. States, exit rates, atomic propositions, transitions,
 * branches, probabilities and rewards are all copied into the new order. The work runs in three
 * counted phases: copying, rewriting branch targets through the recorded inverse map, and
 * resetting the stored order to the identity. Status and progress callbacks read the phase and
 * counter under a shared lock. Bitmaps that are not atomic propositions are then permuted the same
 * way, and the timings are returned with the new space.
 */
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Pelrifen.ModelChecking
{
    public static unsafe partial class TopologicalSort
    {
        public static (StateSpace.StateSpace SortedStateSpace, AnalysisDataSet Results) SortTopologically(PropertyAnalysisTask task, Pelrifen.StateSpace.StateSpace stateSpace, bool collectDiagnostics, string statusFormat, LocationErrorHandler leh, OperationState operationState)
        {
            // SCC data with a non-negative SCC count is required; otherwise this throws
            // InvalidOperationException before any work starts.
            var config = StronglyConnectedComponents.GetStronglyConnectedComponents(task);
            if (config == null || config.SccCount < 0)
            {
                throw new InvalidOperationException();
            }

            // Setup adds 0.1 progress units per state to the total.
            const float setupShareOfProgress = 0.1f;
            try
            {
                operationState.Status = String.Format(statusFormat, "topological sort");
                var stopwatch = Stopwatch.StartNew();

                Precomputations.GetS0Precomputation(task);
                Precomputations.GetS1Precomputation(task);

                double
                    copyTime;
                double
                    fixTime;
                double
                    totalTime;

                // The target has the same counts and flags as the source, so every array copied
                // below has a matching size.
                StateSpace.StateSpace sortedStateSpace = new StateSpace.StateSpace(stateSpace.Folder, "topologically sorted", stateSpace.StateCount, stateSpace.HasExitRates, stateSpace.TransitionCount, stateSpace.BranchCount, stateSpace.RewardCount, stateSpace.UseRationalValues);
                // This long array receives the inverse map during copying and the identity order
                // at the end.
                sortedStateSpace.AllocateData<long>(config.SccStatesKey, stateSpace.StateCount);
                sortedStateSpace.AddAtomicProposition(config.SccStartIndicesKey);
                // The SCC start proposition is left out because it is copied as a whole bitmap
                // below.
                var atomicPropositionKeys = stateSpace.GetAtomicPropositionKeys().Where(apKey => apKey != config.SccStartIndicesKey).ToArray();
                foreach (var apKey in atomicPropositionKeys)
                {
                    sortedStateSpace.AddAtomicProposition(apKey);
                }

                // The status and progress callbacks read counter and phase. Phase changes and
                // counter resets happen under phaseLock, so a callback never pairs a new phase
                // with the old counter.
                long counter = 0L;
                int phase = 0;
                object phaseLock = new object();

                string
                    statesStatusFormat = Utilities.NestFormatString(statusFormat, "topological sort ({0} states copied)", 1);
                string
                    branchesStatusFormat = Utilities.NestFormatString(statusFormat, "topological sort ({0} branches fixed)", 1);
                string
                    states2StatusFormat = Utilities.NestFormatString(statusFormat, "topological sort ({0} indices reset)", 1);

                // Progress units are 0.1 N for setup, 2 N for copying, B for fixing branches and N
                // for the reset. For N = 1000 and B = 5000 the total is 8100, and once phase 3 is
                // reached the callback's last two terms become B and N, giving (100 + 2000 + 5000
                // + 1000) / 8100 = 1.
                float
                    totalProgress = setupShareOfProgress * stateSpace.StateCount + (2L * stateSpace.StateCount + stateSpace.BranchCount + stateSpace.StateCount);

                using (operationState.SetStatusCallback(() => { lock (phaseLock) { return phase == 0 ? String.Format(statusFormat, "topological sort") : String.Format(phase == 1 ? statesStatusFormat : phase == 2 ? branchesStatusFormat : states2StatusFormat, Status.ShortenNumber(counter)); } }))
                using (operationState.SetProgressCallback(() => { lock (phaseLock) { return ((phase == 0 ? 0 : setupShareOfProgress * stateSpace.StateCount) + 2 * (phase < 1 ? 0 : phase > 1 ? stateSpace.StateCount : counter) + (phase < 1 ? 0 : phase > 1 ? stateSpace.BranchCount : counter) + (phase < 2 ? 0 : phase > 2 ? stateSpace.StateCount : counter)) / totalProgress; } }))
                {
                    using (var sources = stateSpace.GetAtomicProposition(config.SccStartIndicesKey, out UnsafeBitSet sourcesOldToNew))
                    using (var targets = sortedStateSpace.GetAtomicProposition(config.SccStartIndicesKey, out UnsafeBitSet targetsOldToNew))
                    {
                        // The SCC start bits are copied bit for bit over all N states, without
                        // reordering.
                        sourcesOldToNew.CopyTo(targetsOldToNew, 0L, stateSpace.StateCount);
                    }
                    using (var newToOld = sortedStateSpace.GetData<long>(config.SccStatesKey, out long* newToOldArray))
                    {
                        using (var targetBranches = sortedStateSpace.GetBranches(out var targetBranchArray))
                        {
                            using (sortedStateSpace.GetStates(out var targetStateArray))
                            using (stateSpace.GetStates(out var sourceStateArray))
                            using (sortedStateSpace.GetAtomicPropositions(atomicPropositionKeys, out var targetAtomicPropositionsArray))
                            using (stateSpace.GetAtomicPropositions(atomicPropositionKeys, out var sourceAtomicPropositionsArray))
                            using (sortedStateSpace.GetExitRates(out var targetExitRatesArray))
                            using (stateSpace.GetExitRates(out var sourceExitRatesArray))
                            using (sortedStateSpace.GetTransitions(out var targetTransitionArray))
                            using (stateSpace.GetTransitions(out var sourceTransitionArray))
                            using (stateSpace.GetBranches(out var sourceBranchArray))
                            using (sortedStateSpace.GetProbabilities(out var targetProbabilityArray, out var targetProbabilityArrayD))
                            using (stateSpace.GetProbabilities(out var sourceProbabilityArray, out var sourceProbabilityArrayD))
                            using (sortedStateSpace.GetRewardValues(out var targetRewardValuesArrays))
                            using (stateSpace.GetRewardValues(out var sourceRewardValuesArrays))
                            using (stateSpace.GetData<long>(config.SccStatesKey, out var oldToNewArray))
                            {
                                lock (phaseLock)
                                {
                                    counter = 0L;
                                    phase = 1 + phase;
                                }
                                // copy states (and transitions/branches)
                                long
                                    k = 0L,
                                    o = 0L;
                                for (long
                                        i = 0L; i < stateSpace.StateCount; ++i)
                                {
                                    // oldToNewArray[i] is read as the source state j that goes to
                                    // sorted position i, and newToOldArray[j] = i records where j
                                    // went. For oldToNewArray = [1, 0], source state 1 becomes
                                    // state 0 and source state 0 becomes state 1.
                                    long
                                        j = oldToNewArray[i];
                                    newToOldArray[j] = i;
                                    // k is the running index of the next target transition, so
                                    // each state's transitions stay contiguous in the new order.
                                    targetStateArray[i] = new State(sourceStateArray[j].TransitionCount, k);
                                    if (sourceExitRatesArray != null)
                                    {
                                        targetExitRatesArray[i] = sourceExitRatesArray[j];
                                    }
                                    for (int l = 0; l < sourceAtomicPropositionsArray.Length; ++l)
                                    {
                                        targetAtomicPropositionsArray[l][i] = sourceAtomicPropositionsArray[l][j];
                                    }
                                    // Source transition m owns the branches from entry m up to
                                    // entry m + 1 of the transition array. Each target transition
                                    // stores the running branch index o as its start.
                                    for (long
                                            m = sourceStateArray[j].TransitionIndex, n = m + sourceStateArray[j].TransitionCount; m < n; ++m)
                                    {
                                        targetTransitionArray[k++] = (Transition)o;
                                        for (long
                                                p = (long)sourceTransitionArray[m], q = (long)sourceTransitionArray[m + 1L]; p < q; ++p)
                                        {
                                            // Branches keep their source target indices for now:
                                            // newToOldArray is complete only after every state has
                                            // been visited, so the next phase fixes them.
                                            targetBranchArray[o] = sourceBranchArray[p];
                                            // Each optional array (either probability form, exit
                                            // rates) is copied only when the source has it.
                                            if (sourceProbabilityArray != null)
                                            {
                                                targetProbabilityArray[o] = sourceProbabilityArray[p];
                                            }
                                            if (sourceProbabilityArrayD != null)
                                            {
                                                targetProbabilityArrayD[o] = sourceProbabilityArrayD[p];
                                            }
                                            for (int r = 0; r < sourceRewardValuesArrays.Length; ++r)
                                            {
                                                targetRewardValuesArrays[r][o] = sourceRewardValuesArrays[r][p];
                                            }
                                            ++o;
                                        }
                                    }
                                    ++counter;
                                }
                                // The closing sentinel lets the last transition compute its
                                // range from entry [index + 1], as the source loop above does;
                                // states carry their own transition count.
                                targetTransitionArray[stateSpace.TransitionCount] = (Transition)stateSpace.BranchCount;
                            }
                            // Read after the copy handles are disposed, so this time includes
                            // releasing them.
                            copyTime = stopwatch.Elapsed.TotalSeconds;

                            // fix branch target states:
                            lock (phaseLock)
                            {
                                counter = 0L;
                                phase = 1 + phase;
                            }
                            // Each branch's source target index is mapped to that state's new
                            // position.
                            for (long i = 0L; i < stateSpace.BranchCount; ++i)
                            {
                                targetBranchArray[i] = new Branch(newToOldArray[targetBranchArray[i].TargetStateIndex]);
                                ++counter;
                            }
                            fixTime = stopwatch.Elapsed.TotalSeconds;
                        }

                        lock (phaseLock)
                        {
                            counter = 0L;
                            phase = 1 + phase;
                        }
                        // Phase 3 sets the stored order to the identity, because state i of the
                        // sorted space now sits at position i.
                        for (long
                                 i = 0L; i < stateSpace.StateCount; ++i)
                        {
                            newToOldArray[i] = i;
                            ++counter;
                        }
                        totalTime = stopwatch.Elapsed.TotalSeconds;
                    }
                }
                // Target, avoid and precomputed bitmaps that are not atomic propositions are
                // state data, so they are carried over in the sorted order too.
                foreach (var key in EndComponents.GetCarriedBitmapKeys(task).Except(stateSpace.GetAtomicPropositionKeys()))
                {
                    sortedStateSpace.AllocateBitmap(key, stateSpace.StateCount, true);
                    // The order is read from the source space's SCC data, since the sorted space's
                    // copy was reset to identity above.
                    using (stateSpace.GetBitmap(key, out UnsafeBitSet sourceBitmap))
                    using (sortedStateSpace.GetBitmap(key, out UnsafeBitSet targetBitmap))
                    using (stateSpace.GetData<long>(config.SccStatesKey, out long* order))
                    {
                        for (long i = 0L; i < stateSpace.StateCount; ++i)
                        {
                            // Uses the same permutation as the main copy: sorted position i takes
                            // the bit of source state order[i].
                            targetBitmap[i] = sourceBitmap[order[i]];
                        }
                    }
                }
                stopwatch.Stop();

                operationState.Status = String.Format(statusFormat, "topological sort (done)");

                AnalysisDataSet
                    rds = new AnalysisDataSet("Topological sort", null, null);
                if (collectDiagnostics)
                {
                    rds.AddResult(new AnalysisResult("Time for copying", copyTime, "s", null), default(AnalysisDataSet.Position));
                    // Phase times come from cumulative stopwatch readings, and their differences
                    // are clamped at zero.
                    rds.AddResult(new AnalysisResult("Time for fixing", Math.Max(fixTime - copyTime, 0.0), "s", null), default(AnalysisDataSet.Position));
                    rds.AddResult(new AnalysisResult("Time for reset", Math.Max(totalTime - fixTime, 0.0), "s", null), default(AnalysisDataSet.Position));
                }
                // The total also covers the bitmap copying done after the three phases.
                rds.AddResult(new AnalysisResult((collectDiagnostics ? "Total time" : "Time"), stopwatch.Elapsed.TotalSeconds, "s", null), default(AnalysisDataSet.Position));

                // Set only after the whole copy has finished.
                config.IsTopologicallySorted = true;
                operationState.Status = String.Format(statusFormat, "topological sort (done)");
                operationState.Progress = 1.0f;
                return (sortedStateSpace, rds);
            }
            finally
            {
                // Runs on success and on any exception thrown inside the try.
                operationState.MarkCompleted();
            }
        }
    }
}
