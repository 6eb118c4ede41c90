using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// The linear programs for unbounded reachability probabilities and expected rewards.
	/// </summary>
	public static partial class LinearProgramming
	{
		/// <summary>
		/// Builds and solves one linear program over all states and returns the value of the initial
		/// state. For maximum values the sum of all variables is minimised subject to x_s &gt;= the
		/// value of each transition; for minimum values it is maximised subject to x_s &lt;= it.
		/// Target states are fixed to 1 (probabilities) or 0 (rewards); avoid states and, for
		/// minimum probabilities, the states that can avoid the target forever are fixed to 0.
		/// Returns null if the solver fails.
		/// </summary>
		private static unsafe double? SolveUnboundedLinearProgram(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, LinearProgrammingSolver solver, LocationErrorHandler leh,
			CancellationToken ct, bool reportCancellation, out string lpStatus, out double setupTime, out double solutionTime)
		{
			var setup = Stopwatch.StartNew();
			lpStatus = "building linear program";
			setupTime = double.NaN;
			solutionTime = double.NaN;
			var isMax = task.NondeterminismResolution == NondeterminismResolution.Maximum;
			var n = stateSpace.StateCount;
			if (n > int.MaxValue)
				throw new LinearProgrammingException("The state space is too large for linear programming.");

			using (stateSpace.GetStates(out var states))
			using (stateSpace.GetTransitions(out var transitions))
			using (stateSpace.GetBranches(out var branches))
			using (stateSpace.GetDoubleProbabilities(out var probabilities))
			using (stateSpace.GetBitmap(task.AvoidStatesKey, out var avoid))
			using (stateSpace.GetBitmap(task.TargetStatesKey, out var target))
			{
				// fixedValue[s] is NaN for the states whose value the program determines.
				var fixedValue = new double[n];
				var s1Key = task.IsExpectedReward ? Precomputations.GetS1Precomputation(task)?.S1Key : null;
				UnsafeBitSet s1 = null;
				using (stateSpace.GetBitmap(s1Key, out s1))
				{
					bool[] canAvoidForever = task.IsProbability && !isMax ? ComputeMinProbabilityZero(states, transitions, branches, target, avoid, n) : null;
					for (long s = 0; s < n; s++)
					{
						if (target != null && target[s]) fixedValue[s] = task.IsProbability ? 1 : 0;
						else if (task.IsProbability && avoid != null && avoid[s]) fixedValue[s] = 0;
						else if (canAvoidForever != null && canAvoidForever[s]) fixedValue[s] = 0;
						else if (s1 != null && !s1[s]) fixedValue[s] = double.PositiveInfinity;
						else if (states[s].TransitionCount == 0) fixedValue[s] = 0;
						else fixedValue[s] = double.NaN;
					}
				}
				if (!double.IsNaN(fixedValue[0]))
				{
					lpStatus = "done";
					setupTime = solutionTime = 0;
					return fixedValue[0];
				}

				double* rewards = null;
				using (task.IsExpectedReward ? (IDisposable)stateSpace.GetRewardValues(task.ExpectedRewardIndex, out rewards) : null)
				{
					long constraintCount = 0, summandCount = 0;
					for (long s = 0; s < n; s++)
					{
						if (!double.IsNaN(fixedValue[s])) { constraintCount += 2; summandCount += 2; continue; }
						constraintCount += states[s].TransitionCount;
						summandCount += states[s].TransitionCount + transitions[states[s].TransitionIndex + states[s].TransitionCount].BranchIndex - transitions[states[s].TransitionIndex].BranchIndex;
					}
					solver.StartProblem((int)n, constraintCount, summandCount);
					solver.CreateVariables((int)n, 0, task.IsProbability ? 1 : double.PositiveInfinity);
					solver.CreateAllVariablesObjective(!isMax);
					var vars = new List<int>();
					var coefficients = new List<double>();
					var one = new[] { 1.0 };
					for (long s = 0; s < n; s++)
					{
						ct.ThrowIfCancellationRequested();
						var index = new[] { (int)s };
						if (!double.IsNaN(fixedValue[s]))
						{
							// Infinite values are only read by transitions that are skipped below.
							var v = double.IsPositiveInfinity(fixedValue[s]) ? 0 : fixedValue[s];
							solver.AddConstraint(1, index, one, true, v);
							solver.AddConstraint(1, index, one, false, v);
							continue;
						}
						for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
						{
							// x_s - sum p x_t (>= or <=) reward
							vars.Clear();
							coefficients.Clear();
							vars.Add((int)s);
							coefficients.Add(1.0);
							double reward = 0;
							var leadsToInfinity = false;
							for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
							{
								var target_ = branches[b].TargetStateIndex;
								if (double.IsPositiveInfinity(fixedValue[target_])) leadsToInfinity = true;
								if (rewards != null) reward += probabilities[b] * rewards[b];
								var k = vars.IndexOf((int)target_);
								if (k < 0) { vars.Add((int)target_); coefficients.Add(-probabilities[b]); }
								else coefficients[k] -= probabilities[b];
							}
							if (leadsToInfinity)
								continue;
							solver.AddConstraint(vars.Count, vars.ToArray(), coefficients.ToArray(), isMax, reward);
						}
					}
					setup.Stop();
					setupTime = setup.Elapsed.TotalSeconds;

					lpStatus = "solving";
					var solve = Stopwatch.StartNew();
					double[] solution = null;
					var ok = solver.Solve((int)n, ref solution, leh, ct);
					solver.EndProblem();
					solve.Stop();
					solutionTime = solve.Elapsed.TotalSeconds;
					lpStatus = "done";
					if (!ok)
						return null;
					var value = solution[0];
					// Probabilities slightly outside [0, 1] are solver tolerances.
					if (task.IsProbability) value = Math.Min(1, Math.Max(0, value));
					return value;
				}
			}
		}

		/// <summary>
		/// The topological variant solves the same program; the result does not depend on the
		/// order in which the strongly connected components would be solved.
		/// </summary>
		private static double? SolveUnboundedLinearProgramTopological(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, LinearProgrammingSolver solver, AnalysisDataSet dataSet,
			OperationState operationState, string statusFormat, LocationErrorHandler leh, CancellationToken ct, bool reportCancellation, out double setupTime, out double solutionTime)
		{
			string lpStatus = "initialising";
			using (operationState.SetStatusCallback(() => string.Format(statusFormat, lpStatus)))
				return SolveUnboundedLinearProgram(task, stateSpace, solver, leh, ct, reportCancellation, out lpStatus, out setupTime, out solutionTime);
		}

		/// <summary>
		/// The states that a scheduler can keep from ever reaching the target: the complement of
		/// the least set containing the targets and every non-avoid state all of whose transitions
		/// can reach the set in one step.
		/// </summary>
		private static unsafe bool[] ComputeMinProbabilityZero(State* states, Transition* transitions, Branch* branches, UnsafeBitSet target, UnsafeBitSet avoid, long n)
		{
			var reach = new bool[n];
			for (long s = 0; s < n; s++) reach[s] = target != null && target[s];
			bool changed;
			do
			{
				changed = false;
				for (long s = 0; s < n; s++)
				{
					if (reach[s] || (avoid != null && avoid[s]) || states[s].TransitionCount == 0) continue;
					var all = true;
					for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd && all; t++)
					{
						var any = false;
						for (long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex && !any; b++)
							any = reach[branches[b].TargetStateIndex];
						all = any;
					}
					if (all) { reach[s] = true; changed = true; }
				}
			} while (changed);
			for (long s = 0; s < n; s++) reach[s] = !reach[s];
			return reach;
		}
	}
}
