using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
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
        /// Explores the states again, breadth-first, and eliminates every state without a choice as
        /// soon as all its predecessors (counted by the predecessor exploration) and the state
        /// itself have been explored: its incoming branches are then all known, and it is never met
        /// again. Eliminating a state replaces the branches into it by its own branches, which
        /// keeps the minimum and maximum reachability probabilities. What remains (the initial
        /// state, the states with a choice, target and avoid states) is solved by a linear
        /// program.
        /// </summary>
        public static double ComputeReachabilityProbability<T>(Network<T> network, LinkedStateSpace<T, long> predecessorCounts, Configuration configuration,
            Diagnostics diagnostics, string experimentString, OperationState operationState, LocationErrorHandler leh, out long peakStateCount)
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

            // The value of the initial state, from the states that remain.
            initialIndex = ss.GetUserStateIndex(0);
            var result = SolveRemaining(ss, initialIndex, configuration.ComputeMax, leh, operationState.CancellationToken);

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
            // A choice between several transitions would multiply the transitions of every
            // predecessor; such states stay for the linear program at the end.
            if (ss.GetNextTransition(ss.GetFirstTransition(stateIndex)) != -1)
                return false;
            var predecessors = new HashSet<int>();
            for (var b = ss.GetFirstIncomingBranch(stateIndex); b != -1; b = ss.GetNextIncomingBranch(b))
            {
                var source = ss.Transitions[ss.Branches[b].TransitionIndex].StateIndex;
                if (source != stateIndex)
                    predecessors.Add(source);
            }
            EliminateState(ss, stateIndex);
            foreach (var predecessor in predecessors)
                RemoveRedundantTransitions(ss, predecessor, computeMax);
            return true;
        }

        /// <summary>
        /// Elimination multiplies transitions, so after it the predecessors keep only what can
        /// matter for the optimum: of the transitions that lead only to target and avoid states
        /// (and back to the state itself), whose values are thus known, only the best one; of
        /// transitions with the same branches, only one.
        /// </summary>
        private static void RemoveRedundantTransitions<T>(LinkedStateSpace<T, long> ss, int stateIndex, bool computeMax)
            where T : struct, IState<T>
        {
            var best = -1;
            var bestValue = double.NaN;
            var seen = new List<Dictionary<int, double>>();
            var t = ss.GetFirstTransition(stateIndex);
            while (t != -1)
            {
                var next = ss.GetNextTransition(t);
                double self = 0, target = 0;
                var resolved = true;
                var branches = new Dictionary<int, double>();
                for (var b = ss.GetFirstBranch(t); b != -1; b = ss.GetNextBranch(b))
                {
                    var successor = ss.Branches[b].SuccessorStateIndex;
                    var probability = ss.Branches[b].Probability;
                    branches[successor] = probability;
                    if (successor == stateIndex)
                        self += probability;
                    else if (ss.States[successor].IsTarget)
                        target += probability;
                    else if (!ss.States[successor].IsAvoid)
                        resolved = false;
                }
                if (resolved)
                {
                    var value = self < 1 ? target / (1 - self) : 0;
                    if (best == -1 || (computeMax ? value > bestValue : value < bestValue))
                    {
                        if (best != -1)
                            DisposeTransition(ss, best);
                        best = t;
                        bestValue = value;
                    }
                    else
                    {
                        DisposeTransition(ss, t);
                    }
                }
                else if (seen.Exists(other => other.Count == branches.Count && other.All(kvp => branches.TryGetValue(kvp.Key, out var p) && p == kvp.Value)))
                {
                    DisposeTransition(ss, t);
                }
                else
                {
                    seen.Add(branches);
                }
                t = next;
            }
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
    
        /// <summary>
        /// The optimal probability of the given state in what remains of the state space: states
        /// that cannot reach the target (for minimum probabilities: that can avoid it forever)
        /// get 0, the others follow from the linear program whose least (for the maximum; greatest
        /// for the minimum) solution is the value: x_s &gt;= (&lt;=) sum p x_t per transition.
        /// </summary>
        private static double SolveRemaining<T>(LinkedStateSpace<T, long> ss, int initialIndex, bool computeMax, LocationErrorHandler leh, System.Threading.CancellationToken ct)
            where T : struct, IState<T>
        {
            var live = new List<int>();
            var position = new Dictionary<int, int>();
            for (var i = -1; ss.GetNextLiveState(ref i);)
            {
                position[i] = live.Count;
                live.Add(i);
            }
            var n = live.Count;

            // Reachability of the target: some path (maximum), or positive probability under every
            // scheduler (minimum).
            var reach = new bool[n];
            for (var k = 0; k < n; k++)
                reach[k] = ss.States[live[k]].IsTarget;
            bool changed;
            do
            {
                changed = false;
                for (var k = 0; k < n; k++)
                {
                    var s = live[k];
                    if (reach[k] || ss.States[s].IsAvoid)
                        continue;
                    var any = false;
                    var all = ss.GetFirstTransition(s) != -1;
                    for (var t = ss.GetFirstTransition(s); t != -1; t = ss.GetNextTransition(t))
                    {
                        var some = false;
                        for (var b = ss.GetFirstBranch(t); b != -1; b = ss.GetNextBranch(b))
                            some |= reach[position[ss.Branches[b].SuccessorStateIndex]];
                        any |= some;
                        all &= some;
                    }
                    if (computeMax ? any : all)
                    {
                        reach[k] = true;
                        changed = true;
                    }
                }
            } while (changed);

            var initial = position[initialIndex];
            if (ss.States[initialIndex].IsTarget)
                return 1;
            if (!reach[initial])
                return 0;

            using var solver = new GlopSolver();
            if (!solver.Initialize(leh))
                return double.NaN;
            solver.StartProblem(n, 2L * n + ss.TransitionCount, 2L * n + ss.TransitionCount + ss.BranchCount);
            solver.CreateVariables(n, 0, 1);
            solver.CreateAllVariablesObjective(!computeMax);
            var one = new[] { 1.0 };
            var variables = new List<int>();
            var coefficients = new List<double>();
            for (var k = 0; k < n; k++)
            {
                var s = live[k];
                if (ss.States[s].IsTarget || !reach[k])
                {
                    var v = ss.States[s].IsTarget ? 1.0 : 0.0;
                    solver.AddConstraint(1, new[] { k }, one, true, v);
                    solver.AddConstraint(1, new[] { k }, one, false, v);
                    continue;
                }
                for (var t = ss.GetFirstTransition(s); t != -1; t = ss.GetNextTransition(t))
                {
                    variables.Clear();
                    coefficients.Clear();
                    variables.Add(k);
                    coefficients.Add(1.0);
                    for (var b = ss.GetFirstBranch(t); b != -1; b = ss.GetNextBranch(b))
                    {
                        var successor = position[ss.Branches[b].SuccessorStateIndex];
                        var j = variables.IndexOf(successor);
                        if (j < 0)
                        {
                            variables.Add(successor);
                            coefficients.Add(-ss.Branches[b].Probability);
                        }
                        else
                        {
                            coefficients[j] -= ss.Branches[b].Probability;
                        }
                    }
                    solver.AddConstraint(variables.Count, variables.ToArray(), coefficients.ToArray(), computeMax, 0);
                }
            }
            double[] solution = null;
            var ok = solver.Solve(n, ref solution, leh, ct);
            solver.EndProblem();
            if (!ok)
                return double.NaN;
            return Math.Min(1, Math.Max(0, solution[initial]));
        }
    }
}
