/*
 * For each component and each literal it owns or shares, computes per local state the highest
 * probability, over the choice of transition, of reaching a state where the literal holds. These
 * tables go to the base Compile. Target states are fixed at 1 and all others start at 0, then rise
 * through Gauss–Seidel backward sweeps until the largest relative change in a sweep is at most
 * 1E-8. The compiled function combines the per-component tables through the componentised formula.
 */
using System;
using Pelrifen.Exploration;
using Pelrifen.StateSpace;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking
{

	/// <summary>
	/// A value function that over-approximates the maximal probability of reachability from a given state.
	/// </summary>
	/// <typeparam name="T">The state space type used.</typeparam>
	internal sealed class UpperProbabilityBoundFunction<T> : CompositionalValueFunction<T> where T : struct, IState<T>
	{

		public UpperProbabilityBoundFunction(SmallStateSet<T>[] componentStates, SmallStateSpace[] componentStateSpaces, ComponentisedExpression expression)
			: base(componentStates, componentStateSpaces, expression)
		{
		}


		public override void Prepare(Network<T> network, string statusFormat, OperationState operationState, LocationErrorHandler leh)
		{
			operationState.Status = string.Format(statusFormat, "calculating");

			try
			{
				BitSet[][] flags = new BitSet[network.Components.Length][];
				double[][][] values = new double[network.Components.Length][][];

				// initialise values

				int literalCount = expression.LiteralOwners.Length;
				for (int i = 0; i < network.Components.Length; ++i)
				{
					flags[i] = new BitSet[literalCount];
					values[i] = new double[literalCount][];
					foreach (int k in GetComponentLiterals(i))
					{
						flags[i][k] = new BitSet(componentStates[i].Count);
						values[i][k] = new double[componentStates[i].Count];
						for (int s = 0; s < componentStates[i].Count; ++s)
						{
							if (network.GetBooleanExpressionValue(ref componentStates[i][s], expression.LiteralIndices[k]))
							{
								flags[i][k][s] = true;
								// Target states are flagged and fixed at 1; the iteration never
								// changes them.
								values[i][k][s] = 1.0;
							}
							else
							{
								// Non-targets start at 0, so the values rise from below toward the
								// fixed point.
								values[i][k][s] = 0.0;
							}
						}
					}
				}

				// iterate values (gauss-seidel style)

				for (int i = 0; i < network.Components.Length; ++i)
				{
					double delta;
					SmallStateSpace csp = componentStateSpaces[i];
					foreach (int j in GetComponentLiterals(i))
					{
						BitSet fj = flags[i][j];
						double[] values_ij = values[i][j];
						// The loop runs separately for each literal table and ends once no state
						// in a sweep moved by more than 1E-8 relative to its new value.
						do
						{
							delta = 0.0;

							// iterate backwards
							for (int s = csp.States.Length - 1; s >= 0; --s)
							{
								if (fj[s])
									continue; // Check if flag is set - don't need to calculate anything in that case
								if (csp.States[s].TransitionCount == 0)
									continue; // Ignore for deadlock states, they always have 0 probability

								// Compute maximum over transitions of average over branches of value
								double mt = 0.0;
								// Each transition's value is the probability-weighted sum over its
								// branches, and the state keeps the largest of these sums.
								for (int t = csp.States[s].TransitionIndex; t < csp.States[s].TransitionIndex + csp.States[s].TransitionCount; ++t)
								{
									double mb = 0.0;
									for (int b = csp.Transitions[t].BranchIndex; b < csp.Transitions[t].BranchIndex + csp.Transitions[t].BranchCount; ++b)
										mb += csp.Branches[b].Probability * values_ij[csp.Branches[b].TargetStateIndex];
									if (mb > mt)
										mt = mb;
								}
								// The change is measured relative to the new value: going from 0.4
								// to 0.5 gives 0.1 / 0.5 = 0.2. When the new value is 0, the
								// absolute change is kept to avoid dividing by zero.
								double diff = Math.Abs(values_ij[s] - mt);
								if (mt != 0.0)
									diff /= mt;
								if (delta < diff)
									delta = diff;
								// Overwritten in place, so states with lower indices already see
								// this value later in the sweep.
								values_ij[s] = mt;
							}
						}
						while (delta > 1E-8);
					}
				}

				operationState.Progress = 0.5f;
				operationState.Status = string.Format(statusFormat, "compiling");
				// Compiling needs every table filled, so it comes only after all components have
				// converged.
				Compile(network, values);

				operationState.Progress = 1.0f;
			}
			finally
			{
				operationState.MarkCompleted();
			}
		}

	}

}
