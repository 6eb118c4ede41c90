/*
 * How much of a scheduled transition is written: its label alone by default, or also its
 * distribution over target states.
 */
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
	public enum SchedulerInformation
	{
		[Description("Write the label of the scheduled transition (default).")]
		Labels,

		[Description("Write the label of the scheduled transition and the transition's distribution over target states.")]
		LabelsAndDistributions,
	}
}
