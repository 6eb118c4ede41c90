/*
 * Simulates runs of discrete-time models. Each Step ends the run as a deadlock when no transition
 * is enabled. Otherwise it picks one transition through SimulationRuns.Resolve, samples its target
 * and jumps, reporting to the base class through OnJump and OnEnd. Resolve is shared with the
 * Markov automaton run: it takes a lone transition directly and needs a strategy for several. Run
 * calls Start and then Step until rs is done.
 */
using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using System;
using System.Threading;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Simulation run for discrete-time models (DTMC, MDP and LTS): each step takes one enabled
    /// transition, resolved by the strategy when there are several, and samples its target.
    /// </summary>
    internal sealed class MDPSimulationRun<T> : SimulationRun<T> where T : struct, IState<T>
    {
        private readonly Scheduler<T>? strategy;
        /// <summary>
        /// Stays null until CurrentState is assigned, and Step reads it without a check.
        /// </summary>
        private RunState<T> rs = null!;

        public MDPSimulationRun(Network<T> network, PropertyRunEvaluator<T>[] propertyEvaluators, int[] jumpExpressions, Scheduler<T>? strategy, int? schedulerId, Random rng, IObserver<T>? observer, int maxRunLength, int maxCycleLength, bool collectDiagnostics, CancellationToken cancel)
            : base(network, propertyEvaluators, jumpExpressions, schedulerId, rng, observer!, maxRunLength, maxCycleLength, collectDiagnostics, cancel)
        {
            this.strategy = strategy;
        }

        public override string RunType => "MDP";

        protected override RunState<T> ConstructRunState()
        {
            return new RunState<T> {
                propertyEvaluatorStates = Array.ConvertAll(propertyEvaluators, pe => pe.ConstructState())
            };
        }

        protected override Random SamplingRng => rng;

        public override RunState<T> CurrentState
        {
            get => rs;
            set { rs = value; OnCurrentStateChanged(rs); }
        }

        public override void Run()
        {
            Start();
            while (!rs.IsDone)
                Step();
        }

        public override void Step()
        {
            // These are refs into rs, so changes made by Jump and OnJump update rs in place rather
            // than copies of the struct.
            ref var state = ref rs.State;
            ref var nextState = ref rs.NextState;
            ref var sp = ref rs.sp;

            var transitions = network.GetTransitions(ref state, true);
            // With no transitions the run ends in the current state, flagged as a deadlock before
            // OnEnd.
            if (transitions.Length == 0)
            {
                sp |= StatePredicates.Deadlock;
                OnEnd(ref state, sp);
                return;
            }

            // nondeterministicDecision is also true when only one transition was enabled, because
            // Resolve sets it before returning 0.
            var chosenTransition = transitions[SimulationRuns.Resolve(network, ref state, transitions, strategy, out var nondeterministicDecision)];
            var targets = RandomlySelectTargets(ref state, chosenTransition, out var isNonProbabilistic);
            network.Jump(ref state, chosenTransition, targets, rng, this.jumpExpressions, this.jumpExpressionValues, out nextState);
            // A transition was taken, so any deadlock flag is cleared before the evaluators see
            // the next state.
            sp &= ~StatePredicates.Deadlock;
            OnJump(ref state, chosenTransition, ref nextState, ref sp, jumpExpressionValues, nondeterministicDecision && isNonProbabilistic);

            // The end is checked after rs.Jump and reported on nextState.
            rs.Jump();
            if (rs.IsDone)
                OnEnd(ref nextState, sp);
        }
    }

    internal static class SimulationRuns
    {
        /// <summary>
        /// Index of the transition to take among several enabled ones: the only one, or the
        /// strategy's choice; without a strategy, several transitions are nondeterminism that the
        /// run cannot resolve.
        /// </summary>
        public static int Resolve<T>(Network<T> network, ref T state, Synchronisation[] transitions, Scheduler<T>? strategy, out bool nonProbabilistic) where T : struct, IState<T>
        {
            // True is the default for the single-transition case; the strategy may set it to
            // false. Both callers pass at least one transition.
            nonProbabilistic = true;
            if (transitions.Length == 1)
                return 0;
            // Two or more transitions without a strategy throw, and the exception lists the
            // synchronising edge labels of the current state.
            if (strategy == null)
                throw new StructuralNondeterminismException(network.GetSynchronisingEdgeLabels(ref state, transitions));
            return strategy.Schedule(ref state, transitions, out nonProbabilistic);
        }
    }
}
