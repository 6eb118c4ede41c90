/*
 * Picks how long an STA network waits before its next transition, using the configured scheduler
 * and the guards of the enabled transitions, where each guard is a set of delays.
 * isNonProbabilistic is false only when the delay is drawn at random. An unknown scheduler throws
 * NotSupportedException.
 */
using Pelrifen.Exploration;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Pelrifen.Simulation {
	internal sealed class SHASimulationRun<T>: TimedSimulationRun<T> where T: struct, IState<T> {
		private readonly WatchedRandom watchedRng;
		private readonly STASchedulerClass schedulerClass;


		public SHASimulationRun(Network<T> network, PropertyRunEvaluator<T>[] propertyEvaluators, int[] jumpExpressions, int[] propertyTimeConstraints, int? schedulerId, Scheduler scheduler, Resolver resolver, STASchedulerClass schedulerClass, Random rng, IObserver observer, int maxRunLength, int maxCycleLength, bool collectDiagnostics, System.Threading.CancellationToken cancel)
			: base(network, propertyEvaluators, jumpExpressions, propertyTimeConstraints, schedulerId, scheduler, resolver, rng, observer, maxRunLength, maxCycleLength, collectDiagnostics, cancel) {
			this.watchedRng = new WatchedRandom(rng);
			this.schedulerClass = schedulerClass;
		}


		public override string RunType { get { return "STA"; } }


		private double Schedule(ref T state, EnabledTransition<DoubleIntervalSet>[] enabledTransitions, int enabledTransitionCount, out bool isNonProbabilistic) {
			if(scheduler == Scheduler.ASAP) {
				isNonProbabilistic = true;
				// ASAP takes the smallest lower bound among the guards' first intervals, so with
				// no enabled transitions it returns positive infinity.
				double minDelay = Double.PositiveInfinity;
				for(int i = 0; i < enabledTransitionCount; i++) {
					DoubleLowerBound lowerBound = enabledTransitions[i].Guard.FirstInterval.LowerBound;
					minDelay = Math.Min(minDelay, lowerBound.Value);
				}
				return minDelay;
			} else if(scheduler == Scheduler.ALAP) {
				isNonProbabilistic = true;
				// ALAP takes the largest upper bound among the guards' last intervals, starting
				// from 0, and throws on any unbounded guard.
				double maxDelay = 0;
				for(int i = 0; i < enabledTransitionCount; i++) {
					DoubleUpperBound upperBound = enabledTransitions[i].Guard.LastInterval.UpperBound;
					if(Double.IsPositiveInfinity(upperBound.Value))
						throw new ExplorationException("The ALAP scheduler encountered an unbounded time constraint.");
					maxDelay = Math.Max(maxDelay, upperBound.Value);
				}
				return maxDelay;
			} else if(scheduler == Scheduler.Uniform) {
				isNonProbabilistic = false;
				// The union starts empty and gathers every enabled guard, so gaps between guards
				// stay outside it.
				DoubleIntervalSet unionOfGuards = new DoubleIntervalSet(DoubleInterval.Empty);
				for(int i = 0; i < enabledTransitionCount; i++)
					unionOfGuards.UnionWith(enabledTransitions[i].Guard);
				DoubleLowerBound lowerBound = unionOfGuards.FirstInterval.LowerBound;
				DoubleUpperBound upperBound = unionOfGuards.LastInterval.UpperBound;
				if(Double.IsPositiveInfinity(upperBound.Value))
					throw new ExplorationException("The uniform scheduler encountered an unbounded time constraint.");
				double delay;
				// The draw is uniform between the union's lowest and highest delay and is retried
				// until it lies in the union: guards [1,2] and [4,5] give the range [1,5], and a
				// draw of 3 is drawn again.
				do {
					delay = rng.NextDouble() * (upperBound.Value - lowerBound.Value) + lowerBound.Value;
				} while(!unionOfGuards.Contains(delay));
				return delay;
			} else if(scheduler == Scheduler.Urgent) {
				isNonProbabilistic = true;
				// Urgent scheduler: every enabled transition must be enabled at exactly one point in time, and all at the same one; otherwise, throw an error.
				if(!enabledTransitions[0].Guard.IsSingleton)
					throw new TemporalNondeterminismException(network.GetSynchronisingEdgeLabels(ref state, new Synchronisation[] { enabledTransitions[0].Transition }), enabledTransitions[0].Guard);
				// The first guard's single delay sets firstDelay, and every later guard must be a
				// singleton at that same value.
				double firstDelay = enabledTransitions[0].Guard.GetIntervals().First().LowerBound.Value;
				for(int i = 1; i < enabledTransitionCount; i++) {
					if(!enabledTransitions[i].Guard.IsSingleton)
						throw new TemporalNondeterminismException(network.GetSynchronisingEdgeLabels(ref state, new Synchronisation[] { enabledTransitions[i].Transition }), enabledTransitions[i].Guard);
					if(enabledTransitions[i].Guard.GetIntervals().First().LowerBound.Value != firstDelay) {
						// The reported conflict joins the differing guard with firstDelay and
						// names transitions 0 through i.
						DoubleIntervalSet conflictingDelays = enabledTransitions[i].Guard;
						conflictingDelays.UnionWith(new DoubleInterval(new DoubleLowerBound(firstDelay, true), new DoubleUpperBound(firstDelay, true)));
						throw new TemporalNondeterminismException(network.GetSynchronisingEdgeLabels(ref state, enabledTransitions.Take(i + 1).Select(et => et.Transition).ToArray()), conflictingDelays);
					}
				}
				return firstDelay;
			} else
				throw new NotSupportedException();
		}
	}
}
