/*
 * Advances a simulation run of a timed model by one step in which delays are whole numbers. Step
 * reads the current state, the successor slot and the state predicates by reference from rs. It
 * limits delays to the first interval of the location invariant and gathers the transitions whose
 * guards meet that limit in the shared enabledTransitions list. Schedule then picks a delay from
 * those guards. Step performs the delay, chooses one transition whose guard contains it, jumps
 * into nextState and ends with OnJump or OnEnd, checking rs.IsDone after every delay and jump.
 */
using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using System;
using System.Linq;

namespace Pelrifen.Simulation
{
    internal sealed partial class RepresentativePTASimulationRun<T>
    {
        /// <summary>
        /// One step on whole-number delays: the scheduler picks a delay that the invariant allows
        /// and some guard contains, the resolver picks one of the transitions enabled after that
        /// delay, and the jump follows.
        /// </summary>
        public override void Step()
        {
            // These are references into rs, so the delay and the jump below change the run's own
            // state, successor and predicates.
            ref var state = ref rs.State;
            ref var nextState = ref rs.NextState;
            ref var sp = ref rs.sp;

            var invariant = new Int32IntervalSet(new Int32Interval(new Int32LowerBound(0, true)));
            network.GetInvariant(ref state, ref invariant);
            // Only the first interval counts, and only if it starts at 0, so every allowed delay
            // is reachable from now without a gap; an empty invariant, or one such as [2, 5],
            // leaves only the delay 0.
            var remainingTime = invariant.IsEmpty ? new Int32Interval(0) : CloseInterval(invariant.FirstInterval);
            if (remainingTime.IsEmpty || remainingTime.LowerBound.Value != 0)
                remainingTime = new Int32Interval(0);

            // Schedule can throw before the list is cleared further down, so leftovers from an
            // earlier step are dropped here.
            enabledTransitions.Clear();
            foreach (var transition in network.GetTransitions(ref state, false))
            {
                // Each guard is seeded with the delays the invariant allows before GetGuard sets
                // it; a transition whose set ends up empty is not enabled at any allowed delay.
                var guard = new Int32IntervalSet(remainingTime);
                network.GetGuard(ref state, transition, ref guard);
                if (!guard.IsEmpty)
                    enabledTransitions.Add(new EnabledTransition<Int32IntervalSet>(transition, guard));
            }

            // No transition can fire, so the run waits as long as the invariant allows and, unless
            // that ends it, stops in a deadlock.
            if (enabledTransitions.Count == 0)
            {
                var maxDelay = remainingTime.UpperBound.Value;
                if (maxDelay > 0)
                {
                    PerformDelay(ref state, maxDelay, ref sp, true);
                    if (rs.IsDone)
                    {
                        OnEnd(ref state, sp);
                        return;
                    }
                }
                // DeadlockAndTimelock is added only when the invariant bounds time, since an upper
                // bound of int.MaxValue stands for unbounded time.
                sp |= StatePredicates.Deadlock;
                if (maxDelay != int.MaxValue)
                    sp |= StatePredicates.DeadlockAndTimelock;
                OnEnd(ref state, sp);
                return;
            }

            // isNonProbabilistic is false only after a uniform random draw, and it feeds into the
            // flag passed to OnJump.
            var delay = Schedule(ref state, out var isNonProbabilistic);
            if (delay > 0)
            {
                PerformDelay(ref state, delay, ref sp, isNonProbabilistic);
                if (rs.IsDone)
                {
                    enabledTransitions.Clear();
                    OnEnd(ref state, sp);
                    return;
                }
            }

            // Only transitions whose guard holds the chosen delay compete: with a delay of 3,
            // guards [3, 8] and [1, 3] qualify, but [4, 6] does not.
            var candidates = enabledTransitions.Where(et => et.Guard.Contains(delay)).Select(et => et.Transition).ToArray();
            enabledTransitions.Clear();

            Synchronisation chosenTransition;
            // Stays true unless the uniform resolver draws the transition at random.
            bool nondeterministicDecision = true;
            if (candidates.Length == 1)
                chosenTransition = candidates[0];
            else if (schedulerId is { } schedulerIdValue)
            {
                // The lightweight scheduler turns the state and its id into an index below the
                // candidate count, and the observer records that choice.
                chosenTransition = candidates[LightweightSchedulers.Schedule(ref state, schedulerIdValue, candidates.Length)];
                strategyObserver?.OnDecision(ref state, chosenTransition, true, null);
            }
            else if (this.resolver == Resolver.Uniform)
            {
                chosenTransition = candidates[rng.Next(candidates.Length)];
                nondeterministicDecision = false;
            }
            else if (this.resolver == Resolver.Strict)
                throw new StructuralNondeterminismException(network.GetSynchronisingEdgeLabels(ref state, candidates));
            else
                throw new NotImplementedException();

            var targets = RandomlySelectTargets(ref state, chosenTransition, out var isNonProbabilistic2);
            network.Jump(ref state, chosenTransition, targets, electricRandom, this.jumpExpressions, this.jumpExpressionValues, out nextState);
            sp &= ~StatePredicates.Deadlock;
            // The last argument is true only when neither the delay, the transition choice nor
            // RandomlySelectTargets made a probabilistic choice.
            OnJump(ref state, chosenTransition, ref nextState, ref sp, jumpExpressionValues, nondeterministicDecision && isNonProbabilistic && isNonProbabilistic2);

            // After rs.Jump, an ended run is reported with nextState, the state just reached.
            rs.Jump();
            if (rs.IsDone)
                OnEnd(ref nextState, sp);
        }

