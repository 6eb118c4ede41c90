/*
 * Simulates a run of a probabilistic timed automaton network over clock regions, one discrete step
 * per Step call. Each step collects the transitions the network enables and adds
 * Synchronisation.Delay as the last candidate. It then picks one candidate through a lightweight
 * scheduler, a uniform draw, or a strict check that rejects any choice. A chosen delay is kept
 * only if the invariant holds both before and after it; otherwise the delay is dropped and the
 * choice is made again. The result is written into the run state's next slot and reported through
 * OnJump, and rs.Jump makes that slot current.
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
    internal sealed class RegionPTASimulationRun<T> : SimulationRun<T> where T : struct, IState<T>
    {
        private readonly Scheduler scheduler;
        private readonly Resolver resolver;
        private readonly StrategyObserver<T> strategyObserver;

        private RunState<T> rs;
        /// <summary>
        /// The network receives this as the Random for edge jumps, and it is exposed as
        /// SamplingRng, so sampling in these runs goes through this object rather than rng; its
        /// message states that distribution sampling is unsupported here.
        /// </summary>
        private readonly Random electricRandom = new ElectricRandom("Sampling from probability distributions is not supported in PTA models (using regions).");
        /// <summary>
        /// Shared by all Step calls: each step fills it, and clears it again once a transition or
        /// delay has been chosen.
        /// </summary>
        private readonly List<Synchronisation> enabledTransitions = new List<Synchronisation>(8);

        public RegionPTASimulationRun(
            Network<T> network,
            PropertyRunEvaluator<T>[] propertyEvaluators,
            int[] jumpExpressions,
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
            this.strategyObserver = strategyObserver;
        }

        public override string RunType => "PTA (using regions)";

        protected override RunState<T> ConstructRunState()
        {
            // Each property evaluator gets its own fresh state object for this run.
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

        /// <summary>
        /// Start prepares the run; Step is then repeated until rs.IsDone is set.
        /// </summary>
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
            // These are references into rs, so writes through state, nextState and sp change the
            // run state directly; nextState is the buffer slot that rs.Jump later makes current.
            ref var state = ref rs.State;
            ref var nextState = ref rs.NextState;
            ref var sp = ref rs.sp;

            enabledTransitions.AddRange(network.GetTransitions(ref state, true));
            // Delay sits last, so removing the last element later drops exactly this candidate.
            enabledTransitions.Add(Synchronisation.Delay);

            Synchronisation chosenTransition;
            // Stays true unless a uniform draw makes the choice, and the value carries over
            // between passes of the loop below.
            bool nondeterministicDecision = true;

            do
            {
                // A lone candidate is taken directly; this includes the case where only Delay is
                // left.
                if (enabledTransitions.Count == 1)
                {
                    chosenTransition = enabledTransitions[0];
                }
                else if (schedulerId is { } schedulerIdValue)
                {
                    // The lightweight scheduler picks an index among all candidates, Delay
                    // included.
                    var index = LightweightSchedulers.Schedule(ref state, schedulerIdValue, enabledTransitions.Count);
                    chosenTransition = enabledTransitions[index];

                    nondeterministicDecision = true;
                }
                else
                {
                    if (this.resolver == Resolver.Uniform)
                    {
                        var index = rng.Next(enabledTransitions.Count);
                        chosenTransition = enabledTransitions[index];
                        nondeterministicDecision = false;
                    }
                    else if (this.resolver == Resolver.Strict)
                    {
                        // Strict resolution forbids any choice, so several candidates, Delay
                        // included, cause a throw that carries their labels.
                        var labels = network.GetSynchronisingEdgeLabels(ref state, enabledTransitions.ToArray());
                        throw new StructuralNondeterminismException(labels);
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }

                // Any discrete transition ends the search at once; only a delay needs the
                // invariant checks below.
                if (!ReferenceEquals(chosenTransition, Synchronisation.Delay))
                {
                    break;
                }

                // A delay is allowed only if the invariant holds now and still holds after
                // delaying a copy; the delayed copy is left in nextState for the delay branch
                // below.
                var canDelay = network.GetInvariant(ref state);
                if (canDelay)
                {
                    state.CopyTo(out nextState);
                    network.Delay(ref nextState);
                    canDelay = network.GetInvariant(ref nextState);
                }

                if (canDelay)
                {
                    break;
                }

                // The delay cannot happen, so it is removed and the choice is repeated among the
                // discrete transitions; if Delay was the only candidate, the list becomes empty
                // and the loop stops.
                enabledTransitions.RemoveAt(enabledTransitions.Count - 1);
            }
            while (enabledTransitions.Count != 0);

            // Decisions are reported only when a lightweight scheduler is in use.
            if (schedulerId is not null)
            {
                strategyObserver?.OnDecision(ref state, chosenTransition, true, null);
            }

            // No candidate survived, meaning neither a transition nor a delay is possible, so the
            // run ends in deadlock.
            if (enabledTransitions.Count == 0)
            {
                sp |= StatePredicates.Deadlock;
                OnEnd(ref state, sp);
                return;
            }

            enabledTransitions.Clear();

            if (ReferenceEquals(chosenTransition, Synchronisation.Delay))
            {
                // A delay evaluates no jump expressions, so their values are reported as zero.
                for (var i = 0; i < jumpExpressionValues.Length; i++)
                {
                    jumpExpressionValues[i] = 0;
                }

                // A step was taken, so a deadlock flag from earlier is cleared.
                sp &= ~StatePredicates.Deadlock;

                OnJump(ref state, chosenTransition, ref nextState, ref sp, jumpExpressionValues, nondeterministicDecision);

                // OnEnd receives the pre-step state, and the slots are still swapped so the
                // delayed state becomes current.
                if (rs.IsDone)
                {
                    OnEnd(ref state, sp);
                    rs.Jump();
                    return;
                }
            }
            else
            {
                // Targets are the branches picked for the transition; the step counts as
                // non-deterministic only if this pick involved no chance.
                var targets = RandomlySelectTargets(ref state, chosenTransition, out var isNonProbabilistic);

                network.Jump(ref state, chosenTransition, targets, electricRandom, this.jumpExpressions, this.jumpExpressionValues, out nextState);

                sp &= ~StatePredicates.Deadlock;

                OnJump(
                    ref state, chosenTransition, ref nextState, ref sp, jumpExpressionValues,
                    nondeterministicDecision && isNonProbabilistic);

                if (rs.IsDone)
                {
                    OnEnd(ref state, sp);
                    rs.Jump();
                    return;
                }
            }

            // Swaps the buffers so nextState becomes the state of the next Step.
            rs.Jump();
        }
    }
}
