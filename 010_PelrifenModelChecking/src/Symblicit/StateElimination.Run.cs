using System;
using System.Collections.Generic;
using System.Diagnostics;
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking.Symblicit
{
    internal static partial class StateElimination
    {
        /// <summary>
        /// Marks a state whose transitions have been added.
        /// </summary>
        private const long ExpandedFlag = 1L << 62;

        /// <summary>
        /// Explores the states again, breadth-first, and eliminates every state as soon as all its
        /// predecessors (counted by the predecessor exploration) and the state itself have been
        /// explored: its incoming branches are then all known, and it is never met again. What
        /// remains is the initial state with transitions into target states, avoid states and
        /// states that cannot reach the target (value 0), plus self-loops, from which the
        /// probability follows directly. Eliminating a state multiplies the transitions of its
        /// predecessors with its own, which keeps the minimum and maximum reachability
        /// probabilities.
        /// </summary>
        public static double ComputeReachabilityProbability<T>(Network<T> network, LinkedStateSpace<T, long> predecessorCounts, Configuration configuration,
            Diagnostics diagnostics, string experimentString, OperationState operationState, out long peakStateCount)
            where T : struct, IState<T>
        {
            var stopwatch = Stopwatch.StartNew();
            var data = new StatusCallbackData { experimentString = experimentString, lastCallbackTime = DateTime.Now, initialMemory = GC.GetTotalMemory(false) };
            using var statusCallback = operationState.SetStatusCallback(() => StatusCallback(data));

            // User state index 0: the initial state; 1: the state being explored.
            var ss = new LinkedStateSpace<T, long>(2, 1, 1);
            var queue = new Queue<T>();
            var pending = new List<T>();

            network.GetInitialState(rng, out ss.ReserveState());
            ss.AddState(out var initialIndex);
            InitializeState(ss, initialIndex, predecessorCounts);
            ss.GetUserStateIndex(0) = initialIndex;
            queue.Enqueue(ss.States[initialIndex].ExplicitState);

            while (queue.Count > 0)
            {
                operationState.CancellationToken.ThrowIfCancellationRequested();
                var state = queue.Dequeue();
                ss.ReserveState() = state;
                ss.AddState(out var index);
                ss.GetUserStateIndex(1) = index;
                data.exploredStateCount++;
                if (ss.States[index].IsTarget || ss.States[index].IsAvoid)
                    continue;

                foreach (var transition in PredecessorExploration.GetTransitions(network, ref state, configuration.UseDtmcSemantics))
                {
                    var transitionIndex = ss.AddTransition(ss.GetUserStateIndex(1));
                    foreach (var branch in transition)
                    {
                        ss.ReserveState() = branch.Key;
                        if (ss.AddState(out var successorIndex))
                        {
                            InitializeState(ss, successorIndex, predecessorCounts);
                            queue.Enqueue(branch.Key);
                        }
                        ss.AddBranch(transitionIndex, branch.Value, successorIndex);
                        ref var successorData = ref ss.States[successorIndex].Data;
                        successorData--;
                        if (successorData == ExpandedFlag)
                            pending.Add(branch.Key);
                    }
                }
                index = ss.GetUserStateIndex(1);
                ss.States[index].Data |= ExpandedFlag;
                if (ss.States[index].Data == ExpandedFlag)
                    pending.Add(state);

                foreach (var p in pending)
                {
                    ss.ReserveState() = p;
                    ss.AddState(out var pendingIndex);
                    if (pendingIndex != ss.GetUserStateIndex(0) && TryEliminate(ss, pendingIndex, configuration.ComputeMax))
                        data.eliminatedStateCount++;
                }
                pending.Clear();
                data.openStateCount = queue.Count;
                data.storedStateCount = ss.StateCount;
            }

            // The value of the initial state.
            initialIndex = ss.GetUserStateIndex(0);
            double result;
            if (ss.States[initialIndex].IsTarget)
            {
                result = 1;
            }
            else
            {
                result = double.NaN;
                for (var t = ss.GetFirstTransition(initialIndex); t != -1; t = ss.GetNextTransition(t))
                {
                    double self = 0, target = 0;
                    for (var b = ss.GetFirstBranch(t); b != -1; b = ss.GetNextBranch(b))
                    {
                        var successor = ss.Branches[b].SuccessorStateIndex;
                        if (successor == initialIndex)
                            self += ss.Branches[b].Probability;
                        else if (ss.States[successor].IsTarget)
                            target += ss.Branches[b].Probability;
                    }
                    var value = self < 1 ? Math.Min(1, target / (1 - self)) : 0;
                    if (double.IsNaN(result) || (configuration.ComputeMax ? value > result : value < result))
                        result = value;
                }
                if (double.IsNaN(result))
                    result = 0;
            }

            stopwatch.Stop();
            peakStateCount = ss.PeakStateCount;
            if (diagnostics != null)
            {
                diagnostics.Time = stopwatch.Elapsed;
                diagnostics.Rate = data.exploredStateCount / Math.Max(stopwatch.Elapsed.TotalSeconds, 1e-9);
                diagnostics.PeakMemory = ss.MemoryUsage;
            }
            return result;
        }

        private static void InitializeState<T>(LinkedStateSpace<T, long> ss, int index, LinkedStateSpace<T, long> predecessorCounts)
            where T : struct, IState<T>
        {
            predecessorCounts.ReserveState() = ss.States[index].ExplicitState;
            predecessorCounts.AddState(out var countIndex);
            ref var counted = ref predecessorCounts.States[countIndex];
            ss.States[index].Initialize(counted.IsTarget, counted.IsAvoid, counted.Data);
        }

        /// <summary>
        /// Eliminates an explored state whose predecessors are all explored. A transition that only
        /// loops back to the state never reaches the target: under maximisation it is dropped;
        /// under minimisation it makes the state's value 0. A state whose value is thus 0 is kept
        /// as an avoid state without transitions.
        /// </summary>
        private static bool TryEliminate<T>(LinkedStateSpace<T, long> ss, int stateIndex, bool computeMax)
            where T : struct, IState<T>
        {
            ref var state = ref ss.States[stateIndex];
            if (!state.IsLive || state.IsTarget || state.IsAvoid)
                return false;
            var t = ss.GetFirstTransition(stateIndex);
            while (t != -1)
            {
                var next = ss.GetNextTransition(t);
                var onlyLoops = true;
                for (var b = ss.GetFirstBranch(t); b != -1; b = ss.GetNextBranch(b))
                {
                    if (ss.Branches[b].SuccessorStateIndex != stateIndex)
                    {
                        onlyLoops = false;
                        break;
                    }
                }
                if (onlyLoops)
                {
                    if (!computeMax)
                    {
                        DisposeTransitions(ss, stateIndex);
                        break;
                    }
                    DisposeTransition(ss, t);
                }
                t = next;
            }
            if (ss.GetFirstTransition(stateIndex) == -1)
            {
                ss.States[stateIndex].IsAvoid = true;
                return false;
            }
            EliminateState(ss, stateIndex);
            return true;
        }

        private static void DisposeTransitions<T>(LinkedStateSpace<T, long> ss, int stateIndex)
            where T : struct, IState<T>
        {
            while (ss.GetFirstTransition(stateIndex) != -1)
                DisposeTransition(ss, ss.GetFirstTransition(stateIndex));
        }

        private static void DisposeTransition<T>(LinkedStateSpace<T, long> ss, int transitionIndex)
            where T : struct, IState<T>
        {
            var b = ss.GetFirstBranch(transitionIndex);
            while (b != -1)
            {
                var next = ss.GetNextBranch(b);
                ss.DisposeBranch(b);
                b = next;
            }
            ss.DisposeTransition(transitionIndex);
        }
    }
}
