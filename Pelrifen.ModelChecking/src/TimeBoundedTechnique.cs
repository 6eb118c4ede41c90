/*
 * Method for time-bounded analysis; UnifPlus, as member zero, is the default.
 */
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
	public enum TimeBoundedTechnique
	{
		[Description("Unif+ (default)")]
		UnifPlus,

		[Description("Switch-step")]
		SwitchStep,
	}
}
