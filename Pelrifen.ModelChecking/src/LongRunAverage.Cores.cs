using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Google.OrTools.LinearSolver;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
	internal static partial class LongRunAverage
	{
		private partial class LongRunAverageRun
		{
			/// <summary>
			/// Time passes in Markovian states (those with an exit rate). In discrete-time models
			/// (no exit rates) every state takes one time unit per step and counts as Markovian, as
			/// do the absorbing states (a single self-loop) that exploration makes of terminal and
			/// deadlocked states of continuous-time models, where time passes without reward.
			/// </summary>
			private unsafe bool IsMarkovian(long i)
			{
				return exitRates == null || !double.IsNaN(exitRates[i]) || IsAbsorbing(i);
			}

			private unsafe bool IsAbsorbing(long i)
			{
				if (states[i].TransitionCount != 1) return false;
				long t = states[i].TransitionIndex;
				for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
					if (branches[b].TargetStateIndex != i) return false;
				return true;
			}

			/// <summary>
			/// Expected time spent per visit: 1 / exit rate in Markovian states of continuous-time
			/// models, 1 in discrete-time models and in absorbing states, and 0 in probabilistic
			/// (immediate) states.
			/// </summary>
			private unsafe double SojournTime(long i)
			{
				if (exitRates == null) return 1;
				if (!double.IsNaN(exitRates[i])) return 1 / exitRates[i];
				return IsAbsorbing(i) ? 1 : 0;
			}

			/// <summary>
			/// Sets distanceForStates[i] to (i, d), where d is 0 for states outside the mask and 1 +
			/// the largest distance of a successor for masked states. Meeting a masked state whose
			/// distance is still being computed means a cycle, which sets isCyclicOrNot.
			/// </summary>
			private unsafe void DistanceForState(int i, bool[] visited, List<KeyValuePair<int, int>?> distanceForStates, bool[] smask, ref bool? isCyclicOrNot)
			{
				if (visited[i])
				{
					if (distanceForStates[i] == null) isCyclicOrNot = true;
					return;
				}
				visited[i] = true;
				int d = 0;
				if (smask[i])
				{
					for (long t = states[i].TransitionIndex, tEnd = t + states[i].TransitionCount; t < tEnd; t++)
					{
						for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
						{
							int j = (int)branches[b].TargetStateIndex;
							DistanceForState(j, visited, distanceForStates, smask, ref isCyclicOrNot);
							if (distanceForStates[j] != null) d = Math.Max(d, distanceForStates[j].Value.Value + 1);
						}
					}
				}
				distanceForStates[i] = new KeyValuePair<int, int>(i, d);
			}

			/// <summary>
			/// True if every branch of transition t stays inside M.
			/// </summary>
			private unsafe bool IsInternal(SubMA M, long t)
			{
				for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
					if (!M.Contains(branches[b].TargetStateIndex)) return false;
				return true;
			}

			/// <summary>
			/// Fills endComponentsTable with the maximal end components: a state belongs to the end
			/// component of its number if it has a transition whose branches all stay in that
			/// number (states without one are transient). Markovian states are added as such,
			/// probabilistic states with their transitions that stay in the end component.
			/// </summary>
			private unsafe void ExtractMECInfo(int* ecNumbers)
			{
				for (long s = 0; s < stateSpace.StateCount; s++)
				{
					int ec = ecNumbers[s];
					for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
					{
						bool internalTransition = true;
						for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex && internalTransition; b++)
							internalTransition = ecNumbers[branches[b].TargetStateIndex] == ec;
						if (!internalTransition) continue;
						if (!endComponentsTable.TryGetValue(ec, out var M)) endComponentsTable[ec] = M = new SubMA();
						if (IsMarkovian(s))
						{
							M.AddMarkovianState(s);
						}
						else
						{
							M.AddProbabilisticState(s);
							M.AddProbabilisticTransition(s, t);
						}
					}
				}
			}

			/// <summary>
			/// The states of M, Markovian ones first.
			/// </summary>
			private static List<long> StatesOf(SubMA M)
			{
				var result = new List<long>(M.markovianStates.Count + M.probabilisticStates.Count);
				result.AddRange(M.markovianStates);
				result.AddRange(M.probabilisticStates);
				return result;
			}

			/// <summary>
			/// Expected reward of transition t: the sum over its branches of probability times
			/// branch reward (rate rewards are stored per branch as expected reward per sojourn).
			/// </summary>
			private unsafe double TransitionReward(long t, double* rewards)
			{
				double r = 0;
				if (rewards == null) return r;
				for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
					r += probabilities[b] * rewards[b];
				return r;
			}

			private unsafe Disposer GetRewards(out double* rewards)
			{
				rewards = null;
				return task.ExpectedRewardIndex >= 0 && task.ExpectedRewardIndex < stateSpace.RewardCount ? stateSpace.GetRewardValues(task.ExpectedRewardIndex, out rewards) : default(Disposer);
			}

			/// <summary>
			/// Long-run average reward per time unit in end component M by linear programming: the
			/// optimal gain g of the end component, with bias values h, from
			/// h(s) + time(s) g &gt;= reward(s, t) + sum p h(s') for every transition t of s that
			/// stays in M (minimising g for the maximum; &lt;= and maximising g for the minimum).
			/// Returns null if the solver fails.
			/// </summary>
			private unsafe double? ComputeLRAForMECLP(SubMA M, LocationErrorHandler leh, CancellationToken ct, bool reportCancellation, ref double currentWidth, double allowedWidth = 0)
			{
				ct.ThrowIfCancellationRequested();
				bool maximum = task.NondeterminismResolution == NondeterminismResolution.Maximum;
				var members = StatesOf(M);
				using var solver = Solver.CreateSolver("GLOP");
				if (solver == null) return null;
				var g = solver.MakeNumVar(double.NegativeInfinity, double.PositiveInfinity, "g");
				var h = new Dictionary<long, Variable>(members.Count);
				for (int k = 0; k < members.Count; k++)
					h[members[k]] = k == 0 ? solver.MakeNumVar(0, 0, "h0") : solver.MakeNumVar(double.NegativeInfinity, double.PositiveInfinity, "h" + k);
				using (GetRewards(out double* rewards))
				{
					foreach (long s in members)
					{
						for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
						{
							if (!IsInternal(M, t)) continue;
							double r = TransitionReward(t, rewards);
							// h(s) + time(s) g - sum p h(s') >= r (maximum) or <= r (minimum).
							var constraint = maximum ? solver.MakeConstraint(r, double.PositiveInfinity) : solver.MakeConstraint(double.NegativeInfinity, r);
							var coefficients = new Dictionary<long, double> { [s] = 1 };
							for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
							{
								long target = branches[b].TargetStateIndex;
								coefficients[target] = coefficients.GetValueOrDefault(target) - probabilities[b];
							}
							foreach (var entry in coefficients) constraint.SetCoefficient(h[entry.Key], entry.Value);
							constraint.SetCoefficient(g, SojournTime(s));
						}
					}
				}
				var objective = solver.Objective();
				objective.SetCoefficient(g, 1);
				if (maximum) objective.SetMinimization(); else objective.SetMaximization();
				var status = solver.Solve();
				if (status != Solver.ResultStatus.OPTIMAL) return null;
				currentWidth = 0;
				return g.SolutionValue();
			}

			/// <summary>
			/// Long-run average reward per time unit in end component M by relative value iteration
			/// on the uniformised end component: a step of a state with time τ takes its transition
			/// with probability 1 / (λ τ) (λ is 2 / the smallest time, so each step also stays put
			/// with positive probability), states without time resolve within the step. The
			/// differences between successive values bound the gain per step from both sides; the
			/// midpoint times λ is returned once the half-width of the bounds is at most
			/// allowedWidth (the half-width is left in currentWidth).
			/// </summary>
			private unsafe double? ComputeLRAForMECRVI(SubMA M, LocationErrorHandler leh, CancellationToken ct, bool reportCancellation, ref double currentWidth, double allowedWidth = 0)
			{
				bool maximum = task.NondeterminismResolution == NondeterminismResolution.Maximum;
				if (!(allowedWidth > 0)) allowedWidth = 1e-6;
				var members = StatesOf(M);
				var timed = members.Where(s => SojournTime(s) > 0).ToList();
				var instant = members.Where(s => SojournTime(s) == 0).ToList();
				if (timed.Count == 0) return null;
				double lambda = 2 / timed.Min(s => SojournTime(s));
				var index = new Dictionary<long, int>(members.Count);
				for (int k = 0; k < members.Count; k++) index[members[k]] = k;

				// Internal transitions of each member: (expected reward, branches as (index, p)).
				var choices = new List<(double Reward, (int Target, double Probability)[] Branches)>[members.Count];
				using (GetRewards(out double* rewards))
				{
					for (int k = 0; k < members.Count; k++)
					{
						long s = members[k];
						choices[k] = new List<(double, (int, double)[])>();
						for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
						{
							if (!IsInternal(M, t)) continue;
							var bs = new List<(int, double)>();
							for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
								bs.Add((index[branches[b].TargetStateIndex], probabilities[b]));
							choices[k].Add((TransitionReward(t, rewards), bs.ToArray()));
						}
					}
				}

				var oldValues = new double[members.Count];
				var values = new double[members.Count];
				var q = members.Select(s => SojournTime(s) > 0 ? 1 / (lambda * SojournTime(s)) : 0).ToArray();
				while (true)
				{
					ct.ThrowIfCancellationRequested();
					// Timed states take a step from the previous values.
					foreach (long s in timed)
					{
						int k = index[s];
						double best = double.NaN;
						foreach (var (reward, bs) in choices[k])
						{
							double v = reward;
							foreach (var (target, p) in bs) v += p * oldValues[target];
							v = q[k] * v + (1 - q[k]) * oldValues[k];
							best = double.IsNaN(best) ? v : Optimum(best, v);
						}
						values[k] = best;
					}
					// Instant states resolve within the step (a fixed point over them).
					foreach (long s in instant) values[index[s]] = oldValues[index[s]];
					for (int sweep = 0; sweep < 100000 && instant.Count > 0; sweep++)
					{
						double change = 0;
						foreach (long s in instant)
						{
							int k = index[s];
							double best = double.NaN;
							foreach (var (reward, bs) in choices[k])
							{
								double v = reward;
								foreach (var (target, p) in bs) v += p * values[target];
								best = double.IsNaN(best) ? v : Optimum(best, v);
							}
							change = Math.Max(change, Math.Abs(best - values[k]));
							values[k] = best;
						}
						if (change <= 1e-12 * (1 + Math.Abs(values[index[instant[0]]]))) break;
					}

					double minDiff = double.PositiveInfinity, maxDiff = double.NegativeInfinity;
					foreach (long s in timed)
					{
						int k = index[s];
						double diff = values[k] - oldValues[k];
						minDiff = Math.Min(minDiff, diff);
						maxDiff = Math.Max(maxDiff, diff);
					}
					currentWidth = lambda * (maxDiff - minDiff) / 2;
					if (currentWidth <= allowedWidth)
						return lambda * (maxDiff + minDiff) / 2;

					// Relative values: subtract the value of the first state to keep them bounded.
					double reference = values[0];
					for (int k = 0; k < values.Length; k++) oldValues[k] = values[k] - reference;
				}
			}

			/// <summary>
			/// Copy of the state space in which every end component (by the numbers stored under
			/// the end components key) is one state: state i is end component i, transitions that
			/// stay inside their end component are dropped, and every maximal end component (a key
			/// of endComponentsTable) gets a transition to a new last state, the only one in the
			/// bitmap named by the task's target key, which ComputeTotalReward values with the end
			/// component's long-run average. Rewards are not copied.
			/// </summary>
			private unsafe StateSpace.StateSpace CollapseEndComponents(out long copyOfInitialState)
			{
				var ecConfig = task.GetEndComponents();
				int ecCount = ecConfig.EndComponentCount;
				long targetState = ecCount;
				using (stateSpace.GetData<int>(ecConfig.EndComponentsKey, out int* ecNumbers))
				{
					copyOfInitialState = ecNumbers[0];
					bool Kept(long s, long t)
					{
						for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
							if (ecNumbers[branches[b].TargetStateIndex] != ecNumbers[s]) return true;
						return false;
					}

					var transitionCounts = new long[ecCount + 1];
					var branchCounts = new long[ecCount + 1];
					for (long s = 0; s < stateSpace.StateCount; s++)
					{
						for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
						{
							if (!Kept(s, t)) continue;
							transitionCounts[ecNumbers[s]]++;
							branchCounts[ecNumbers[s]] += transitions[t + 1].BranchIndex - transitions[t].BranchIndex;
						}
					}
					foreach (var ec in endComponentsTable.Keys)
					{
						transitionCounts[ec]++;
						branchCounts[ec]++;
					}
					transitionCounts[targetState] = 1;
					branchCounts[targetState] = 1;

					var transitionOffsets = new long[ecCount + 1];
					var branchOffsets = new long[ecCount + 1];
					long transitionCount = 0, branchCount = 0;
					for (int ec = 0; ec <= ecCount; ec++)
					{
						transitionOffsets[ec] = transitionCount;
						branchOffsets[ec] = branchCount;
						transitionCount += transitionCounts[ec];
						branchCount += branchCounts[ec];
					}

					var result = new StateSpace.StateSpace(stateSpace.Folder, "long-run average collapsed", ecCount + 1, false, transitionCount, branchCount, 0, false);
					try
					{
						result.AllocateBitmap(task.TargetStatesKey, ecCount + 1, true);
						using (result.GetStates(out State* newStates))
						using (result.GetTransitions(out Transition* newTransitions))
						using (result.GetBranches(out Branch* newBranches))
						using (result.GetDoubleProbabilities(out double* newProbabilities))
						using (result.GetBitmap(task.TargetStatesKey, out UnsafeBitSet newTarget))
						{
							for (int ec = 0; ec <= ecCount; ec++)
								newStates[ec] = new State((int)transitionCounts[ec], transitionOffsets[ec]);
							newTarget[targetState] = true;
							for (long s = 0; s < stateSpace.StateCount; s++)
							{
								int ec = ecNumbers[s];
								for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
								{
									if (!Kept(s, t)) continue;
									newTransitions[transitionOffsets[ec]++] = branchOffsets[ec];
									for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
									{
										long nb = branchOffsets[ec]++;
										newBranches[nb] = new Branch(ecNumbers[branches[b].TargetStateIndex]);
										newProbabilities[nb] = probabilities[b];
									}
								}
							}
							// Staying in a maximal end component forever: a transition to the target.
							foreach (var ec in endComponentsTable.Keys)
							{
								newTransitions[transitionOffsets[ec]++] = branchOffsets[ec];
								long nb = branchOffsets[ec]++;
								newBranches[nb] = new Branch(targetState);
								newProbabilities[nb] = 1;
							}
							newTransitions[transitionOffsets[targetState]++] = branchOffsets[targetState];
							long tb = branchOffsets[targetState]++;
							newBranches[tb] = new Branch(targetState);
							newProbabilities[tb] = 1;
							newTransitions[transitionCount] = branchCount;
						}
					}
					catch
					{
						result.Dispose();
						throw;
					}
					return result;
				}
			}

			/// <summary>
			/// The collapsed model as value equations: for each state its transitions as (value
			/// earned on reaching the target, branches to non-target states).
			/// </summary>
			private static unsafe List<(double Reward, (long Target, double Probability)[] Branches)>[] GetTotalRewardChoices(StateSpace.StateSpace collapsed, Dictionary<long, double> mecValues, out bool[] isTarget)
			{
				long n = collapsed.StateCount;
				var choices = new List<(double, (long, double)[])>[n];
				isTarget = new bool[n];
				using (collapsed.GetStates(out State* cStates))
				using (collapsed.GetTransitions(out Transition* cTransitions))
				using (collapsed.GetBranches(out Branch* cBranches))
				using (collapsed.GetDoubleProbabilities(out double* cProbabilities))
				{
					// The target is the last state (see CollapseEndComponents).
					isTarget[n - 1] = true;
					for (long s = 0; s < n; s++)
					{
						choices[s] = new List<(double, (long, double)[])>();
						if (isTarget[s]) continue;
						for (long t = cStates[s].TransitionIndex, tEnd = t + cStates[s].TransitionCount; t < tEnd; t++)
						{
							double reward = 0;
							var bs = new List<(long, double)>();
							for (long b = cTransitions[t].BranchIndex; b < cTransitions[t + 1].BranchIndex; b++)
							{
								long target = cBranches[b].TargetStateIndex;
								if (target == n - 1) reward += cProbabilities[b] * mecValues.GetValueOrDefault(s);
								else bs.Add((target, cProbabilities[b]));
							}
							choices[s].Add((reward, bs.ToArray()));
						}
					}
				}
				return choices;
			}

			/// <summary>
			/// Optimal expected value of the end component in which the collapsed model ends, from
			/// initialState, by linear programming. States without transitions have value 0.
			/// </summary>
			private double? ComputeTotalRewardLP(StateSpace.StateSpace collapsed, long initialState, double minMECValue, double maxMECValue, Dictionary<long, double> mecValues, LocationErrorHandler leh, CancellationToken ct, ref double currentWidth, double allowedWidth = 0)
			{
				ct.ThrowIfCancellationRequested();
				bool maximum = task.NondeterminismResolution == NondeterminismResolution.Maximum;
				var choices = GetTotalRewardChoices(collapsed, mecValues, out var isTarget);
				if (isTarget[initialState]) return 0;
				using var solver = Solver.CreateSolver("GLOP");
				if (solver == null) return null;
				var x = new Variable[choices.Length];
				for (long s = 0; s < choices.Length; s++)
					if (!isTarget[s]) x[s] = solver.MakeNumVar(double.NegativeInfinity, double.PositiveInfinity, "x" + s);
				var objective = solver.Objective();
				for (long s = 0; s < choices.Length; s++)
				{
					if (isTarget[s]) continue;
					objective.SetCoefficient(x[s], 1);
					if (choices[s].Count == 0)
					{
						var c = solver.MakeConstraint(0, 0);
						c.SetCoefficient(x[s], 1);
						continue;
					}
					foreach (var (reward, bs) in choices[s])
					{
						// x(s) - sum p x(s') >= reward (maximum) or <= reward (minimum).
						var c = maximum ? solver.MakeConstraint(reward, double.PositiveInfinity) : solver.MakeConstraint(double.NegativeInfinity, reward);
						var coefficients = new Dictionary<long, double> { [s] = 1 };
						foreach (var (target, p) in bs) coefficients[target] = coefficients.GetValueOrDefault(target) - p;
						foreach (var entry in coefficients) c.SetCoefficient(x[entry.Key], entry.Value);
					}
				}
				if (maximum) objective.SetMinimization(); else objective.SetMaximization();
				if (solver.Solve() != Solver.ResultStatus.OPTIMAL) return null;
				currentWidth = 0;
				return x[initialState].SolutionValue();
			}

			/// <summary>
			/// Optimal expected value of the end component in which the collapsed model ends, from
			/// initialState, by interval iteration: lower values start at the smallest and upper
			/// values at the largest end component value (states without transitions are 0), and
			/// both are improved until their half-width at initialState is at most allowedWidth.
			/// </summary>
			private double? ComputeTotalRewardII(StateSpace.StateSpace collapsed, long initialState, double minMECValue, double maxMECValue, Dictionary<long, double> mecValues, LocationErrorHandler leh, CancellationToken ct, ref double currentWidth, double allowedWidth = 0)
			{
				var choices = GetTotalRewardChoices(collapsed, mecValues, out var isTarget);
				if (isTarget[initialState]) return 0;
				if (!(allowedWidth > 0)) allowedWidth = 1e-6;
				long n = choices.Length;
				double low = Math.Min(0, minMECValue), high = Math.Max(0, maxMECValue);
				var lower = new double[n];
				var upper = new double[n];
				for (long s = 0; s < n; s++)
				{
					lower[s] = isTarget[s] || choices[s].Count == 0 ? 0 : low;
					upper[s] = isTarget[s] || choices[s].Count == 0 ? 0 : high;
				}
				while (true)
				{
					ct.ThrowIfCancellationRequested();
					for (long s = 0; s < n; s++)
					{
						if (isTarget[s] || choices[s].Count == 0) continue;
						double bestLower = double.NaN, bestUpper = double.NaN;
						foreach (var (reward, bs) in choices[s])
						{
							double l = reward, u = reward;
							foreach (var (target, p) in bs)
							{
								l += p * lower[target];
								u += p * upper[target];
							}
							bestLower = double.IsNaN(bestLower) ? l : Optimum(bestLower, l);
							bestUpper = double.IsNaN(bestUpper) ? u : Optimum(bestUpper, u);
						}
						// Bounds only ever tighten.
						lower[s] = Math.Max(lower[s], bestLower);
						upper[s] = Math.Min(upper[s], bestUpper);
					}
					currentWidth = (upper[initialState] - lower[initialState]) / 2;
					if (currentWidth <= allowedWidth)
						return (upper[initialState] + lower[initialState]) / 2;
				}
			}
		}
	}
}
