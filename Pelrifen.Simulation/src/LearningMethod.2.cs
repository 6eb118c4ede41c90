/*
 * Two option enums: whether Q-learning is applied, and whether learning maximises, minimises or
 * follows the property's own direction.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelrifen.Simulation
{
	public enum LearningMethod : byte
	{
		[Description("No learning (default)")]
		None,
		[Description("Q-learning")]
		QLearning
	}

	public enum LearningOptimisation : int
	{
		AsInProperty,
		Maximise,
		Minimise
	}
}
