/*
 * Whether and how the partial exploration engine runs; None is zero, so an unset value leaves the
 * engine off.
 */
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
	public enum PartialExplorationMode
	{
		[Description("Do not use the partial exploration engine (default).")]
		None,

		[Description("Use the partial exploration engine with exhaustive exploration.")]
		Exhaustive,

		[Description("Use the partial exploration engine with simulation-based exploration.")]
		Simulation,
	}
}
