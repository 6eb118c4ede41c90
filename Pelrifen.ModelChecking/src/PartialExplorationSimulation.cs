/*
 * Flags for the simulation strategy of partial exploration; Simple is zero, the value when no flag
 * is set, and Importance is the single bit.
 */
using System;
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
	[Flags]
	public enum PartialExplorationSimulation
	{
		[Description("Use Monte Carlo simulation (default unless an importance property is specified).")]
		Simple = 0,

		[Description("Use simulation guided by an importance function (default if an importance property is specified).")]
		Importance = 1
	}
}