        /// <summary>
        /// The whole-number delay before the next transition, taken from the enabled guards as
        /// the scheduler says; isNonProbabilistic is false only when the delay is drawn from rng.
        /// </summary>
        private int Schedule(ref T state, out bool isNonProbabilistic)
        {
            isNonProbabilistic = true;
            // ASAP takes the smallest lower bound among the guards' first intervals, the earliest
            // delay at which any guard opens.
            if (scheduler == Scheduler.ASAP)
                return enabledTransitions.Min(et => CloseInterval(et.Guard.FirstInterval).LowerBound.Value);
            else if (scheduler == Scheduler.ALAP)
            {
                // ALAP takes the largest upper bound among the last intervals; int.MaxValue means
                // some guard never closes, so there is no latest delay.
                var next = enabledTransitions.Max(et => CloseInterval(et.Guard.LastInterval).UpperBound.Value);
                if (next == int.MaxValue)
                    throw new ExplorationException("The ALAP scheduler encountered an unbounded time constraint.");
                return next;
            }
            else if (scheduler == Scheduler.Uniform)
            {
                // Draws from the hull of the union of the guards until the draw lies in one.
                var lowerBound = enabledTransitions.Min(et => CloseInterval(et.Guard.FirstInterval).LowerBound.Value);
                var upperBound = enabledTransitions.Max(et => CloseInterval(et.Guard.LastInterval).UpperBound.Value);
                if (upperBound == int.MaxValue)
                    throw new ExplorationException("The uniform scheduler encountered an unbounded time constraint.");
                if (lowerBound == upperBound)
                    return lowerBound;
                isNonProbabilistic = false;
                // Each draw is a whole number in [lowerBound, upperBound]. For 2 and 5, NextDouble
                // times 4 truncates to 0 to 3, giving 2 to 5. The long arithmetic keeps the range
                // from overflowing, and draws that fall between guards are repeated.
                int next;
                do
                    next = (int)(lowerBound + (long)(rng.NextDouble() * ((long)upperBound - lowerBound + 1)));
                while (!enabledTransitions.Any(et => et.Guard.Contains(next)));
                return next;
            }
            else if (scheduler == Scheduler.Strict)
            {
                // Every guard must allow a single delay, the same for all.
                for (int i = 0; i < enabledTransitions.Count; i++)
                {
                    var guard = enabledTransitions[i].Guard;
                    // The first guard that allows several delays, or a delay other than that of
                    // the first guard, stops the loop; the exception names the transitions up to
                    // it.
                    if (!guard.IsSingleton || CloseInterval(guard.FirstInterval).LowerBound.Value != CloseInterval(enabledTransitions[0].Guard.FirstInterval).LowerBound.Value)
                        throw new StructuralNondeterminismException(network.GetSynchronisingEdgeLabels(ref state, enabledTransitions.Take(i + 1).Select(et => et.Transition).ToArray()), "The transitions are enabled at different or several delays.");
                }
                return CloseInterval(enabledTransitions[0].Guard.FirstInterval).LowerBound.Value;
            }
            else
                throw new NotImplementedException();
        }
    }
}
