/*
 * Drives a fixpoint computation over a state space's partitions. Partitions are always visited
 * from the last index to the first, and there are optional per-partition pre-processing and
 * post-processing phases. Progress is split into weighted child operation states. When the
 * partitions are forward-acyclic, pre-processing runs inside the first fixpoint iteration instead
 * of as a phase of its own. A partition is skipped once it is done or when none of its successors
 * changed. The loop ends when an iteration changes nothing or every partition is done.
 */
using Pelrifen.Modularity;
using System;
using System.Linq;

namespace Pelrifen.StateSpace
{
    public static class Helpers
    {
        public static void IteratePartitions(this StateSpace stateSpace, Action<int, OperationState> preProcess, Func<int, int, OperationState, bool> fixpointStep, Action<int, OperationState> postProcess, OperationState operationState)
        {
            var acyclic = stateSpace.PartitionsAreForwardAcyclic;
            var componentCount = stateSpace.Partitions.Length;

            // Operation layout
            //   Optional component preProocessing (for each component from last to first) [skipped due to being no-op for acyclic partition sets]
            //   Fixpoint loop (round-robin from last to first)
            //   Optional component postProocessing (for each component from last to first)
            var opCount = ((preProcess == null || acyclic) ? 0 : 1) + (postProcess == null ? 0 : 1);
            // Layout: one slot per partition for each optional phase, plus one slot for the
            // fixpoint. With pre-processing, slots 0 to c-1 are for pre-processing, slot c is the
            // fixpoint, and slots c+1 to 2c are for post-processing. Without it, slot 0 is the
            // fixpoint and post-processing uses slots 1 to c.
            var weights = new float[componentCount * opCount + 1];
            var wci = 0;
            var stateCount = (float)stateSpace.StateCount;
            if (preProcess != null && !acyclic)
            {
                for (var c = 0; c < componentCount; c++)
                    weights[c] = Math.Max(0.1f, stateSpace.Partitions[c].StateCount / stateCount);
                wci++;
            }
            // The fixpoint weight equals the partition count, with a minimum of 1.
            weights[wci++ * componentCount] = Math.Max(1.0f, componentCount);
            if (postProcess != null)
            {
                for (var c = 0; c < componentCount; c++)
                    weights[(wci - 1) * componentCount + 1 + c] = Math.Max(0.1f, stateSpace.Partitions[c].StateCount / stateCount);
            }

            var opStates = operationState.Bind(weights);
            // wci now counts phases from 1, so the phase offsets below are computed as (wci - 1) *
            // componentCount.
            wci = 1;

            try
            {

                if (preProcess != null && !acyclic)
                {
                    // Run only once
                    for (var c = componentCount - 1; c >= 0; c--)
                    {
                        // Partitions are visited last to first, so the last partition takes slot 0
                        // and partition 0 takes slot componentCount-1.
                        var cOS = opStates[wci * componentCount - c - 1];
                        try
                        {
                            preProcess(c, cOS);
                            cOS.Progress = 1.0f;
                        }
                        finally
                        {
                            cOS.MarkCompleted();
                        }
                    }

                    wci++;
                }

                // Outer fixpoint loop
                var fixpointOS = opStates[(wci - 1) * componentCount];
                try
                {
                    var doneCount = 0;
                    var isDone = new bool[componentCount];
                    var previouslyChanged = new bool[componentCount];
                    var currentlyChanged = new bool[componentCount];
                    var iterationChanged = false;
                    var currentIteration = 0;
                    do
                    {
                        // Switch simultaenously finished and working meta states
                        var t = previouslyChanged;
                        previouslyChanged = currentlyChanged;
                        currentlyChanged = t;
                        Array.Clear(currentlyChanged, 0, currentlyChanged.Length);

                        iterationChanged = false;
                        currentIteration++;

                        for (var c = componentCount - 1; c >= 0; c--)
                        {
                            // In the acyclic case, pre-processing runs once per partition in the
                            // first iteration, before the done check, and reports to the fixpoint
                            // operation state.
                            if (currentIteration == 1 & acyclic)
                            {
                                // Only run the pre-exploration once - partition set is forward-acyclic
                                preProcess?.Invoke(c, fixpointOS);
                            }

                            if (isDone[c])
                                continue;

                            // Skip processing if none of its successors changed
                            // In the first iteration no successors know whether they've changed, so don't check
                            if (currentIteration != 1 && stateSpace.Partitions[c].SuccessorIndices.All(si => !previouslyChanged[si] && !currentlyChanged[si]))
                                continue;

                            // fixpointStep returns true when it changed the partition, which marks
                            // both the iteration and the partition as changed.
                            if (fixpointStep(c, currentIteration, fixpointOS))
                                iterationChanged = currentlyChanged[c] = true;

                            // Check if this one is finished
                            if (stateSpace.Partitions[c].SuccessorIndices.All(si => isDone[si]))
                            {
                                isDone[c] = true;
                                doneCount++;
                                fixpointOS.Progress = (float)doneCount / componentCount;
                            }
                        }
                    }
                    while (iterationChanged && doneCount != componentCount);

                    fixpointOS.Progress = 1.0f;
                }
                finally
                {
                    fixpointOS.MarkCompleted();
                }

                wci++;

                if (postProcess != null)
                {
                    for (var c = componentCount - 1; c >= 0; c--)
                    {
                        // This index gives the last partition the first post-processing slot,
                        // which is c+1 or 1 depending on whether pre-processing had its own phase.
                        var cOS = opStates[(wci - 1) * componentCount - c];
                        try
                        {
                            postProcess(c, cOS);
                            cOS.Progress = 1.0f;
                        }
                        finally
                        {
                            cOS.MarkCompleted();
                        }
                    }
                }

                operationState.Progress = 1.0f;
            }
            finally
            {
                // The caller's operation state is always marked completed, even when a phase
                // throws.
                operationState.MarkCompleted();
            }
        }
    }
}
