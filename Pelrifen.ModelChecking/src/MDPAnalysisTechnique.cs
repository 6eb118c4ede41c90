/*
 * Five solution methods for MDPs, each with a Description; ValueIteration, as member zero, is the
 * type's default value.
 */
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
	public enum MDPAnalysisTechnique
	{
		[Description("Value iteration (default)")]
		ValueIteration,

		[Description("Interval iteration")]
		IntervalIteration,

		[Description("Sound value iteration")]
		SoundValueIteration,

		[Description("Optimistic value iteration")]
		OptimisticValueIteration,

		[Description("Linear programming")]
		LinearProgramming,
	}
}
