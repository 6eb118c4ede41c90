/*
 * Byte-sized choice of method for reward-bounded properties; ModifiedIteration, as zero, is the
 * default.
 */
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
	public enum RewardBoundedTechnique : byte
	{
		[Description("Modified iteration (default)")]
		ModifiedIteration,

		[Description("MDP state elimination")]
		StateElimination,
	}
}
