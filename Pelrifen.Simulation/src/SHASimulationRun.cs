/*
 * Simulates singular stochastic hybrid automaton runs with real-valued time. Each Step narrows the
 * invariant to the time that may still pass and keeps the transitions whose guards overlap that
 * window. Schedule then chooses a delay, PerformDelay advances time through it, and one transition
 * enabled at that delay is picked. The pick goes through a lightweight scheduler fed with a hash
 * of the features the scheduler class selects, a uniform draw, or a strict check. Global time and
 * a history hash live in the nested run state, and Clone copies them, so a cloned run keeps the
 * same scheduler inputs.
 */
using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using Pelrifen.Simulation;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Pelrifen.Simulation
{
    internal sealed partial class SHASimulationRun<T> : SimulationRun<T> where T : struct, IState<T>
    {
        private readonly Scheduler scheduler;
        private readonly Resolver resolver;
        /// <summary>
        /// Wraps rng and is reset before each jump, so DidSample shows whether that jump drew
        /// random values.
        /// </summary>
        private readonly WatchedRandom watchedRng;
        /// <summary>
        /// Expression indices whose constraint boundaries become intermediate stops in
        /// PerformDelay.
        /// </summary>
        private readonly int[] propertyTimeConstraints;
        private readonly STASchedulerClass schedulerClass;
        private readonly StrategyObserver<T> strategyObserver;

        private SHASimulationRunState rs;
        /// <summary>
        /// Grown to a power of two when needed and reused between steps; only the first
        /// enabledTransitionCount entries of the current step are valid.
        /// </summary>
        private EnabledTransition<DoubleIntervalSet>[] enabledTransitionsGuards = new EnabledTransition<DoubleIntervalSet>[2];
        /// <summary>
        /// Holds the transitions whose guard contains the chosen delay; only the first j entries of
        /// the current step are valid.
        /// </summary>
        private Synchronisation[] enabledTransitions = new Synchronisation[2];

        public SHASimulationRun(
            Network<T> network,
            PropertyRunEvaluator<T>[] propertyEvaluators,
            int[] jumpExpressions,
            int[] propertyTimeConstraints,
            int? schedulerId,
            Scheduler scheduler,
            Resolver resolver,
            STASchedulerClass schedulerClass,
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
            watchedRng = new WatchedRandom(rng);
            this.propertyTimeConstraints = propertyTimeConstraints;
            this.schedulerClass = schedulerClass;
            this.strategyObserver = strategyObserver;
        }

        public override string RunType => "Singular SHA";

        protected override RunState<T> ConstructRunState()
        {
            return new SHASimulationRunState {
                propertyEvaluatorStates = Array.ConvertAll(propertyEvaluators, pe => pe.ConstructState())
            };
        }

        /// <summary>
        /// Unlike the PTA runs, sampling here uses the run's real generator.
        /// </summary>
        protected override Random SamplingRng => rng;

        public override RunState<T> CurrentState
        {
            get => rs;
            // Because of the cast, only SHASimulationRunState values, such as those built by
            // ConstructRunState or Clone, can be assigned; any other RunState throws
            // InvalidCastException.
            set { rs = (SHASimulationRunState)value; OnCurrentStateChanged(rs); }
        }

        public override void Run()
        {
            Start();
            while (!rs.IsDone)
            {
                Step();
            }
        }

        public override void Step()
        {
            ref var state = ref rs.State;
            ref var nextState = ref rs.NextState;
            ref var sp = ref rs.sp;

            // Starting from [0, infinity), GetInvariant narrows this to the delays the current
            // state allows.
            var invariant = new DoubleIntervalSet(new DoubleInterval(new DoubleLowerBound(0, true)));
            
            network.GetInvariant(ref state, ref invariant);

            var remainingTime = invariant.FirstInterval;

            // If the invariant admits no wait from now, either because it is empty or because it
            // does not start at an inclusive 0, the remaining time falls back to the interval
            // built from 0.
            if (remainingTime.IsEmpty)
            {
                remainingTime = new DoubleInterval(0);
            }
            else if (remainingTime.LowerBound is not { IsInclusive: true, Value: 0 })
            {
                remainingTime = new DoubleInterval(0);
            }
            
            var transitions = network.GetTransitions(ref state, false);
            if (transitions.Length > enabledTransitionsGuards.Length)
            {
                // Example: 5 transitions against an array of length 2 resize it to 8.
                Array.Resize(ref enabledTransitionsGuards, (int)BitOperations.RoundUpToPowerOf2((uint)transitions.Length));
            }

            int enabledTransitionCount = 0;

            foreach (var transition in transitions)
            {
                // Each guard starts as the remaining time window, so after GetGuard it holds only
                // delays that both the invariant and the guard allow.
                var guard = new DoubleIntervalSet(remainingTime);

                network.GetGuard(ref state, transition, ref guard);

                if (!guard.IsEmpty)
                {
                    enabledTransitionsGuards[enabledTransitionCount] = new EnabledTransition<DoubleIntervalSet>(transition, guard);
                    enabledTransitionCount++;
                }
            }

            // No transition can fire at any allowed delay, so the state is flagged as deadlocked.
            if (enabledTransitionCount == 0)
            {
                sp |= StatePredicates.Deadlock;

                var interval = remainingTime.UpperBound.Value;

                // Time still runs to the end of the invariant so that properties see it pass; a
                // finite end means time is blocked as well, which gives a timelock.
                if (interval > 0)
                {
                    PerformDelay(ref state, interval, ref sp, isNonProbabilistic: true);
                }

                if (!double.IsPositiveInfinity(interval))
                {
                    sp |= StatePredicates.DeadlockAndTimelock;
                }
                OnEnd(ref state, sp);
                return;
            }

            var delay = Schedule(ref state, enabledTransitionsGuards, enabledTransitionCount, out var isNonProbabilistic);

            // Scheduler inputs are updated only when a lightweight scheduler is in use; for
            // example, with Discretisation 10, a delay of 0.25 multiplies the history hash by 31
            // and adds 2.
            if (delay > 0)
            {
                if (schedulerId is not null)
                {
                    if (schedulerClass.UseGlobalTime)
                    {
                        rs.GlobalTime += delay;
                    }
                    if (schedulerClass.UseHistory)
                    {
                        rs.HistoryHash = (rs.HistoryHash * 31) + (int)(delay * schedulerClass.Discretisation);
                    }
                }

                PerformDelay(ref state, delay, ref sp, isNonProbabilistic);

                // A property may end the run during the delay, and then no transition is taken.
                if (rs.IsDone)
                {
                    OnEnd(ref state, sp);
                    return;
                }
            }

            if (enabledTransitionCount > enabledTransitions.Length)
            {
                Array.Resize(ref enabledTransitions, (int)BitOperations.RoundUpToPowerOf2((uint)enabledTransitionCount));
            }

            // Only transitions whose guard contains the chosen delay remain candidates, and j
            // counts them.
            int j = 0;
            for (int i = 0; i < enabledTransitionCount; i++)
            {
                if (enabledTransitionsGuards[i].Guard.Contains(delay))
                {
                    enabledTransitions[j] = enabledTransitionsGuards[i].Transition;
                    j++;
                }
            }

            Synchronisation chosenTransition;
            bool nondeterministicDecision;

            // A single candidate is taken without consulting a scheduler or resolver.
            if (j == 1)
            {
                chosenTransition = enabledTransitions[0];
                nondeterministicDecision = true;
            }
            else if (schedulerId is { } schedulerIdValue)
            {
                // The decision hash starts from the history hash if it is used, and each enabled
                // feature is mixed in by multiplying by 31 and adding its hash, so equal features
                // lead to the same choice.
                var h = schedulerClass.UseHistory ? rs.HistoryHash : 0;

                if (schedulerClass.UseLocation)
                {
                    h = (h * 31) + HashLocation(ref state);
                }

                if (schedulerClass.UseValues)
                {
                    h = (h * 31) + HashVariables(ref state, "v", schedulerClass.Discretisation);
                }

                if (schedulerClass.UseGlobalTime)
                {
                    // Global time is discretised, truncated to int, and scaled by a fixed
                    // multiplier before mixing.
                    h = (h * 31) + (((int)(rs.GlobalTime * schedulerClass.Discretisation)) * 2478569);
                }

                if (schedulerClass.UseExpirationTimes)
                {
                    h = (h * 31) + HashVariables(ref state, "e", schedulerClass.Discretisation);
                }

                if (schedulerClass.UseExpirationOrder)
                {
                    h = (h * 31) + HashOrder(ref state);
                }

                // Chooses an index among the j candidates from the hash and the scheduler id.
                var index = LightweightSchedulers.DeterministicRandom(h, h * 31, schedulerIdValue, j);
                chosenTransition = enabledTransitions[index];

                strategyObserver?.OnDecision(ref state, chosenTransition, true, null);
                nondeterministicDecision = true;
            }
            else
            {
                if (this.resolver == Resolver.Uniform)
                {
                    // Uniform resolution draws among the j candidates, so this decision is
                    // probabilistic.
                    var index = rng.Next(j);
                    chosenTransition = enabledTransitions[index];
                    nondeterministicDecision = false;
                }
                else if (this.resolver == Resolver.Strict)
                {
                    // Strict resolution forbids choosing between transitions and reports the
                    // labels of all j candidates.
                    var labels = network.GetSynchronisingEdgeLabels(ref state, enabledTransitions.Take(j).ToArray());
                    throw new StructuralNondeterminismException(labels);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }

            // Selects the transition's target branches; isNonProbabilistic2 is false when that
            // selection involved chance.
            var targets = RandomlySelectTargets(ref state, chosenTransition, out var isNonProbabilistic2);
            // The transition hash and each selected target index are folded into the history hash,
            // so later decisions depend on the path taken.
            if (schedulerId is not null && schedulerClass.UseHistory)
            {
                var h = rs.HistoryHash * 31 + chosenTransition.GetHashCode() * -593997453;
                foreach (var ii in targets)
                {
                    h = (h * 31) + ii;
                }

                rs.HistoryHash = h;
            }

            // Cleared just before the jump so that DidSample reflects only this jump's sampling.
            watchedRng.Reset();

            network.Jump(ref state, chosenTransition, targets, watchedRng, this.jumpExpressions, this.jumpExpressionValues, out nextState);

            sp &= ~StatePredicates.Deadlock;

            OnJump(
                ref state, chosenTransition, ref nextState, ref sp, jumpExpressionValues,
                nondeterministicDecision && isNonProbabilistic2 && !watchedRng.DidSample);

            // After the swap, nextState refers to the slot that is now current, so OnEnd below
            // receives the post-jump state.
            rs.Jump();

            if (rs.IsDone)
            {
                OnEnd(ref nextState, sp);
            }
        }

        private void PerformDelay(ref T state, double delay, ref StatePredicates sp, bool isNonProbabilistic)
        {
            // Advances the real state in stages: each pass stops at the nearest constraint
            // boundary still ahead, so property evaluators see that point, and then continues with
            // the time that remains.
            var remainingDelay = delay;

            while (true)
            {
                var next = double.PositiveInfinity;

                foreach (var iExpr in propertyTimeConstraints)
                {
                    // Each constraint is re-read from the state as already delayed, starting from
                    // [0, infinity).
                    var tc = new DoubleIntervalSet(new DoubleInterval(new DoubleLowerBound(0, true)));
                    network.GetTimeConstraint(ref state, iExpr, ref tc);

                    if (!tc.IsEmpty)
                    {
                        var tcVal = tc.FirstInterval;
                        // Only closed or infinite bounds are accepted; an exclusive finite bound
                        // throws.
                        if ((!tcVal.LowerBound.IsInclusive && !double.IsNegativeInfinity(tcVal.LowerBound.Value)) ||
                            (!tc.FirstInterval.UpperBound.IsInclusive && !double.IsPositiveInfinity(tcVal.UpperBound.Value)))
                        {
                            throw new ExplorationException("Encountered open clock constraint.");
                        }

                        // The stop is the lower bound when the constraint lies ahead and the upper
                        // bound otherwise; with a remaining delay of 5, a first interval [2, 4]
                        // gives 2, while [0, 3] gives 3.
                        var bound = tcVal.LowerBound.Value > 0 ? tcVal.LowerBound.Value : tcVal.UpperBound.Value;

                        // Bounds at 0, or at or beyond the remaining delay, are not intermediate
                        // stops.
                        if (bound > 0 && bound < remainingDelay)
                        {
                            next = Math.Min(next, bound);
                        }
                    }
                }

                // No boundary lies strictly inside the remaining delay, so the rest is applied in
                // one go below.
                if (double.IsPositiveInfinity(next))
                {
                    break;
                }

                OnBeforeDelay(ref state, sp, next, isNonProbabilistic);
                network.Delay(ref state, next);
                sp &= ~StatePredicates.Deadlock;
                OnAfterDelay(ref state, ref sp, next, isNonProbabilistic);

                // A property may end the run at a stop, and the rest of the delay is then skipped.
                if (CurrentState.IsDone)
                {
                    return;
                }

                remainingDelay -= next;
            }

            OnBeforeDelay(ref state, sp, remainingDelay, isNonProbabilistic);
            network.Delay(ref state, remainingDelay);
            // A deadlock flag still set here marks the end of the run: an infinite wait with cycle
            // detection on becomes CycleDetected, and anything else becomes DeadlockAndTimelock.
            if ((sp & StatePredicates.Deadlock) == StatePredicates.Deadlock)
            {
                if (double.IsPositiveInfinity(remainingDelay) && maxCycleLength != 0)
                {
                    sp |= StatePredicates.CycleDetected;
                }
                else
                {
                    sp |= StatePredicates.DeadlockAndTimelock;
                }
            }
            OnAfterDelay(ref state, ref sp, remainingDelay, isNonProbabilistic);
        }

        /// <summary>
        /// Chooses how long to wait before the next transition, based on the enabled guards and the
        /// configured scheduler; isNonProbabilistic is false only when the uniform scheduler draws
        /// from a range.
        /// </summary>
        private double Schedule(ref T state, EnabledTransition<DoubleIntervalSet>[] enabledTransitions, int enabledTransitionCount, out bool isNonProbabilistic)
        {
            // Earliest moment: the smallest lower bound over all guards, so guards starting at 2
            // and at 5 give 2.
            if (scheduler == Scheduler.ASAP)
            {
                isNonProbabilistic = true;
                var next = double.PositiveInfinity;

                for (int i = 0; i < enabledTransitionCount; i++)
                {
                    var lowerBound = enabledTransitions[i].Guard.FirstInterval.LowerBound;
                    next = Math.Min(next, lowerBound.Value);
                }

                return next;
            }
            else if (scheduler == Scheduler.ALAP)
            {
                // Latest moment: the largest upper bound over all guards, starting from 0; an
                // unbounded guard has no latest moment and throws.
                isNonProbabilistic = true;
                var next = 0d;

                for (int i = 0; i < enabledTransitionCount; i++)
                {
                    var upperBound = enabledTransitions[i].Guard.LastInterval.UpperBound;
                    if (double.IsPositiveInfinity(upperBound.Value))
                    {
                        throw new ExplorationException("The ALAP scheduler encountered an unbounded time constraint.");
                    }

                    next = Math.Max(next, upperBound.Value);
                }

                return next;
            }
            else if (scheduler == Scheduler.Uniform)
            {
                // Joins all guards; the delay is drawn over their overall span and redrawn until
                // it lies in the union, which skips gaps; for example, [1, 2] and [5, 6] give
                // draws over [1, 6) and reject values strictly between 2 and 5.
                var remaining = new DoubleIntervalSet(DoubleInterval.Empty);

                for (int i = 0; i < enabledTransitionCount; i++)
                {
                    remaining.UnionWith(enabledTransitions[i].Guard);
                }

                var lowerBound = remaining.FirstInterval.LowerBound;
                var upperBound = remaining.LastInterval.UpperBound;

                if (double.IsPositiveInfinity(upperBound.Value))
                {
                    throw new ExplorationException("The uniform scheduler encountered an unbounded time constraint.");
                }

                // A span of a single point needs no draw and is deterministic.
                if (lowerBound.Value == upperBound.Value)
                {
                    isNonProbabilistic = true;
                    return lowerBound.Value;
                }

                isNonProbabilistic = false;

                double next;

                do
                {
                    next = (rng.NextDouble() * (upperBound.Value - lowerBound.Value)) + lowerBound.Value;
                }
                while (!remaining.Contains(next));

                return next;
            }
            else if (scheduler == Scheduler.Strict)
            {
                // Every guard must be a single time point, and all points must be equal; otherwise
                // a TemporalNondeterminismException names the transitions involved.
                isNonProbabilistic = true;

                if (!enabledTransitions[0].Guard.IsSingleton)
                {
                    throw new TemporalNondeterminismException(network.GetSynchronisingEdgeLabels(ref state, new[] { enabledTransitions[0].Transition }), enabledTransitions[0].Guard);
                }

                var r = enabledTransitions[0].Guard.GetIntervals().First().LowerBound.Value;

                for (int i = 1; i < enabledTransitionCount; i++)
                {
                    if (!enabledTransitions[i].Guard.IsSingleton)
                    {
                        throw new TemporalNondeterminismException(network.GetSynchronisingEdgeLabels(ref state, new[] { enabledTransitions[i].Transition }), enabledTransitions[i].Guard);
                    }

                    var r2 = enabledTransitions[i].Guard.GetIntervals().First().LowerBound.Value;

                    if (r2 != r)
                    {
                        // The reported zone joins the clashing guard with the first point r; for
                        // example, points 3 and 4 give {3, 4} together with the labels of the
                        // first i + 1 transitions.
                        var clashingZone = enabledTransitions[i].Guard;
                        clashingZone.UnionWith(new DoubleInterval(new DoubleLowerBound(r, true), new DoubleUpperBound(r, true)));
                        throw new TemporalNondeterminismException(network.GetSynchronisingEdgeLabels(ref state, enabledTransitions.Take(i + 1).Select(et => et.Transition).ToArray()), clashingZone);
                    }
                }

                return r;
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Run state extended with the extra inputs the lightweight scheduler hash can use:
        /// accumulated global time and a running history hash.
        /// </summary>
        private sealed class SHASimulationRunState : RunState<T>
        {
            public double GlobalTime;
            public int HistoryHash;

            public SHASimulationRunState()
                : base()
            {

            }

            public SHASimulationRunState(SHASimulationRunState other)
                : base(other)
            {
                this.GlobalTime = other.GlobalTime;
                this.HistoryHash = other.HistoryHash;
            }

            /// <summary>
            /// Overridden so that clones keep GlobalTime and HistoryHash, and so that they pass the
            /// cast in CurrentState.
            /// </summary>
            public override RunState<T> Clone()
            {
                return new SHASimulationRunState(this);
            }
        }
    }
}
