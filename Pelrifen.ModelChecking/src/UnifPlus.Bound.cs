using System;
using System.Collections.Generic;
using System.Threading;
using MathNet.Numerics.Distributions;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
	static partial class UnifPlus
	{
		/// <summary>
		/// The Markov automaton is uniformised with rate unifLambda: a Markovian state with exit
		/// rate E jumps as before with probability E / unifLambda and stays otherwise; the number
		/// of jumps up to the time bound is Poisson distributed. Probabilistic states take no time.
		/// The number of jumps is truncated at the smallest K whose Poisson tail is at most
		/// halfWidth / 2 (the caller adds that to the bound that needs it).
		/// With inner set, the schedulers may know the number of jumps N in advance, which bounds
		/// every real scheduler from the optimiser's side: the result holds, per state, the sum
		/// over n &lt;= K of P(N = n) times the optimal probability to reach the target within n
		/// jumps (so [0] is the initial state's value).
		/// Otherwise the schedulers see only the number of jumps so far, which is a scheduler of
		/// the model itself: the optimal one is found by backward induction over the jumps, and
		/// the result holds, for k = 0..K at index K - k, the probability under that scheduler to
		/// reach the target from the initial state within k jumps.
		/// </summary>
		private static unsafe double[] CalculateBound(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, double unifLambda, double halfWidth, bool inner,
			ref int n, ref int nStep, LocationErrorHandler leh, CancellationToken ct)
		{
			UnifPlusConfiguration config = task.GetUnifPlus();
			NondeterminismResolution nd = task.NondeterminismResolution;
			long stateCount = stateSpace.StateCount;

			// Poisson probabilities of 0..K jumps.
			double mean = unifLambda * config.BoundValue;
			var pmf = new List<double>();
			if (mean <= 0.0)
			{
				pmf.Add(1.0);
			}
			else
			{
				double cumulative = 0.0;
				long limit = (long)(mean + 50.0 * Math.Sqrt(mean) + 100.0);
				for (int k = 0; cumulative < 1.0 - halfWidth * 0.5 && k <= limit; k++)
				{
					double p = Poisson.PMF(mean, k);
					pmf.Add(p);
					cumulative += p;
				}
			}
			int K = pmf.Count - 1;
			n = K + 1;
			nStep = 0;

			using (stateSpace.GetStates(out State* states))
			using (stateSpace.GetTransitions(out Transition* transitions))
			using (stateSpace.GetBranches(out Branch* branches))
			using (stateSpace.GetDoubleProbabilities(out double* probabilities))
			using (stateSpace.GetExitRates(out double* exitRates))
			using (stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet target))
			using (stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet avoid))
			{
				// 0: probabilistic, 1: Markovian, 2: target, 3: avoid
				var kind = new byte[stateCount];
				for (long s = 0; s < stateCount; s++)
				{
					if (target != null && target[s])
						kind[s] = 2;
					else if (avoid != null && avoid[s])
						kind[s] = 3;
					else if (exitRates != null && !double.IsNaN(exitRates[s]) && states[s].TransitionCount == 1)
						kind[s] = 1;
					else
						kind[s] = 0;
				}

				var current = new double[stateCount];
				var next = new double[stateCount];

				if (inner)
				{
					var result = new double[stateCount];
					for (int m = 0; m <= K; m++)
					{
						ct.ThrowIfCancellationRequested();
						nStep = m + 1;
						// current holds the optimal probabilities for m - 1 jumps.
						for (long s = 0; s < stateCount; s++)
						{
							switch (kind[s])
							{
								case 1:
									next[s] = m == 0 ? 0.0 : MarkovianStep(s, current, states, transitions, branches, probabilities, exitRates, unifLambda);
									break;
								case 2:
									next[s] = 1.0;
									break;
								default:
									next[s] = 0.0;
									break;
							}
						}
						SolveProbabilisticStates(nd, kind, next, null, states, transitions, branches, probabilities, stateCount);
						for (long s = 0; s < stateCount; s++)
							result[s] += pmf[m] * next[s];
						(current, next) = (next, current);
					}
					return result;
				}
				else
				{
					// Weight of reaching the target at jump k: P(k <= N <= K).
					var weights = new double[K + 2];
					for (int k = K; k >= 0; k--)
						weights[k] = weights[k + 1] + pmf[k];

					// Backward induction; current holds the values after k + 1 jumps.
					var decisions = new int[K + 1][];
					for (int k = K; k >= 0; k--)
					{
						ct.ThrowIfCancellationRequested();
						nStep = K - k + 1;
						for (long s = 0; s < stateCount; s++)
						{
							switch (kind[s])
							{
								case 1:
									next[s] = k == K ? 0.0 : MarkovianStep(s, current, states, transitions, branches, probabilities, exitRates, unifLambda);
									break;
								case 2:
									next[s] = weights[k];
									break;
								default:
									next[s] = 0.0;
									break;
							}
						}
						decisions[k] = new int[stateCount];
						SolveProbabilisticStates(nd, kind, next, decisions[k], states, transitions, branches, probabilities, stateCount);
						(current, next) = (next, current);
					}
					// current now holds the values at jump 0.
					var values0 = current;

					// Forward: the distribution over the states under the scheduler found above.
					var bounds = new double[K + 1];
					var mass = new double[stateCount];
					var newMass = new double[stateCount];
					mass[0] = 1.0;
					double reached = 0.0;
					for (int k = 0; k <= K; k++)
					{
						ct.ThrowIfCancellationRequested();
						// Resolve the probabilistic states at jump k.
						for (int pass = 0; ; pass++)
						{
							double moving = 0.0;
							for (long s = 0; s < stateCount; s++)
							{
								if (mass[s] == 0.0)
									continue;
								if (kind[s] == 2)
								{
									reached += mass[s];
									mass[s] = 0.0;
								}
								else if (kind[s] == 3)
								{
									mass[s] = 0.0;
								}
								else if (kind[s] == 0)
								{
									double ms = mass[s];
									mass[s] = 0.0;
									int d = decisions[k][s];
									if (d < 0)
										continue; // no transitions, or the target cannot be reached from here
									long t = states[s].TransitionIndex + d;
									for (long b = transitions[t].BranchIndex, bEnd = transitions[t + 1].BranchIndex; b < bEnd; b++)
										mass[branches[b].TargetStateIndex] += ms * probabilities[b];
									moving += ms;
								}
							}
							if (moving < 1e-16 || pass > 100000)
								break;
						}
						bounds[K - k] = reached;
						if (k == K)
							break;
						// One uniformised jump.
						Array.Clear(newMass);
						for (long s = 0; s < stateCount; s++)
						{
							double ms = mass[s];
							if (ms == 0.0)
								continue;
							if (kind[s] != 1)
								continue;
							double leave = exitRates[s] / unifLambda;
							long t = states[s].TransitionIndex;
							for (long b = transitions[t].BranchIndex, bEnd = transitions[t + 1].BranchIndex; b < bEnd; b++)
								newMass[branches[b].TargetStateIndex] += ms * leave * probabilities[b];
							newMass[s] += ms * (1.0 - leave);
						}
						(mass, newMass) = (newMass, mass);
					}
					return bounds;
				}
			}
		}

		/// <summary>
		/// One uniformised jump of a Markovian state over the values of the next jump.
		/// </summary>
		private static unsafe double MarkovianStep(long s, double[] values, State* states, Transition* transitions, Branch* branches, double* probabilities, double* exitRates, double unifLambda)
		{
			double leave = exitRates[s] / unifLambda;
			long t = states[s].TransitionIndex;
			double v = 0.0;
			for (long b = transitions[t].BranchIndex, bEnd = transitions[t + 1].BranchIndex; b < bEnd; b++)
				v += probabilities[b] * values[branches[b].TargetStateIndex];
			return leave * v + (1.0 - leave) * values[s];
		}

		/// <summary>
		/// Computes the optimal values of the probabilistic states (which take no time) from the
		/// values of the other states of the same jump, by iterating from 0 up to the least fixed
		/// point. Records the chosen transition per state (-1 for none or value 0) if asked.
		/// </summary>
		private static unsafe void SolveProbabilisticStates(NondeterminismResolution nd, byte[] kind, double[] values, int[] decisions,
			State* states, Transition* transitions, Branch* branches, double* probabilities, long stateCount)
		{
			bool changed = true;
			for (int sweep = 0; changed; sweep++)
			{
				if (sweep > 1000000)
					throw new IterationErrorException();
				changed = false;
				for (long s = 0; s < stateCount; s++)
				{
					if (kind[s] != 0)
						continue;
					double best = double.NaN;
					int bestTransition = -1;
					for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
					{
						double u = 0.0;
						for (long b = transitions[t].BranchIndex, bEnd = transitions[t + 1].BranchIndex; b < bEnd; b++)
							u += probabilities[b] * values[branches[b].TargetStateIndex];
						if (double.IsNaN(best) || (nd == NondeterminismResolution.Maximum ? u > best : u < best))
						{
							best = u;
							bestTransition = (int)(t - states[s].TransitionIndex);
						}
					}
					if (double.IsNaN(best))
						best = 0.0;
					if (decisions != null)
						decisions[s] = best > 0.0 ? bestTransition : -1;
					if (Math.Abs(best - values[s]) > 1e-15 * Math.Max(1.0, Math.Abs(best)))
						changed = true;
					values[s] = best;
				}
			}
		}
	}
}
