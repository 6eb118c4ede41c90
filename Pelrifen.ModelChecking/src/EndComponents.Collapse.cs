using System.Globalization;

using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking;

public static partial class EndComponents
{
    /// <summary>
    /// Tarjan's algorithm from state <paramref name="root" /> over the states numbered
    /// <paramref name="ec" />, following only the transitions whose branches all stay inside
    /// <paramref name="ec" /> and carry no expected or bound reward (when those rewards are given).
    /// The first strongly connected component found for <paramref name="ec" /> keeps its number;
    /// each further one gets a new number from <paramref name="ecCount" />.
    /// <paramref name="subSccCounts" /> counts the components found per old number. Uses explicit
    /// stacks instead of recursion.
    /// </summary>
    private unsafe static void StrongConnect(int root, int ec, ref int ecCount, State* states, Transition* transitions, Branch* branches, int* ecNumbers, StateInfo* tarjanData, Stack<int> s, ref int tarjanIndex, int[] subSccCounts, double* expectedRewards = null, double* boundRewards = null)
    {
        // Frames hold the state, its current transition and the next branch of that transition
        // (-1 before the transition has been checked).
        var callStack = new Stack<(int State, long Transition, long Branch)>();

        tarjanData[root].Index = tarjanIndex;
        tarjanData[root].LowLink = tarjanIndex;
        tarjanIndex++;
        tarjanData[root].IsOnStack = true;
        s.Push(root);
        callStack.Push((root, states[root].TransitionIndex, -1));

        while (callStack.Count > 0)
        {
            var (v, t, b) = callStack.Pop();
            long tEnd = states[v].TransitionIndex + states[v].TransitionCount;
            bool descended = false;
            while (t < tEnd)
            {
                if (b == -1)
                {
                    if (!IsInternalTransition(t, ec, transitions, branches, ecNumbers, expectedRewards, boundRewards))
                    {
                        t++;
                        continue;
                    }
                    b = transitions[t].BranchIndex;
                }
                long bEnd = transitions[t + 1].BranchIndex;
                while (b < bEnd)
                {
                    int w = (int)branches[b].TargetStateIndex;
                    b++;
                    if (!tarjanData[w].HasIndex)
                    {
                        callStack.Push((v, t, b));
                        tarjanData[w].Index = tarjanIndex;
                        tarjanData[w].LowLink = tarjanIndex;
                        tarjanIndex++;
                        tarjanData[w].IsOnStack = true;
                        s.Push(w);
                        callStack.Push((w, states[w].TransitionIndex, -1));
                        descended = true;
                        break;
                    }
                    else if (tarjanData[w].IsOnStack)
                    {
                        tarjanData[v].LowLink = Math.Min(tarjanData[v].LowLink, tarjanData[w].Index);
                    }
                }
                if (descended) break;
                t++;
                b = -1;
            }
            if (descended) continue;

            // v roots a strongly connected component: number it.
            if (tarjanData[v].LowLink == tarjanData[v].Index)
            {
                int number = subSccCounts[ec]++ == 0 ? ec : ecCount++;
                int w;
                do
                {
                    w = s.Pop();
                    tarjanData[w].IsOnStack = false;
                    ecNumbers[w] = number;
                }
                while (w != v);
            }
            if (callStack.Count > 0)
            {
                int parent = callStack.Peek().State;
                tarjanData[parent].LowLink = Math.Min(tarjanData[parent].LowLink, tarjanData[v].LowLink);
            }
        }
    }

    /// <summary>
    /// True if every branch of transition <paramref name="t" /> leads to a state numbered
    /// <paramref name="ec" /> and carries no reward in the given reward arrays (null arrays are
    /// ignored).
    /// </summary>
    private unsafe static bool IsInternalTransition(long t, int ec, Transition* transitions, Branch* branches, int* ecNumbers, double* expectedRewards, double* boundRewards)
    {
        for (long b = transitions[t].BranchIndex, bEnd = transitions[t + 1].BranchIndex; b < bEnd; b++)
        {
            if (ecNumbers[branches[b].TargetStateIndex] != ec) return false;
            if (expectedRewards != null && expectedRewards[b] != 0) return false;
            if (boundRewards != null && boundRewards[b] != 0) return false;
        }
        return true;
    }

    /// <summary>
    /// The state bitmaps that later stages read from a state space that replaces the current one:
    /// the task's target and avoid states and the results of precomputations still registered.
    /// </summary>
    internal static string[] GetCarriedBitmapKeys(PropertyAnalysisTask task)
    {
        var keys = new List<string> { task.TargetStatesKey, task.AvoidStatesKey, Precomputations.GetS0Precomputation(task)?.S0Key, Precomputations.GetS1Precomputation(task)?.S1Key };
        return keys.Where(key => key != null).Distinct().ToArray();
    }

