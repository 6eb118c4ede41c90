/*
 * Advances a zone-based simulation run by one step. The step lets time pass, applies the location
 * invariant and reports the delay. It keeps the transitions whose guard meets the delayed zone.
 * One of them is chosen by a lightweight scheduler, uniformly at random, or by throwing. The zone
 * is narrowed to the chosen guard before the probabilistic targets are drawn and the jump is
 * taken. The run can end after the delay, after the choice, or after the jump.
 */
using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Simulation
{
    internal sealed partial class ZonePTASimulationRun<T>
    {
        /// <summary>
        /// Reused list, cleared at the start and after the choice, so no guard from an earlier step
        /// is left.
        /// </summary>
        private readonly List<EnabledTransition<DifferenceBoundMatrix>> enabledTransitions = new List<EnabledTransition<DifferenceBoundMatrix>>(8);

        /// <summary>
        /// One step on zones: time passes as far as the invariant allows, one transition whose
        /// guard meets the delayed zone is chosen, the zone is narrowed to that guard and the jump
        /// applies the clock resets to it.
        /// </summary>
        public override void Step()
        {
            var rs = this.rs!;
            ref var state = ref rs.State;
            ref var nextState = ref rs.NextState;
            ref var sp = ref rs.sp;

            rs.Zone.Delay();
            network.GetInvariant(ref state, ref rs.Zone);
            OnPotentialZoneDelay(ref state, ref rs.Zone, sp);
            // The run can end before any transition is chosen.
            if (rs.IsDone)
            {
                OnEnd(ref state, ref rs.Zone, sp);
                return;
            }

            enabledTransitions.Clear();
            foreach (var transition in network.GetTransitions(ref state, false))
            {
                // Each guard is computed on its own copy, so rs.Zone stays the delayed zone for
                // every transition.
                rs.Zone.CopyTo(out var guard);
                network.GetGuard(ref state, transition, ref guard);
                if (!guard.IsEmpty)
                    enabledTransitions.Add(new EnabledTransition<DifferenceBoundMatrix>(transition, guard));
            }

            // No transition can fire: the state is marked as a deadlock and the run ends.
            if (enabledTransitions.Count == 0)
            {
                sp |= StatePredicates.Deadlock;
                OnEnd(ref state, ref rs.Zone, sp);
                return;
            }

            int index;
            // Stays true except for the uniform random choice; together with isNonProbabilistic it
            // is passed to OnJump.
            bool nondeterministicDecision = true;
            // A single enabled transition needs no decision and is not reported to the strategy
            // observer.
            if (enabledTransitions.Count == 1)
                index = 0;
            else if (schedulerId is { } schedulerIdValue)
            {
                // The scheduler picks an index from the state, its id and the number of choices;
                // the pick is reported to the observer.
                index = LightweightSchedulers.Schedule(ref state, schedulerIdValue, enabledTransitions.Count);
                strategyObserver?.OnDecision(ref state, enabledTransitions[index].Transition, true, null);
            }
            else if (this.resolver == Resolver.Uniform)
            {
                index = rng.Next(enabledTransitions.Count);
                nondeterministicDecision = false;
            }
            else if (this.resolver == Resolver.Strict)
                throw new StructuralNondeterminismException(network.GetSynchronisingEdgeLabels(ref state, enabledTransitions.Select(et => et.Transition).ToArray()));
            else
                throw new NotImplementedException();

            var chosenTransition = enabledTransitions[index].Transition;
            enabledTransitions[index].Guard.CopyTo(out rs.Zone);
            // A fixed scheduler also fixes the time within the zone: it picks a region, in the
            // clock order chosen at the start of the run.
            if (schedulerId is { } sid && rs.ClockOrder != null)
                rs.Zone.SelectRegionFast(new Random(LightweightSchedulers.DeterministicRandom(state.GetHashCode(), rs.Zone.GetHashCode(), sid, int.MaxValue)), rs.ClockOrder);
            OnActualZoneDelay(ref state, ref rs.Zone, sp);
            enabledTransitions.Clear();
            // Checked again because the actual delay can end the run.
            if (rs.IsDone)
            {
                OnEnd(ref state, ref rs.Zone, sp);
                return;
            }

            var targets = RandomlySelectTargets(ref state, chosenTransition, out var isNonProbabilistic);
            // Jump changes rs.Zone, so the zone before the jump is kept for OnJump.
            rs.Zone.CopyTo(out var previousZone);
            network.Jump(ref state, chosenTransition, targets, electricRandom, ref rs.Zone, this.jumpExpressions, this.jumpExpressionValues, out nextState);
            // Clears the deadlock flag once a jump has happened.
            sp &= ~StatePredicates.Deadlock;
            // Edges without a label are reported as "τ".
            string label = network.EdgeLabels[chosenTransition.Label] ?? "τ";
            OnJump(ref state, ref previousZone, label, ref nextState, ref rs.Zone, ref sp, nondeterministicDecision && isNonProbabilistic);

            // Moves the run to the next state; IsDone is then checked against nextState.
            rs.Jump();
            if (rs.IsDone)
                OnEnd(ref nextState, ref rs.Zone, sp);
        }
    }
}
