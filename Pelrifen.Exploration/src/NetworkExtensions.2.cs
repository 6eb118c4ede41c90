using System;
using System.Collections.Generic;
using Pelrifen.Automaton;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration
{
	/// <summary>
	/// Extension methods.
	/// </summary>
	/// <remarks>
	/// Additional methods to access to the parallel network.
	/// </remarks>
	public static class NetworkExtensions
	{
		/// <summary>
		/// Returns the edge labels synchronising to each transition.
		/// </summary>
		/// <param name="network">The parallel network.</param>
		/// <param name="state">The current state.</param>
		/// <param name="synchronisations">The transitions.</param>
		public static string[][] GetSynchronisingEdgeLabels<T>(this Network<T> network, ref T state, Synchronisation[] synchronisations)
			where T : struct, IState<T>
		{
			// One entry per synchronisation; an entry is null when the synchronisation has no
			// components.
			var synchronisingEdgeLabels = new string[synchronisations.Length][];

			for (int i = 0; i < synchronisations.Length; ++i)
			{
				var globalTransition = synchronisations[i];

				var edgeLabels = (globalTransition.Length == 0) ? null : new string[globalTransition.Length];

				for (int j = 0; j < globalTransition.Length; ++j)
				{
					// Components with -1 do not take part, so their slot stays null.
					if (globalTransition.Transitions[j] != -1)
					{
						int edgeLabelId = network.Components[j].GetTransitionLabel(ref state, globalTransition.Transitions[j]);
						// A null label is reported as an empty string.
						edgeLabels[j] = network.EdgeLabels[edgeLabelId]?.ToString() ?? string.Empty;
					}
				}

				synchronisingEdgeLabels[i] = edgeLabels;
			}

			return synchronisingEdgeLabels;
		}

		/// <summary>
		/// Returns all combinations of targets of a global transition.
		/// </summary>
		/// <param name="network">The parallel network.</param>
		/// <param name="sourceState">The state in which to take the transition.</param>
		/// <param name="transition">The global transition.</param>
		/// <returns>
		/// The target combinations.
		/// </returns>
		public static int[][] GetTargetCombinations<T>(this Network<T> network, ref T sourceState, Synchronisation transition)
			where T : struct, IState<T>
		{
			// The delay pseudo-transition has no targets to combine.
			if (transition == Synchronisation.Delay)
				throw new InvalidOperationException();

			var combinations = new LinkedList<int[]>();
			
			// Starts from one all -1 combination; non-participating components keep -1.
			var targetCombination = new int[transition.Length];
			for (var i = 0; i < targetCombination.Length; i++)
				targetCombination[i] = -1;

			combinations.AddLast(targetCombination);
			
			for (var i = 0; i < transition.Length; i++)
			{
				if (transition.Transitions[i] != -1)
				{
					int targetCount = network.Components[i].GetTargetCount(ref sourceState, transition.Transitions[i]);
					// Expands every combination in place: the current node takes target 0 and
					// copies for targets 1..n-1 are inserted after it, then the loop moves past
					// them. Two components with 2 and 3 targets give 6 combinations.
					for (var node = combinations.First; node != null; node = node.Next)
					{
						node.Value[i] = 0;
						// A component with zero targets still leaves target 0 in place rather than
						// dropping the combination.
						for (var k = 1; k < targetCount; k++)
						{
							var combination = new int[transition.Length];
							Array.Copy(node.Value, combination, transition.Length);
							combination[i] = k;
							node = combinations.AddAfter(node, combination);
						}
					}
				}
			}
			
			return combinations.ToArray();
		}

		/// <summary>
		/// Returns the number of target combinations.
		/// </summary>
		/// <param name="network">The parallel network.</param>
		/// <param name="sourceState">The state in which to take the transition.</param>
		/// <param name="transition">The global transition.</param>
		/// <returns>
		/// The number of target combinations.
		/// </returns>
		public static int GetTargetCombinationCount<T>(this Network<T> network, ref T sourceState, Synchronisation transition)
			where T : struct, IState<T>
		{
			// Product of target counts of participating components; 2 and 3 targets give 6. The
			// product can overflow int without any check.
			int result = 1;
			for (int i = 0; i < transition.Length; i++)
				if (transition.Transitions[i] != -1)
					result *= network.Components[i].GetTargetCount(ref sourceState, transition.Transitions[i]);
			
			return result;
		}
		
		/// <summary>
		/// Returns the probability for a combinations of targets of to be visited.
		/// </summary>
		/// <param name="network">The parallel network.</param>
		/// <param name="sourceState">The state in which to take the transition.</param>
		/// <param name="transition">The global transition.</param>
		/// <param name="targetCombination">The target combination.</param>
		/// <returns>
		/// The probability.
		/// </returns>
		public static double GetProbability<T>(this Network<T> network, ref T sourceState, Synchronisation transition, int[] targetCombination)
			where T : struct, IState<T>
		{
			// Components are independent, so the combined probability is the product of each
			// chosen target's probability; 0.5 and 0.2 give 0.1.
			var result = 1.0;
			for (var i = 0; i < network.Components.Length; i++)
			{
				// targetCombination must have one entry per component; -1 entries contribute a
				// factor of 1.
				if (targetCombination[i] != -1)
				{
					var probability = network.Components[i].GetProbability(ref sourceState, transition.Transitions[i], targetCombination[i]);
					result *= probability;
				}
			}

			return result;
		}
	}
}
