/*
 * Lazily yields the indices of the target-set literals that belong to component i, plus every
 * literal whose owner is -1; for owners [0, -1, 1, 0] and i = 0 it yields 0, 1 and 3.
 */
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelrifen.Simulation
{
	internal static class CompositionalImportanceFunction
	{
		public static IEnumerable<int> GetComponentLiterals(int[] targetSetLiteralOwners, int i)
		{
			for (var l = 0; l < targetSetLiteralOwners.Length; ++l)
				if (targetSetLiteralOwners[l] == i || targetSetLiteralOwners[l] == -1)
					yield return l;
		}
	}
}
