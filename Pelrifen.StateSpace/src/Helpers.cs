/*
 * Runs a pass over the state space's partitions: an optional per-partition pre-process, then a
 * fixpoint loop that calls the step function until a sweep changes nothing or every partition is
 * done, then an optional per-partition post-process. Bind splits progress into one sub-state per
 * pre- or post-processed partition plus one for the whole fixpoint phase. Every sub-state and the
 * parent are marked completed in finally blocks, even when a callback throws.
 */
using Pelrifen.Modularity;

namespace Pelrifen.StateSpace;

public static class Helpers
{
    public static void IteratePartitions(this StateSpace stateSpace, Action<int, OperationState>? preProcess, Func<int, int, OperationState, bool> fixpointStep, Action<int, OperationState>? postProcess, OperationState operationState)
    {
        var isFAS = stateSpace.PartitionsAreForwardAcyclic;
        var partitionCount = stateSpace.Partitions.Length;
        // When partitions are forward acyclic, pre-processing runs inside the first fixpoint sweep
        // rather than as its own phase, so it gets no sub-states.
        var steps = (preProcess == null || isFAS ? 0 : 1) + (postProcess != null ? 1 : 0);
        // Layout is [pre weights (p)] [fixpoint weight] [post weights (p)]; e.g. p = 3 with both
        // callbacks and not acyclic gives steps 2 and 7 slots: 0–2 pre, 3 fixpoint, 4–6 post.
        var opProg = new float[partitionCount * steps + 1];
        var opCnt = 0;
        var total = (float)stateSpace.StateCount;
        if (preProcess != null && !isFAS)
        {
            for (var i = 0; i < partitionCount; ++i)
                opProg[i] = Math.Max(0.1f, stateSpace.Partitions[i].StateCount / total);
            opCnt++;
        }
        opProg[opCnt++ * partitionCount] = Math.Max(1f, partitionCount);
        if (postProcess != null)
            for (var i = 0; i < partitionCount; ++i)
                opProg[(opCnt - 1) * partitionCount + 1 + i] = Math.Max(0.1f, stateSpace.Partitions[i].StateCount / total);
        OperationState[] opS = operationState.Bind(opProg);
        opCnt = 1;
        try
        {
            if (preProcess != null && !isFAS)
            {
                for (var i = partitionCount - 1; i >= 0; --i)
                {
                    // Partitions run from last to first, and p - i - 1 maps i = p-1 to sub-state 0
                    // and i = 0 to sub-state p-1.
                    var op = opS[partitionCount * opCnt - i - 1];
                    try
                    {
                        preProcess(i, op);
                        op.Progress = 1f;
                    }
                    finally
                    {
                        op.MarkCompleted();
                    }
                }
                opCnt++;
            }
            {
                var op = opS[partitionCount * (opCnt - 1)];
                try
                {
                    var ready = 0;
                    var isDone = new bool[partitionCount];
                    var previouslyChanged = new bool[partitionCount];
                    var currentlyChanged = new bool[partitionCount];
                    bool changed;
                    var iteration = 0;
                    do
                    {
                        // The swap keeps the last sweep's change flags in previouslyChanged and
                        // reuses the other array, cleared, for this sweep.
                        var tmp = previouslyChanged;
                        previouslyChanged = currentlyChanged;
                        currentlyChanged = tmp;
                        Array.Clear(currentlyChanged, 0, currentlyChanged.Length);
                        changed = false;
                        ++iteration;
                        for (var i = partitionCount - 1; i >= 0; --i)
                        {
                            if (iteration == 1 & isFAS && preProcess != null)
                                preProcess(i, op);
                            if (isDone[i])
                                continue;
                            // After the first sweep a partition is stepped again only if a
                            // successor changed in the previous sweep or earlier in this one;
                            // changes by successors visited later show up in previouslyChanged
                            // next sweep.
                            if (iteration != 1 && stateSpace.Partitions[i].SuccessorIndices.All(si => !previouslyChanged[si] && !currentlyChanged[si]))
                                continue;
                            if (fixpointStep(i, iteration, op))
                                currentlyChanged[i] = changed = true;
                            // All is true on an empty list, so a partition without successors is
                            // done after its first step; others become done, and are skipped from
                            // then on, once each successor is done.
                            if (stateSpace.Partitions[i].SuccessorIndices.All(si => isDone[si]))
                            {
                                isDone[i] = true;
                                ++ready;
                                op.Progress = (float)ready / partitionCount;
                            }
                        }
                    } while (changed & ready < partitionCount);
                    op.Progress = 1f;
                }
                finally
                {
                    op.MarkCompleted();
                }
            }
            opCnt++;
            if (postProcess != null)
                for (var i = partitionCount - 1; i >= 0; --i)
                {
                    // With a pre phase (opCnt 3) i = p-1..0 maps to sub-states p+1..2p; without
                    // one (opCnt 2) to 1..p, matching the post weight slots.
                    var op = opS[(opCnt - 1) * partitionCount - i];
                    try
                    {
                        postProcess(i, op);
                        op.Progress = 1f;
                    }
                    finally
                    {
                        op.MarkCompleted();
                    }
                }
            operationState.Progress = 1f;
        }
        finally
        {
            operationState.MarkCompleted();
        }
    }
}
