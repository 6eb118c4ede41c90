/*
 * Simulates one run of a Markov automaton one step at a time. Each Step sorts the enabled
 * transitions by whether the network gives them a rate, then either resolves an immediate
 * transition through the strategy, or samples a sojourn delay and a Markovian transition in
 * proportion to the rates, and finally jumps to a sampled target. Progress goes to the base class
 * through OnBeforeDelay, OnAfterDelay, OnJump and OnEnd, which share the run state rs. Run calls
 * Start before it loops Step until rs reports the run as done.
 */
using Pelrifen.Exploration;
using Pelrifen.Schedulers;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Simulation run for Markov automata and CTMC: enabled transitions without a rate are taken
    /// at once (maximal progress), resolved by the strategy when there are several; otherwise the
    /// Markovian transitions race, with an exponential delay of the total exit rate and a choice
    /// in proportion to the rates.
    /// </summary>
    internal sealed class MASimulationRun<T> : SimulationRun<T> where T : struct, IState<T>
    {
        private readonly Scheduler<T>? strategy;
        /// <summary>
        /// Stays null until CurrentState is assigned, and Step reads it without a check.
        /// </summary>
        private RunState<T> rs = null!;
        /// <summary>
        /// These scratch lists are cleared at the start of every Step and reused; rates[i] always
        /// belongs to markovian[i].
        /// </summary>
        private readonly List<Synchronisation> interactive = new List<Synchronisation>();
        private readonly List<Synchronisation> markovian = new List<Synchronisation>();
        private readonly List<double> rates = new List<double>();

        public MASimulationRun(Network<T> network, PropertyRunEvaluator<T>[] propertyEvaluators, int[] jumpExpressions, Scheduler<T>? strategy, int? schedulerId, Random rng, IObserver<T>? observer, int maxRunLength, int maxCycleLength, bool collectDiagnostics, CancellationToken cancel)
            : base(network, propertyEvaluators, jumpExpressions, schedulerId, rng, observer!, maxRunLength, maxCycleLength, collectDiagnostics, cancel)
        {
            this.strategy = strategy;
        }

        public override string RunType => "MA";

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
            // Assigning a run state also passes it to the base class.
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
            // These are refs into rs, so changes made by Jump and the callbacks land in rs itself
            // rather than in copies of the struct.
            ref var state = ref rs.State;
            ref var nextState = ref rs.NextState;
            ref var sp = ref rs.sp;

            interactive.Clear();
            markovian.Clear();
            rates.Clear();
            double exitRate = 0.0;
            foreach (var transition in network.GetTransitions(ref state, true))
            {
                // A NaN rate marks a transition that has no rate, which is an immediate,
                // interactive transition.
                double rate = network.GetRate(ref state, transition);
                if (double.IsNaN(rate))
                    interactive.Add(transition);
                else
                {
                    // Zero, negative and infinite rates are rejected. Every rate added is
                    // therefore positive and finite, so exitRate is positive whenever markovian is
                    // not empty.
                    if (rate <= 0.0 || double.IsInfinity(rate))
                        throw new ExplorationException(FormattableString.Invariant($"The rate of a Markovian transition is not positive and finite ({rate})."));
                    markovian.Add(transition);
                    rates.Add(rate);
                    exitRate += rate;
                }
            }

            Synchronisation chosenTransition;
            bool nondeterministicDecision;
            // Maximal progress: when any interactive transition is enabled, no time passes and the
            // rates are ignored.
            if (interactive.Count != 0)
            {
                // Resolve takes an array, so the list is copied.
                var candidates = interactive.ToArray();
                chosenTransition = candidates[SimulationRuns.Resolve(network, ref state, candidates, strategy, out nondeterministicDecision)];
            }
            else if (markovian.Count != 0)
            {
                // Time passes first: the sojourn time is exponential with the exit rate.
                double delay = -Math.Log(1.0 - rng.NextDouble()) / exitRate;
                // 1 - NextDouble lies in (0, 1], so the logarithm above stays finite. For example,
                // exit rate 2 and a draw of 0.5 give a delay of ln 2 / 2 ≈ 0.347.
                OnBeforeDelay(ref state, sp, delay, false);
                // OnBeforeDelay can already end the run, for example when a time bound is
                // exceeded; the delay is then not completed.
                if (!rs.IsDone)
                    OnAfterDelay(ref state, ref sp, delay, false, isMarkovAutomaton: true);
                if (rs.IsDone)
                {
                    OnEnd(ref state, sp);
                    return;
                }
                // Roulette selection over prefix sums. With rates 1 and 3 and x = 2.5, the first
                // sum is 1, and 2.5 < 1 fails, so the loop stops at i = 1. The last transition is
                // taken whenever no earlier prefix exceeds x, which also absorbs rounding.
                double x = rng.NextDouble() * exitRate, sum = 0.0;
                int i = 0;
                for (; i < markovian.Count - 1; i++)
                {
                    sum += rates[i];
                    if (x < sum)
                        break;
                }
                chosenTransition = markovian[i];
                // A choice made by the rate race is probabilistic, never a decision of the
                // strategy.
                nondeterministicDecision = false;
            }
            else
            {
                // Nothing is enabled: time passes forever in this state.
                OnBeforeDelay(ref state, sp, double.PositiveInfinity, true);
                // The deadlock flag is set before OnEnd so that the evaluators see it.
                sp |= StatePredicates.Deadlock;
                OnEnd(ref state, sp);
                return;
            }

            // The jump counts as a nondeterministic decision only if both the transition choice
            // and the target selection report being non-probabilistic.
            var targets = RandomlySelectTargets(ref state, chosenTransition, out var isNonProbabilistic);
            network.Jump(ref state, chosenTransition, targets, rng, this.jumpExpressions, this.jumpExpressionValues, out nextState);
            // A transition was taken, so any deadlock flag left from before is cleared before
            // OnJump.
            sp &= ~StatePredicates.Deadlock;
            OnJump(ref state, chosenTransition, ref nextState, ref sp, jumpExpressionValues, nondeterministicDecision && isNonProbabilistic);

            // IsDone is checked after rs.Jump, so the end is reported on nextState, the state just
            // reached.
            rs.Jump();
            if (rs.IsDone)
                OnEnd(ref nextState, sp);
        }
    }
}
