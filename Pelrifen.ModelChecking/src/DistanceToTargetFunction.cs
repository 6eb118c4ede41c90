/*
 * Computes, for each component and each literal that component owns or shares, the fewest
 * transitions from every local state to a state where the literal holds, and passes these tables
 * to the base Compile so the componentised formula can combine them per global state. Prepare
 * first marks the target states at distance 0 and sets all others to infinity. It then lowers
 * distances with repeated backward sweeps over the component's transitions until a sweep changes
 * nothing. It finally evaluates the initial state once, so that with invertFromInitial GetValue
 * can report the distance gained since the initial state. Prepare must run before GetValue.
 */
using System;
using Pelrifen.Exploration;
using Pelrifen.StateSpace;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking
{

	/// <summary>
	/// A value function that calculates the number of transitions needed to reach a state that satisfies the predicate it represents.
	/// </summary>
	/// <typeparam name="T">The state space type used.</typeparam>
	internal sealed class DistanceToTargetFunction<T> : CompositionalValueFunction<T> where T : struct, IState<T>
	{

		/// <summary>
		/// When true, GetValue returns the initial state's distance minus the state's own distance,
		/// clamped at zero.
		/// </summary>
		private readonly bool invertFromInitial;
		/// <summary>
		/// Distance of the network's initial state, set at the end of Prepare. It stays 0 before
		/// Prepare and is read only when inverting.
		/// </summary>
		private double initialValue;


		public DistanceToTargetFunction(SmallStateSet<T>[] componentStates, SmallStateSpace[] componentStateSpaces, ComponentisedExpression expression, bool invertFromInitial = false)
			: base(componentStates, componentStateSpaces, expression)
		{
			this.invertFromInitial = invertFromInitial;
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
							// The literal holds here, so the state is a target: it gets distance 0
							// and a flag, and relaxation never touches it again.
							if (network.GetBooleanExpressionValue(ref componentStates[i][s], expression.LiteralIndices[k]))
							{
								flags[i][k][s] = true;
								values[i][k][s] = 0;
							}
							else
							{
								// Infinity stands for "no path found yet"; infinity plus 1 stays
								// infinity, so a state that cannot reach a target keeps it.
								values[i][k][s] = double.PositiveInfinity;
							}
						}
					}
				}

				// iterate values

				for (int i = 0; i < network.Components.Length; ++i)
				{
					SmallStateSpace csp = componentStateSpaces[i];
					foreach (int j in GetComponentLiterals(i))
					{
						BitSet fj = flags[i][j];
						double[] values_ij = values[i][j];
						bool change;
						// Each sweep can only lower values, and each value is a whole number or
						// infinity, so the loop ends. For the chain s0 -> s1 -> s2 with s2 a
						// target, the backward order sets s1 = 1 and then s0 = 2 in one sweep, and
						// a second sweep confirms no change.
						do
						{
							change = false;
							// iterate backwards
							for (int s = csp.States.Length - 1; s >= 0; --s)
							{
								if (fj[s])
									continue;
								if (csp.States[s].TransitionCount == 0)
									continue;

								for (int t = csp.States[s].TransitionIndex; t < csp.States[s].TransitionIndex + csp.States[s].TransitionCount; ++t)
								{
									for (int b = csp.Transitions[t].BranchIndex; b < csp.Transitions[t].BranchIndex + csp.Transitions[t].BranchCount; ++b)
									{
										// Every branch of every transition is tried, whatever its
										// probability, so the result is the shortest path through
										// any possible successor.
										double nv = values_ij[csp.Branches[b].TargetStateIndex] + 1.0;
										if (nv < values_ij[s])
										{
											values_ij[s] = nv;
											change = true;
										}
									}
								}
							}
						}
						while (change);
					}
				}

				operationState.Progress = 0.5f;
				operationState.Status = string.Format(statusFormat, "compiling");
				Compile(network, values);

				network.GetInitialState(new ElectricRandom(), out T init);
				// base.GetValue skips the inversion, which would otherwise read initialValue
				// before it is set.
				initialValue = base.GetValue(ref init);

				operationState.Progress = 1.0f;
			}
			finally
			{
				operationState.MarkCompleted();
			}
		}


		public override double GetValue(ref T state)
		{
			double value = base.GetValue(ref state);
			if (!invertFromInitial)
				return value;
			// For example, initial distance 5 and state distance 2 give 3; a state at distance 7,
			// or one with infinite distance, gives 0.
			return Math.Max(initialValue - value, 0.0);
		}

	}

}
