using System;
using Pelrifen.Expressions;
using Pelrifen.Exploration;

namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// Stop model checking phases as needed.
	/// </summary>
	[Flags]
	public enum StopAnalysisPhases : byte
	{
		/// <summary>
		/// None is zero, so a default value stops no phase.
		/// </summary>
		None = 0,
		/// <summary>
		/// Each phase has its own bit so several can be combined, e.g. Exploration |
		/// MaximalEndComponents is 5. The byte backing leaves room for eight phases.
		/// </summary>
		Exploration = 1 << 0,
		Precomputations = 1 << 1,
		MaximalEndComponents = 1 << 2,
		EssentialStates = 1 << 3,
		StronglyConnectedComponents = 1 << 4,
	}

	/// <summary>
	/// Specifies an analysis technique for MDPs.
	/// </summary>
	public enum MDPAnalysisTechnique
	{
		/// <summary>
		/// Use value iteration to resolve nondeterminism (default).
		/// </summary>
		[System.ComponentModel.Description("Value iteration (default)")]
		ValueIteration,
		/// <summary>
		/// Use interleaved interval iteration to resolve nondeterminism.
		/// </summary>
		[System.ComponentModel.Description("Interleaved interval iteration")]
		IntervalIteration,
		/// <summary>
		/// Use sequential interval iteration to resolve nondeterminism.
		/// </summary>
		[System.ComponentModel.Description("Sequential interval iteration")]
		SequentialIntervalIteration,
		/// <summary>
		/// Use sound value iteration to resolve nondeterminism.
		/// </summary>
		[System.ComponentModel.Description("Sound value iteration")]
		SoundValueIteration,
		/// <summary>
		/// Use optimistic value iteration.
		/// </summary>
		[System.ComponentModel.Description("Optimistic value iteration")]
		OptimisticValueIteration,
		/// <summary>
		/// Use linear programming to resolve nondeterminism.
		/// </summary>
		[System.ComponentModel.Description("Linear programming")]
		LinearProgramming,
	}

	/// <summary>
	/// Specifies the long run average technique.
	/// </summary>
	public enum LongRunTechnique
	{
		/// <summary>
		/// Use value iteration for the outer loop (sound) and interval iteration for expected total reward subproblems (default).
		/// </summary>
		[System.ComponentModel.Description("Use value iteration for the outer loop (sound) and interval iteration for expected total reward subproblems (default)")]
		ValueIteration = 0,
		/// <summary>
		/// Use linear programming for both the outer loop and for expected total reward subproblems.
		/// </summary>
		[System.ComponentModel.Description("Use linear programming for both the outer loop and for expected total reward subproblems")]
		LinearProgramming = 1,
	}

	/// <summary>
	/// Specifies the technique for time bounded reachability.
	/// </summary>
	public enum TimeBoundedTechnique
	{
		/// <summary>
		/// Use Unif+ to resolve timed nondeterminism (default).
		/// </summary>
		[System.ComponentModel.Description("Unif+ (default)")]
		UnifPlus,
		/// <summary>
		/// Breadth-first search with switch-step.
		/// </summary>
		[System.ComponentModel.Description("Switch-step")]
		SwitchStep,
	}

	/// <summary>
	/// Specifies the technique for reward bounded reachability.
	/// </summary>
	public enum RewardBoundedTechnique : byte
	{
		/// <summary>
		/// Use modified iteration to resolve rewards (default).
		/// </summary>
		[System.ComponentModel.Description("Modified iteration (default)")]
		ModifiedIteration,
		/// <summary>
		/// Use MDP state elimination to resolve rewards.
		/// </summary>
		[System.ComponentModel.Description("MDP state elimination")]
		StateElimination,
	}

	/// <summary>
	/// Specifies the algorithm used for SCC detection.
	/// </summary>
	public enum SccAlgorithm
	{
		/// <summary>
		/// Use Tarjan's algorithm (default).
		/// </summary>
		[System.ComponentModel.Description("Tarjan's algorithm (default)")]
		Tarjan,
	}

	/// <summary>
	/// Specifies the scheduler information to include in the analysis data exported.
	/// </summary>
	public enum SchedulerInformation
	{
		/// <summary>
		/// Write the label of the scheduled transition (default).
		/// </summary>
		[System.ComponentModel.Description("Write the label of the scheduled transition (default).")]
		Labels,
		/// <summary>
		/// Write the label name of the transitions as well as the distributions.
		/// </summary>
		[System.ComponentModel.Description("Write the label of the scheduled transition and the transition's distribution over target states.")]
		LabelsAndDistributions,
	}
}
