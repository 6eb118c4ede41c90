/*
 * Builds a predecessor count over the explicit states reachable from the initial state.
 * CountPredecessors explores breadth-first, stopping at target and avoid states. GetTransitions
 * turns each expanded state into lists of (successor, probability) pairs, and AddBranches merges
 * equal successors within one list. Classify sets each new state's target and avoid flags and
 * zeroes its Data. Data is then raised once for every branch that leads to the state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking.Symblicit
{
    internal static partial class PredecessorExploration
    {
        /// <summary>
        /// The transitions of a state as lists of (successor, probability), each successor once per
        /// transition. Target and avoid states have none (they are not explored), nor has a
        /// deadlock. Interactive transitions take precedence over Markovian ones (maximal
        /// progress); the Markovian ones form one transition weighted by rate / exit rate; with
        /// DTMC semantics, several interactive transitions form one transition, each weighted
        /// uniformly. Both exploration passes use this, so they see the same branches.
        /// </summary>
        public static List<List<KeyValuePair<T, double>>> GetTransitions<T>(Network<T> network, ref T state, bool useDtmcSemantics)
            where T : struct, IState<T>
        {
            var interactive = new List<Synchronisation>();
            var markovian = new List<Synchronisation>();
            var rates = new List<double>();
            double exitRate = 0;
            // Syncs with a NaN rate are interactive. Syncs with a positive rate are Markovian, and
            // their rates add up to the exit rate. Any sync with a rate of zero or below is
            // dropped.
            foreach (var sync in network.GetTransitions(ref state, true))
            {
                var rate = network.GetRate(ref state, sync);
                if (double.IsNaN(rate))
                {
                    interactive.Add(sync);
                }
                else if (rate > 0)
                {
                    markovian.Add(sync);
                    rates.Add(rate);
                    exitRate += rate;
                }
            }

            var result = new List<List<KeyValuePair<T, double>>>();
            if (interactive.Count > 0)
            {
                // With DTMC semantics, two or more interactive syncs form one transition, each
                // weighted 1/count. With three syncs each weight is 1/3. A single sync keeps
                // weight 1 either way.
                if (useDtmcSemantics && interactive.Count > 1)
                {
                    var branches = new List<KeyValuePair<T, double>>();
                    foreach (var sync in interactive)
                        AddBranches(network, ref state, sync, 1.0 / interactive.Count, branches);
                    result.Add(branches);
                }
                else
                {
                    foreach (var sync in interactive)
                    {
                        var branches = new List<KeyValuePair<T, double>>();
                        AddBranches(network, ref state, sync, 1.0, branches);
                        result.Add(branches);
                    }
                }
            }
            else if (markovian.Count > 0)
            {
                var branches = new List<KeyValuePair<T, double>>();
                // Each Markovian sync is weighted by its share of the exit rate. Rates 2 and 6
                // give an exit rate of 8, so the weights are 0.25 and 0.75.
                for (int i = 0; i < markovian.Count; i++)
                    AddBranches(network, ref state, markovian[i], rates[i] / exitRate, branches);
                result.Add(branches);
            }
            return result;
        }

        private static void AddBranches<T>(Network<T> network, ref T state, Synchronisation sync, double weight, List<KeyValuePair<T, double>> branches)
            where T : struct, IState<T>
        {
            foreach (var targets in network.GetTargetCombinations(ref state, sync))
            {
                var probability = network.GetProbability(ref state, sync, targets) * weight;
                // Zero-probability target combinations add no branch, so they never create or
                // count a successor.
                if (probability == 0)
                    continue;
                // The successor is computed from the unchanged state and handed back through the
                // out parameter.
                network.Jump(ref state, sync, targets, rng, Array.Empty<int>(), Array.Empty<double>(), out T successor);
                var merged = false;
                // The linear scan keeps each successor once per transition by adding its
                // probability to the existing entry. Its cost grows with the square of the number
                // of branches.
                for (int i = 0; i < branches.Count; i++)
                {
                    var existing = branches[i].Key;
                    if (successor.Equals(ref existing))
                    {
                        branches[i] = new KeyValuePair<T, double>(existing, branches[i].Value + probability);
                        merged = true;
                        break;
                    }
                }
                if (!merged)
                    branches.Add(new KeyValuePair<T, double>(successor, probability));
            }
        }

        /// <summary>
        /// Explores all states reachable from the initial state without passing through target or
        /// avoid states, and counts for every state the branches that lead to it (its Data).
        /// </summary>
        public static LinkedStateSpace<T, long> CountPredecessors<T>(Network<T> network, Configuration configuration, bool useDtmcSemantics, Diagnostics diagnostics,
            string experimentString, OperationState operationState, ILocation location)
            where T : struct, IState<T>
        {
            var stopwatch = Stopwatch.StartNew();
            var data = new StatusCallbackData { experimentString = experimentString, lastCallbackTime = DateTime.Now, initialMemory = GC.GetTotalMemory(false) };
            // The status callback stays registered until the method returns. It reads the counters
            // kept in data.
            using var statusCallback = operationState.SetStatusCallback(() => StatusCallback(data));

            var ss = new LinkedStateSpace<T, long>();
            var queue = new Queue<int>();
            // The initial state is written into the reserved slot and only becomes a state once
            // AddState commits it.
            network.GetInitialState(rng, out ss.ReserveState());
            ss.AddState(out var initialIndex);
            Classify(network, ss, initialIndex, configuration.TargetExpressionIndex, configuration.AvoidExpressionIndex);
            queue.Enqueue(initialIndex);
            while (queue.Count > 0)
            {
                operationState.CancellationToken.ThrowIfCancellationRequested();
                var index = queue.Dequeue();
                // Target and avoid states are counted as done but never expanded. As a result,
                // their own successors are never reached through them.
                if (ss.States[index].IsTarget || ss.States[index].IsAvoid)
                {
                    data.doneStateCount++;
                    continue;
                }
                var state = ss.States[index].ExplicitState;
                var transitions = GetTransitions(network, ref state, useDtmcSemantics);
                // A state with no transitions aborts the exploration unless FixDeadlocks is set.
                // If it is set, the state simply adds no successors.
                if (transitions.Count == 0 && !configuration.FixDeadlocks)
                    throw new ErrorException(string.Empty, "Deadlock in state " + state.ToString() + ".", location);
                foreach (var transition in transitions)
                {
                    foreach (var branch in transition)
                    {
                        ss.ReserveState() = branch.Key;
                        // AddState returns true only for a state not seen before. Only such a
                        // state is classified and queued, so each state is expanded at most once.
                        if (ss.AddState(out var successorIndex))
                        {
                            Classify(network, ss, successorIndex, configuration.TargetExpressionIndex, configuration.AvoidExpressionIndex);
                            queue.Enqueue(successorIndex);
                        }
                        // The increment must follow Classify, because Initialize sets Data to 0. A
                        // successor reached through two different transitions of the same state is
                        // counted twice. The initial state's count stays 0 unless some branch
                        // leads back to it.
                        ss.States[successorIndex].Data++;
                    }
                }
                data.doneStateCount++;
                data.openStateCount = queue.Count;
            }

            stopwatch.Stop();
            if (diagnostics != null)
            {
                diagnostics.Time = stopwatch.Elapsed;
                diagnostics.StateCount = ss.StateCount;
                // The time is floored at 1e-9 seconds so that a run too short to measure does not
                // divide by zero.
                diagnostics.Rate = ss.StateCount / Math.Max(stopwatch.Elapsed.TotalSeconds, 1e-9);
                // This records the change in managed memory since the start, with a floor of 0.
                diagnostics.PeakMemory = Math.Max(0, GC.GetTotalMemory(false) - data.initialMemory);
            }
            return ss;
        }

        private static void Classify<T>(Network<T> network, LinkedStateSpace<T, long> ss, int index, int targetExpressionIndex, int avoidExpressionIndex)
            where T : struct, IState<T>
        {
            ref var state = ref ss.States[index].ExplicitState;
            var isTarget = network.GetBooleanExpressionValue(ref state, targetExpressionIndex);
            // A state that is a target is never also an avoid state. A negative
            // avoidExpressionIndex disables the avoid check.
            var isAvoid = !isTarget && avoidExpressionIndex >= 0 && network.GetBooleanExpressionValue(ref state, avoidExpressionIndex);
            ss.States[index].Initialize(isTarget, isAvoid, 0);
        }
    }
}
