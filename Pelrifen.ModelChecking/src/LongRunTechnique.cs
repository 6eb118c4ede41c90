/*
 * Choice of long-run analysis method; ValueIteration is member zero, so the type's default value
 * matches the default its Description names.
 */
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
	public enum LongRunTechnique
	{
		[Description("Use value iteration for the outer loop (sound) and interval iteration for expected total reward subproblems (default)")]
		ValueIteration,

		[Description("Use linear programming for both the outer loop and for expected total reward subproblems")]
		LinearProgramming,
	}
}