    /// <summary>
    /// Opens the bitmaps named by <paramref name="keys" />.
    /// </summary>
    internal static Disposer GetBitmaps(StateSpace.StateSpace stateSpace, string[] keys, out UnsafeBitSet[] bitmaps)
    {
        var disposers = new Disposer[keys.Length];
        bitmaps = new UnsafeBitSet[keys.Length];
        for (int k = 0; k < keys.Length; k++) disposers[k] = stateSpace.GetBitmap(keys[k], out bitmaps[k]);
        return new Disposer(() => { foreach (var disposer in disposers) disposer.Dispose(); });
    }

    /// <summary>
    /// Builds a new state space with one state per end component found by
    /// <see cref="ComputeEndComponents" /> (state i is end component i, so the initial state stays
    /// state 0). Transitions that stay inside their end component (see
    /// <see cref="IsInternalTransition" />) are dropped, all others are kept with their branches
    /// redirected to end components, with probabilities and rewards unchanged. Markovian states of
    /// time-bounded analyses keep all their transitions. An end component that had internal
    /// transitions gets a probability-1 self-loop when staying in it is a choice that matters
    /// (minimum probabilities) or when it has no other transition. The task's target, avoid and
    /// precomputed bitmaps are carried over under the same keys. Returns null if the state space is too large.
    /// </summary>
    public unsafe static StateSpace.StateSpace CollapseEndComponents(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
    {
        try
        {
            operationState.Status = string.Format(statusFormat, "end components (collapsing)");
            var config = task.GetEndComponents();
            int ecCount = config.EndComponentCount;
            long stateCount = stateSpace.StateCount;
            bool selfLoopWhenNonTrivial = task.IsProbability && task.NondeterminismResolution == NondeterminismResolution.Minimum;

            var info = new EndComponentInfo[ecCount];
            var transitionOffsets = new long[ecCount];
            var branchOffsets = new long[ecCount];
            var bitmapKeys = GetCarriedBitmapKeys(task);
            var bitmapValues = new bool[bitmapKeys.Length][];
            for (int k = 0; k < bitmapKeys.Length; k++) bitmapValues[k] = new bool[ecCount];
            StateSpace.StateSpace result;

            double* expectedRewardValues = null;
            double* boundRewardValues = null;
            using (stateSpace.GetStates(out State* states))
            using (stateSpace.GetExitRates(out double* exitRates))
            using (stateSpace.GetTransitions(out Transition* transitions))
            using (stateSpace.GetBranches(out Branch* branches))
            using (stateSpace.GetProbabilities(out Rational* rationalProbabilities, out double* doubleProbabilities))
            using (stateSpace.GetRewardValues(out double*[] rewardValues))
            using (config.ExpectedRewardIndex != -1 ? stateSpace.GetRewardValues(config.ExpectedRewardIndex, out expectedRewardValues) : default(Disposer))
            using (config.BoundRewardIndex != -1 ? stateSpace.GetRewardValues(config.BoundRewardIndex, out boundRewardValues) : default(Disposer))
            using (GetBitmaps(stateSpace, bitmapKeys, out UnsafeBitSet[] bitmaps))
            using (stateSpace.GetData<int>(config.EndComponentsKey, out int* ecNumbers))
            {
                // Transitions kept verbatim: those of Markovian states in time-bounded analyses.
                bool KeepAll(long s) => config.IsTimeBounded && exitRates != null && !double.IsNaN(exitRates[s]);

                // Pass 1: count states, kept transitions and branches per end component.
                for (long s = 0; s < stateCount; s++)
                {
                    int ec = ecNumbers[s];
                    ref var ecInfo = ref info[ec];
                    ecInfo.StateCount++;
                    ecInfo.ExitRate = ecInfo.StateCount == 1 && exitRates != null ? exitRates[s] : double.NaN;
                    for (int k = 0; k < bitmaps.Length; k++)
                        if (bitmaps[k][s]) bitmapValues[k][ec] = true;
                    bool keepAll = KeepAll(s);
                    for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                    {
                        if (!keepAll && IsInternalTransition(t, ec, transitions, branches, ecNumbers, expectedRewardValues, boundRewardValues))
                        {
                            ecInfo.IsNonTrivial = true;
                            continue;
                        }
                        ecInfo.TransitionCount++;
                        ecInfo.BranchCount += transitions[t + 1].BranchIndex - transitions[t].BranchIndex;
                    }
                    operationState.CancellationToken.ThrowIfCancellationRequested();
                }

                long newTransitionCount = 0, newBranchCount = 0;
                for (int ec = 0; ec < ecCount; ec++)
                {
                    ref var ecInfo = ref info[ec];
                    ecInfo.NeedsSelfLoop = ecInfo.IsNonTrivial && (selfLoopWhenNonTrivial || ecInfo.TransitionCount == 0);
                    if (ecInfo.NeedsSelfLoop)
                    {
                        ecInfo.TransitionCount++;
                        ecInfo.BranchCount++;
                    }
                    transitionOffsets[ec] = newTransitionCount;
                    branchOffsets[ec] = newBranchCount;
                    newTransitionCount += ecInfo.TransitionCount;
                    newBranchCount += ecInfo.BranchCount;
                }

                result = new StateSpace.StateSpace(stateSpace.Folder, "end components collapsed", ecCount, stateSpace.HasExitRates, newTransitionCount, newBranchCount, stateSpace.RewardCount, stateSpace.UseRationalValues);
                try
                {
                    foreach (var key in bitmapKeys) result.AllocateBitmap(key, ecCount, true);

                    using (result.GetStates(out State* newStates))
                    using (result.GetExitRates(out double* newExitRates))
                    using (result.GetTransitions(out Transition* newTransitions))
                    using (result.GetBranches(out Branch* newBranches))
                    using (result.GetProbabilities(out Rational* newRationalProbabilities, out double* newDoubleProbabilities))
                    using (result.GetRewardValues(out double*[] newRewardValues))
                    using (GetBitmaps(result, bitmapKeys, out UnsafeBitSet[] newBitmaps))
                    {
                        for (int ec = 0; ec < ecCount; ec++)
                        {
                            newStates[ec] = new State(info[ec].TransitionCount, transitionOffsets[ec]);
                            if (newExitRates != null) newExitRates[ec] = info[ec].ExitRate;
                            for (int k = 0; k < newBitmaps.Length; k++) newBitmaps[k][ec] = bitmapValues[k][ec];
                        }

                        // Pass 2: copy the kept transitions; the offsets serve as cursors.
                        for (long s = 0; s < stateCount; s++)
                        {
                            int ec = ecNumbers[s];
                            bool keepAll = KeepAll(s);
                            for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                            {
                                if (!keepAll && IsInternalTransition(t, ec, transitions, branches, ecNumbers, expectedRewardValues, boundRewardValues))
                                    continue;
                                newTransitions[transitionOffsets[ec]++] = branchOffsets[ec];
                                for (long b = transitions[t].BranchIndex, bEnd = transitions[t + 1].BranchIndex; b < bEnd; b++)
                                {
                                    long nb = branchOffsets[ec]++;
                                    newBranches[nb] = new Branch(ecNumbers[branches[b].TargetStateIndex]);
                                    if (newDoubleProbabilities != null) newDoubleProbabilities[nb] = doubleProbabilities[b];
                                    if (newRationalProbabilities != null) newRationalProbabilities[nb] = rationalProbabilities[b];
                                    for (int r = 0; r < rewardValues.Length; r++) newRewardValues[r][nb] = rewardValues[r][b];
                                }
                            }
                            operationState.CancellationToken.ThrowIfCancellationRequested();
                        }

                        // Self-loops come last in their end component's transitions.
                        for (int ec = 0; ec < ecCount; ec++)
                        {
                            if (!info[ec].NeedsSelfLoop) continue;
                            newTransitions[transitionOffsets[ec]++] = branchOffsets[ec];
                            long nb = branchOffsets[ec]++;
                            newBranches[nb] = new Branch(ec);
                            if (newDoubleProbabilities != null) newDoubleProbabilities[nb] = 1.0;
                            if (newRationalProbabilities != null) newRationalProbabilities[nb] = Rational.One;
                            for (int r = 0; r < newRewardValues.Length; r++) newRewardValues[r][nb] = 0;
                        }
                        newTransitions[newTransitionCount] = newBranchCount;
                    }
                }
                catch
                {
                    result.Dispose();
                    throw;
                }
            }

            if (dataSet != null)
            {
                dataSet.AddResult(new AnalysisResult("States after collapsing", result.StateCount), AnalysisDataSet.Position.Append);
                dataSet.AddResult(new AnalysisResult("Transitions after collapsing", result.TransitionCount), AnalysisDataSet.Position.Append);
                dataSet.AddResult(new AnalysisResult("Branches after collapsing", result.BranchCount), AnalysisDataSet.Position.Append);
            }
            operationState.Progress = 1;
            return result;
        }
        finally
        {
            operationState.MarkCompleted();
        }
    }
}
