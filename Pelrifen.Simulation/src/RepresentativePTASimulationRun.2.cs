/*
 * Simulates a PTA network with integer delays, using region representatives. A delay is counted
 * and chosen as an integer point of one closed guard interval. PerformDelay first visits, on
 * copies of the state, each point inside the delay where a property time constraint starts or
 * ends, so properties can be checked there, and only then delays the real state in full.
 */
using Pelrifen.Exploration;
using Pelrifen.Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelrifen.Simulation {
	internal sealed class RepresentativePTASimulationRun<T>: SimulationRun<T> where T: struct, IState<T> {
		private readonly int[] propertyTimeConstraints;
		private readonly Random electricRandom = new ElectricRandom("Sampling from probability distributions is not supported in PTA models (using region representatives).");


		public RepresentativePTASimulationRun(Network<T> network, PropertyRunEvaluator<T>[] propertyEvaluators, int[] jumpExpressions, int[] propertyTimeConstraints, int? schedulerId, Scheduler scheduler, Resolver resolver, Random rng, IObserver observer, int maxRunLength, int maxCycleLength, bool collectDiagnostics, System.Threading.CancellationToken cancel)
			: base(network, propertyEvaluators, jumpExpressions, schedulerId, scheduler, resolver, rng, observer, maxRunLength, maxCycleLength, collectDiagnostics, cancel) {
			this.propertyTimeConstraints = propertyTimeConstraints;
		}


		public override string RunType { get { return "PTA (using region representatives)"; } }


		/// <summary>
		/// Throws on a guard made of more than one interval; otherwise closes it and returns its
		/// number of integer delays, so (2,5] becomes [3,5] and gives 3. The closed interval goes
		/// out for SelectNthDelay.
		/// </summary>
		private static int CountDelays(Int32IntervalSet tc, out Int32Interval data) {
			if(tc.FirstInterval != tc.LastInterval)
				throw new ExplorationException("Encountered non-convex guard.");
			data = CloseInterval(tc.FirstInterval);
			return data.UpperBound.Value - data.LowerBound.Value + 1;
		}


		/// <summary>
		/// With the closed interval [3,5], n = 0 gives 3 and n = 2 gives 5.
		/// </summary>
		private static int SelectNthDelay(Int32IntervalSet tc, int n, Int32Interval data) {
			return data.LowerBound.Value + n; // the selector already limits 'n' to at most int.MaxValue
		}


		/// <summary>
		/// Moves each exclusive bound one unit inward so it becomes inclusive, turning (2,7) into
		/// [3,6]; bounds at int.MinValue or int.MaxValue stay as they are.
		/// </summary>
		private static Int32Interval CloseInterval(Int32Interval interval) {
			Int32LowerBound lowerBound = interval.LowerBound;
			if(!interval.LowerBound.IsInclusive && interval.LowerBound.Value != int.MinValue)
				lowerBound = new Int32LowerBound(lowerBound.Value + 1);
			Int32UpperBound upperBound = interval.UpperBound;
			if(!interval.UpperBound.IsInclusive && interval.UpperBound.Value != int.MaxValue)
				upperBound = new Int32UpperBound(upperBound.Value - 1);
			return new Int32Interval(lowerBound, upperBound);
		}


		private bool PerformDelay(ref T state, int delay, ref StatePredicates sp, bool isNonProbabilistic, SimulationRunResultHandler resultHandler) {
			List<int> divergences = new List<int>();
			// Collects each interval end that a property time constraint yields strictly between 0
			// and delay, since property values may change there.
			foreach(int propertyTimeConstraint in propertyTimeConstraints) {
				Int32IntervalSet pdelay = new Int32IntervalSet(new Int32Interval(new Int32LowerBound(0), new Int32UpperBound(delay, delay != int.MaxValue)));
				network.GetTimeConstraint(ref state, propertyTimeConstraint, ref pdelay);
				if(!pdelay.IsEmpty) {
					foreach(Int32Interval divergence in pdelay.GetIntervals()) {
						Int32Interval closedDivergence = CloseInterval(divergence);
						if(closedDivergence.LowerBound.Value > 0 && closedDivergence.LowerBound.Value < delay)
							divergences.Add(closedDivergence.LowerBound.Value);
						if(closedDivergence.UpperBound.Value > 0 && closedDivergence.UpperBound.Value < delay)
							divergences.Add(closedDivergence.UpperBound.Value);
					}
				}
			}
			// Sorting puts equal points side by side, so the lastSubdelay check skips duplicates:
			// delay 10 and a constraint interval [4,6] give the points 4 and 6.
			divergences.Sort();
			double timeScale = network.GetTimeScale(ref state);
			int lastDelay = 0;
			int lastSubdelay = 0;
			foreach(int divergence in divergences) {
				if(divergence == lastSubdelay)
					continue;
				lastSubdelay = divergence;
				T substate;
				// Each step copies the still undelayed state and delays the copy by the absolute
				// point, while d holds only the time since the previous point over the time scale:
				// 4, then 2, and 4 for the final step. A true result from OnAfterDelay returns at
				// once, leaving the real state undelayed.
				state.CopyTo(out substate);
				double d = (lastSubdelay - lastDelay) / timeScale;
				OnBeforeDelay(ref substate, sp, d, isNonProbabilistic, resultHandler);
				network.Delay(ref substate, lastSubdelay);
				sp &= ~StatePredicates.Deadlock;
				if(OnAfterDelay(ref substate, ref sp, d, isNonProbabilistic, resultHandler))
					return true;
				lastDelay = lastSubdelay;
			}
			{
				double d = (delay - lastDelay) / timeScale;
				OnBeforeDelay(ref state, sp, d, isNonProbabilistic, resultHandler);
				network.Delay(ref state, delay);
				bool wasDeadlock = (sp & StatePredicates.Deadlock) == StatePredicates.Deadlock;
				sp &= ~StatePredicates.Deadlock;
				// This test uses the Deadlock flag as it was before the line that clears it.
				if(wasDeadlock) {
					// A state that was deadlocked before the delay counts as a cycle when the
					// delay is int.MaxValue and maxCycleLength is not 0; otherwise it counts as
					// deadlock and timelock.
					if(delay == int.MaxValue && maxCycleLength != 0) { // do not detect cycles in initial states
						sp |= StatePredicates.CycleDetected;
					} else {
						sp |= StatePredicates.DeadlockAndTimelock;
					}
				}
				return OnAfterDelay(ref state, ref sp, d, isNonProbabilistic, resultHandler);
			}
		}
	}
}
