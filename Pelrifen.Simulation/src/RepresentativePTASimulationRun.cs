/*
 * Simulates probabilistic timed automaton runs on integer clocks, using region representatives.
 * Guards are reduced to closed integer intervals whose members can be counted and indexed, so a
 * delay is picked as the nth integer of one convex interval. PerformDelay then advances time by
 * that delay. It first stops at every integer where a property time constraint starts or ends, so
 * property evaluators observe those points. Finally it applies the whole delay to the state and
 * turns a pending deadlock flag into a timelock or cycle result.
 */
using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using Pelrifen.Simulation;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Pelrifen.Simulation
{
    internal sealed partial class RepresentativePTASimulationRun<T> : SimulationRun<T> where T : struct, IState<T>
    {
        private readonly Scheduler scheduler;
        private readonly Resolver resolver;
        /// <summary>
        /// Expression indices passed to GetTimeConstraint in PerformDelay; the boundaries of each
        /// constraint become intermediate stops during a delay.
        /// </summary>
        private readonly int[] propertyTimeConstraints;
        private readonly StrategyObserver<T> strategyObserver;

        private RunState<T> rs;
        /// <summary>
        /// The network receives this Random instead of rng, and it is exposed as SamplingRng, so
        /// sampling goes through it; its message states that distribution sampling is unsupported
        /// here.
        /// </summary>
        private readonly Random electricRandom = new ElectricRandom("Sampling from probability distributions is not supported in PTA models (using region representatives).");
        private readonly List<EnabledTransition<Int32IntervalSet>> enabledTransitions = new List<EnabledTransition<Int32IntervalSet>>(8);

        public RepresentativePTASimulationRun(
            Network<T> network,
            PropertyRunEvaluator<T>[] propertyEvaluators,
            int[] jumpExpressions,
            int[] propertyTimeConstraints,
            int? schedulerId,
            Scheduler scheduler,
            Resolver resolver,
            Random rng,
            IObserver<T> observer,
            StrategyObserver<T> strategyObserver,
            int maxRunLength,
            int maxCycleLength,
            bool collectDiagnostics,
            CancellationToken cancel)
            : base(
                network, propertyEvaluators, jumpExpressions, schedulerId, rng,
                observer, maxRunLength, maxCycleLength, collectDiagnostics, cancel)
        {
            this.scheduler = scheduler;
            this.resolver = resolver;
            this.propertyTimeConstraints = propertyTimeConstraints;
            this.strategyObserver = strategyObserver;
        }

        public override string RunType => "PTA (using region representatives)";

        protected override RunState<T> ConstructRunState()
        {
            return new RunState<T> {
                propertyEvaluatorStates = Array.ConvertAll(propertyEvaluators, pe => pe.ConstructState())
            };
        }

        protected override Random SamplingRng => electricRandom;

        public override RunState<T> CurrentState
        {
            get => rs;
            set { rs = value; OnCurrentStateChanged(rs); }
        }

        public override void Run()
        {
            Start();
            while (!rs.IsDone)
            {
                Step();
            }
        }

        /// <summary>
        /// Returns how many integer delays the guard allows and hands back the closed interval, so
        /// that SelectNthDelay can index into it.
        /// </summary>
        private static int CountDelays(Int32IntervalSet tc, out Int32Interval data)
        {
            // Only a single interval is accepted, since counting and indexing treat the guard as
            // one contiguous range.
            if (tc.FirstInterval != tc.LastInterval)
            {
                throw new ExplorationException("Encountered non-convex guard.");
            }

            data = CloseInterval(tc.FirstInterval);

            // Example: an interval open at 2 and closed at 5 closes to [3, 5], which gives 3
            // delays.
            return (data.UpperBound.Value - data.LowerBound.Value) + 1;
        }

        private static int SelectNthDelay(Int32IntervalSet tc, int n, Int32Interval data)
        {
            // Index n counts from zero, so n = 0 yields the smallest delay; data is the closed
            // interval returned by CountDelays.
            return data.LowerBound.Value + n;
        }

        /// <summary>
        /// Turns exclusive integer bounds into the matching inclusive ones; for example, exclusive
        /// bounds 3 and 7 become [4, 6].
        /// </summary>
        private static Int32Interval CloseInterval(Int32Interval interval)
        {
            var lb = interval.LowerBound;

            if (!interval.LowerBound.IsInclusive)
            {
                // A lower bound at int.MinValue keeps its exclusive form unchanged.
                if (interval.LowerBound.Value != int.MinValue)
                {
                    lb = new Int32LowerBound(lb.Value + 1, true);
                }
            }

            var ub = interval.UpperBound;

            if (!interval.UpperBound.IsInclusive)
            {
                // An upper bound at int.MaxValue keeps its exclusive form unchanged.
                if (interval.UpperBound.Value != int.MaxValue)
                {
                    ub = new Int32UpperBound(ub.Value - 1, true);
                }
            }

            return new Int32Interval(lb, ub);
        }

        private void PerformDelay(ref T state, int delay, ref StatePredicates sp, bool isNonProbabilistic)
        {
            // Collects the integer points strictly between 0 and delay at which a property time
            // constraint begins or ends.
            var clockValues = new List<int>();

            foreach (var iExpr in propertyTimeConstraints)
            {
                // The search window is [0, delay], with the upper end exclusive when delay is
                // int.MaxValue, which this method treats as an unbounded wait.
                var tc = new Int32IntervalSet(new Int32Interval(new Int32LowerBound(0, true), new Int32UpperBound(delay, delay != int.MaxValue)));
                network.GetTimeConstraint(ref state, iExpr, ref tc);

                if (!tc.IsEmpty)
                {
                    foreach (var interval1 in tc.GetIntervals())
                    {
                        var interval2 = CloseInterval(interval1);
                        if (interval2.LowerBound.Value > 0)
                        {
                            if (interval2.LowerBound.Value < delay)
                            {
                                clockValues.Add(interval2.LowerBound.Value);
                            }
                        }

                        if (interval2.UpperBound.Value > 0)
                        {
                            if (interval2.UpperBound.Value < delay)
                            {
                                clockValues.Add(interval2.UpperBound.Value);
                            }
                        }
                    }
                }
            }

            // Sorting places duplicates side by side, so the loop can skip them by comparing each
            // value with the last one.
            clockValues.Sort();

            double timeScale = network.GetTimeScale(ref state);

            var previousClockValue = 0;
            var lastClockValue = 0;

            foreach (var clockValue in clockValues)
            {
                if (clockValue == lastClockValue)
                {
                    continue;
                }

                lastClockValue = clockValue;

                // Each intermediate point is applied to a fresh copy of the unchanged state,
                // delayed by the absolute clock value, while fDelay reports only the time since
                // the previous point divided by the time scale.
                state.CopyTo(out var delayState);
                // Example: a delay of 10 with points 3 and 7 reports 3 and 4 here and then 3 in
                // the final step, each divided by timeScale.
                var fDelay = (lastClockValue - previousClockValue) / timeScale;
                OnBeforeDelay(ref delayState, sp, fDelay, isNonProbabilistic);
                network.Delay(ref delayState, lastClockValue);
                sp &= ~StatePredicates.Deadlock;
                OnAfterDelay(ref delayState, ref sp, fDelay, isNonProbabilistic);

                // A property may end the run at an intermediate point, and the real state is then
                // left undelayed.
                if (rs.IsDone)
                {
                    return;
                }

                previousClockValue = lastClockValue;
            }

            {
                // The real state receives the whole delay at once, with fDelay covering only the
                // part after the last intermediate point.
                var fDelay = (delay - previousClockValue) / timeScale;
                OnBeforeDelay(ref state, sp, fDelay, isNonProbabilistic);
                network.Delay(ref state, delay);
                // A deadlock flagged before this delay becomes CycleDetected when the wait is
                // unbounded and cycle detection is on (maxCycleLength != 0), and
                // DeadlockAndTimelock otherwise.
                var wasDeadlock = (sp & StatePredicates.Deadlock) == StatePredicates.Deadlock;
                sp &= ~StatePredicates.Deadlock;
                if (wasDeadlock)
                {
                    if (delay == int.MaxValue && maxCycleLength != 0)
                    {
                        sp |= StatePredicates.CycleDetected;
                    }
                    else
                    {
                        sp |= StatePredicates.DeadlockAndTimelock;
                    }
                }
                OnAfterDelay(ref state, ref sp, fDelay, isNonProbabilistic);
            }
        }
    }
}
