/*
 * Rewrites a network so that rewards with Exit accumulation become cumulative-step rewards plus an
 * added real global variable. There is one such variable per distinct expression and accumulation
 * pair. TransformNetwork rewrites the properties first, which collects the exit rewards into
 * shared fields, and returns the network unchanged if there are none. Otherwise the base converter
 * calls the overrides, which read that shared state. They add the variables with initial value 0,
 * add "tau" and "set" labels with matching sync vectors, and give each location a "set" self-loop.
 * They also relabel unlabelled edges as tau and insert assignments that store exit values in the
 * variables. TransformNetwork must therefore run before any override for a given network.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
	sealed class ExitRewardRemover : AutomatonConverter
	{
		/// <summary>
		/// One entry per distinct (expression, accumulation) pair. Accumulation keeps the original
		/// flags, including Exit.
		/// </summary>
		private sealed class ExitReward
		{
			public Expression Expression;
			public RewardAccumulations Accumulation;
			public VariableSymbol ExitValueVariable;

			/// <summary>
			/// True only when all CumulativeSteps bits are set; the same holds for CumulativeTime
			/// below.
			/// </summary>
			public bool AlsoAccumulateOverSteps => (Accumulation & RewardAccumulations.CumulativeSteps) == RewardAccumulations.CumulativeSteps;
			public bool AlsoAccumulateOverTime => (Accumulation & RewardAccumulations.CumulativeTime) == RewardAccumulations.CumulativeTime;
		}

		public AutomataNetwork RemoveExitRewards(AutomataNetwork network)
		{
			return TransformNetwork(network);
		}

		/// <summary>
		/// All fields are reset here, so one instance can convert several networks in turn. In each
		/// PathOperator reward bound, ExpectedValue reward instant or value, and SteadyStateValue
		/// that carries Exit, the flag is swapped for CumulativeSteps and the expression gains "+
		/// exit variable". For example, r with Exit|CumulativeTime becomes r + exit_reward_0 with
		/// CumulativeSteps|CumulativeTime.
		/// </summary>
		protected override AutomataNetwork TransformNetwork(AutomataNetwork network)
		{
			this.modelType = network.ModelType;
			CommentedExpression time;
			this.globalInitialValues = network.GetGlobalInitialValues(out time);
			this.exitRewards = new List<ExitReward>(network.Properties.Length);
			this.extraGlobalVariables = new List<VariableSymbol>(network.Properties.Length);
			this.transientVariablesReferencedByExitRewards = new HashSet<VariableSymbol>();
			// Array.ConvertAll runs eagerly, so by the count check below exitRewards and
			// extraGlobalVariables are already filled through IncludeExitValue.
			this.newProperties = Array.ConvertAll(network.Properties, property =>
			{
				// Replace exit rewards
				Expression expression = property.Expression.Replace(exp =>
				{
					PathOperator pop = exp as PathOperator;
					if (pop != null)
					{
						return pop.ReplaceRewardBounds(Array.ConvertAll(pop.RewardBounds, rb =>
					                               rb.Accumulation.HasFlag(RewardAccumulations.Exit) ?
					                               new PathOperator.RewardBound(
					                               	(Expression)this.IncludeExitValue(rb.Expression, rb.Accumulation),
					                               	(rb.Accumulation & ~RewardAccumulations.Exit) | RewardAccumulations.CumulativeSteps,
					                               	rb.Bounds,
					                               	rb.Location) : rb));
					}
					else
					{
						ExpectedValue ev = exp as ExpectedValue;
						if (ev != null)
						{
							ExpectedValue.RewardInstant[] rewardInstants = Array.ConvertAll(ev.RewardInstants, ri =>
					                                                              ri.Accumulation.HasFlag(RewardAccumulations.Exit) ?
					                                                              new ExpectedValue.RewardInstant(
					                                                              	(Expression)this.IncludeExitValue(ri.Expression, ri.Accumulation),
					                                                              	(ri.Accumulation & ~RewardAccumulations.Exit) | RewardAccumulations.CumulativeSteps,
					                                                              	ri.Instant,
					                                                              	ri.Location) : ri);
							Expression valueExpression =
								ev.Accumulation.HasFlag(RewardAccumulations.Exit) ? (Expression)IncludeExitValue(ev.Expression, ev.Accumulation) : ev.Expression;
							// Any ExpectedValue that is not a MinimumExpectedValue is rebuilt as a
							// MaximumExpectedValue.
							if (ev is MinimumExpectedValue)
								return new MinimumExpectedValue(valueExpression, ev.Accumulation.HasFlag(RewardAccumulations.Exit) ? (ev.Accumulation & ~RewardAccumulations.Exit) | RewardAccumulations.CumulativeSteps : ev.Accumulation, ev.TargetStates, ev.StepInstant, ev.TimeInstant, rewardInstants, ev.Location);
							else
								return new MaximumExpectedValue(valueExpression, ev.Accumulation.HasFlag(RewardAccumulations.Exit) ? (ev.Accumulation & ~RewardAccumulations.Exit) | RewardAccumulations.CumulativeSteps : ev.Accumulation, ev.TargetStates, ev.StepInstant, ev.TimeInstant, rewardInstants, ev.Location);
						}
						// SteadyState operator
						SteadyStateValue ssv = exp as SteadyStateValue;
						if (ssv != null)
						{
							Expression operand = ssv.Accumulation.HasFlag(RewardAccumulations.Exit) ? (Expression)IncludeExitValue(ssv.Expression, ssv.Accumulation) : ssv.Expression;
							if (ssv is MinimumSteadyStateValue)
								return new MinimumSteadyStateValue(operand, ssv.Accumulation.HasFlag(RewardAccumulations.Exit) ? (ssv.Accumulation & ~RewardAccumulations.Exit) | RewardAccumulations.CumulativeSteps : ssv.Accumulation, ssv.Location);
							return new MaximumSteadyStateValue(operand, ssv.Accumulation.HasFlag(RewardAccumulations.Exit) ? (ssv.Accumulation & ~RewardAccumulations.Exit) | RewardAccumulations.CumulativeSteps : ssv.Accumulation, ssv.Location);
						}
						else
							return exp;
					}
				});
				return new Property(property.Name, expression, property.Location, property.Comment);
			});
			this.minimumAssignmentIndex = network.GetMinimumAssignmentIndex();
			this.maximumAssignmentIndex = network.GetMaximumAssignmentIndex();
			this.tauLabel = new EdgeLabel("tau", network.Location, AdditionComment);
			this.setLabel = new EdgeLabel("set", network.Location, AdditionComment);

			// Without exit rewards the original network is returned, and no labels, edges or
			// variables are added.
			if (this.exitRewards.Count == 0)
				return network;
			else
				return base.TransformNetwork(network);
		}

		/// <summary>
		/// Reuses an existing entry when both the accumulation and the expression are equal.
		/// Otherwise it appends one named exit_reward_N, where N is the current count: the first
		/// gives exit_reward_0, and a repeat of the same pair returns the same variable again. It
		/// also records the transient variables the expression reads, for TransformAssignments.
		/// </summary>
		private Expression IncludeExitValue(Expression rExp, RewardAccumulations acc)
		{
			int ind = this.exitRewards.IndexOf(er => er.Accumulation == acc && er.Expression.Equals(rExp));
			if (ind == -1)
			{
				ind = this.exitRewards.Count;
				VariableSymbol evv = new VariableSymbol("exit_reward_" + exitRewards.Count.ToString(CultureInfo.InvariantCulture), RealType.Instance, true, rExp.Location);
				var exitReward = new ExitReward { Expression = rExp, Accumulation = acc, ExitValueVariable = evv };
				this.exitRewards.Add(exitReward);
				this.extraGlobalVariables.Add(evv);
				haveExitRewardThatAlsoAccumulatesOverSteps |= exitReward.AlsoAccumulateOverSteps;
				haveExitRewardThatAlsoAccumulatesOverTime |= exitReward.AlsoAccumulateOverTime;
				transientVariablesReferencedByExitRewards.UnionWith(rExp.Variables.Where(v => v.IsTransient));
			}
			return new Addition(rExp, new VariableReference(exitRewards[ind].ExitValueVariable, rExp.Location), rExp.Location);
		}

		/// <summary>
		/// A null entry in an existing sync vector becomes "set", so an automaton that is idle in
		/// that step must take its set self-loop. One vector is then added per automaton, with tau
		/// there and set everywhere else. For example, with three automata the vector for index 1
		/// is [set, tau, set] and its result is tau.
		/// </summary>
		protected override AutomataComposition TransformComposition(AutomataComposition originalComposition)
		{
			AutomataComposition composition = base.TransformComposition(originalComposition);

			SyncVector[] syncs = Array.ConvertAll(composition.Synchronisations, sync => new SyncVector(Array.ConvertAll(sync.Labels, l => l ?? this.setLabel), sync.Result, sync.SourceLocation, sync.Comment));
			SyncVector[] newSyncs = new SyncVector[composition.Automata.Length];
			for (int i = 0; i < newSyncs.Length; i++)
			{
				AutomataComposition.AutomatonReference automaton = composition.Automata[i];
				EdgeLabel[] syncLabels = new EdgeLabel[composition.Automata.Length];
				for (int j = 0; j < newSyncs.Length; j++)
					syncLabels[j] = j == i ? tauLabel : this.setLabel;
				newSyncs[i] = new SyncVector(syncLabels, tauLabel, automaton.Location, AdditionComment);
			}

			syncs = syncs.Concat(newSyncs);
			return new AutomataComposition(composition.Automata, syncs, composition.Location, composition.Comment);
		}

		protected override EdgeLabel[] TransformEdgeLabels(EdgeLabel[] originalEdgeLabels)
		{
			return base.TransformEdgeLabels(originalEdgeLabels).Concat(new[] { this.tauLabel, this.setLabel });
		}

		/// <summary>
		/// A null automaton means the network level, so the exit variables become globals.
		/// </summary>
		protected override VariableSymbol[] TransformVariables(VariableSymbol[] originalVariables, Automaton automaton)
		{
			if (automaton == null)
				return originalVariables.Concat(this.extraGlobalVariables);
			return originalVariables;
		}

		/// <summary>
		/// Each exit variable must start at 0; this is conjoined with the existing global
		/// restriction.
		/// </summary>
		protected override CommentedExpression TransformInitialStatesRestriction(CommentedExpression initialStatesRestriction, Automaton automaton)
		{
			if (automaton == null)
			{
				Expression extraInit = NormalForms.ImplodeCNF(this.extraGlobalVariables.SelectArray(v => new Equal(new VariableReference(v, v.Location), new NumericValue(0, v.Location), v.Location)), initialStatesRestriction.SourceLocation);
				return new CommentedExpression(new BooleanAnd(initialStatesRestriction.Expression, extraInit), initialStatesRestriction.SourceLocation, initialStatesRestriction.Comment);
			}
			else
				return initialStatesRestriction;
		}

		/// <summary>
		/// Returns the properties already built in TransformNetwork and ignores the argument.
		/// </summary>
		protected override Property[] TransformProperties(Property[] originalProperties)
		{
			return this.newProperties;
		}

		/// <summary>
		/// Adds a "set" edge per location, with guard true and one destination back to the same
		/// location with weight 1 and no assignments. CTMC and CTMDP edges require a rate, so there
		/// it gets rate 1; otherwise it has none. The new edge goes to the base together with the
		/// original edges.
		/// </summary>
		protected override Edge[] TransformEdges(Edge[] edges, TransformationState state)
		{
			CommentedExpression rate = modelType == ModelType.CTMC || modelType == ModelType.CTMDP ? new CommentedExpression(new NumericValue(1, state.Location.SourceLocation)) : null;
			Edge newTransition = new Edge(setLabel,
			                              rate,
			                              new CommentedExpression(new BooleanValue(true, state.Location.SourceLocation)),
			                              new[] { new Destination(state.Location, new CommentedExpression(new NumericValue(1, state.Location.SourceLocation)), new Assignment[0], state.Location.SourceLocation) },
			                              state.Location.SourceLocation, AdditionComment);
			return base.TransformEdges(edges.Append(newTransition), state);
		}

		/// <summary>
		/// In MA an unlabelled edge with a rate cannot be relabelled, so it is rejected. Every
		/// other unlabelled edge becomes tau, so that it synchronises through the new per-automaton
		/// vectors.
		/// </summary>
		protected override Edge TransformEdge(Edge edge, TransformationState state)
		{
			Edge newEdge = base.TransformEdge(edge, state);
			if (modelType == ModelType.MA && newEdge.Rate != null && newEdge.Label == null)
				throw new ErrorException(String.Empty, "Exit rewards cannot be removed from MA models.", newEdge.Rate.SourceLocation);
			if (newEdge.Label == null)
				return new Edge(tauLabel, newEdge.Rate, newEdge.Guard, newEdge.Destinations, newEdge.SourceLocation, newEdge.Comment);
			else
				return newEdge;
		}

		/// <summary>
		/// Places the new assignments around the existing index range. Call its lowest index m and
		/// its highest M. Without referenced transients, the exit values are stored at index m.
		/// With referenced transients, the location's transient values are written at m-3, the exit
		/// values at m-2, and the transients are reset to their global initial values at m-1.
		/// Rewards that do not also accumulate over steps then get variable := variable -
		/// expression at M+1. For example, with m=0 and M=2 the indices used are -3, -2, -1 and 3.
		/// </summary>
		protected override Assignment[] TransformAssignments(Assignment[] assignments, TransformationState state)
		{
			List<Assignment> newAssignments = new List<Assignment>(assignments);
			int assignmentIndex = this.minimumAssignmentIndex;
			if (transientVariablesReferencedByExitRewards.Count != 0)
			{
				assignmentIndex -= 2;
				foreach (Assignment transientAssignment in state.Location.TransientValues)
				{
					// Assumes every transient value assignment has a plain variable reference on
					// its left side.
					VariableSymbol variable = ((VariableReference)transientAssignment.Left).Variable;
					if (transientVariablesReferencedByExitRewards.Contains(variable))
					{
						newAssignments.Add(new Assignment(transientAssignment.Left, transientAssignment.Right, this.minimumAssignmentIndex - 3, transientAssignment.Location, AdditionComment));
						newAssignments.Add(new Assignment(transientAssignment.Left, this.globalInitialValues[variable], this.minimumAssignmentIndex - 1, transientAssignment.Location, AdditionComment));
					}
				}
			}

			foreach (ExitReward exitReward in exitRewards)
			{
				VariableReference exitVariable = new VariableReference(exitReward.ExitValueVariable, exitReward.ExitValueVariable.Location);
				newAssignments.Add(new Assignment(exitVariable, exitReward.Expression, assignmentIndex, exitReward.Expression.Location, AdditionComment));
			}

			foreach (ExitReward exitReward in exitRewards)
			{
				if (!exitReward.AlsoAccumulateOverSteps)
				{
					VariableReference exitVariable = new VariableReference(exitReward.ExitValueVariable, exitReward.ExitValueVariable.Location);
					Subtraction subtraction = new Subtraction(exitVariable, exitReward.Expression, exitReward.Expression.Location);
					newAssignments.Add(new Assignment(exitVariable, subtraction, this.maximumAssignmentIndex + 1, exitReward.Expression.Location, AdditionComment));
				}
			}

			return newAssignments.ToArray();
		}

		/// <summary>
		/// Attached to every label, edge, sync vector and assignment this converter adds.
		/// </summary>
		private const string AdditionComment = "Introduced by the conversion of exit rewards into branch rewards.";

		private ModelType modelType;
		/// <summary>
		/// Filled by IncludeExitValue while the properties are rewritten; its index gives each
		/// variable's name suffix.
		/// </summary>
		private List<ExitReward> exitRewards;
		private HashSet<VariableSymbol> transientVariablesReferencedByExitRewards;
		private bool haveExitRewardThatAlsoAccumulatesOverSteps;
		private bool haveExitRewardThatAlsoAccumulatesOverTime;
		/// <summary>
		/// Supplies the values that transient variables are reset to at index m-1.
		/// </summary>
		private Dictionary<VariableSymbol, Expression> globalInitialValues;
		private int minimumAssignmentIndex;
		private int maximumAssignmentIndex;
		private List<VariableSymbol> extraGlobalVariables;
		private EdgeLabel tauLabel;
		private EdgeLabel setLabel;
		private Property[] newProperties;
	}
}
